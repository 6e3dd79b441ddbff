using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Ls {
    /// <summary>远程桌面：许可、推帧、输入回放（回放经 user32，仅 Windows 可用）。</summary>
    public partial class PeerNode {
        readonly Dictionary<string, bool> watchers_ = new Dictionary<string, bool>();

        public event FrameHandler Frame;
        public event LogHandler RdDenied;

        public bool AllowRd { get { return cfg_.AllowRd; } }

        public void SetAllowRd(bool on) {
            cfg_.AllowRd = on;
            SavePrefs();
            Emit(on ? "远程桌面许可已开启：其他节点可观看并控制本机" : "远程桌面许可已关闭：拒绝所有远程桌面请求");
            if (on) return;
            List<string> ws;
            lock (watchers_) { ws = new List<string>(watchers_.Keys); watchers_.Clear(); }
            for (int i = 0; i < ws.Count; i++) {
                Emit("许可已关闭，停止向 " + PeerName(ws[i]) + " 推送本机屏幕");
                SendTo(ws[i], RdMsg("rd.deny"));
            }
        }

        string PeerName(string id) {
            lock (sync_) { PeerInfo p; return peers_.TryGetValue(id, out p) ? p.Name : id; }
        }

        static Dictionary<string, object> RdMsg(string t) { Dictionary<string, object> d = Json.Obj(); d["t"] = t; return d; }

        public void RequestFrame(string peer) { SendTo(peer, RdMsg("rd.req")); }

        public void StopFrame(string peer) { SendTo(peer, RdMsg("rd.stop")); }

        public void SendInput(string peer, int x, int y, int kind, int data) {
            Dictionary<string, object> d = RdMsg("rd.input");
            d["x"] = (long)x; d["y"] = (long)y; d["k"] = (long)kind; d["d"] = (long)data;
            SendTo(peer, d);
        }

        public void SendRdKey(string peer, int vk, int mods) {
            Dictionary<string, object> d = RdMsg("rd.key");
            d["mode"] = 1L; d["key"] = (long)vk; d["mods"] = (long)mods;
            SendTo(peer, d);
        }

        public void SendRdText(string peer, string text) {
            Dictionary<string, object> d = RdMsg("rd.key");
            d["mode"] = 0L; d["text"] = text == null ? string.Empty : text;
            SendTo(peer, d);
        }

        /// <summary>对端请求画面：未许可回 rd.deny；否则开一路推帧，直到 rd.stop、许可关闭或断线。</summary>
        void OnRdReq(string from) {
            if (!AllowRd) {
                Emit("已拒绝 " + PeerName(from) + " 的远程桌面请求（未开启远程桌面许可）");
                SendTo(from, RdMsg("rd.deny"));
                return;
            }
            lock (watchers_) {
                if (watchers_.ContainsKey(from)) return;
                watchers_[from] = true;
            }
            Spawn(delegate { Stream(from); });
        }

        bool Watching(string peer) { lock (watchers_) return AllowRd && watchers_.ContainsKey(peer); }

        void Stream(string peer) {
            bool told = false;
            while (running_ && Watching(peer)) {
                long t0 = Crypto.Now();
                int fw, fh, sw, sh;
                byte[] jpg;
                using (Bitmap shot = Rd.Grab()) {
                    if (shot == null && !told) { told = true; Emit("抓屏不可用"); }
                    Size screen = ScreenSize();
                    sw = screen.Width; sh = screen.Height;
                    if (shot != null) jpg = Rd.Encode(shot, out fw, out fh);
                    else using (Bitmap blank = new Bitmap(sw, sh)) {
                        using (Graphics g = Graphics.FromImage(blank)) g.Clear(Palette.Line);
                        jpg = Rd.Encode(blank, out fw, out fh);
                    }
                }
                if (jpg == null || !Watching(peer)) break;
                Dictionary<string, object> d = RdMsg("rd.frame");
                d["jpeg"] = Crypto.B64(jpg); d["fw"] = (long)fw; d["fh"] = (long)fh; d["sw"] = (long)sw; d["sh"] = (long)sh;
                if (!SendTo(peer, d)) break;
                int wait = 200 - (int)(Crypto.Now() - t0);
                if (wait > 0) Thread.Sleep(wait);
            }
            lock (watchers_) watchers_.Remove(peer);
        }

        static Size ScreenSize() {
            try { Rectangle r = Screen.PrimaryScreen.Bounds; if (r.Width > 0 && r.Height > 0) return r.Size; } catch { }
            return new Size(1280, 720);
        }

        void RdHandle(string from, string t, Dictionary<string, object> m) {
            if (t == "rd.req") OnRdReq(from);
            else if (t == "rd.stop") { lock (watchers_) watchers_.Remove(from); }
            else if (t == "rd.deny") { LogHandler h = RdDenied; if (h != null) h(from); }
            else if (t == "rd.frame") {
                FrameHandler h = Frame;
                if (h != null) h(from, Crypto.UnB64(Json.S(Json.Get(m, "jpeg"))), Json.I(Json.Get(m, "fw")), Json.I(Json.Get(m, "fh")), Json.I(Json.Get(m, "sw")), Json.I(Json.Get(m, "sh")));
            } else if ((t == "rd.input" || t == "rd.key") && AllowRd) {
                try { Replay(t, m); } catch { }   // 非 Windows 没有 user32
            }
        }

        // ---------------- 输入回放（user32） ----------------
        [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extra);
        [DllImport("user32.dll")] static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);

        static void Replay(string t, Dictionary<string, object> m) {
            if (t == "rd.key") {
                if (Json.I(Json.Get(m, "mode")) == 0) { Type(Json.S(Json.Get(m, "text"))); return; }
                int mods = Json.I(Json.Get(m, "mods"));
                byte[] modVk = { 0x11, 0x12, 0x10 };   // Ctrl / Alt / Shift
                for (int i = 0; i < 3; i++) if ((mods & (1 << i)) != 0) keybd_event(modVk[i], 0, 0, UIntPtr.Zero);
                byte vk = (byte)Json.I(Json.Get(m, "key"));
                keybd_event(vk, 0, 0, UIntPtr.Zero);
                keybd_event(vk, 0, 2, UIntPtr.Zero);
                for (int i = 2; i >= 0; i--) if ((mods & (1 << i)) != 0) keybd_event(modVk[i], 0, 2, UIntPtr.Zero);
                return;
            }
            int x = Json.I(Json.Get(m, "x")), y = Json.I(Json.Get(m, "y")), k = Json.I(Json.Get(m, "k")), d = Json.I(Json.Get(m, "d"));
            if (k != 4) SetCursorPos(x, y);
            if (k == 1 || k == 3) for (int i = 0; i < (k == 3 ? 2 : 1); i++) { mouse_event(0x02, 0, 0, 0, UIntPtr.Zero); mouse_event(0x04, 0, 0, 0, UIntPtr.Zero); }
            else if (k == 4) mouse_event(0x0800, 0, 0, d, UIntPtr.Zero);
            else if (k >= 5 && k <= 8) mouse_event(new uint[] { 0x02, 0x04, 0x08, 0x10 }[k - 5], 0, 0, 0, UIntPtr.Zero);
        }

        /// <summary>文本直通：逐字交给 SendKeys（其特殊字符先转义）。</summary>
        static void Type(string text) {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                if ("+^%~(){}[]".IndexOf(c) >= 0) sb.Append('{').Append(c).Append('}');
                else sb.Append(c);
            }
            SendKeys.SendWait(sb.ToString());
        }
    }
}
