/*
 * Paints and drives an in-app image viewer, sends picked images and files, and runs a screenshot
 * flow for the main form. DrawViewer lays out the card, canvas, tool pill and overflow menu on
 * each paint, and stores their rectangles in fields. ViewerFitScale then reads the stored canvas
 * size, so the fit zoom follows the last paint. Zoom and pan live in viewerZoom_ and
 * viewerPanX_/viewerPanY_, where a zoom of 0 means "fit". StartShot opens a ShotOverlay that
 * reports back through ShotDone, ShotCopy, ShotSave or ShotCancel. Each of those clears
 * shotOverlay_ and shows the window again.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace Ls
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Paints the viewer over the whole content area and records its layout rectangles (card,
        /// canvas, image, close button, tools, menu) in fields. ViewerFitScale and the status line
        /// depend on those values.
        /// </summary>
        private void DrawViewer(Graphics g)
        {
            // A null image is allowed and shows a placeholder message in the canvas instead of the
            // picture.
            Image im = ViewerImage();
            using (SolidBrush dim = new SolidBrush(Color.FromArgb(118, 12, 16, 22)))
                g.FillRectangle(dim, contentR_);
            Rectangle card;
            if (viewerFull_) card = new Rectangle(contentR_.X + 8, contentR_.Y + 8, contentR_.Width - 16, contentR_.Height - 16);
            else
            {
                // The windowed card is capped at 900×700 with a 75 px margin per side, then
                // floored at 460×340. With a 1000×800 content area it is 850×650. With a 500 px
                // wide area the floor gives 460, centred 20 px from the left edge.
                int cw = Math.Min(900, contentR_.Width - 150);
                int ch2 = Math.Min(700, contentR_.Height - 150);
                if (cw < 460) cw = 460; if (ch2 < 340) ch2 = 340;
                card = new Rectangle(contentR_.X + (contentR_.Width - cw) / 2, contentR_.Y + (contentR_.Height - ch2) / 2 - 8, cw, ch2);
            }
            // Two offset translucent fills come before the white card so it appears to cast a soft
            // shadow.
            viewerRect_ = card;
            using (SolidBrush sh = new SolidBrush(Color.FromArgb(60, 0, 0, 0)))
                PaintHelpers.FillRound(g, sh, new Rectangle(card.X + 4, card.Y + 6, card.Width, card.Height), 14);
            using (SolidBrush sh = new SolidBrush(Color.FromArgb(28, 0, 0, 0)))
                PaintHelpers.FillRound(g, sh, new Rectangle(card.X + 1, card.Y + 2, card.Width, card.Height), 14);
            using (SolidBrush card_b = new SolidBrush(Palette.White))
                PaintHelpers.FillRound(g, card_b, card, 12);
            using (Pen border = new Pen(Color.FromArgb(225, 225, 228))) PaintHelpers.DrawRound(g, border, card, 12);

            // Full-screen mode reserves 66 px at the bottom so the 48 px tool pill plus its 14 px
            // gap fit inside the card.
            int bottomReserve = viewerFull_ ? 66 : 14;
            // The canvas starts 80 px below the card top, under the header that ends at the
            // separator line drawn at +66.
            viewerCanvas_ = new Rectangle(card.X + 14, card.Y + 80, card.Width - 28, card.Height - 80 - bottomReserve);
            string dimension = im != null ? im.Width + " × " + im.Height : "—";
            double fit = ViewerFitScale(im);
            // With no explicit zoom the fit scale is both drawn and reported. For example, a fit
            // of 0.4 shows "40%".
            double cur = viewerZoom_ > 0 ? viewerZoom_ : fit;
            string info = dimension + (viewerSize_ > 0 ? "  ·  " + Crypto.Size(viewerSize_) : "") + "  ·  " + (int)Math.Round(cur * 100) + "%";
            // The title is ellipsized to the card width minus 110 px, leaving room for the close
            // button on the right.
            PaintHelpers.Txt(g, PaintHelpers.Ellipsize(g, viewerName_, PaintHelpers.F(11f, true), card.Width - 110), PaintHelpers.F(11f, true), Palette.Text, card.X + 20, card.Y + 14);
            // A pending status message replaces the info line. Messages beginning with the saved
            // or copied prefixes, such as the one ViewerMenu sets after a successful path copy,
            // are drawn in green.
            if (viewerSaved_.Length > 0) PaintHelpers.Txt(g, PaintHelpers.Ellipsize(g, viewerSaved_, PaintHelpers.F(8.5f), card.Width - 110), PaintHelpers.F(8.5f), viewerSaved_.StartsWith("已保存") || viewerSaved_.StartsWith("已复制") ? Palette.Green : Palette.Sub, card.X + 20, card.Y + 37);
            else PaintHelpers.Txt(g, info, PaintHelpers.F(8.5f), Palette.Sub, card.X + 20, card.Y + 37);

            // hoverViewer_ uses 100 for the close button and 1–7 for the seven tool buttons.
            viewerCloseR_ = new Rectangle(card.Right - 46, card.Y + 12, 30, 30);
            if (hoverViewer_ == 100) using (SolidBrush hv = new SolidBrush(Palette.Hover)) PaintHelpers.FillRound(g, hv, viewerCloseR_, 8);
            using (Pen xp = new Pen(Palette.Sub, 1.5f))
            {
                int x1 = viewerCloseR_.X + 10, y1 = viewerCloseR_.Y + 10;
                g.DrawLine(xp, x1, y1, x1 + 10, y1 + 10); g.DrawLine(xp, x1 + 10, y1, x1, y1 + 10);
            }

            using (Pen lp = new Pen(Palette.LineSoft)) g.DrawLine(lp, card.X + 1, card.Y + 66, card.Right - 1, card.Y + 66);
            using (SolidBrush sb = new SolidBrush(Color.FromArgb(246, 247, 249)))
                PaintHelpers.FillRound(g, sb, viewerCanvas_, WinR);

            if (im != null)
            {
                int dw = Math.Max(1, (int)Math.Round(im.Width * cur));
                int dh = Math.Max(1, (int)Math.Round(im.Height * cur));
                // The scaled image is centred in the canvas and then shifted by the pan offsets.
                // It may extend past the canvas, so it is clipped to the canvas's rounded shape.
                viewerImgR_ = new Rectangle(viewerCanvas_.X + (viewerCanvas_.Width - dw) / 2 + (int)viewerPanX_, viewerCanvas_.Y + (viewerCanvas_.Height - dh) / 2 + (int)viewerPanY_, dw, dh);
                // The graphics state is saved so the clip, interpolation and pixel-offset changes
                // are undone by the Restore below and don't leak into later drawing.
                GraphicsState gs = g.Save();
                using (GraphicsPath cip = PaintHelpers.Round(viewerCanvas_, WinR)) g.SetClip(cip, CombineMode.Intersect);
                // Bicubic filtering is used only when shrinking. At 100% or larger,
                // nearest-neighbour keeps pixels sharp.
                g.InterpolationMode = dw < im.Width ? InterpolationMode.HighQualityBicubic : InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(im, viewerImgR_);
                using (Pen edge = new Pen(Color.FromArgb(28, 0, 0, 0)))
                    g.DrawRectangle(edge, viewerImgR_.X, viewerImgR_.Y, Math.Max(0, viewerImgR_.Width - 1), Math.Max(0, viewerImgR_.Height - 1));
                g.Restore(gs);
            }
            else { viewerImgR_ = Rectangle.Empty; PaintHelpers.Txt(g, "原图不可用（文件已被清理）", PaintHelpers.F(10f), Palette.Sub, viewerCanvas_.X + 16, viewerCanvas_.Y + 16); }

            // floating tool pill
            int ts = 38, tp = 48, pp = 8, gg = 2;
            // Pill width is 2×8 padding + 7×38 buttons + 6×2 gaps = 294 px.
            int pw = pp * 2 + 7 * ts + 6 * gg;
            int px = card.X + (card.Width - pw) / 2;
            int py = card.Bottom + 14;
            // If the pill would run below the content area, it is drawn inside the card's bottom
            // edge instead.
            if (py + tp > contentR_.Bottom - 10) py = card.Bottom - tp - 14;   // no room below - place inside
            viewerPill_ = new Rectangle(px, py, pw, tp);
            using (SolidBrush sh = new SolidBrush(Color.FromArgb(48, 0, 0, 0)))
                PaintHelpers.FillRound(g, sh, new Rectangle(px + 2, py + 3, pw, tp), tp / 2);
            using (SolidBrush pb = new SolidBrush(Palette.White)) PaintHelpers.FillRound(g, pb, viewerPill_, tp / 2);
            using (Pen pbord = new Pen(Color.FromArgb(226, 226, 229))) PaintHelpers.DrawRound(g, pbord, viewerPill_, tp / 2);
            // The tool rectangle list is rebuilt on every paint, so its seven entries always match
            // the current layout.
            viewerToolR_.Clear();
            for (int i = 0; i < 7; i++)
            {
                // Each 34 px button is centred vertically in the 48 px pill, 7 px from its top.
                Rectangle br = new Rectangle(px + pp + i * (ts + gg), py + (tp - 34) / 2, ts, 34);
                viewerToolR_.Add(br);
                // The "more" button (index 6) stays highlighted while its menu is open, even
                // without hover.
                if (hoverViewer_ == i + 1 || (i == 6 && viewerMore_))
                    using (SolidBrush hv = new SolidBrush(Palette.Hover)) PaintHelpers.FillRound(g, hv, br, 8);
                Color icoC = (i == 6 && viewerMore_) ? Palette.Accent : Palette.Text;
                DrawViewerIcon(g, i, br, icoC);
            }
            // The tooltip is suppressed while the menu is open. It is centred over the hovered
            // button, 30 px above the pill.
            if (hoverViewer_ >= 1 && hoverViewer_ <= 7 && !viewerMore_)
            {
                string tip = ViewerToolTip(hoverViewer_ - 1);
                Font ht = PaintHelpers.F(8.5f); SizeF sz2 = g.MeasureString(tip, ht);
                Rectangle tb = new Rectangle(viewerToolR_[hoverViewer_ - 1].X + viewerToolR_[hoverViewer_ - 1].Width / 2 - (int)sz2.Width / 2 - 9, py - 30, (int)sz2.Width + 18, 24);
                using (SolidBrush dk = new SolidBrush(Color.FromArgb(45, 45, 48))) PaintHelpers.FillRound(g, dk, tb, 6);
                PaintHelpers.Txt(g, tip, ht, Color.White, tb.X + 9, tb.Y + 4);
            }
            if (viewerMore_)
            {
                string[] mu = new string[] { "复制图片路径", "在文件夹中显示", "关闭查看" };
                // Menu height is 2×6 padding + 3×34 rows = 114 px.
                int mw = 168, mih = 34, mpad = 6; int mh = mpad * 2 + mu.Length * mih;
                // The menu is right-aligned with the "more" button and placed above the pill. It
                // flips below the pill if it would come within 8 px of the content top.
                Rectangle mr = new Rectangle(viewerToolR_[6].Right - mw, viewerPill_.Y - mh - 8, mw, mh);
                if (mr.Y < contentR_.Top + 8) mr.Y = viewerPill_.Bottom + 8;
                viewerMenuR_ = mr;
                viewerMenuItemR_.Clear();
                using (SolidBrush sh = new SolidBrush(Color.FromArgb(52, 0, 0, 0))) PaintHelpers.FillRound(g, sh, new Rectangle(mr.X + 2, mr.Y + 3, mw, mh), 8);
                using (SolidBrush mb = new SolidBrush(Palette.White)) PaintHelpers.FillRound(g, mb, mr, 8);
                using (Pen mp = new Pen(Color.FromArgb(226, 226, 229))) PaintHelpers.DrawRound(g, mp, mr, 8);
                for (int k = 0; k < mu.Length; k++)
                {
                    Rectangle ir = new Rectangle(mr.X + mpad, mr.Y + mpad + k * mih, mw - mpad * 2, mih);
                    viewerMenuItemR_.Add(ir);
                    if (viewerMenuHover_ == k) using (SolidBrush hv = new SolidBrush(Palette.Hover)) PaintHelpers.FillRound(g, hv, ir, 6);
                    // The third entry closes the viewer and is drawn in the secondary colour.
                    PaintHelpers.Txt(g, mu[k], PaintHelpers.F(9.5f), k == 2 ? Palette.Sub : Palette.Text, ir.X + 10, ir.Y + 8);
                }
            }
            else { viewerMenuR_ = Rectangle.Empty; viewerMenuItemR_.Clear(); }
        }

        /// <summary>
        /// Draws the line icon for tool index kind, centred in r. The indices match ViewerToolTip:
        /// 0 zoom-in magnifier with a plus, 1 zoom-out with a minus, 2 fit frame with an arrow, 3 a
        /// "1:1" glyph, 4 a save arrow into a tray, 5 full-screen corners. Any other value draws
        /// three dots.
        /// </summary>
        private void DrawViewerIcon(Graphics g, int kind, Rectangle r, Color c)
        {
            int mcx = r.X + r.Width / 2, mcy = r.Y + r.Height / 2;
            using (Pen p = new Pen(c, 1.4f))
            {
                // Round caps keep the short strokes of these small icons from looking clipped.
                p.StartCap = LineCap.Round;
                p.EndCap = LineCap.Round;
                if (kind == 0 || kind == 1)
                {
                    g.DrawEllipse(p, mcx - 8, mcy - 9, 12, 12); g.DrawLine(p, mcx + 3, mcy + 3, mcx + 8, mcy + 8);
                    g.DrawLine(p, mcx - 5, mcy - 3, mcx + 1, mcy - 3);
                    if (kind == 0) g.DrawLine(p, mcx - 2, mcy - 6, mcx - 2, mcy);
                }
                else if (kind == 2)
                {
                    g.DrawRectangle(p, mcx - 9, mcy - 8, 14, 11);
                    g.DrawLine(p, mcx + 6, mcy + 2, mcx + 9, mcy + 5); g.DrawLine(p, mcx + 9, mcy + 5, mcx + 9, mcy + 1); g.DrawLine(p, mcx + 9, mcy + 5, mcx + 5, mcy + 5);
                }
                else if (kind == 3)
                {
                    g.DrawLine(p, mcx - 8, mcy - 7, mcx - 6, mcy - 9); g.DrawLine(p, mcx - 6, mcy - 9, mcx - 6, mcy + 8);
                    g.DrawLine(p, mcx + 6, mcy - 7, mcx + 8, mcy - 9); g.DrawLine(p, mcx + 8, mcy - 9, mcx + 8, mcy + 8);
                    g.DrawLine(p, mcx - 1, mcy - 5, mcx + 1, mcy - 5); g.DrawLine(p, mcx - 1, mcy + 4, mcx + 1, mcy + 4);
                }
                else if (kind == 4)
                {
                    g.DrawLine(p, mcx, mcy - 9, mcx, mcy + 2); g.DrawLine(p, mcx - 4, mcy - 2, mcx, mcy + 2); g.DrawLine(p, mcx + 4, mcy - 2, mcx, mcy + 2);
                    g.DrawLine(p, mcx - 8, mcy + 5, mcx - 8, mcy + 8); g.DrawLine(p, mcx - 8, mcy + 8, mcx + 8, mcy + 8); g.DrawLine(p, mcx + 8, mcy + 8, mcx + 8, mcy + 5);
                }
                else if (kind == 5)
                {
                    g.DrawLine(p, mcx - 9, mcy - 4, mcx - 9, mcy - 9); g.DrawLine(p, mcx - 9, mcy - 9, mcx - 4, mcy - 9);
                    g.DrawLine(p, mcx + 4, mcy - 9, mcx + 9, mcy - 9); g.DrawLine(p, mcx + 9, mcy - 9, mcx + 9, mcy - 4);
                    g.DrawLine(p, mcx + 9, mcy + 4, mcx + 9, mcy + 9); g.DrawLine(p, mcx + 9, mcy + 9, mcx + 4, mcy + 9);
                    g.DrawLine(p, mcx - 4, mcy + 9, mcx - 9, mcy + 9); g.DrawLine(p, mcx - 9, mcy + 9, mcx - 9, mcy + 4);
                }
                else
                {
                    using (SolidBrush sb = new SolidBrush(c)) { g.FillEllipse(sb, mcx - 8, mcy - 2, 4, 4); g.FillEllipse(sb, mcx - 2, mcy - 2, 4, 4); g.FillEllipse(sb, mcx + 4, mcy - 2, 4, 4); }
                }
            }
        }

        /// <summary>
        /// Returns the tooltip for a tool index. Indices 0–5 have their own labels; 6 and any other
        /// value fall through to the "more" label.
        /// </summary>
        private static string ViewerToolTip(int i)
        {
            switch (i) { case 0: return "放大"; case 1: return "缩小"; case 2: return "适应窗口"; case 3: return "实际大小 100%"; case 4: return "保存副本"; case 5: return "全屏查看"; }
            return "更多";
        }

        /// <summary>
        /// Computes the zoom that fits the whole image inside the last laid-out canvas minus a 28
        /// px margin. For example, a 2000×1000 image in an 800×500 space gives min(0.4, 0.5) = 0.4.
        /// </summary>
        private double ViewerFitScale(Image im)
        {
            if (im == null) return 1.0;
            int cw = viewerCanvas_.Width - 28, ch = viewerCanvas_.Height - 28;
            // Before the first paint the canvas is empty, so its width minus 28 is not positive. A
            // default 520×380 space is used instead.
            if (cw <= 20 || ch <= 20) { cw = 520; ch = 380; }
            double f = Math.Min((double)cw / im.Width, (double)ch / im.Height);
            // A 100×100 image would fit at 8×, but the cap keeps it at 2×. The 0.02 floor prevents
            // a near-zero scale for huge images.
            if (f > 2.0) f = 2.0;     // don't blow tiny images up
            if (f < 0.02) f = 0.02;
            return f;
        }

        /// <summary>
        /// Sets an explicit zoom clamped to 0.1–8 and scales the pan by the same ratio, so the
        /// point at the canvas centre stays in place. For example, going from 0.4 to 0.5 multiplies
        /// a pan of 40 px by 1.25, giving 50.
        /// </summary>
        private void ViewerSetZoom(double nz, Image im)
        {
            if (nz < 0.1) nz = 0.1; if (nz > 8.0) nz = 8.0;
            // re-center the visible middle: keep pan by scaling it with the zoom step
            double baseZ = viewerZoom_ > 0 ? viewerZoom_ : ViewerFitScale(im);
            // Guards the division when no usable base zoom exists.
            if (baseZ <= 0) baseZ = 1;
            double f = nz / baseZ;
            viewerPanX_ = (float)(viewerPanX_ * f);
            viewerPanY_ = (float)(viewerPanY_ * f);
            viewerZoom_ = nz;
        }

        /// <summary>
        /// Runs the action for tool index i. Zoom steps are ×1.25 or ÷1.25 from the current
        /// effective zoom.
        /// </summary>
        private void ViewerTool(int i)
        {
            Image im = ViewerImage();
            double cur = viewerZoom_ > 0 ? viewerZoom_ : ViewerFitScale(im);
            // 0.4 zoomed in becomes 0.5, and 0.5 zoomed out becomes 0.4, each routed through
            // ViewerSetZoom for clamping and pan scaling.
            if (i == 0) ViewerSetZoom(cur * 1.25, im);
            else if (i == 1) ViewerSetZoom(cur / 1.25, im);
            else if (i == 2) { viewerZoom_ = 0; viewerPanX_ = 0; viewerPanY_ = 0; }
            else if (i == 3) { viewerZoom_ = 1.0; viewerPanX_ = 0; viewerPanY_ = 0; }
            else if (i == 4) SaveViewerCopy();
            else if (i == 5) { viewerFull_ = !viewerFull_; viewerZoom_ = 0; viewerPanX_ = 0; viewerPanY_ = 0; }
            else if (i == 6) viewerMore_ = !viewerMore_;
        }

        /// <summary>
        /// Handles an overflow-menu entry. The menu is closed first so it does not stay open after
        /// any choice. Results are reported through viewerSaved_, which replaces the info line on
        /// the next paint.
        /// </summary>
        private void ViewerMenu(int i)
        {
            viewerMore_ = false;
            if (i == 0)
            {
                // Only items with an original-image file name have a path; the viewer may show an
                // image that has none.
                string ap = viewerImgFile_.Length > 0 ? node_.ImagePath(viewerImgFile_) : "";
                if (ap.Length == 0) { viewerSaved_ = "该消息没有原图文件"; }
                else
                {
                    try { Clipboard.SetText(ap); viewerSaved_ = "已复制路径: " + ap; }
                    catch { viewerSaved_ = "复制失败，路径: " + ap; }
                }
            }
            else if (i == 1)
            {
                string ap = viewerImgFile_.Length > 0 ? node_.ImagePath(viewerImgFile_) : "";
                // On Windows NT, Explorer opens with the file selected; elsewhere xdg-open opens
                // the containing directory. Any failure to start either process is reported
                // instead of thrown.
                if (ap.Length == 0 || !File.Exists(ap)) { viewerSaved_ = "原图文件不存在"; }
                else { try { if (Environment.OSVersion.Platform == PlatformID.Win32NT) Process.Start("explorer.exe", "/select,\"" + ap + "\""); else Process.Start("xdg-open", Path.GetDirectoryName(ap)); viewerSaved_ = "已在文件夹中显示"; } catch { viewerSaved_ = "无法打开所在文件夹"; } }
            }
            else if (i == 2) { viewerOpen_ = false; PositionImeHosts(); }
        }

        /// <summary>
        /// Lets the user pick an image, builds a send payload and a 240×176 quality-82 JPEG
        /// thumbnail, and sends both to the current chat target. Both must encode, or nothing is
        /// sent.
        /// </summary>
        private void PickChatImage()
        {
            try
            {
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Title = "选择要发送的图片";
                    ofd.Filter = "图片文件 (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|所有文件 (*.*)|*.*";
                    if (ofd.ShowDialog(this) == DialogResult.OK)
                    {
                        string ext;
                        byte[] payload = MakeImagePayload(ofd.FileName, out ext);
                        byte[] thumb = MakeImageJpeg(ofd.FileName, 240, 176, 82);
                        if (payload == null || thumb == null) { lastLog_ = "无法读取图片文件: " + Path.GetFileName(ofd.FileName); }
                        else
                        {
                            // SendImage returns a non-empty string on success; an empty result is
                            // reported as a size or format failure.
                            string r = node_.SendImage(payload, ext, thumb, Path.GetFileName(ofd.FileName), Conv.SendTarget(chatTarget_, node_.Id));
                            lastLog_ = r.Length > 0 ? "已发送图片: " + Path.GetFileName(ofd.FileName) + "（" + Crypto.Size(payload.Length) + "）" : "图片发送失败（超过 4 MB 或格式不支持）";
                        }
                    }
                }
            }
            catch { lastLog_ = "文件对话框不可用"; }
            // The form repaints whatever happened, so the new lastLog_ status appears.
            Invalidate();
        }

        /// <summary>
        /// Sends any picked file through SendChatFile. As with images, an empty return string means
        /// the send failed.
        /// </summary>
        private void PickChatFile()
        {
            try
            {
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Title = "选择要发送的文件";
                    ofd.Filter = "所有文件 (*.*)|*.*";
                    if (ofd.ShowDialog(this) == DialogResult.OK)
                    {
                        string r = node_.SendChatFile(ofd.FileName, Conv.SendTarget(chatTarget_, node_.Id));
                        lastLog_ = r.Length > 0 ? "已发送文件: " + Path.GetFileName(ofd.FileName) : "文件发送失败（文件不存在或无法读取）";
                    }
                }
            }
            catch { lastLog_ = "文件对话框不可用"; }
            Invalidate();
        }

        // ------------------------------ Screenshot tool ------------------

        private void PickScreenShot()
        {
            // Only one overlay may exist at a time; a second request while one is open is ignored.
            if (shotOverlay_ != null) return;
            // The menu opens on hover, so by the time the user picks "截图" the cursor may
            // have drifted onto the overlay — clear the stale hover state first.
            hoverBtn_ = -1; hoverTool_ = -1; hoverBrowse_ = -1; hoverViewer_ = -1; hoverWin_ = -1; hoverShotHide_ = false;
            // Refresh repaints at once, so the cleared hover highlights are already gone from the
            // screen when it is captured.
            try { Refresh(); } catch { }
            StartShot();
        }

        // The "截图并隐藏" checkbox: hide the window first (after the menu has closed and a
        // repaint has had a chance to run), so the window itself stays out of the shot.
        private void PickScreenShotHidden()
        {
            if (shotOverlay_ != null) return;
            hoverBtn_ = -1; hoverTool_ = -1; hoverBrowse_ = -1; hoverViewer_ = -1; hoverWin_ = -1; hoverShotHide_ = false;
            try { Refresh(); } catch { }
            // Hides the window, then waits 220 ms on a pool thread before calling StartShot
            // through Ui. This gives the hide time to finish before the screen is captured.
            Hide();
            ThreadPool.QueueUserWorkItem(delegate
            {
                Thread.Sleep(220);
                Ui(delegate { StartShot(); });
            });
        }

        // Layout shared by MainForm.Paint and the overlay's hit-testing, so the two can't drift.
        internal static Rectangle ShotMenuRectFor(Rectangle icon) { return new Rectangle(icon.X, icon.Y + 36, 200, 26); }
        /// <summary>
        /// The hide checkbox area starts 58 px into the menu and is 4 px narrower on the right.
        /// </summary>
        internal static Rectangle ShotHideRectFor(Rectangle menu) { return new Rectangle(menu.X + 58, menu.Y + 2, menu.Width - 62, 22); }
        /// <summary>
        /// The screenshot menu hangs 36 px below the fourth icon button. It is empty when fewer
        /// than four icon buttons exist.
        /// </summary>
        private Rectangle ShotMenuRect() { return iconBtns_.Count > 3 ? ShotMenuRectFor(iconBtns_[3]) : Rectangle.Empty; }
        private Rectangle ShotHideRect()
        {
            Rectangle m = ShotMenuRect();
            return m == Rectangle.Empty ? Rectangle.Empty : ShotHideRectFor(m);
        }

        /// <summary>
        /// Captures the whole virtual screen across all monitors into one bitmap, falling back to
        /// the primary screen's bounds. On success, ownership of the bitmap passes to the new
        /// ShotOverlay.
        /// </summary>
        private void StartShot()
        {
            Rectangle vs;
            try { vs = SystemInformation.VirtualScreen; }
            catch { try { vs = Screen.PrimaryScreen.Bounds; } catch { Show(); PositionImeHosts(); return; } }
            Bitmap bmp = null;
            try
            {
                bmp = new Bitmap(vs.Width, vs.Height);
                using (Graphics bg = Graphics.FromImage(bmp)) bg.CopyFromScreen(vs.X, vs.Y, 0, 0, new Size(vs.Width, vs.Height));
            }
            catch
            {
                if (bmp != null) bmp.Dispose();
                Show(); PositionImeHosts(); lastLog_ = "截图不可用（无法读取屏幕）"; Invalidate(); return;
            }
            shotOverlay_ = new ShotOverlay(this, vs, bmp);
            shotOverlay_.Show();
        }

        /// <summary>
        /// Closes the overlay and restores the window, then encodes and sends the selection. The
        /// finally block disposes shot on every path, including the early return on an encoding
        /// failure.
        /// </summary>
        public void ShotDone(Bitmap shot, ShotOverlay ov)
        {
            ov.CloseSelf(); shotOverlay_ = null; Show(); RestoreAfterShot();
            try
            {
                byte[] payload; string ext;
                // A selection within 1920×1920 goes as PNG unless that exceeds 4 MB. Anything
                // larger, for example 2560×1440, is re-encoded as a JPEG scaled to fit 1920×1920
                // at quality 90.
                if (shot.Width <= 1920 && shot.Height <= 1920)
                {
                    payload = EncodePng(shot); ext = ".png";
                    if (payload == null || payload.Length > 4 * 1024 * 1024) { payload = EncodeJpeg(shot, 1920, 1920, 90); ext = ".jpg"; }
                }
                else { payload = EncodeJpeg(shot, 1920, 1920, 90); ext = ".jpg"; }
                byte[] thumb = EncodeJpeg(shot, 240, 176, 82);
                if (payload == null || thumb == null) { lastLog_ = "截图无法编码"; return; }
                // The file name uses a local-time timestamp and the chosen extension.
                string name = "截图-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ext;
                string r = node_.SendImage(payload, ext, thumb, name, Conv.SendTarget(chatTarget_, node_.Id));
                lastLog_ = r.Length > 0 ? "已发送截图（" + Crypto.Size(payload.Length) + "）" : "图片发送失败（超过 4 MB 或格式不支持）";
            }
            finally { shot.Dispose(); }
            Invalidate();
        }

        // After any overlay action, hand the keyboard back to the message box so Ctrl+V / typing
        // land there again.
        private void RestoreAfterShot()
        {
            PositionImeHosts();
            // Focus is only handed back when tab_ is 0. The caret is reset to visible with a fresh
            // blink phase so it shows immediately.
            if (tab_ == 0) { inputFocus_ = true; searching_ = false; caretOn_ = true; caretPhase_ = 0; try { FocusHost(false); } catch { } }
        }

        public void ShotCancel(ShotOverlay ov) { ov.CloseSelf(); shotOverlay_ = null; Show(); RestoreAfterShot(); lastLog_ = "已取消截图"; Invalidate(); }

        /// <summary>
        /// Copies the selection to the clipboard, then disposes the bitmap whether or not the copy
        /// succeeded.
        /// </summary>
        public void ShotCopy(Bitmap shot, ShotOverlay ov)
        {
            ov.CloseSelf(); shotOverlay_ = null; Show(); RestoreAfterShot();
            try { Clipboard.SetImage(shot); lastLog_ = "截图已复制到剪贴板"; }
            catch { lastLog_ = "无法写入剪贴板"; }
            shot.Dispose();
            Invalidate();
        }

        /// <summary>
        /// Closes the overlay, then offers a PNG save dialog starting in the last folder used. A
        /// successful save remembers the folder for next time.
        /// </summary>
        public void ShotSave(Bitmap shot, ShotOverlay ov)
        {
            ov.CloseSelf(); shotOverlay_ = null; Show(); RestoreAfterShot();
            bool saved = false;
            // The overlay is closed before the dialog opens, so the dialog can't end up behind it.
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Title = "保存截图";
                sfd.Filter = "PNG 图片|*.png";
                sfd.FileName = "截图-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png";
                if (lastSaveDir_.Length > 0 && Directory.Exists(lastSaveDir_)) sfd.InitialDirectory = lastSaveDir_;
                if (sfd.ShowDialog(this) == DialogResult.OK && sfd.FileName.Length > 0)
                {
                    try { shot.Save(sfd.FileName, ImageFormat.Png); try { lastSaveDir_ = Path.GetDirectoryName(Path.GetFullPath(sfd.FileName)); } catch { } lastLog_ = "截图已保存: " + sfd.FileName; saved = true; }
                    catch (Exception ex) { lastLog_ = "截图保存失败: " + ex.Message; }
                }
                Invalidate();
            }
            // Any path that didn't save, whether a cancelled dialog or a write error, ends with
            // the cancel message.
            if (!saved) lastLog_ = "已取消保存截图";
            shot.Dispose();
        }

        // Hand a file to the sender after a delay.
        public void FileLater(string path, int delayMs)
        {
            // Sends a file on a pool thread after delayMs. It then polls up to 40×400 ms (16 s)
            // for a live peer link, and sends on the UI side whether or not one appeared.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { Thread.Sleep(delayMs); } catch { }
                // Give a live peer link some time to come up before sending.
                for (int i = 0; i < 40; i++) { if (node_.LiveLinkCount > 0) break; try { Thread.Sleep(400); } catch { } }
                Ui(delegate
                {
                    string r = node_.SendChatFile(path, Conv.SendTarget(chatTarget_, node_.Id));
                    lastLog_ = r.Length > 0 ? "已发送文件: " + Path.GetFileName(path) : "文件发送失败（文件不存在或无法读取）";
                    Invalidate();
                });
            });
        }

        // Wait for an incoming file offer, then open it.
        // Only chat rows with a FileId that aren't ours.
        public void GetFileLater(int delayMs)
        {
            // Polls up to 75 times at 400 ms intervals, about 30 s, for the newest chat row from
            // someone else that carries a FileId.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { Thread.Sleep(delayMs); } catch { }
                for (int a = 0; a < 75; a++)
                {
                    ChatItem hit = null;
                    // chats_ is scanned newest-first inside a synchronous Invoke, so the list is
                    // read on the form's thread. A failed Invoke just counts as a miss.
                    try { Invoke((MethodInvoker)delegate { for (int i = chats_.Count - 1; i >= 0; i--) if (!chats_[i].Self && chats_[i].FileId.Length > 0) { hit = chats_[i]; break; } }); }
                    catch { }
                    // The hit is copied to a local before being captured, and the method returns
                    // after the first match.
                    if (hit != null) { ChatItem h = hit; Ui(delegate { OpenChatFile(h); Invalidate(); }); return; }
                    try { Thread.Sleep(400); } catch { }
                }
                Ui(delegate { lastLog_ = "没有可下载的聊天文件"; Invalidate(); });
            });
        }

        // Open a file in the in-app image viewer after a delay.
        public void ViewerLater(string path, int delayMs)
        {
            // After delayMs, reads the file and stores a copy through SaveImageFile. It then wraps
            // the copy in a ChatItem, the form OpenViewer takes. A read failure is reported
            // instead.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { Thread.Sleep(delayMs); } catch { }
                Ui(delegate
                {
                    try
                    {
                        byte[] b = File.ReadAllBytes(path);
                        string ext = Path.GetExtension(path);
                        string file = node_.SaveImageFile(b, ext);
                        ChatItem it = new ChatItem();
                        it.ImgFile = file; it.ImgName = Path.GetFileName(path); it.ImgSize = b.Length;
                        OpenViewer(it);
                        lastLog_ = "查看图片: " + it.ImgName;
                    }
                    catch { lastLog_ = "无法打开查看器（文件不存在）"; }
                    Invalidate();
                });
            });
        }

        // A picture under the per-message cap goes verbatim so the recipient gets the original
        // file (GIF animation included); anything bigger or dimension-heavy is re-encoded to fit.
        private byte[] MakeImagePayload(string path, out string ext)
        {
            // ext starts as the original extension and is replaced only when the image is
            // re-encoded.
            ext = Path.GetExtension(path);
            try
            {
                FileInfo fi = new FileInfo(path);
                int w = 0, h = 0;
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                using (Image im = Image.FromStream(fs)) { w = im.Width; h = im.Height; }
                // The original bytes are returned only when the file is at most 4 MB and both
                // sides are at most 1920 px. A file that can't be decoded also falls through to
                // re-encoding.
                if (fi.Length <= 4L * 1024 * 1024 && w <= 1920 && h <= 1920) return File.ReadAllBytes(path);
            }
            catch { }
            ext = ".jpg";
            return MakeImageJpeg(path, 1920, 1920, 90);
        }

        /// <summary>
        /// Decodes the file and returns a JPEG scaled to fit maxW×maxH at the given quality, or
        /// null on any failure.
        /// </summary>
        private byte[] MakeImageJpeg(string path, int maxW, int maxH, long quality)
        {
            Image src = null;
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    // The stream stays open while EncodeJpeg runs, because GDI+ images loaded with
                    // Image.FromStream need their stream for as long as they are used.
                    src = Image.FromStream(fs);
                    return EncodeJpeg(src, maxW, maxH, quality);
                }
            }
            catch { return null; }
            finally { if (src != null) src.Dispose(); }
        }
    }
}
