using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ls {
    /// <summary>一个未完成下载：downloads/ 下的 .part 文件与已收字节数。</summary>
    public class PartItem {
        public string Key = string.Empty;
        public string Name = string.Empty;
        public string Path = string.Empty;
        public long Size;
        public long Off;
    }

    /// <summary>
    /// 断点续传索引（data/parts.json）：key → .part 文件与进度。
    /// 打开时删掉没有进度记录的孤儿 .part；成品只在 Finish 时才以展示名出现。
    /// </summary>
    public class PartStore {
        readonly object sync_ = new object();
        readonly string dir_, index_;
        readonly Dictionary<string, PartItem> map_ = new Dictionary<string, PartItem>();
        long lastSave_;

        public PartStore(string dataDir) {
            string d = string.IsNullOrEmpty(dataDir) ? "data" : dataDir;
            dir_ = System.IO.Path.Combine(d, "downloads");
            index_ = System.IO.Path.Combine(d, "parts.json");
            try { Directory.CreateDirectory(dir_); } catch { }
            Reload();
        }

        public void Reload() {
            lock (sync_) {
                map_.Clear();
                try {
                    if (File.Exists(index_)) {
                        List<object> arr = Json.A(Json.Get(Json.Parse("{\"a\":" + File.ReadAllText(index_, Encoding.UTF8) + "}"), "a"));
                        for (int i = 0; arr != null && i < arr.Count; i++) {
                            Dictionary<string, object> o = Json.O(arr[i]);
                            if (o == null) continue;
                            PartItem it = new PartItem();
                            it.Key = Json.S(Json.Get(o, "key")); it.Name = Json.S(Json.Get(o, "name")); it.Path = Json.S(Json.Get(o, "path"));
                            it.Size = Json.L(Json.Get(o, "size")); it.Off = Json.L(Json.Get(o, "off"));
                            if (it.Key.Length > 0 && File.Exists(it.Path)) map_[it.Key] = it;
                        }
                    }
                } catch { }
                try {
                    string[] parts = Directory.GetFiles(dir_, "*.part");
                    for (int i = 0; i < parts.Length; i++) {
                        bool known = false;
                        foreach (PartItem it in map_.Values)
                            if (string.Equals(System.IO.Path.GetFullPath(it.Path), System.IO.Path.GetFullPath(parts[i]), StringComparison.Ordinal)) known = true;
                        if (!known) File.Delete(parts[i]);
                    }
                } catch { }
            }
        }

        public PartItem Get(string key) { lock (sync_) { PartItem it; return map_.TryGetValue(key, out it) ? it : null; } }

        public long Offset(string key) { lock (sync_) { PartItem it; return map_.TryGetValue(key, out it) ? it.Off : 0; } }

        /// <summary>新建空的 .part 并登记（立即落盘）。</summary>
        public PartItem Begin(string key, string name, long size) {
            PartItem it = new PartItem();
            it.Key = key; it.Name = name; it.Size = size;
            it.Path = System.IO.Path.Combine(dir_, Crypto.SafeName(name) + "." + Crypto.Id().Substring(0, 8) + ".part");
            try { using (new FileStream(it.Path, FileMode.Create, FileAccess.Write)) { } } catch { return null; }
            lock (sync_) {
                PartItem old;
                if (map_.TryGetValue(key, out old)) try { File.Delete(old.Path); } catch { }
                map_[key] = it;
                Save();
            }
            return it;
        }

        public void Update(string key, long off) {
            lock (sync_) {
                PartItem it;
                if (!map_.TryGetValue(key, out it)) return;
                it.Off = off;
                if (Environment.TickCount - lastSave_ > 1000) Save();
            }
        }

        /// <summary>.part 改名为 downloads/&lt;name&gt;（同名覆盖），删除记录；返回成品路径，失败返回空串。</summary>
        public string Finish(string key, string name) {
            PartItem it = Get(key);
            if (it == null) return string.Empty;
            string dest = System.IO.Path.Combine(dir_, Crypto.SafeName(name));
            try {
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(it.Path, dest);
            } catch { return string.Empty; }
            lock (sync_) { map_.Remove(key); Save(); }
            return dest;
        }

        /// <summary>放弃一个下载：删 .part 与记录。</summary>
        public void Drop(string key) {
            lock (sync_) {
                PartItem it;
                if (!map_.TryGetValue(key, out it)) return;
                try { File.Delete(it.Path); } catch { }
                map_.Remove(key);
                Save();
            }
        }

        public void Save() {
            lock (sync_) {
                lastSave_ = Environment.TickCount;
                try {
                    List<object> arr = Json.Arr();
                    foreach (PartItem it in map_.Values) {
                        Dictionary<string, object> o = Json.Obj();
                        o["key"] = it.Key; o["name"] = it.Name; o["path"] = it.Path; o["size"] = it.Size; o["off"] = it.Off;
                        arr.Add(o);
                    }
                    File.WriteAllText(index_, Json.Stringify(arr), Encoding.UTF8);
                } catch { }
            }
        }
    }
}
