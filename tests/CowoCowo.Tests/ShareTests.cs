using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace Ls.Tests {
    public class ShareTests {
        // 收集某节点收到的 share.files 回应：sid|ok|条目数
        static List<string> Listings(PeerNode n) {
            List<string> l = new List<string>();
            n.Message += delegate(Dictionary<string, object> m) {
                if (Json.S(Json.Get(m, "t")) != "share.files") return;
                List<object> f = Json.A(Json.Get(m, "files"));
                lock (l) l.Add(Json.S(Json.Get(m, "sid")) + "|" + Json.B(Json.Get(m, "ok")) + "|" + (f == null ? 0 : f.Count));
            };
            return l;
        }

        static string Folder() {
            string d = Path.Combine(Util.TempDir(), "pub");
            Directory.CreateDirectory(Path.Combine(d, "子目录"));
            File.WriteAllText(Path.Combine(d, "说明.txt"), "共享测试内容", Encoding.UTF8);
            File.WriteAllBytes(Path.Combine(Path.Combine(d, "子目录"), "深层文档.bin"), new byte[70000]);
            return d;
        }

        static bool Has(List<string> l, string s) { lock (l) return l.Contains(s); }

        [Fact]
        public void AnnounceAndBrowse() {
            PeerNode[] p = Util.Pair();
            PeerNode a = p[0], b = p[1];
            try {
                ShareItem s = a.AddShare(Folder(), SharePerm.Ro);
                Assert.Equal("pub", s.Name);
                Assert.Null(a.AddShare(Path.Combine(Util.TempDir(), "无"), SharePerm.Ro));
                Assert.True(Util.Wait(delegate { return b.AllShares().Exists(delegate(ShareItem x) { return x.Id == s.Id && x.OwnerId == a.Id; }); }, 6000));
                List<string> atB = Listings(b), atA = Listings(a);
                b.BrowseShare(a.Id, s.Id, string.Empty);
                Assert.True(Util.Wait(delegate { return Has(atB, s.Id + "|True|2"); }, 6000));
                b.BrowseShare(a.Id, s.Id, "子目录");
                Assert.True(Util.Wait(delegate { return Has(atB, s.Id + "|True|1"); }, 6000));
                a.BrowseShare(a.Id, s.Id, string.Empty);
                Assert.True(Has(atA, s.Id + "|True|2"));
            } finally { a.Stop(); b.Stop(); }
        }

        [Fact]
        public void DownloadFromShareLandsUnderShowName() {
            PeerNode[] p = Util.Pair();
            PeerNode a = p[0], b = p[1];
            try {
                string dir = Folder();
                ShareItem s = a.AddShare(dir, SharePerm.Ro);
                long last = 0;
                b.Progress += delegate(string key, long done, long total) { if (key == PeerNode.ShareKey(s.Id, "子目录/深层文档.bin")) last = done; };
                Assert.True(b.DownloadFromShare(a.Id, s.Id, "子目录/深层文档.bin", 70000, "深层文档.bin"));
                Assert.True(Util.Wait(delegate { return last == 70000; }, 8000));
                string dl = Path.Combine(b.Config.DataDir, "downloads");
                Assert.Equal(70000, new FileInfo(Path.Combine(dl, "深层文档.bin")).Length);
                Assert.Empty(Directory.GetFiles(dl, "*.part"));
                Assert.False(File.Exists(Path.Combine(dl, "子目录_深层文档.bin")));
            } finally { a.Stop(); b.Stop(); }
        }

        [Fact]
        public void UploadToReadWriteShare() {
            PeerNode[] p = Util.Pair();
            PeerNode a = p[0], b = p[1];
            try {
                string dir = Folder();
                ShareItem s = a.AddShare(dir, SharePerm.Rw);
                string up = Path.Combine(Util.TempDir(), "上传报告.bin");
                File.WriteAllBytes(up, new byte[100000]);
                b.UploadToShare(a.Id, s.Id, up);
                string dst = Path.Combine(dir, "上传报告.bin");
                Assert.True(Util.Wait(delegate { return File.Exists(dst); }, 8000));
                Assert.Equal(100000, new FileInfo(dst).Length);
                Assert.False(File.Exists(dst + ".part"));
            } finally { a.Stop(); b.Stop(); }
        }

        [Fact]
        public void PermissionsAndEscapingPathsAreRefused() {
            PeerNode[] p = Util.Pair();
            PeerNode a = p[0], b = p[1];
            try {
                string dir = Folder();
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(dir), "秘密.txt"), "secret");
                ShareItem s = a.AddShare(dir, SharePerm.Ro);
                List<string> atB = Listings(b);
                List<string> logs = new List<string>();
                b.Log += delegate(string t) { lock (logs) logs.Add(t); };

                string up = Path.Combine(Util.TempDir(), "不许.txt");
                File.WriteAllText(up, "x");
                b.UploadToShare(a.Id, s.Id, up);
                Assert.True(Util.Wait(delegate { lock (logs) return logs.Contains("共享上传失败（对端拒绝）: 共享为只读，拒绝写入"); }, 6000));
                Assert.False(File.Exists(Path.Combine(dir, "不许.txt")));

                foreach (string bad in new string[] { "..", "../", "子目录/../..", "/etc", "C:/Windows" }) {
                    b.BrowseShare(a.Id, s.Id, bad);
                }
                Assert.True(Util.Wait(delegate { lock (atB) return atB.Count == 5; }, 6000));
                lock (atB) foreach (string r in atB) Assert.Equal(s.Id + "|False|0", r);

                Assert.True(b.DownloadFromShare(a.Id, s.Id, "../秘密.txt", 6, "秘密.txt"));
                Assert.True(Util.Wait(delegate { lock (logs) return logs.Exists(delegate(string t) { return t.StartsWith("下载中断（非法路径）"); }); }, 6000));
                Assert.False(File.Exists(Path.Combine(Path.Combine(b.Config.DataDir, "downloads"), "秘密.txt")));

                a.SetSharePerm(s.Id, SharePerm.Wo);
                lock (atB) atB.Clear();
                b.BrowseShare(a.Id, s.Id, string.Empty);
                Assert.True(Util.Wait(delegate { return Has(atB, s.Id + "|False|0"); }, 6000));

                a.RemoveShare(s.Id);
                Assert.True(Util.Wait(delegate { return !b.AllShares().Exists(delegate(ShareItem x) { return x.Id == s.Id; }); }, 6000));
            } finally { a.Stop(); b.Stop(); }
        }
    }
}
