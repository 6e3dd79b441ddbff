using System;
using System.Runtime.InteropServices;

namespace Ls {
    /// <summary>长截图时滚动鼠标下的窗口（user32，仅 Windows）。delta 为向下滚动量。</summary>
    internal static class WinWheel {
        [StructLayout(LayoutKind.Sequential)] struct POINT { public int X, Y; }
        [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(POINT p);
        [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extra);
        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr w, IntPtr l);

        public static IntPtr WindowAt(int x, int y) {
            POINT p; p.X = x; p.Y = y;
            try { return WindowFromPoint(p); } catch { return IntPtr.Zero; }
        }

        public static void Scroll(int x, int y, int delta) {
            try { SetCursorPos(x, y); mouse_event(0x0800, 0, 0, -delta, UIntPtr.Zero); } catch { }
        }

        public static bool ScrollTo(IntPtr hwnd, int x, int y, int delta) {
            try {
                IntPtr w = new IntPtr((-delta) << 16);
                IntPtr l = new IntPtr(((y & 0xFFFF) << 16) | (x & 0xFFFF));
                return PostMessage(hwnd, 0x020A, w, l);
            } catch { return false; }
        }
    }
}
