using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace Ls {
    /// <summary>界面绘制工具箱（字体、圆角、图标、头像……）。</summary>
    internal static class T {
        // ---- 头像样式编码："颜色序号,形状序号" / "img,形状" / 空 = 按节点 Id 取色 ----
        public static string MakeSpec(int color, int shape) { return color + "," + shape; }

        public static bool SpecIsImg(string spec) { return spec != null && (spec == "img" || spec.StartsWith("img,")); }

        public static int SpecColor(string spec) {
            if (string.IsNullOrEmpty(spec) || SpecIsImg(spec)) return -1;
            int c; string[] p = spec.Split(',');
            return int.TryParse(p[0], out c) && c >= 0 ? c : -1;
        }

        public static int SpecShape(string spec) {
            if (string.IsNullOrEmpty(spec)) return 0;
            string[] p = spec.Split(',');
            int s; return p.Length > 1 && int.TryParse(p[1], out s) && s >= 0 ? s : 0;
        }

        /// <summary>居中裁成正方形、缩到 96px 的 JPEG，逐级降质量直到不超过 8 KB。</summary>
        public static byte[] MakeAvatarBytes(Image src) {
            if (src == null) return null;
            int side = Math.Min(src.Width, src.Height);
            Rectangle crop = new Rectangle((src.Width - side) / 2, (src.Height - side) / 2, side, side);
            using (Bitmap b = new Bitmap(96, 96, PixelFormat.Format24bppRgb)) {
                using (Graphics g = Graphics.FromImage(b)) {
                    g.Clear(Color.White);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, new Rectangle(0, 0, 96, 96), crop, GraphicsUnit.Pixel);
                }
                byte[] last = null;
                for (long q = 85; q >= 10; q -= 15) {
                    last = Jpeg(b, q);
                    if (last.Length <= 8192) break;
                }
                return last;
            }
        }

        internal static byte[] Jpeg(Image img, long quality) {
            ImageCodecInfo codec = null;
            ImageCodecInfo[] all = ImageCodecInfo.GetImageEncoders();
            for (int i = 0; i < all.Length; i++) if (all[i].FormatID == ImageFormat.Jpeg.Guid) codec = all[i];
            using (MemoryStream ms = new MemoryStream()) {
                if (codec == null) img.Save(ms, ImageFormat.Jpeg);
                else {
                    EncoderParameters ep = new EncoderParameters(1);
                    ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                    img.Save(ms, codec, ep);
                }
                return ms.ToArray();
            }
        }
    }
}
