using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace Ls.Tests {
    public class FileTests {
        static string Src(string name, int size) {
            string p = Path.Combine(Util.TempDir(), name);
            byte[] b = new byte[size];
            new Random(size).NextBytes(b);
            File.WriteAllBytes(p, b);
            return p;
        }

        static bool SameFile(string a, string b) {
            return File.Exists(b) && Crypto.Sha1File(a) == Crypto.Sha1File(b);
        }

        // 收件人记下收到的附件：fid → 文件名 / 大小
        static Dictionary<string, long> Inbox(PeerNode n) {
            Dictionary<string, long> d = new Dictionary<string, long>();
            n.Chat += delegate(string from, string name, string text, long ts, bool priv, string to, string img, string imgf, string fn, long fs, string fid, string mid) {
                if (fid.Length > 0 && from != n.Id) lock (d) d[fid] = fs;
            };
            return d;
        }

        [Fact]
        public void ShareDownloadAndUnshare() {
            PeerNode[] p = Util.Pair();
            PeerNode a = p[0], b = p[1];
            try {
                string src = Src("站点配置.bin", 170000);
                long last = -1;
                b.Progress += delegate(string key, long done, long total) { last = done; };
                FileMeta m = a.ShareFile(src);
                Assert.True(Util.Wait(delegate { return b.Files.Get(m.Fid) != null; }, 4000));
                b.RequestDownload(m.Fid);
                string dst = Path.Combine(Path.Combine(b.Config.DataDir, "downloads"), "站点配置.bin");
                Assert.True(Util.Wait(delegate { return last == 170000; }, 10000));
                Assert.True(SameFile(src, dst));
                Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(dst), "*.part"));
                Assert.True(a.UnshareFile(m.Fid));
                Assert.True(File.Exists(src));
                Assert.False(File.Exists(Path.Combine(Path.Combine(a.Config.DataDir, "shared"), m.Fid)));
                Assert.True(Util.Wait(delegate { return b.Files.Get(m.Fid) == null; }, 4000));
                Assert.False(a.UnshareFile(m.Fid));
            } finally { a.Stop(); b.Stop(); }
        }

        [Fact]
        public void ImageMessageStoresOriginalBeforeChat() {
            PeerNode[] p = Util.Pair();
            PeerNode a = p[0], b = p[1];
            try {
                byte[] png;
                using (Bitmap bmp = new Bitmap(32, 20)) using (MemoryStream ms = new MemoryStream()) { bmp.Save(ms, ImageFormat.Png); png = ms.ToArray(); }
                byte[] thumb = new byte[100];
                long stored = -1; string file = null, inline = null;
                b.Chat += delegate(string from, string name, string text, long ts, bool priv, string to, string img, string imgf, string fn, long fs, string fid, string mid) {
                    file = imgf; inline = img;
                    string path = b.ImagePath(imgf);
                    stored = path.Length > 0 ? new FileInfo(path).Length : 0;
                };
                Assert.NotEqual(string.Empty, a.SendImage(png, ".png", thumb, "图.png", string.Empty));
                Assert.True(Util.Wait(delegate { return file != null; }, 5000));
                Assert.Equal(png.Length, stored);
                Assert.EndsWith(".png", file);
                Assert.Equal(Crypto.B64(thumb), inline);
                Assert.Empty(b.Files.List());
                Assert.Equal(string.Empty, a.SendImage(png, ".png", new byte[97 * 1024], "x.png", string.Empty));
                Assert.Equal(string.Empty, a.SendImage(new byte[4 * 1024 * 1024 + 1], ".png", thumb, "y.png", string.Empty));
                b.PruneImages(null);
                Assert.Equal(string.Empty, b.ImagePath(file));
            } finally { a.Stop(); b.Stop(); }
        }

        [Fact]
        public void ChatFileSentAndDownloadedWithReceipts() {
            PeerNode[] p = Util.Pair();
            PeerNode a = p[0], b = p[1];
            try {
                Dictionary<string, long> inbox = Inbox(b);
                List<string> stages = new List<string>();
                a.FStat += delegate(string fid, string from, long off, long size, bool done) {
                    lock (stages) stages.Add(done ? "done" : off < 0 ? "known" : "off");
                };
                string src = Src("报告.bin", 150000);
                Assert.NotEqual(string.Empty, a.SendChatFile(src, b.Id));
                Assert.True(Util.Wait(delegate { lock (inbox) return inbox.Count == 1; }, 5000));
                string fid = new List<string>(inbox.Keys)[0];
                Assert.Equal(src, a.SentFile(fid).Path);
                Assert.True(b.DownloadChatFile(a.Id, fid, "报告.bin", 150000));
                Assert.True(Util.Wait(delegate { lock (stages) return stages.Contains("done"); }, 8000));
                Assert.True(SameFile(src, Path.Combine(Path.Combine(b.Config.DataDir, "downloads"), "报告.bin")));
                lock (stages) {
                    Assert.Equal("known", stages[0]);
                    Assert.True(stages.IndexOf("off") > 0 && stages.IndexOf("off") < stages.IndexOf("done"));
                }
                Assert.Equal(string.Empty, a.SendChatFile(src + ".missing", b.Id));
            } finally { a.Stop(); b.Stop(); }
        }

        [Fact]
        public void MissingSourceKeepsPartAndLeavesNoFile() {
            PeerNode[] p = Util.Pair();
            PeerNode a = p[0], b = p[1];
            try {
                Dictionary<string, long> inbox = Inbox(b);
                string src = Src("消失.bin", 1000);
                a.SendChatFile(src, b.Id);
                Assert.True(Util.Wait(delegate { lock (inbox) return inbox.Count == 1; }, 5000));
                string fid = new List<string>(inbox.Keys)[0];
                File.Delete(src);
                Assert.True(b.DownloadChatFile(a.Id, fid, "消失.bin", 1000));
                Assert.True(Util.Wait(delegate { return !b.IsChatDownloading(fid); }, 5000));
                string dl = Path.Combine(b.Config.DataDir, "downloads");
                Assert.False(File.Exists(Path.Combine(dl, "消失.bin")));
                Assert.Single(Directory.GetFiles(dl, "消失.bin*.part"));
            } finally { a.Stop(); b.Stop(); }
        }

        [Fact]
        public void DownloadResumesFromKeptOffset() {
            PeerNode[] p = Util.Pair();
            PeerNode a = p[0], b = p[1];
            try {
                Dictionary<string, long> inbox = Inbox(b);
                string src = Src("续传.bin", 300000);
                a.SendChatFile(src, b.Id);
                Assert.True(Util.Wait(delegate { lock (inbox) return inbox.Count == 1; }, 5000));
                string fid = new List<string>(inbox.Keys)[0];
                PartStore ps = new PartStore(b.Config.DataDir);
                PartItem part = ps.Begin(PeerNode.ChatFileKey(fid), "续传.bin", 300000);
                File.WriteAllBytes(part.Path, new byte[100000]);
                ps.Update(PeerNode.ChatFileKey(fid), 100000);
                ps.Save();
                b.ReloadPartialDownloads();
                Assert.Equal(100000, b.PartialOffset(PeerNode.ChatFileKey(fid)));
                Assert.True(b.DownloadChatFile(a.Id, fid, "续传.bin", 300000));
                string dst = Path.Combine(Path.Combine(b.Config.DataDir, "downloads"), "续传.bin");
                Assert.True(Util.Wait(delegate { return File.Exists(dst); }, 8000));
                byte[] got = File.ReadAllBytes(dst), want = File.ReadAllBytes(src);
                Assert.Equal(want.Length, got.Length);
                for (int i = 0; i < 100000; i++) Assert.Equal(0, got[i]);
                for (int i = 100000; i < want.Length; i++) Assert.Equal(want[i], got[i]);
                Assert.Equal(0, b.PartialOffset(PeerNode.ChatFileKey(fid)));
            } finally { a.Stop(); b.Stop(); }
        }

        [Fact]
        public void PauseStopsGrowthAndSecondRequestIsRefused() {
            PeerNode[] p = Util.Pair();
            PeerNode a = p[0], b = p[1];
            try {
                Dictionary<string, long> inbox = Inbox(b);
                string src = Src("大文件.bin", 16 * 1024 * 1024);
                a.SendChatFile(src, b.Id);
                Assert.True(Util.Wait(delegate { lock (inbox) return inbox.Count == 1; }, 5000));
                string fid = new List<string>(inbox.Keys)[0];
                string key = PeerNode.ChatFileKey(fid);
                Assert.True(b.DownloadChatFile(a.Id, fid, "大文件.bin", 16 * 1024 * 1024));
                Assert.False(b.DownloadChatFile(a.Id, fid, "大文件.bin", 16 * 1024 * 1024));
                Assert.True(Util.Wait(delegate { return b.PartialOffset(key) > 256 * 1024; }, 8000));
                Assert.True(b.PauseChatFile(fid));
                Assert.False(b.IsChatDownloading(fid));
                long off = b.PartialOffset(key);
                System.Threading.Thread.Sleep(400);
                Assert.Equal(off, b.PartialOffset(key));
                Assert.False(b.PauseChatFile(fid));
                Assert.True(b.DownloadChatFile(a.Id, fid, "大文件.bin", 16 * 1024 * 1024));
                string dst = Path.Combine(Path.Combine(b.Config.DataDir, "downloads"), "大文件.bin");
                Assert.True(Util.Wait(delegate { return File.Exists(dst); }, 30000));
                Assert.True(SameFile(src, dst));
            } finally { a.Stop(); b.Stop(); }
        }
    }
}
