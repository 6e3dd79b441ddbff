using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;

namespace Ls {
    /// <summary>界面绘制工具箱（字体、圆角、图标、头像……）。</summary>
    internal static class PaintHelpers {
        // ---- 字体 ----
        static readonly Dictionary<string, Font> fonts_ = new Dictionary<string, Font>();
        static string fontName_;

        /// <summary>界面字体族：微软雅黑优先，其次本机的中文黑体，最后系统默认。</summary>
        public static string FontName() {
            if (fontName_ != null) return fontName_;
            string[] want = { "Microsoft YaHei", Localizer.Translate("微软雅黑"), "Noto Sans CJK SC", "Noto Sans SC", "WenQuanYi Micro Hei" };
            try {
                using (InstalledFontCollection fc = new InstalledFontCollection()) {
                    for (int i = 0; i < want.Length && fontName_ == null; i++)
                        foreach (FontFamily f in fc.Families) if (f.Name == want[i]) { fontName_ = f.Name; break; }
                }
            } catch { }
            if (fontName_ == null) fontName_ = SystemFonts.DefaultFont.FontFamily.Name;
            return fontName_;
        }

        public static Font F(float size) { return F(size, false); }

        public static Font F(float size, bool bold) {
            string k = size + (bold ? "b" : "r");
            lock (fonts_) {
                Font f;
                if (!fonts_.TryGetValue(k, out f)) {
                    f = new Font(FontName(), size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point);
                    fonts_[k] = f;
                }
                return f;
            }
        }

        // ---- 文字 ----
        public static void Txt(Graphics g, string s, Font f, Color c, float x, float y) {
            using (SolidBrush b = new SolidBrush(c)) g.DrawString(s ?? string.Empty, f, b, x, y);
        }

        public static void TxtE(Graphics g, string s, Font f, Color c, int x, int y, int maxW) {
            Txt(g, Ellipsize(g, s, f, maxW), f, c, x, y);
        }

        /// <summary>在 0..h 的横带里垂直居中。</summary>
        public static void TxtV(Graphics g, string s, Font f, Color c, int x, int h) {
            Txt(g, s, f, c, x, (h - g.MeasureString(s, f).Height) / 2f);
        }

        /// <summary>超宽则截断并补 "…"。</summary>
        public static string Ellipsize(Graphics g, string s, Font f, float maxW) {
            if (string.IsNullOrEmpty(s) || g.MeasureString(s, f).Width <= maxW) return s ?? string.Empty;
            int n = s.Length;
            while (n > 0) {
                n--;
                if (n > 0 && char.IsLowSurrogate(s[n])) n--;
                string t = s.Substring(0, n) + "…";
                if (g.MeasureString(t, f).Width <= maxW) return t;
            }
            return "…";
        }

        // ---- 圆角 ----
        public static GraphicsPath Round(Rectangle r, int radius) { return RoundF(r, radius); }

        public static GraphicsPath RoundF(RectangleF r, float radius) {
            GraphicsPath p = new GraphicsPath();
            float d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
            if (d <= 0) { p.AddRectangle(r); return p; }
            p.AddArc(r.X, r.Y, d, d, 180, 90);
            p.AddArc(r.Right - d, r.Y, d, d, 270, 90);
            p.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
            p.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
            p.CloseFigure();
            return p;
        }

        public static Region RoundRegion(Rectangle r, int radius) {
            using (GraphicsPath p = Round(r, radius)) return new Region(p);
        }

        public static void FillRound(Graphics g, Brush b, Rectangle r, int radius) {
            SmoothingMode m = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath p = Round(r, radius)) g.FillPath(b, p);
            g.SmoothingMode = m;
        }

        public static void DrawRound(Graphics g, Pen pen, Rectangle r, int radius) {
            SmoothingMode m = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath p = Round(r, radius)) g.DrawPath(pen, p);
            g.SmoothingMode = m;
        }

        /// <summary>保存状态后把裁剪与圆角矩形求交（不抹掉调用方已有的裁剪），返回状态供 Restore。</summary>
        public static GraphicsState ClipRound(Graphics g, Rectangle r, int radius) {
            GraphicsState st = g.Save();
            using (GraphicsPath p = Round(r, radius)) g.SetClip(p, CombineMode.Intersect);
            return st;
        }

        /// <summary>窗体四角蒙版：[0..3] 顶色的左上/右上/左下/右下，[4..7] 底色同形；弧线带 WinEdge 描边。</summary>
        public static Bitmap[] CornerSet(int r, Color top, Color bottom) {
            Bitmap[] set = new Bitmap[8];
            Color[] fill = { top, bottom };
            RotateFlipType[] flips = { RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipX,
                RotateFlipType.Rotate180FlipX, RotateFlipType.Rotate180FlipNone };
            for (int k = 0; k < 2; k++) {
                Bitmap tl = new Bitmap(r, r, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(tl)) {
                    g.Clear(Color.Transparent);
                    g.SmoothingMode = SmoothingMode.None;
                    using (SolidBrush b = new SolidBrush(fill[k])) g.FillEllipse(b, 0, 0, r * 2, r * 2);
                    using (Pen p = new Pen(Palette.WinEdge)) g.DrawEllipse(p, 0, 0, r * 2 - 1, r * 2 - 1);
                }
                for (int i = 0; i < 4; i++) {
                    Bitmap b = (Bitmap)tl.Clone();
                    b.RotateFlip(flips[i]);
                    set[k * 4 + i] = b;
                }
                tl.Dispose();
            }
            return set;
        }

        /// <summary>顶部 h 像素从 c 渐隐为透明（滚动内容渐隐到底色）。</summary>
        public static void TopFade(Graphics g, Rectangle r, Color c, int h) {
            if (h <= 0 || r.Width <= 0) return;
            Rectangle band = new Rectangle(r.X, r.Y, r.Width, h);
            using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(band.X, band.Y - 1, band.Width, band.Height + 2), c, Color.FromArgb(0, c), LinearGradientMode.Vertical))
                g.FillRectangle(b, band);
        }

        // ---- 标记 / 按钮 ----
        /// <summary>在线圆点（白圈描边），左上角在 (x, y)。</summary>
        public static void Dot(Graphics g, int x, int y, int d, Color c) {
            SmoothingMode m = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush w = new SolidBrush(Color.White)) g.FillEllipse(w, x, y, d, d);
            using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, x + 2, y + 2, d - 4, d - 4);
            g.SmoothingMode = m;
        }

        public static void Btn(Graphics g, Rectangle r, string text, Font f, bool hover, bool primary, Color fg) {
            Btn(g, r, text, f, hover, primary, fg, true);
        }

        /// <summary>圆角按钮：primary 为主题色实底白字，否则白底描边；禁用时变灰。</summary>
        public static void Btn(Graphics g, Rectangle r, string text, Font f, bool hover, bool primary, Color fg, bool enabled) {
            Color back = primary ? (!enabled ? Palette.Dim : hover ? Palette.AccentHover : Palette.Accent) : (hover && enabled ? Palette.Hover : Palette.White);
            using (SolidBrush b = new SolidBrush(back)) FillRound(g, b, r, 4);
            if (!primary) using (Pen p = new Pen(Palette.Line)) DrawRound(g, p, r, 4);
            Color tc = !enabled ? Palette.DimText : primary ? Color.White : fg;
            SizeF sz = g.MeasureString(text, f);
            Txt(g, text, f, tc, r.X + (r.Width - sz.Width) / 2f, r.Y + (r.Height - sz.Height) / 2f);
        }

        public static void WinBtn(Graphics g, Rectangle r, int kind, bool hover) { WinBtn(g, r, kind, hover, false, false); }
        public static void WinBtn(Graphics g, Rectangle r, int kind, bool hover, bool maximized) { WinBtn(g, r, kind, hover, maximized, false); }

        /// <summary>标题栏按钮：0 最小化、1 最大化/还原、2 关闭、3 置顶（1 像素 T 形，置顶后主题色并右倾）。</summary>
        public static void WinBtn(Graphics g, Rectangle r, int kind, bool hover, bool maximized, bool pinned) {
            if (hover) using (SolidBrush b = new SolidBrush(kind == 2 ? Palette.Red : Palette.Hover)) g.FillRectangle(b, r);
            Color ink = kind == 2 && hover ? Color.White : Palette.Text;
            int cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
            SmoothingMode m = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.None;
            using (Pen p = new Pen(ink)) using (SolidBrush ib = new SolidBrush(kind == 3 ? Palette.Sub : ink)) {
                if (kind == 0) g.DrawLine(p, cx - 5, cy, cx + 4, cy);
                else if (kind == 1 && !maximized) g.DrawRectangle(p, cx - 5, cy - 5, 9, 9);
                else if (kind == 1) {
                    g.DrawRectangle(p, cx - 5, cy - 3, 7, 7);
                    g.DrawLine(p, cx - 3, cy - 5, cx + 4, cy - 5);
                    g.DrawLine(p, cx + 4, cy - 5, cx + 4, cy + 2);
                } else if (kind == 2) {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.DrawLine(p, cx - 5, cy - 5, cx + 4, cy + 4);
                    g.DrawLine(p, cx + 4, cy - 5, cx - 5, cy + 4);
                } else if (!pinned) {
                    g.FillRectangle(ib, cx - 5, cy - 5, 10, 1);
                    g.FillRectangle(ib, cx - 1, cy - 4, 1, 9);
                } else {
                    GraphicsState st = g.Save();
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TranslateTransform(cx, cy);
                    g.RotateTransform(20);
                    using (Pen ap = new Pen(Palette.Accent, 1.6f)) {
                        g.DrawLine(ap, -5, -5, 5, -5);
                        g.DrawLine(ap, 0, -5, 0, 5);
                    }
                    g.Restore(st);
                }
            }
            g.SmoothingMode = m;
        }

        // ---- 图标 ----
        static Pen IconPen(Color c) { Pen p = new Pen(c, 1.5f); p.StartCap = p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round; return p; }

        /// <summary>顶栏页签图标：0 聊天、1 共享、2 远程桌面。</summary>
        public static void TabIcon(Graphics g, Rectangle r, int idx, bool active, bool hover) {
            if (active || hover) using (SolidBrush b = new SolidBrush(active ? Palette.AccentLight : Palette.Hover)) FillRound(g, b, r, 6);
            SmoothingMode m = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
            using (Pen p = IconPen(active ? Palette.Accent : hover ? Palette.Text : Palette.Sub)) {
                if (idx == 0) {
                    using (GraphicsPath gp = Round(new Rectangle(cx - 8, cy - 7, 16, 11), 3)) g.DrawPath(p, gp);
                    g.DrawLine(p, cx - 4, cy + 4, cx - 6, cy + 7);
                    g.DrawLine(p, cx - 6, cy + 7, cx, cy + 4);
                } else if (idx == 1) {
                    g.DrawLines(p, new Point[] { new Point(cx - 8, cy + 6), new Point(cx - 8, cy - 6), new Point(cx - 3, cy - 6),
                        new Point(cx - 1, cy - 4), new Point(cx + 8, cy - 4), new Point(cx + 8, cy + 6), new Point(cx - 8, cy + 6) });
                    g.DrawLine(p, cx - 8, cy - 1, cx + 8, cy - 1);
                } else {
                    g.DrawRectangle(p, cx - 9, cy - 7, 18, 11);
                    g.DrawLine(p, cx, cy + 4, cx, cy + 7);
                    g.DrawLine(p, cx - 4, cy + 7, cx + 4, cy + 7);
                }
            }
            g.SmoothingMode = m;
        }

        /// <summary>输入栏工具图标：0 表情、1 图片、2 文件、3 截图、4 清屏。</summary>
        public static void ToolIcon(Graphics g, Rectangle r, int idx, bool hover) {
            if (hover) using (SolidBrush b = new SolidBrush(Palette.Hover)) FillRound(g, b, r, 5);
            SmoothingMode m = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
            using (Pen p = IconPen(hover ? Palette.Text : Palette.Sub)) {
                if (idx == 0) {
                    g.DrawEllipse(p, cx - 7, cy - 7, 14, 14);
                    g.DrawArc(p, cx - 4, cy - 3, 8, 7, 20, 140);
                    g.DrawLine(p, cx - 3, cy - 2, cx - 3, cy - 2.5f);
                    g.DrawLine(p, cx + 3, cy - 2, cx + 3, cy - 2.5f);
                } else if (idx == 1) {
                    g.DrawRectangle(p, cx - 8, cy - 6, 16, 12);
                    g.DrawLines(p, new Point[] { new Point(cx - 8, cy + 5), new Point(cx - 3, cy), new Point(cx + 1, cy + 4), new Point(cx + 4, cy + 1), new Point(cx + 8, cy + 5) });
                    g.DrawEllipse(p, cx + 2, cy - 4, 3, 3);
                } else if (idx == 2) {
                    g.DrawLines(p, new Point[] { new Point(cx + 2, cy - 8), new Point(cx - 6, cy - 8), new Point(cx - 6, cy + 8),
                        new Point(cx + 6, cy + 8), new Point(cx + 6, cy - 4), new Point(cx + 2, cy - 8), new Point(cx + 2, cy - 4), new Point(cx + 6, cy - 4) });
                } else if (idx == 3) {
                    g.DrawLines(p, new Point[] { new Point(cx - 4, cy - 8), new Point(cx - 4, cy + 4), new Point(cx + 8, cy + 4) });
                    g.DrawLines(p, new Point[] { new Point(cx - 8, cy - 4), new Point(cx + 4, cy - 4), new Point(cx + 4, cy + 8) });
                } else {
                    g.DrawLine(p, cx - 7, cy - 5, cx + 7, cy - 5);
                    g.DrawLine(p, cx - 2, cy - 8, cx + 2, cy - 8);
                    g.DrawLines(p, new Point[] { new Point(cx - 5, cy - 5), new Point(cx - 4, cy + 8), new Point(cx + 4, cy + 8), new Point(cx + 5, cy - 5) });
                }
            }
            g.SmoothingMode = m;
        }

        /// <summary>广播会话行的头像：主题色圆底 + 白色喇叭。</summary>
        public static void BroadcastIcon(Graphics g, Rectangle r) {
            SmoothingMode m = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush b = new SolidBrush(Palette.Accent)) g.FillEllipse(b, r);
            float u = r.Width / 24f, x = r.X, y = r.Y;
            using (SolidBrush w = new SolidBrush(Color.White)) {
                g.FillPolygon(w, new PointF[] { new PointF(x + 6 * u, y + 10 * u), new PointF(x + 9 * u, y + 10 * u), new PointF(x + 14 * u, y + 6 * u),
                    new PointF(x + 14 * u, y + 18 * u), new PointF(x + 9 * u, y + 14 * u), new PointF(x + 6 * u, y + 14 * u) });
            }
            using (Pen p = new Pen(Color.White, Math.Max(1f, 1.4f * u))) {
                g.DrawArc(p, x + 12 * u, y + 8 * u, 6 * u, 8 * u, -50, 100);
                g.DrawArc(p, x + 12 * u, y + 5 * u, 9 * u, 14 * u, -50, 100);
            }
            g.SmoothingMode = m;
        }

        /// <summary>侧栏“关于”图标：圆圈 + i。</summary>
        public static void IconInfo(Graphics g, Rectangle r, Color c) {
            SmoothingMode m = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.None;
            int cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
            using (Pen p = new Pen(c)) g.DrawEllipse(p, cx - 7, cy - 7, 14, 14);
            using (SolidBrush b = new SolidBrush(c)) {
                g.FillRectangle(b, cx - 1, cy - 4, 2, 2);
                g.FillRectangle(b, cx - 1, cy - 1, 2, 6);
            }
            g.SmoothingMode = m;
        }

        // ---- 头像 ----
        /// <summary>头像 12 色：蓝 靛蓝 紫 青绿 棕橙 玫红 绿 红 青蓝 橙 灰蓝 洋红。</summary>
        public static readonly Color[] AvatarColors = {
            Color.FromArgb(15, 108, 189), Color.FromArgb(63, 81, 181), Color.FromArgb(123, 77, 184), Color.FromArgb(0, 150, 136),
            Color.FromArgb(176, 96, 40), Color.FromArgb(216, 27, 96), Color.FromArgb(46, 140, 60), Color.FromArgb(211, 47, 47),
            Color.FromArgb(2, 136, 209), Color.FromArgb(239, 124, 0), Color.FromArgb(84, 110, 122), Color.FromArgb(194, 24, 171)
        };

        /// <summary>头像：样式里的颜色（空则按节点 Id 取色），形状 0 圆形 / 1 圆角；图片头像按形状裁剪。</summary>
        public static void Avatar(Graphics g, Rectangle r, string id, string initial, string spec, Image photo) {
            int shape = SpecShape(spec);
            using (GraphicsPath path = shape == 1 ? Round(r, Math.Max(3, r.Width / 4)) : Ellipse(r)) {
                GraphicsState st = g.Save();
                g.SmoothingMode = SmoothingMode.AntiAlias;
                if (SpecIsImg(spec) && photo != null) {
                    g.SetClip(path, CombineMode.Intersect);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    int side = Math.Min(photo.Width, photo.Height);
                    g.DrawImage(photo, r, new Rectangle((photo.Width - side) / 2, (photo.Height - side) / 2, side, side), GraphicsUnit.Pixel);
                } else {
                    int c = SpecColor(spec);
                    if (c < 0 || c >= AvatarColors.Length) {
                        int h = 0;
                        string k = id ?? string.Empty;
                        for (int i = 0; i < k.Length; i++) h = h * 31 + k[i];
                        c = (h & 0x7fffffff) % AvatarColors.Length;
                    }
                    using (SolidBrush b = new SolidBrush(AvatarColors[c])) g.FillPath(b, path);
                    if (!string.IsNullOrEmpty(initial)) {
                        Font f = F(Math.Max(6f, r.Height * 0.34f), true);
                        SizeF sz = g.MeasureString(initial, f);
                        Txt(g, initial, f, Color.White, r.X + (r.Width - sz.Width) / 2f, r.Y + (r.Height - sz.Height) / 2f);
                    }
                }
                g.Restore(st);
            }
        }

        static GraphicsPath Ellipse(Rectangle r) { GraphicsPath p = new GraphicsPath(); p.AddEllipse(r); return p; }

        // ---- 时间 ----
        static DateTime Local(long ts) { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ts).ToLocalTime(); }

        /// <summary>消息时间：今天只显示 HH:mm，否则带月日。</summary>
        public static string Clock(long ts) {
            DateTime t = Local(ts);
            return t.Date == DateTime.Now.Date ? t.ToString("HH:mm") : t.ToString("M/d HH:mm");
        }

        public static string Date(long ts) { return Local(ts).ToString("yyyy-MM-dd HH:mm"); }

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
