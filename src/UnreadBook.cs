using System.Collections.Generic;

namespace Ls {
    /// <summary>按会话累计的未读数。</summary>
    internal class UnreadBook {
        readonly Dictionary<string, int> map_ = new Dictionary<string, int>();

        /// <summary>该会话 +1，返回总未读。</summary>
        public int Add(string key) {
            int n;
            map_.TryGetValue(key, out n);
            map_[key] = n + 1;
            return Total;
        }

        public int Of(string key) { int n; return key != null && map_.TryGetValue(key, out n) ? n : 0; }

        public void Clear(string key) { if (key != null) map_.Remove(key); }

        public int Total { get { int t = 0; foreach (int n in map_.Values) t += n; return t; } }

        /// <summary>去掉已下线节点的未读；广播会话始终保留。</summary>
        public void Prune(List<string> alive) {
            List<string> gone = new List<string>();
            foreach (string k in map_.Keys) if (k != "##broadcast##" && !alive.Contains(k)) gone.Add(k);
            for (int i = 0; i < gone.Count; i++) map_.Remove(gone[i]);
        }

        public static string Badge(int n) { return n <= 0 ? string.Empty : n > 99 ? "99+" : n.ToString(); }
    }
}
