using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ls {
    /// <summary>
    /// 已分享目录的清单，data/shares.json。
    /// 线程安全：可从 UI 和网络接收线程双线程访问，因此加锁。
    /// </summary>
    public class ShareStore {
        readonly string file_;
        readonly object sync_ = new object();
        List<ShareItem> list_ = new List<ShareItem>();

        public ShareStore(string dataDir) {
            string d = string.IsNullOrEmpty(dataDir) ? "data" : dataDir;
            file_ = Path.Combine(d, "shares.json");
            try { Directory.CreateDirectory(d); } catch { }
            Load();
        }

        /// <summary>返回快照（非引用）。</summary>
        public List<ShareItem> List() { lock (sync_) return new List<ShareItem>(list_); }

        public ShareItem Find(string id) {
            lock (sync_) { for (int i = 0; i < list_.Count; i++) if (list_[i].Id == id) return list_[i]; }
            return null;
        }

        /// <summary>加一个目录。path 不存在 / 与已有分享路径相同 → 返回 null（UI 自己提示）。</summary>
        public ShareItem Add(string path, int perm, string ownerId, string ownerName) {
            try {
                DirectoryInfo di = new DirectoryInfo(path);
                if (!di.Exists) return null;
                ShareItem it = new ShareItem();
                it.Id = Cry.Id().Substring(0, 12);
                it.Name = di.Name.Length > 0 ? di.Name : path;
                it.Path = di.FullName;
                it.Perm = perm;
                it.Ts = Cry.Now();
                it.OwnerId = ownerId; it.OwnerName = ownerName;
                lock (sync_) {
                    for (int i = 0; i < list_.Count; i++)
                        if (string.Equals(list_[i].Path, it.Path, StringComparison.OrdinalIgnoreCase)) return null;
                    list_.Add(it); Save();
                }
                return it;
            } catch { return null; }
        }

        /// <summary>按 id 删；返回是否真删除了一条。</summary>
        public bool Remove(string id) {
            lock (sync_) {
                for (int i = 0; i < list_.Count; i++) if (list_[i].Id == id) { list_.RemoveAt(i); Save(); return true; }
            }
            return false;
        }

        public bool SetPerm(string id, int perm) {
            if (perm < SharePerm.Ro || perm > SharePerm.Wo) return false;
            lock (sync_) {
                for (int i = 0; i < list_.Count; i++) if (list_[i].Id == id) { list_[i].Perm = perm; Save(); return true; }
            }
            return false;
        }

        /// <summary>整体重写 shares.json。必须在 sync_ 内调用。</summary>
        void Save() {
            try {
                List<object> arr = J.Arr();
                for (int i = 0; i < list_.Count; i++) arr.Add(list_[i].ToDisk());
                string json = J.Stringify(arr);
                File.WriteAllText(file_, json, Encoding.UTF8);
            } catch { }
        }

        void Load() {
            try {
                if (!File.Exists(file_)) return;
                string json = File.ReadAllText(file_, Encoding.UTF8);
                // 顶层是数组而非对象，这里包一层再交给 J.Parse 以复用现成容错解析
                Dictionary<string, object> wrap = J.Parse("{\"a\":" + json + "}");
                List<object> arr = J.A(J.Get(wrap, "a"));
                if (arr == null) return;
                lock (sync_) {
                    for (int i = 0; i < arr.Count; i++) {
                        Dictionary<string, object> d = J.O(arr[i]);
                        if (d == null) continue;
                        ShareItem it = ShareItem.FromDisk(d);
                        if (it.Id.Length > 0) list_.Add(it);
                    }
                }
            } catch { }
        }
    }
}
