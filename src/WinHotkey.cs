using System;
using System.Runtime.InteropServices;

namespace Ls {
    /// <summary>全局热键（user32）：截图组合键，以及长截图期间的 Enter / Esc。非 Windows 上静默失败。</summary>
    internal static class WinHotkey {
        public const int ShotId = 0xC050, LongEnterId = 0xC051, LongEscId = 0xC052;

        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr hwnd, int id, uint mod, uint vk);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hwnd, int id);

        /// <summary>"Ctrl+Alt+A" → MOD_ALT 1 | MOD_CONTROL 2 | MOD_SHIFT 4 与虚拟键；须含 Ctrl 或 Alt，键限 A–Z、0–9、F1–F12。</summary>
        public static bool Parse(string combo, out uint mod, out uint vk) {
            mod = 0; vk = 0;
            if (string.IsNullOrEmpty(combo)) return false;
            string[] parts = combo.Split('+');
            for (int i = 0; i < parts.Length; i++) {
                string p = parts[i].Trim().ToUpperInvariant();
                if (p == "CTRL") mod |= 2;
                else if (p == "ALT") mod |= 1;
                else if (p == "SHIFT") mod |= 4;
                else if (vk != 0) return false;
                else if (p.Length == 1 && ((p[0] >= 'A' && p[0] <= 'Z') || (p[0] >= '0' && p[0] <= '9'))) vk = p[0];
                else {
                    int f;
                    if (p.Length > 1 && p[0] == 'F' && int.TryParse(p.Substring(1), out f) && f >= 1 && f <= 12) vk = (uint)(0x6F + f);
                    else return false;
                }
            }
            return vk != 0 && (mod & 3) != 0;
        }

        public static bool Register(IntPtr hwnd, string combo) {
            uint mod, vk;
            if (!Parse(combo, out mod, out vk)) return false;
            try {
                UnregisterHotKey(hwnd, ShotId);
                return RegisterHotKey(hwnd, ShotId, mod, vk);
            } catch { return false; }
        }

        public static void RegisterLongKeys(IntPtr hwnd) {
            try { RegisterHotKey(hwnd, LongEnterId, 0, 0x0D); RegisterHotKey(hwnd, LongEscId, 0, 0x1B); } catch { }
        }

        public static void UnregisterLongKeys(IntPtr hwnd) {
            try { UnregisterHotKey(hwnd, LongEnterId); UnregisterHotKey(hwnd, LongEscId); } catch { }
        }
    }
}
