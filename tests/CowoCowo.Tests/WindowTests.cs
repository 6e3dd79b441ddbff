using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Ls.Tests {
    public class WindowTests {
        static object Field(object o, string name) {
            return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        static void Click(MainForm f, Point p) {
            MethodInfo m = typeof(MainForm).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic);
            m.Invoke(f, new object[] { new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0) });
        }

        // 处理窗口消息直到条件成立
        static bool Pump(Func<bool> cond, int ms) {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < end) {
                Application.DoEvents();
                if (cond()) return true;
                System.Threading.Thread.Sleep(20);
            }
            return cond();
        }

        static bool Listening(int port) {
            try { using (TcpClient c = new TcpClient("127.0.0.1", port)) return true; } catch { return false; }
        }

        [Fact]
        public void SayOptionSendsToLinkedPeer() {
            PeerNode b = Util.Started(Util.Cfg("乙"));
            NodeConfig ca = Util.Cfg("甲");
            ca.NoTray = true;
            ca.Say = "窗口启动广播";
            ca.Join = "127.0.0.1:" + b.TcpPort;
            PeerNode a = Util.Started(ca);
            string got = null;
            b.Chat += delegate(string from, string name, string text, long ts, bool priv, string to, string img, string imgf, string fn, long fs, string fid, string mid) { got = text; };
            MainForm f = Program.Window(a, true);
            try {
                f.Show();
                Assert.True(Pump(delegate { return got == "窗口启动广播"; }, 10000));
                Assert.Equal(SystemSideMini(), ((int)Field(f, "sideW_")));
            } finally { f.Close(); f.Dispose(); b.Stop(); }
        }

        static int SystemSideMini() { return (int)typeof(MainForm).GetField("SideMini", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null); }

        [Fact]
        public void ShareRowButtonsFollowPermissionAndRemove() {
            PeerNode[] p = Util.Pair();
            PeerNode a = p[0], b = p[1];
            NodeConfig ca = a.Config;
            ca.NoTray = true;
            string dir = Path.Combine(Util.TempDir(), "公开");
            Directory.CreateDirectory(dir);
            ShareItem s = a.AddShare(dir, SharePerm.Ro);
            MainForm f = Program.Window(a, false);
            try {
                f.Show();
                typeof(MainForm).GetMethod("ShowTab").Invoke(f, new object[] { 1 });
                Assert.True(Pump(delegate { return b.AllShares().Exists(delegate(ShareItem x) { return x.Id == s.Id; }); }, 6000));
                Pump(delegate { return false; }, 200);
                MethodInfo ops = typeof(MainForm).GetMethod("ShareRowOps", BindingFlags.Instance | BindingFlags.NonPublic);
                object[] args = { 100, false, SharePerm.Wo, null, null, null, null };
                ops.Invoke(f, args);
                Assert.Equal(string.Empty, args[4]);
                Assert.Equal("上传", args[6]);
                args = new object[] { 100, true, SharePerm.Ro, null, null, null, null };
                ops.Invoke(f, args);
                Assert.Equal("只读", args[4]);
                Assert.Equal("移除", args[6]);
                Rectangle body = (Rectangle)Field(f, "bodyR_");
                int rowTop = body.Top + 10 + 24 + 26;
                args = new object[] { rowTop, true, SharePerm.Ro, null, null, null, null };
                ops.Invoke(f, args);
                Rectangle remove = (Rectangle)args[5];
                Click(f, new Point(remove.X + 5, remove.Y + 5));
                Assert.Empty(a.Shares.List());
                Assert.True(Pump(delegate { return !b.AllShares().Exists(delegate(ShareItem x) { return x.Id == s.Id; }); }, 6000));
            } finally { f.Close(); f.Dispose(); b.Stop(); }
        }

        static object Call(object o, string name, params object[] args) {
            return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);
        }

        static MouseEventArgs Left(int x, int y) { return new MouseEventArgs(MouseButtons.Left, 1, x, y, 0); }

        // 无托盘的窗口，已显示
        static MainForm Shown(string name, out PeerNode n) {
            NodeConfig c = Util.Cfg(name);
            c.NoTray = true;
            n = Util.Started(c);
            MainForm f = Program.Window(n, false);
            f.Show();
            Pump(delegate { return false; }, 200);
            return f;
        }

        [Fact]
        public void WheelOverPeerListScrollsItOnChatTab() {
            PeerNode n;
            MainForm f = Shown("滚轮", out n);
            try {
                Call(f, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 5, 200, -120));
                Assert.Equal(40, (int)Field(f, "scrollPeers_"));
                Assert.Equal(0, (int)Field(f, "scrollChat_"));
            } finally { f.Close(); f.Dispose(); n.Stop(); }
        }

        [Fact]
        public void ShotTextMenuPicksTheLargestSize() {
            PeerNode n;
            MainForm f = Shown("截图", out n);
            try {
                Call(f, "StartShot");
                ShotOverlay ov = (ShotOverlay)Field(f, "shotOverlay_");
                Call(ov, "OnMouseDown", Left(100, 100));
                Call(ov, "OnMouseMove", Left(500, 300));
                Call(ov, "OnMouseUp", Left(500, 300));
                Rectangle btn = ((List<Rectangle>)Field(ov, "btns_"))[6];
                Call(ov, "OnMouseDown", Left(btn.X + btn.Width / 2, btn.Y + btn.Height / 2));
                Rectangle menu = (Rectangle)Field(ov, "textMenu_");
                int[] mcl = ShotOverlay.ChipLayout(Localizer.Lang, 0);
                Call(ov, "OnMouseDown", Left(menu.X + mcl[0] + 4 * (mcl[1] + 4) + 5, menu.Y + 6 + 27 + 4 + 10));
                Assert.Equal(4, (int)Field(ov, "textSizeIdx_"));
                Assert.Equal(Rectangle.Empty, (Rectangle)Field(ov, "textMenu_"));
            } finally { f.Close(); f.Dispose(); n.Stop(); }
        }

        [Fact]
        public void CloseHidesToTrayAndExitStopsNode() {
            NodeConfig c = Util.Cfg("托盘");
            PeerNode n = Util.Started(c);
            MainForm f = Program.Window(n, false);
            try {
                f.Show();
                Pump(delegate { return false; }, 200);
                NotifyIcon tray = (NotifyIcon)Field(f, "tray_");
                Assert.NotNull(tray);
                f.Close();
                Pump(delegate { return false; }, 200);
                Assert.False(f.IsDisposed);
                Assert.False(f.Visible);
                Assert.True(Listening(c.TcpPort));
                tray.ContextMenu.MenuItems[2].PerformClick();
                Assert.True(Pump(delegate { return f.IsDisposed || !Listening(c.TcpPort); }, 4000));
                Assert.False(Listening(c.TcpPort));
            } finally { if (!f.IsDisposed) f.Dispose(); n.Stop(); }
        }

        [Fact]
        public void CloseWithoutTrayStopsNode() {
            NodeConfig c = Util.Cfg("无托盘");
            c.NoTray = true;
            PeerNode n = Util.Started(c);
            MainForm f = Program.Window(n, false);
            f.Show();
            Pump(delegate { return false; }, 200);
            f.Close();
            Assert.True(Pump(delegate { return !Listening(c.TcpPort); }, 4000));
            n.Stop();
        }
    }
}
