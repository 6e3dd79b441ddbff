using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

namespace Ls.Tests {
    public class RdTests {
        [Fact]
        public void DenyThenStreamThenWithdraw() {
            PeerNode[] p = Util.Pair();
            PeerNode a = p[0], b = p[1];
            try {
                int frames = 0, denied = 0, fw = 0, decoded = 0;
                List<string> atB = new List<string>();
                a.Frame += delegate(string from, byte[] jpeg, int w, int h, int sw, int sh) {
                    using (Image img = Image.FromStream(new MemoryStream(jpeg))) decoded = img.Width;
                    fw = w; frames++;
                };
                a.RdDenied += delegate(string from) { if (from == b.Id) denied++; };
                b.Message += delegate(Dictionary<string, object> m) {
                    string t = Json.S(Json.Get(m, "t"));
                    if (t == "rd.input" || t == "rd.key") lock (atB) atB.Add(t + ":" + Json.I(Json.Get(m, "k")) + Json.S(Json.Get(m, "text")) + Json.I(Json.Get(m, "key")));
                };
                a.RequestFrame(b.Id);
                Assert.True(Util.Wait(delegate { return denied == 1; }, 4000));
                System.Threading.Thread.Sleep(300);
                Assert.Equal(0, frames);

                b.SetAllowRd(true);
                NodeConfig back = new NodeConfig();
                Prefs.Load(back, b.Config.DataDir, false, false);
                Assert.True(back.AllowRd);
                a.RequestFrame(b.Id);
                Assert.True(Util.Wait(delegate { return frames >= 3; }, 6000));
                Assert.Equal(fw, decoded);

                a.SendInput(b.Id, 10, 20, 5, 0);
                a.SendInput(b.Id, 30, 40, 0, 0);
                a.SendInput(b.Id, 30, 40, 6, 0);
                a.SendRdText(b.Id, "你好");
                a.SendRdKey(b.Id, 0x11, 0);
                Assert.True(Util.Wait(delegate { lock (atB) return atB.Count == 5; }, 4000));
                Assert.Equal("rd.input:50,rd.input:00,rd.input:60,rd.key:0你好0,rd.key:017", string.Join(",", atB.ToArray()));

                b.SetAllowRd(false);
                Assert.True(Util.Wait(delegate { return denied == 2; }, 4000));
                System.Threading.Thread.Sleep(300);
                int seen = frames;
                System.Threading.Thread.Sleep(700);
                Assert.True(frames - seen <= 1);
                a.RequestFrame(b.Id);
                Assert.True(Util.Wait(delegate { return denied == 3; }, 4000));
            } finally { a.Stop(); b.Stop(); }
        }

        [Fact]
        public void GeometryAndClamping() {
            Assert.Equal(new Rectangle(8, 79, 784, 441), Rd.Dest(new Rectangle(0, 0, 800, 600), 1280, 720));
            Assert.Equal(Rd.Dest(new Rectangle(0, 0, 800, 600), 1280, 720), Rd.ScaledDest(new Rectangle(0, 0, 800, 600), 1280, 720, 0));
            Assert.Equal(new Rectangle(-240, -60, 1280, 720), Rd.ScaledDest(new Rectangle(0, 0, 800, 600), 1280, 720, 100));
            Assert.Equal(new Rectangle(80, 120, 640, 360), Rd.ScaledDest(new Rectangle(0, 0, 800, 600), 1280, 720, 50));
            Rectangle peer = Rd.PeerDest(new Rectangle(16, 46, 640, 360), 1280, 822, 1400, 900);
            Assert.Equal(new Rectangle(-364, -224, 1400, 900), peer);
            Assert.Equal(new Point(700, 450), Rd.ToRemote(new Point(peer.X + 700, peer.Y + 450), peer, 1280, 822, 1400, 900));
            Rectangle d = new Rectangle(100, 50, 640, 360);
            Assert.Equal(new Point(960, 540), Rd.ToRemote(new Point(420, 230), d, 1280, 720, 1920, 1080));
            Assert.Equal(new Point(0, 0), Rd.ToRemote(new Point(-50, -50), d, 1280, 720, 1920, 1080));
            Point far = Rd.ToRemote(new Point(5000, 5000), d, 1280, 720, 1920, 1080);
            Assert.True(far.X == 1918 && far.Y == 1078);
        }

        [Fact]
        public void EncodeKeepsFullSize() {
            int w, h;
            using (Bitmap big = new Bitmap(1920, 1080)) {
                byte[] jpg = Rd.Encode(big, out w, out h);
                Assert.Equal(1920, w);
                Assert.Equal(1080, h);
                using (Image img = Image.FromStream(new MemoryStream(jpg))) Assert.Equal(new Size(1920, 1080), img.Size);
            }
            Assert.Null(Rd.Encode(null, out w, out h));
            Assert.Equal(0, w);
        }
    }
}
