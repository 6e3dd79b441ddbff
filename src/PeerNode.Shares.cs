using System;
using System.Collections.Generic;
using System.IO;

namespace Ls {
    /// <summary>共享文件夹：清单公告、按权限浏览 / 分块下载 / 上传。共享方的一切路径都只经 SharePath.SafeJoin。</summary>
    public partial class PeerNode {
        ShareStore shares_;
        readonly Dictionary<string, List<ShareItem>> remoteShares_ = new Dictionary<string, List<ShareItem>>();
        readonly Dictionary<string, Upload> uploads_ = new Dictionary<string, Upload>();     // 本机发起的上传
        readonly Dictionary<string, Upload> incoming_ = new Dictionary<string, Upload>();    // 对端写入本机共享
        int shareTick_;

        class Upload {
            public string Owner = string.Empty, Sid = string.Empty, Path = string.Empty, Name = string.Empty;
            public long Off, Size, Tick;
        }

        public ShareStore Shares { get { return shares_; } }

        public static string ShareKey(string sid, string rel) { return "sh:" + sid + ":" + rel; }

        public ShareItem AddShare(string path, int perm) {
            ShareItem s = shares_.Add(path, perm, id_, Name);
            if (s == null) { Emit("共享文件夹失败（目录不存在或已共享）: " + path); return null; }
            ShareChanged();
            return s;
        }

        public void RemoveShare(string sid) {
            if (!shares_.Remove(sid)) return;
            Emit("已移除共享文件夹");
            ShareChanged();
        }

        public void SetSharePerm(string sid, int perm) {
            if (!shares_.SetPerm(sid, perm)) return;
            Emit("共享权限已改为" + SharePerm.Name(perm));
            ShareChanged();
        }

        public List<ShareItem> AllShares() {
            List<ShareItem> l = shares_.List();
            for (int i = 0; i < l.Count; i++) { l[i].OwnerId = id_; l[i].OwnerName = Name; }
            lock (remoteShares_) foreach (List<ShareItem> r in remoteShares_.Values) l.AddRange(r);
            return l;
        }

        void ShareChanged() {
            Broadcast(ShareList());
            FireChanged();
        }

        Dictionary<string, object> ShareList() {
            Dictionary<string, object> d = Json.Obj();
            d["t"] = "share.list";
            List<object> a = Json.Arr();
            List<ShareItem> l = shares_.List();
            for (int i = 0; i < l.Count; i++) a.Add(l[i].ToJson());
            d["list"] = a;
            return d;
        }

        void OnShareList(string from, List<object> a) {
            if (a == null) return;
            string owner = from;
            lock (sync_) { PeerInfo p; if (peers_.TryGetValue(from, out p)) owner = p.Name; }
            List<ShareItem> l = new List<ShareItem>();
            for (int i = 0; i < a.Count; i++) { ShareItem s = ShareItem.From(Json.O(a[i]), from, owner); if (s != null) l.Add(s); }
            lock (remoteShares_) remoteShares_[from] = l;
            FireChanged();
        }

        void SharesGone(string id) { lock (remoteShares_) remoteShares_.Remove(id); }

        /// <summary>周期重发共享清单；清理停滞的上传。</summary>
        void SharesPeriodic() {
            if (++shareTick_ % 3 == 0) Broadcast(ShareList());
            List<string> stale = new List<string>();
            lock (uploads_) foreach (KeyValuePair<string, Upload> kv in uploads_) if (Crypto.Now() - kv.Value.Tick > 20000) stale.Add(kv.Key);
            for (int i = 0; i < stale.Count; i++) {
                Upload u;
                lock (uploads_) { if (!uploads_.TryGetValue(stale[i], out u)) continue; uploads_.Remove(stale[i]); }
                Emit("共享上传失败（对端拒绝或超时）: " + u.Name);
            }
        }

        // ---------------- 浏览 ----------------
        public void BrowseShare(string owner, string sid, string rel) {
            if (owner == id_) {
                MsgHandler h = Message;
                if (h != null) h(ListShare(sid, rel));
                return;
            }
            Dictionary<string, object> d = Json.Obj();
            d["t"] = "share.ls"; d["sid"] = sid; d["rel"] = rel == null ? string.Empty : rel;
            SendTo(owner, d);
        }

        Dictionary<string, object> ListShare(string sid, string rel) {
            Dictionary<string, object> d = Json.Obj();
            d["t"] = "share.files"; d["sid"] = sid; d["rel"] = rel;
            ShareItem s = shares_.Find(sid);
            string dir = s == null ? null : SharePath.SafeJoin(s.Path, rel);
            List<object> files = Json.Arr();
            bool ok = s != null && SharePerm.CanBrowse(s.Perm) && dir != null && Directory.Exists(dir);
            if (ok) {
                try {
                    DirectoryInfo di = new DirectoryInfo(dir);
                    foreach (DirectoryInfo sub in di.GetDirectories()) files.Add(Entry(sub.Name, 0, true, sub.LastWriteTimeUtc));
                    foreach (FileInfo f in di.GetFiles()) files.Add(Entry(f.Name, f.Length, false, f.LastWriteTimeUtc));
                } catch { ok = false; }
            }
            if (!ok) { Emit("拒绝共享目录浏览（不存在或无读取权限）: sid=" + sid); files.Clear(); }
            d["ok"] = ok;
            d["files"] = files;
            return d;
        }

        static Dictionary<string, object> Entry(string n, long size, bool dir, DateTime mtime) {
            Dictionary<string, object> e = Json.Obj();
            e["n"] = n; e["s"] = size; e["d"] = dir;
            e["t"] = (long)(mtime - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            return e;
        }

        // ---------------- 下载 ----------------
        public bool DownloadFromShare(string owner, string sid, string rel, long size, string showName) {
            DownloadTask t = new DownloadTask();
            t.Fid = ShareKey(sid, rel); t.Owner = owner; t.Sid = sid; t.Rel = rel; t.Size = size; t.Show = showName;
            return StartDownload(t);
        }

        void ServeShare(string from, Dictionary<string, object> m) {
            string sid = Json.S(Json.Get(m, "sid")), rel = Json.S(Json.Get(m, "rel"));
            ShareItem s = shares_.Find(sid);
            string path = s == null || !SharePerm.CanBrowse(s.Perm) ? null : SharePath.SafeJoin(s.Path, rel);
            if (path == null || !File.Exists(path)) {
                Emit("拒绝共享文件读取（不存在或无读取权限）: " + rel);
                Serve(from, m, null, 0, s == null ? "共享不存在" : SharePerm.CanBrowse(s.Perm) && path == null ? "非法路径" : "共享方已不可读或已中断");
                return;
            }
            long size = 0;
            try { size = new FileInfo(path).Length; } catch { }
            Serve(from, m, FileStore.ReadFileChunk(path, Json.L(Json.Get(m, "off")), Chunk), size, "共享方已不可读或已中断");
        }

        // ---------------- 上传 ----------------
        public void UploadToShare(string owner, string sid, string localPath) {
            if (string.IsNullOrEmpty(localPath) || !File.Exists(localPath)) { Emit("共享上传失败: 文件不存在"); return; }
            Upload u = new Upload();
            u.Owner = owner; u.Sid = sid; u.Path = localPath; u.Name = Path.GetFileName(localPath);
            try { u.Size = new FileInfo(localPath).Length; } catch (Exception ex) { Emit("共享上传失败: " + ex.Message); return; }
            string uid = Crypto.Id();
            lock (uploads_) uploads_[uid] = u;
            PutNext(uid, u);
        }

        void PutNext(string uid, Upload u) {
            byte[] data = FileStore.ReadFileChunk(u.Path, u.Off, Chunk);
            if (data == null) {
                lock (uploads_) uploads_.Remove(uid);
                Emit("共享上传失败: 文件不存在");
                return;
            }
            Dictionary<string, object> d = Json.Obj();
            d["t"] = "share.put"; d["uid"] = uid; d["sid"] = u.Sid; d["name"] = u.Name;
            d["off"] = u.Off; d["size"] = u.Size; d["data"] = Crypto.B64(data);
            d["eof"] = u.Off + data.Length >= u.Size;
            u.Tick = Crypto.Now();
            u.Off += data.Length;
            if (!SendTo(u.Owner, d)) { lock (uploads_) uploads_.Remove(uid); Emit("共享上传失败（对端拒绝或超时）: " + u.Name); }
        }

        void OnPutAck(Dictionary<string, object> m) {
            string uid = Json.S(Json.Get(m, "uid"));
            Upload u;
            lock (uploads_) if (!uploads_.TryGetValue(uid, out u)) return;
            if (!Json.B(Json.Get(m, "ok"))) {
                lock (uploads_) uploads_.Remove(uid);
                Emit("共享上传失败（对端拒绝）: " + Json.S(Json.Get(m, "err")));
            } else if (u.Off >= u.Size) {
                lock (uploads_) uploads_.Remove(uid);
                Emit("共享上传完成: " + u.Name);
            } else PutNext(uid, u);
        }

        /// <summary>共享方收一块上传：校验共享、权限、路径与偏移，写入 name.part，最后一块改名为成品。</summary>
        void OnPut(string from, Dictionary<string, object> m) {
            string uid = Json.S(Json.Get(m, "uid")), sid = Json.S(Json.Get(m, "sid")), name = Json.S(Json.Get(m, "name"));
            long off = Json.L(Json.Get(m, "off"));
            ShareItem s = shares_.Find(sid);
            string err = null, dest = null, part = null;
            if (s == null) err = "共享不存在";
            else if (!SharePerm.CanPut(s.Perm)) err = "共享为" + SharePerm.Name(s.Perm) + "，拒绝写入";
            else {
                dest = SharePath.SafeJoin(s.Path, name);
                part = SharePath.SafeJoin(s.Path, name + ".part");
                if (dest == null || part == null || name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0) err = "非法路径";
            }
            Upload inc = null;
            if (err == null) {
                lock (incoming_) {
                    if (off == 0) { inc = new Upload(); inc.Owner = from; incoming_[uid] = inc; }
                    else if (!incoming_.TryGetValue(uid, out inc) || inc.Owner != from || inc.Off != off) err = "偏移量非法";
                }
            }
            if (err == null) {
                try {
                    byte[] data = Crypto.UnB64(Json.S(Json.Get(m, "data")));
                    using (FileStream fs = new FileStream(part, off == 0 ? FileMode.Create : FileMode.Open, FileAccess.Write)) {
                        fs.Seek(off, SeekOrigin.Begin);
                        fs.Write(data, 0, data.Length);
                    }
                    inc.Off = off + data.Length;
                    inc.Tick = Crypto.Now();
                    if (Json.B(Json.Get(m, "eof"))) {
                        lock (incoming_) incoming_.Remove(uid);
                        if (File.Exists(dest)) File.Delete(dest);
                        File.Move(part, dest);
                    }
                } catch (Exception ex) { err = ex.Message; }
            }
            if (err != null) {
                lock (incoming_) incoming_.Remove(uid);
                Emit("拒绝共享写入: " + name + " · " + err);
            }
            Dictionary<string, object> d = Json.Obj();
            d["t"] = "share.putack"; d["uid"] = uid; d["ok"] = err == null; d["err"] = err == null ? string.Empty : err;
            SendTo(from, d);
        }

        void SharesHandle(string from, string t, Dictionary<string, object> m) {
            if (t == "share.list") OnShareList(from, Json.A(Json.Get(m, "list")));
            else if (t == "share.ls") SendTo(from, ListShare(Json.S(Json.Get(m, "sid")), Json.S(Json.Get(m, "rel"))));
            else if (t == "share.get") ServeShare(from, m);
            else if (t == "share.put") OnPut(from, m);
            else if (t == "share.putack") OnPutAck(m);
        }
    }
}
