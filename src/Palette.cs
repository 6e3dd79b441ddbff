/*
 * Holds the light theme's colours as static read-only System.Drawing values, grouped into accent
 * blues, neutral backgrounds, greys, text and status tones, with older names kept as aliases of
 * newer fields.
 */
using System.Drawing;

namespace Ls
{
    /// <summary>界面色板（浅色）。</summary>
    public static class Palette
    {
        // —— 蓝调 ——
        public static readonly Color Accent = Color.FromArgb(15, 108, 189);
        /// <summary>
        /// A darker shade of Accent, with every channel lower.
        /// </summary>
        public static readonly Color AccentHover = Color.FromArgb(0, 90, 158);
        public static readonly Color AccentText = Color.FromArgb(0, 95, 184);
        public static readonly Color AccentLight = Color.FromArgb(229, 241, 251);
        // —— 中性 ——
        public static readonly Color TitleBg = Color.FromArgb(247, 248, 250);
        public static readonly Color Side = Color.FromArgb(246, 247, 249);
        public static readonly Color Status = Color.FromArgb(250, 250, 250);
        /// <summary>
        /// Has the same value as Status.
        /// </summary>
        public static readonly Color Field = Color.FromArgb(250, 250, 250);
        public static readonly Color Hover = Color.FromArgb(238, 239, 241);
        public static readonly Color Sel = Color.FromArgb(232, 240, 249);
        public static readonly Color Card = Color.FromArgb(249, 250, 251);
        // —— 字 / 灰 ——
        public static readonly Color White = Color.White;
        public static readonly Color Line = Color.FromArgb(229, 229, 229);
        public static readonly Color Dim = Color.FromArgb(226, 228, 231);
        public static readonly Color DimText = Color.FromArgb(150, 155, 163);
        public static readonly Color WinEdge = Color.FromArgb(176, 181, 189);
        public static readonly Color LineSoft = Color.FromArgb(240, 240, 240);
        // —— 文字 ——
        public static readonly Color Text = Color.FromArgb(27, 27, 27);
        public static readonly Color Sub = Color.FromArgb(97, 97, 97);
        // —— 状态色 ——
        public static readonly Color Green = Color.FromArgb(15, 123, 15);
        public static readonly Color Red = Color.FromArgb(196, 43, 28);
        public static readonly Color Orange = Color.FromArgb(194, 106, 0);
        public static readonly Color Deep = Color.FromArgb(243, 243, 243);
        // —— 旧名兼容（= 语义等价的新名）
        public static readonly Color Blue1 = Accent;
        public static readonly Color Blue2 = AccentHover;
        /// <summary>
        /// Blue and Blue1 hold the same value.
        /// </summary>
        public static readonly Color Blue = Accent;
        public static readonly Color BlueLight = AccentLight;
    }
}
