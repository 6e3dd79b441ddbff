using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ls {
    /// <summary>远程桌面：抓屏、JPEG 编码，以及显示坐标 ↔ 帧坐标 ↔ 对端屏幕坐标的换算。</summary>
    public static class Rd {
        /// <summary>抓主屏；无显示环境返回 null，绝不抛异常。</summary>
        public static Bitmap Grab() {
            try {
                Rectangle r = Screen.PrimaryScreen.Bounds;
                if (r.Width <= 0 || r.Height <= 0) return null;
                Bitmap b = new Bitmap(r.Width, r.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                try {
                    using (Graphics g = Graphics.FromImage(b)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                    return b;
                } catch { b.Dispose(); return null; }
            } catch { return null; }
        }

        /// <summary>整帧原尺寸 JPEG（质量 45）；bmp 为 null 时返回 null 且 w = h = 0。</summary>
        public static byte[] Encode(Bitmap bmp, out int w, out int h) {
            w = 0; h = 0;
            if (bmp == null) return null;
            try {
                byte[] jpg = PaintHelpers.Jpeg(bmp, 45);
                w = bmp.Width; h = bmp.Height;
                return jpg;
            } catch { return null; }
        }

        /// <summary>在 area 内缩进 8px 后保比居中。</summary>
        public static Rectangle Dest(Rectangle area, int fw, int fh) {
            int aw = area.Width - 16, ah = area.Height - 16;
            if (fw <= 0 || fh <= 0 || aw <= 0 || ah <= 0) return new Rectangle(area.X + 8, area.Y + 8, Math.Max(0, aw), Math.Max(0, ah));
            int w = aw, h = (int)((long)fh * aw / fw);
            if (h > ah) { h = ah; w = (int)((long)fw * ah / fh); }
            return new Rectangle(area.X + 8 + (aw - w) / 2, area.Y + 8 + (ah - h) / 2, w, h);
        }

        /// <summary>scale 0 = 适应窗口（同 Dest）；否则按帧像素的百分比居中（可超出 area）。</summary>
        public static Rectangle ScaledDest(Rectangle area, int fw, int fh, int scale) {
            if (scale <= 0) return Dest(area, fw, fh);
            int w = fw * scale / 100, h = fh * scale / 100;
            return new Rectangle(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
        }

        /// <summary>以对端真实屏幕尺寸 1:1 居中。</summary>
        public static Rectangle PeerDest(Rectangle area, int fw, int fh, int sw, int sh) {
            if (sw <= 0 || sh <= 0) { sw = fw; sh = fh; }
            return new Rectangle(area.X + (area.Width - sw) / 2, area.Y + (area.Height - sh) / 2, sw, sh);
        }

        /// <summary>显示坐标 → 帧坐标（钳到帧内）→ 对端屏幕坐标（钳到屏内）。</summary>
        public static Point ToRemote(Point p, Rectangle dest, int fw, int fh, int sw, int sh) {
            if (dest.Width <= 0 || dest.Height <= 0 || fw <= 0 || fh <= 0) return Point.Empty;
            long fx = Clamp((long)(p.X - dest.X) * fw / dest.Width, fw - 1);
            long fy = Clamp((long)(p.Y - dest.Y) * fh / dest.Height, fh - 1);
            if (sw <= 0 || sh <= 0) { sw = fw; sh = fh; }
            return new Point((int)Clamp(fx * sw / fw, sw - 1), (int)Clamp(fy * sh / fh, sh - 1));
        }

        static long Clamp(long v, long max) { return v < 0 ? 0 : v > max ? max : v; }
    }
}
