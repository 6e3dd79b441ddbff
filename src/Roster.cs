/*
 * Pure helpers for the peer list and window. They build a peer's display strings, clamp the chat
 * scroll offset, decide on hiding to the tray, and hit-test and resize a window by dragging its
 * edges.
 */
using System;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Ls {
    internal static class Roster {
        public const string None = "—";

        public static bool HideToTray(bool trayReady, bool exitRequested) {
            return trayReady && !exitRequested;
        }

        /// <summary>
        /// Offsets range from -(total - viewH) to 0. With total 500 and viewH 200, -400 clamps to
        /// -300 and 50 to 0; content shorter than the view pins at 0.
        /// </summary>
        public static int ClampChatScroll(int offset, int total, int viewH) {
            int maxUp = Math.Max(0, total - viewH);
            return Math.Max(-maxUp, Math.Min(0, offset));
        }

        public static bool InList(PeerInfo p, string selfId) {
            return p != null && p.Id != selfId;
        }

        public static string Title(PeerInfo p) {
            if (p.Nick.Length > 0) return p.Nick;
            if (p.Machine.Length > 0) return p.Machine;
            return p.Name;
        }

        public static string Sub(PeerInfo p) {
            return p.Host + ":" + p.Tcp;
        }

        public static string PrivSub(PeerInfo p) {
            if (p == null) return "仅对方可见";
            string s = "仅对方可见";
            if (p.Nick.Length > 0 && p.Machine.Length > 0) s += " · " + p.Machine;
            if (p.Host.Length > 0) s += " · " + p.Host + ":" + p.Tcp;
            return s;
        }

        public static string[] Hover(PeerInfo p) {
            return new string[] {
                p.Nick.Length > 0 ? p.Nick : None,
                p.Machine.Length > 0 ? p.Machine : None,
                p.Host.Length > 0 ? p.Host + ":" + p.Tcp : None
            };
        }
    }

    internal static class WinResize {
        public const int L = 1;
        public const int R = 2;
        public const int T = 4;
        public const int B = 8;

        /// <summary>
        /// Within 12 px of a corner on both axes the grab band widens to 12 px, elsewhere it is 6
        /// px. The result ORs L/R/T/B, and 0 means no edge: 5 px from the left and mid-height gives
        /// L.
        /// </summary>
        public static int Dir(int w, int h, Point p) {
            bool edge = (p.X <= 12 || p.X >= w - 12) && (p.Y <= 12 || p.Y >= h - 12);
            int bx = edge ? 12 : 6;
            int by = edge ? 12 : 6;
            int d = 0;
            if (p.X <= bx) d |= L;
            if (p.X >= w - bx) d |= R;
            if (p.Y <= by) d |= T;
            if (p.Y >= h - by) d |= B;
            return d;
        }

        /// <summary>
        /// Right and bottom change size only, never below min. Left and top move the origin by the
        /// amount they shrink, clamped so the opposite edge stays put: width 400, min 300, dx 150
        /// on L gives dx2 = 100, X += 100 and width 300.
        /// </summary>
        public static Rectangle Box(Rectangle r, int dir, int dx, int dy, Size min) {
            if ((dir & R) != 0) r.Width = Math.Max(min.Width, r.Width + dx);
            if ((dir & B) != 0) r.Height = Math.Max(min.Height, r.Height + dy);
            if ((dir & L) != 0) {
                int dx2 = Math.Min(dx, r.Width - min.Width);
                r.X += dx2;
                r.Width -= dx2;
            }
            if ((dir & T) != 0) {
                int dy2 = Math.Min(dy, r.Height - min.Height);
                r.Y += dy2;
                r.Height -= dy2;
            }
            return r;
        }
    }
}
