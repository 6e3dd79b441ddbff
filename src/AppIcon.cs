using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;

namespace Ls {
    /** 客户端图标（内嵌资源 app.png / app.ico）；按尺寸缓存；
        取不到退 SystemIcons */
    public static class AppIcon {
        private static readonly Dictionary<int, Bitmap> cache_ =
            new Dictionary<int, Bitmap>();
        private static Bitmap face_;
        private static bool faceTried_;

        private static Stream Res(string name) {
            try {
                return typeof(AppIcon).Assembly
                    .GetManifestResourceStream(name);
            } catch { return null; }
        }

        /** 图标 size×size 的 32-bit 位图（加载失败时为透明
            位图） */
        public static Bitmap Face(int size) {
            if (size < 8) size = 8;
            Bitmap cached;
            if (cache_.TryGetValue(size, out cached)) return cached;
            if (!faceTried_) {
                faceTried_ = true;
                // 加载内嵌的 PNG 资源
                try {
                    Stream s = Res("app.png");
                    if (s != null) using (s) using (Image im =
                        Image.FromStream(s))
                        face_ = new Bitmap(im);
                } catch { face_ = null; }
            }
            Bitmap b = new Bitmap(size, size,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(b)) {
                g.Clear(Color.Transparent);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                if (face_ != null) g.DrawImage(face_, 0, 0, size, size);
            }
            cache_[size] = b;
            return b;
        }

        public static Icon Window() {
            try {
                Stream s = Res("app.ico");
                if (s != null) using (s) return new Icon(s);
            } catch {}
            return SystemIcons.Application;
        }
    }
}
