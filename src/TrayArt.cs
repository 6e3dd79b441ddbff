using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace Ls {
    /// <summary>托盘图标：16×16 奶牛头像；未读时叠红色徽标（两者交替即闪烁）。</summary>
    internal static class TrayArt {
        public static Icon Normal() { return Make(false); }
        public static Icon Unread(int n) { return Make(n > 0); }

        static Icon Make(bool badge) {
            using (Bitmap b = new Bitmap(16, 16, System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
                using (Graphics g = Graphics.FromImage(b)) {
                    g.Clear(Color.Transparent);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (SolidBrush ink = new SolidBrush(Color.FromArgb(40, 40, 40)))
                    using (SolidBrush face = new SolidBrush(Color.White))
                    using (SolidBrush nose = new SolidBrush(Color.FromArgb(250, 190, 200))) {
                        g.FillEllipse(ink, 0, 3, 5, 4);                 // 耳朵
                        g.FillEllipse(ink, 11, 3, 5, 4);
                        g.FillEllipse(ink, 2, 1, 12, 14);               // 头（黑边）
                        g.FillEllipse(face, 3, 2, 10, 12);
                        g.FillEllipse(ink, 3, 2, 5, 5);                 // 花斑
                        g.FillEllipse(nose, 4, 9, 8, 5);                // 口鼻
                        g.FillRectangle(ink, 6, 7, 1, 1);               // 眼睛
                        g.FillRectangle(ink, 10, 7, 1, 1);
                    }
                    if (badge) using (SolidBrush red = new SolidBrush(Color.FromArgb(230, 30, 30))) g.FillEllipse(red, 8, 0, 8, 8);
                }
                return ToIcon(b);
            }
        }

        /// <summary>手工拼 32 位 BMP 的 ICO（带 alpha），ToBitmap 在 Mono 下也保留透明。</summary>
        static Icon ToIcon(Bitmap b) {
            MemoryStream s = new MemoryStream();
            BinaryWriter w = new BinaryWriter(s);
            int px = b.Width * b.Height * 4, mask = b.Height * 4;
            w.Write((short)0); w.Write((short)1); w.Write((short)1);
            w.Write((byte)b.Width); w.Write((byte)b.Height); w.Write((byte)0); w.Write((byte)0);
            w.Write((short)1); w.Write((short)32); w.Write(40 + px + mask); w.Write(22);
            w.Write(40); w.Write(b.Width); w.Write(b.Height * 2); w.Write((short)1); w.Write((short)32);
            w.Write(0); w.Write(px + mask); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
            for (int y = b.Height - 1; y >= 0; y--)
                for (int x = 0; x < b.Width; x++) {
                    Color c = b.GetPixel(x, y);
                    w.Write(c.B); w.Write(c.G); w.Write(c.R); w.Write(c.A);
                }
            w.Write(new byte[mask]);
            w.Flush();
            s.Position = 0;
            return new Icon(s);
        }
    }
}
