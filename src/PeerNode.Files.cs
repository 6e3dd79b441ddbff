using System;
using System.Collections.Generic;
using System.IO;

namespace Ls {
    /// <summary>共享文件（FileStore）、聊天图片、聊天文件，以及三者共用的分块断点下载。</summary>
    public partial class PeerNode {
        const int Chunk = 65536;
        FileStore files_;
        OutboxStore outbox_;
        PartStore parts_;
        readonly Dictionary<string, DownloadTask> downloads_ = new Dictionary<string, DownloadTask>();

        public event ProgressHandler Progress;
        public event FStatHandler FStat;

        public FileStore Files { get { return files_; } }

        void InitStores() {
            files_ = new FileStore(cfg_.DataDir);
            files_.Changed += delegate { FireChanged(); };
            outbox_ = new OutboxStore(cfg_.DataDir);
            parts_ = new PartStore(cfg_.DataDir);
            shares_ = new ShareStore(cfg_.DataDir);
        }

        string Dir(string sub) {
            string d = Path.Combine(cfg_.DataDir, sub);
            Directory.CreateDirectory(d);
            return d;
        }

        // ---------------- 共享文件 ----------------
        public FileMeta ShareFile(string path) {
            FileMeta m = files_.AddLocal(path, id_, Host, cfg_.TcpPort);
            if (m == null) { Emit("共享失败（文件不存在或无法读取）: " + path); return null; }
            Emit("已共享: " + m.Name);
            Dictionary<string, object> d = m.Public();
            d["t"] = "file.meta";
            Broadcast(d);
            return m;
        }

        public bool UnshareFile(string fid) {
            FileMeta m = files_.Get(fid);
            if (m == null || m.OwnerId != id_ || !files_.RemoveLocal(fid)) return false;
            Dictionary<string, object> d = Json.Obj();
            d["t"] = "file.rm";
            d["fid"] = fid;
            Broadcast(d);
            Emit("已取消共享: " + m.Name + "（原文件保留）");
            return true;
        }

        public void RequestDownload(string fid) {
            FileMeta m = files_.Get(fid);
            if (m == null) return;
            if (m.OwnerId == id_) { Emit("文件已在本机: " + m.Name); return; }
            DownloadTask t = new DownloadTask();
            t.Fid = fid; t.Owner = m.OwnerId; t.Size = m.Size; t.Show = m.Name;
            StartDownload(t);
        }

        void FilesHello(Dictionary<string, object> hello) {
            List<object> a = Json.Arr();
            List<FileMeta> l = files_.List();
            for (int i = 0; i < l.Count; i++) if (l[i].OwnerId == id_) a.Add(l[i].Public());
            hello["files"] = a;
        }

        void FilesOnHello(PeerInfo p, Dictionary<string, object> m) {
            List<object> a = Json.A(Json.Get(m, "files"));
            for (int i = 0; a != null && i < a.Count; i++) {
                FileMeta f = FileMeta.From(Json.O(a[i]));
                if (f != null && f.OwnerId == p.Id) files_.Put(f);
            }
        }

        // ---------------- 聊天图片 ----------------
        public static string SniffExt(byte[] b) {
            if (b != null && b.Length >= 4 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "png";
            if (b != null && b.Length >= 3 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46) return "gif";
            if (b != null && b.Length >= 2 && b[0] == 0x42 && b[1] == 0x4D) return "bmp";
            return "jpg";
        }

        public string SaveImageFile(byte[] data, string ext) {
            string name = Crypto.Id() + "." + SniffExt(data);
            File.WriteAllBytes(Path.Combine(Dir("images"), name), data);
            return name;
        }

        public string ImagePath(string imgFile) {
            if (string.IsNullOrEmpty(imgFile)) return string.Empty;
            string p = Path.Combine(Dir("images"), Crypto.SafeName(Path.GetFileName(imgFile)));
            return File.Exists(p) ? p : string.Empty;
        }

        public string SaveImageCopy(string imgFile, string name) {
            string src = ImagePath(imgFile);
            if (src.Length == 0) return string.Empty;
            try {
                string dest = Path.Combine(Dir("downloads"), Crypto.SafeName(name));
                File.Copy(src, dest, true);
                return dest;
            } catch { return string.Empty; }
        }

        public void PruneImages(List<string> keep) {
            try {
                string[] all = Directory.GetFiles(Dir("images"));
                for (int i = 0; i < all.Length; i++)
                    if (keep == null || !keep.Contains(Path.GetFileName(all[i]))) File.Delete(all[i]);
            } catch { }
        }

        /// <summary>图片消息：缩略图内嵌、原图随行（各自有上限）；返回 mid，拒绝时返回空串。</summary>
        public string SendImage(byte[] data, string ext, byte[] thumb, string fname, string to) {
            if (thumb == null || thumb.Length > 96 * 1024) { Emit("图片过大，缩略图超过 96 KB，已放弃发送"); return string.Empty; }
            if (data == null || data.Length > 4 * 1024 * 1024) { Emit("原图超过 4 MB，已放弃发送（可先压缩）"); return string.Empty; }
            Dictionary<string, object> m = ChatMsg(string.Empty, to);
            m["img"] = Crypto.B64(thumb);
            m["imgf"] = SaveImageFile(data, ext);
            m["imgd"] = Crypto.B64(data);
            m["fnm"] = fname == null ? string.Empty : fname;
            m["fsz"] = (long)data.Length;
            Post(m);
            return Json.S(m["mid"]);
        }

        // ---------------- 聊天文件 ----------------
        public static string ChatFileKey(string fid) { return "cf:" + fid; }

        public string SendChatFile(string path, string to) {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { Emit("发送文件失败: 文件不存在 " + path); return string.Empty; }
            OutboxItem it = new OutboxItem();
            it.Id = Crypto.Id(); it.Path = path; it.Name = Path.GetFileName(path); it.Ts = Crypto.Now();
            try { it.Size = new FileInfo(path).Length; } catch (Exception ex) { Emit("发送文件失败: " + ex.Message); return string.Empty; }
            if (!outbox_.Add(it)) { Emit("发送文件失败: 无法登记文件出处"); return string.Empty; }
            Dictionary<string, object> m = ChatMsg(string.Empty, to);
            m["fid"] = it.Id;
            m["fnm"] = it.Name;
            m["fsz"] = it.Size;
            Post(m);
            return Json.S(m["mid"]);
        }

        public OutboxItem SentFile(string fid) { return outbox_.Find(fid); }

        public bool DownloadChatFile(string from, string fid, string name, long size) {
            DownloadTask t = new DownloadTask();
            t.Fid = ChatFileKey(fid); t.Owner = from; t.Size = size; t.Show = name;
            return StartDownload(t);
        }

        public bool PauseChatFile(string fid) {
            DownloadTask t = Take(ChatFileKey(fid));
            if (t == null) return false;
            lock (t) {
                Close(t);
                Emit("已暂停下载（已收 " + Crypto.Size(t.Off) + "），点击文件片可继续: " + t.Show);
            }
            return true;
        }

        public bool IsChatDownloading(string fid) { lock (downloads_) return downloads_.ContainsKey(ChatFileKey(fid)); }

        public long PartialOffset(string key) { return parts_.Offset(key); }

        public void ReloadPartialDownloads() { parts_.Reload(); }

        /// <summary>收到图片原图先落盘再出 Chat；收到文件消息即回「已知晓」(off = -1)。</summary>
        void FilesOnChat(string from, Dictionary<string, object> m) {
            string imgd = Json.S(Json.Get(m, "imgd"));
            if (imgd.Length > 0) {
                string name = Crypto.SafeName(Path.GetFileName(Json.S(Json.Get(m, "imgf"))));
                try { File.WriteAllBytes(Path.Combine(Dir("images"), name), Crypto.UnB64(imgd)); } catch { }
                m["imgf"] = name;
            }
            string fid = Json.S(Json.Get(m, "fid"));
            if (fid.Length > 0) SendFStat(from, fid, -1, Json.L(Json.Get(m, "fsz")), false);
        }

        void SendFStat(string to, string fid, long off, long size, bool done) {
            Dictionary<string, object> d = Json.Obj();
            d["t"] = "fstat"; d["fid"] = fid; d["off"] = off; d["size"] = size; d["done"] = done;
            SendTo(to, d);
        }

        void RaiseFStat(string fid, string from, long off, long size, bool done) {
            FStatHandler h = FStat;
            if (h != null) h(fid, from, off, size, done);
        }

        // ---------------- 分块下载（请求方） ----------------
        // 种类由 key 决定："cf:" 聊天文件、"sh:" 共享文件夹、其余为共享文件 fid。
        static int Kind(string key) { return key.StartsWith("cf:") ? 1 : key.StartsWith("sh:") ? 2 : 0; }
        static readonly string[] KindGet = { "file.get", "cf.get", "share.get" };
        static readonly string[] StartLog = { "开始下载: ", "开始下载聊天文件: ", "开始下载共享文件: " };
        static readonly string[] ResumeLog = { "继续下载（", "继续下载聊天文件（", "继续下载共享文件（" };
        static readonly string[] WholeLog = { "文件已完整（沿用上次进度）: ", "聊天文件已完整（沿用上次进度）: ", "共享文件已完整（沿用上次进度）: " };
        static readonly string[] DoneLog = { "下载完成: ", "聊天文件下载完成: ", "共享下载完成: " };

        /// <summary>开始或续传一个下载；同 key 正在下载、对端未连接或建不了 .part 时返回 false。</summary>
        bool StartDownload(DownloadTask t) {
            lock (downloads_) if (downloads_.ContainsKey(t.Fid)) return false;
            if (LinkTo(t.Owner) == null) return false;
            PartItem p = parts_.Get(t.Fid);
            long off = 0;
            if (p != null && p.Size == t.Size && File.Exists(p.Path)) off = Math.Min(p.Off, new FileInfo(p.Path).Length);
            else p = parts_.Begin(t.Fid, t.Show, t.Size);
            if (p == null) { Emit("无法建立下载临时文件: " + t.Show); return false; }
            try {
                t.Out = new FileStream(p.Path, FileMode.Open, FileAccess.Write, FileShare.Read);
                t.Out.SetLength(off);
                t.Out.Seek(off, SeekOrigin.Begin);
            } catch (Exception ex) { Emit("无法写入下载文件: " + ex.Message); return false; }
            t.Path = p.Path; t.Off = off; t.StartTick = t.LastTick = Crypto.Now();
            lock (downloads_) {
                if (downloads_.ContainsKey(t.Fid)) { t.Out.Close(); return false; }
                downloads_[t.Fid] = t;
            }
            int k = Kind(t.Fid);
            if (off >= t.Size) { Emit(WholeLog[k] + t.Show); lock (t) Complete(t); return true; }
            Emit(off > 0 ? ResumeLog[k] + Crypto.Size(off) + "）: " + t.Show : StartLog[k] + t.Show);
            Ask(t);
            return true;
        }

        void Ask(DownloadTask t) {
            Dictionary<string, object> d = Json.Obj();
            d["t"] = KindGet[Kind(t.Fid)];
            d["key"] = t.Fid;
            d["fid"] = t.Fid.StartsWith("cf:") ? t.Fid.Substring(3) : t.Fid;
            d["sid"] = t.Sid;
            d["rel"] = t.Rel;
            d["off"] = t.Off;
            t.LastTick = Crypto.Now();
            if (!SendTo(t.Owner, d)) Fail(t, "对端已不可读或已中断");
        }

        DownloadTask Take(string key) {
            lock (downloads_) {
                DownloadTask t;
                if (!downloads_.TryGetValue(key, out t)) return null;
                downloads_.Remove(key);
                return t;
            }
        }

        void Close(DownloadTask t) {
            if (t.Out == null) return;
            try { t.Out.Close(); } catch { }
            t.Out = null;
            parts_.Update(t.Fid, t.Off);
            parts_.Save();
        }

        void Fail(DownloadTask t, string why) {
            if (Take(t.Fid) != t) return;
            lock (t) Close(t);
            Emit("下载中断（" + why + "），已保留进度 " + Crypto.Size(t.Off) + "，可稍后继续: " + t.Show);
        }

        void OnChunk(string from, Dictionary<string, object> m) {
            DownloadTask t;
            lock (downloads_) if (!downloads_.TryGetValue(Json.S(Json.Get(m, "key")), out t) || t.Owner != from) return;
            lock (t) {
                if (t.Out == null || Json.L(Json.Get(m, "off")) != t.Off) return;
                byte[] data = Crypto.UnB64(Json.S(Json.Get(m, "data")));
                if (!Json.B(Json.Get(m, "ok")) || (data.Length == 0 && t.Off < t.Size)) {
                    string why = Json.S(Json.Get(m, "err"));
                    Fail(t, why.Length > 0 ? why : "对端已不可读或已中断");
                    return;
                }
                try { t.Out.Write(data, 0, data.Length); } catch (Exception ex) { Fail(t, "写文件失败: " + ex.Message); return; }
                t.Off += data.Length;
                t.LastTick = Crypto.Now();
                t.Retries = 0;
                parts_.Update(t.Fid, t.Off);
                if (t.Off >= t.Size) { Complete(t); return; }
                ProgressHandler h = Progress;
                if (h != null) h(t.Fid, t.Off, t.Size);
            }
            Ask(t);
        }

        /// <summary>收尾：先摘掉“下载中”状态，再以展示名落盘，最后一次 Progress 在成品就位后才发。</summary>
        void Complete(DownloadTask t) {
            try { t.Out.Flush(); t.Out.Close(); } catch { }
            t.Out = null;
            Take(t.Fid);
            int k = Kind(t.Fid);
            if (k == 0) {
                FileMeta m = files_.Get(t.Fid);
                string sha = string.Empty;
                try { sha = Crypto.Sha1File(t.Path); } catch { }
                if (m != null && m.Sha1.Length > 0 && sha != m.Sha1) {
                    parts_.Drop(t.Fid);
                    Emit("下载失败（SHA-1 校验不一致）: " + t.Show);
                    return;
                }
            }
            string final = parts_.Finish(t.Fid, t.Show);
            if (final.Length == 0) { Emit("写文件失败: " + t.Show); return; }
            if (k == 1) SendFStat(t.Owner, t.Fid.Substring(3), t.Size, t.Size, true);
            Emit(DoneLog[k] + t.Show);
            ProgressHandler h = Progress;
            if (h != null) h(t.Fid, t.Size, t.Size);
        }

        void DownloadsOf(string peerId) {
            List<DownloadTask> l = new List<DownloadTask>();
            lock (downloads_) foreach (DownloadTask t in downloads_.Values) if (t.Owner == peerId) l.Add(t);
            for (int i = 0; i < l.Count; i++) Fail(l[i], "对端已不可读或已中断");
        }

        /// <summary>对端久无回应：重发请求两次，仍无回应则中断并保留进度。</summary>
        void CheckDownloads() {
            List<DownloadTask> l = new List<DownloadTask>();
            lock (downloads_) foreach (DownloadTask t in downloads_.Values) if (Crypto.Now() - t.LastTick > 15000) l.Add(t);
            for (int i = 0; i < l.Count; i++) {
                if (l[i].Retries++ < 2) { Emit("等待对端响应，正在重试下载: " + l[i].Show); Ask(l[i]); }
                else Fail(l[i], "等待对端响应超时");
            }
        }

        // ---------------- 分块下载（提供方） ----------------
        void Serve(string to, Dictionary<string, object> req, byte[] data, long size, string err) {
            Dictionary<string, object> d = Json.Obj();
            string t = Json.S(Json.Get(req, "t"));
            d["t"] = t.Substring(0, t.Length - 4) + ".chunk";
            d["key"] = Json.S(Json.Get(req, "key"));
            d["off"] = Json.L(Json.Get(req, "off"));
            d["ok"] = data != null;
            d["size"] = size;
            d["data"] = data == null ? string.Empty : Crypto.B64(data);
            if (data == null) d["err"] = err;
            SendTo(to, d);
        }

        void FilesHandle(string from, string t, Dictionary<string, object> m) {
            string fid = Json.S(Json.Get(m, "fid"));
            long off = Json.L(Json.Get(m, "off"));
            if (t == "file.meta") {
                FileMeta f = FileMeta.From(m);
                if (f != null && f.OwnerId == from) files_.Put(f);
            } else if (t == "file.rm") {
                FileMeta f = files_.Get(fid);
                if (f != null && f.OwnerId == from) files_.Remove(fid);
            } else if (t == "file.get") {
                FileMeta f = files_.Get(fid);
                Serve(from, m, f == null ? null : files_.Read(fid, off, Chunk), f == null ? 0 : f.Size, "对端已不可读或已中断");
            } else if (t == "cf.get") {
                OutboxItem it = outbox_.Find(fid);
                byte[] data = it == null ? null : FileStore.ReadFileChunk(it.Path, off, Chunk);
                if (data == null) Emit("聊天文件已不存在，无法提供下载: " + (it == null ? fid : it.Name));
                else RaiseFStat(fid, from, off, it.Size, false);
                Serve(from, m, data, it == null ? 0 : it.Size, "发送端已不存在或已中断");
            } else if (t == "fstat") {
                RaiseFStat(fid, from, off, Json.L(Json.Get(m, "size")), Json.B(Json.Get(m, "done")));
            } else if (t.EndsWith(".chunk")) OnChunk(from, m);
        }
    }
}
