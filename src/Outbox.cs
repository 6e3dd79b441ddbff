using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ls {
    /// <summary>发送端的聊天文件出处：fid → 本机原路径。</summary>
    public class OutboxItem {
        public string Id = string.Empty;
        public string Path = string.Empty;
        public string Name = string.Empty;
        public long Size;
        public long Ts;
    }

    /// <summary>data/outbox.json：每次发送追加一条并立即落盘，按发送顺序排列。</summary>
    public class OutboxStore {
        readonly object sync_ = new object();
        readonly string file_;
        readonly List<OutboxItem> list_ = new List<OutboxItem>();

        public OutboxStore(string dataDir) {
            string d = string.IsNullOrEmpty(dataDir) ? "data" : dataDir;
            try { Directory.CreateDirectory(d); } catch { }
            file_ = System.IO.Path.Combine(d, "outbox.json");
            try {
                if (!File.Exists(file_)) return;
                List<object> arr = Json.A(Json.Get(Json.Parse("{\"a\":" + File.ReadAllText(file_, Encoding.UTF8) + "}"), "a"));
                if (arr == null) return;
                for (int i = 0; i < arr.Count; i++) {
                    Dictionary<string, object> o = Json.O(arr[i]);
                    if (o == null) continue;
                    OutboxItem it = new OutboxItem();
                    it.Id = Json.S(Json.Get(o, "id")); it.Path = Json.S(Json.Get(o, "path")); it.Name = Json.S(Json.Get(o, "name"));
                    it.Size = Json.L(Json.Get(o, "size")); it.Ts = Json.L(Json.Get(o, "ts"));
                    if (it.Id.Length > 0) list_.Add(it);
                }
            } catch { }
        }

        public bool Add(OutboxItem it) {
            lock (sync_) {
                list_.Add(it);
                try {
                    List<object> arr = Json.Arr();
                    for (int i = 0; i < list_.Count; i++) {
                        Dictionary<string, object> o = Json.Obj();
                        o["id"] = list_[i].Id; o["path"] = list_[i].Path; o["name"] = list_[i].Name;
                        o["size"] = list_[i].Size; o["ts"] = list_[i].Ts;
                        arr.Add(o);
                    }
                    File.WriteAllText(file_, Json.Stringify(arr), Encoding.UTF8);
                    return true;
                } catch { list_.Remove(it); return false; }
            }
        }

        public OutboxItem Find(string id) {
            lock (sync_) { for (int i = list_.Count - 1; i >= 0; i--) if (list_[i].Id == id) return list_[i]; }
            return null;
        }

        public List<OutboxItem> List() { lock (sync_) return new List<OutboxItem>(list_); }
    }
}
