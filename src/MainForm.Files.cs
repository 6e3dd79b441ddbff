/*
 * Paints and hit-tests the files page of the main form: a shared-folder table and a shared-file
 * table drawn in one clipped, scrollable body, plus an emoji popup and a share-browse popup.
 * DrawFiles rebuilds the sorted views sharesView_ and filesView_ and the header hit lists on every
 * paint. ShareListHit and SepHit repeat the same vertical arithmetic (title 24, head 26 or 28,
 * rows 44 or 56, gap 12, empty folder table 40) from scrollFiles_, so a change to a height in one
 * method must be made in all three. The browse panel keeps browsePath_ as a slash-joined relative
 * path; ClickBrowse edits it and ReloadBrowse clears the items and asks node_ for the new listing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Ls {
// 主窗口：整卡绘制
public partial class MainForm : Form {
    // 把图片缩放到 maxW×maxH 以内并编码为 JPEG（无 JPEG 编码器或出错时用 PNG）
    private static byte[] EncodeJpeg(Image src, int maxW, int maxH, long quality) {
        // Any exception while scaling or encoding makes the method return null, so callers must
        // handle a null result.
        try {
            // Uniform scale that fits both limits; for example, 1600×1200 into 800×800 gives
            // min(0.5, 0.667) = 0.5, so the output is 800×600.
            double k = Math.Min((double)maxW / src.Width, (double)maxH / src.Height);
            // Images already inside the box are never enlarged: 300×200 stays 300×200.
            if (k > 1) { k = 1; }
            // Truncating can round a thin side down to 0, so Max keeps every side at least 1
            // pixel, which Bitmap requires.
            int w = Math.Max(1, (int)(src.Width * k));
            int h = Math.Max(1, (int)(src.Height * k));
            using (Bitmap bmp = new Bitmap(w, h)) {
                using (Graphics g = Graphics.FromImage(bmp)) {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, new Rectangle(0, 0, w, h));
                }
                using (MemoryStream ms = new MemoryStream()) {
                    try {
                        ImageCodecInfo jpg = null;
                        ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
                        // Takes the first installed encoder whose MIME type is image/jpeg; if none
                        // matches, jpg stays null and the PNG branch is used.
                        for (int i = 0; i < codecs.Length; i++) { if (codecs[i].MimeType == "image/jpeg") { jpg = codecs[i]; break; } }
                        if (jpg != null) {
                            EncoderParameters ep = new EncoderParameters(1);
                            // Encoder.Quality takes a long value; the caller's quality is passed
                            // through unchanged.
                            ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                            bmp.Save(ms, jpg, ep);
                        } else { bmp.Save(ms, ImageFormat.Png); }
                    } catch { ms.SetLength(0); bmp.Save(ms, ImageFormat.Png); }
                    return ms.ToArray();
                }
            }
        } catch { return null; }
    }

    // 表情面板布局：画在输入区"上方"(弹出)，放不下则画在下方，8 列
    private void ComputeEmojiPanel() {
        // Fixed metrics in pixels: 8 columns of 34 px cells, 10 px padding, and a 30 px header
        // holding the title and the separator.
        int cols = 8, cell = 34, pad = 10, header = 30;
        int items = emojis_.Length;
        // Ceiling division: for example, 20 emojis give (20 + 7) / 8 = 3 rows, so the panel is
        // 8·34 + 20 = 292 wide and 30 + 3·34 + 10 = 142 high.
        int rows = (items + cols - 1) / cols;
        int w = cols * cell + pad * 2;
        int h = header + rows * cell + pad;
        // The panel is anchored to the first icon button, or to the input box when there are no
        // icon buttons.
        Rectangle anchor = iconBtns_.Count > 0 ? iconBtns_[0] : inputR_;
        int x = anchor.X - 4;
        int y = anchor.Y - h - 6;
        // If the popup would cross the top of the body area, it flips to 6 px below the anchor.
        if (y < bodyR_.Top + 4) { y = anchor.Bottom + 6; }
        emojiR_ = new Rectangle(x, y, w, h);
        // Cell i is rebuilt in row-major order and matches emojis_[i]; hoverEmoji_ and
        // EmojiArt.Draw both use that same index.
        emojiCells_.Clear();
        for (int i = 0; i < items; i++) {
            int r = i / cols, c = i % cols;
            emojiCells_.Add(new Rectangle(emojiR_.X + pad + c * cell, emojiR_.Y + header + r * cell, cell, cell));
        }
    }
    private void DrawEmojiPanel(Graphics g) {
        // The translucent shadow is drawn first, offset by (2, 3), so the white panel drawn next
        // covers all of it except the offset edge.
        using (SolidBrush sh = new SolidBrush(Color.FromArgb(45, 0, 0, 0))) {
            PaintHelpers.FillRound(g, sh, new Rectangle(emojiR_.X + 2, emojiR_.Y + 3, emojiR_.Width, emojiR_.Height), 8);
        }
        using (SolidBrush wb = new SolidBrush(Palette.White)) { PaintHelpers.FillRound(g, wb, emojiR_, 8); }
        using (Pen bd = new Pen(Palette.Line)) { PaintHelpers.DrawRound(g, bd, emojiR_, 8); }
        PaintHelpers.Txt(g, "常用表情", PaintHelpers.F(10f, true), Palette.Sub, emojiR_.X + 12, emojiR_.Y + 9);
        // The separator sits at y + 28, just above the header height of 30 where the first cell
        // row starts.
        using (Pen ln = new Pen(Palette.LineSoft)) { g.DrawLine(ln, emojiR_.X + 8, emojiR_.Y + 28, emojiR_.Right - 8, emojiR_.Y + 28); }
        for (int i = 0; i < emojiCells_.Count; i++) {
            Rectangle r = emojiCells_[i];
            if (hoverEmoji_ == i) { using (SolidBrush hb = new SolidBrush(Palette.Hover)) { PaintHelpers.FillRound(g, hb, r, 6); } }
            // 用矢量绘制表情
            EmojiArt.Draw(g, i, new RectangleF(r.X + 3, r.Y + 3, r.Width - 6, r.Height - 6));
        }
    }

    // —— 文件 / 共享文件夹 ——
    private void DrawFiles(Graphics g) {
        int lx = bodyR_.Left + 16, cw = bodyR_.Width - 32;
        // Column left offsets for each table, relative to lx; index 0 is 0 and the first column
        // spans up to offset 1.
        int[] fc = ColX(cw, colWFolder_); int[] ec = ColX(cw, colWFile_);

        // A key of 0 or more sorts a copy; a negative key reuses the same list object. Row index i
        // in the hit tests refers to these views.
        sharesView_ = sortFolder_ >= 0 ? SortShares(shares_, node_.Id, sortFolder_, sortFolderDesc_) : shares_;
        filesView_  = sortFile_   >= 0 ? SortFiles(files_, node_.Id, sortFile_, sortFileDesc_) : files_;

        // 内容可上下滚动（窗口变矮也能滚到底部）
        Rectangle clipB = new Rectangle(bodyR_.Left, bodyR_.Top + 8, bodyR_.Width, bodyR_.Bottom - bodyR_.Top - 8);
        // Keeps a usable clip height when the window is very short.
        if (clipB.Height < 20) { clipB.Height = 20; }
        int hsrows = Math.Max(shares_.Count, 0) * 44;
        int feRows = files_.Count * 56;
        // Total content height: 60 = 10 top margin + 24 title + 26 folder head, then the folder
        // rows (at least 40), then 12 gap + 24 title + 28 file head, then file rows + 16. For
        // example, 3 folders and 2 files give 384; with a 300 px clip, maxScroll is 84.
        int content = 60 + Math.Max(hsrows, 40) + 12 + 24 + 28 + feRows + 16;
        int maxScroll = Math.Max(0, content - clipB.Height);
        // Clamped on every paint, so shrinking the list or the window cannot leave the view
        // scrolled past its end.
        if (scrollFiles_ > maxScroll) { scrollFiles_ = maxScroll; }
        if (scrollFiles_ < 0) { scrollFiles_ = 0; }
        // Saves the state so the body clip can be undone before the browse popup is drawn.
        GraphicsState clipSt = g.Save();
        g.SetClip(clipB, CombineMode.Intersect);

        // Every element is placed from this scrolled origin; ShareListHit and SepHit use the same
        // origin.
        int y = bodyR_.Top + 10 - scrollFiles_;
        // ---------- 共享文件夹区 ----------
        PaintHelpers.Txt(g, "共享文件夹  ·  " + shares_.Count, PaintHelpers.F(10f, true), Palette.Text, lx, y + 2);
        // Stored for click hit-testing; hoverBtn_ value 13 marks this button and 14 marks the file
        // one.
        btnAddFolder_ = new Rectangle(lx + cw - 24, y, 22, 20);
        DrawPlusBtn(g, btnAddFolder_, hoverBtn_ == 13);
        y += 24;
        // DrawTableHead only appends, so the list is cleared first; afterwards, entry i is the hit
        // area of column i, which is also its sort key.
        hdrFolderR_.Clear();
        DrawTableHead(g, lx, y, cw, 26, fc, FolderHeaders, sortFolder_, sortFolderDesc_, hoverHdrFolder_, hdrFolderR_);
        y += 26;

        // 表格行裁剪 + 行级视口裁剪
        GraphicsState tableClip = g.Save();
        // Narrows the clip to the table's horizontal span as well, on top of the body clip.
        g.SetClip(new Rectangle(lx, clipB.Top, cw, clipB.Bottom - clipB.Top), CombineMode.Intersect);
        for (int i = 0; i < sharesView_.Count; i++) {
            ShareItem s = sharesView_[i];
            int ry = y + i * 44;
            // Rows lying wholly outside the viewport are skipped; only drawing is skipped, and row
            // positions still advance by index.
            if (ry + 44 < clipB.Top || ry > clipB.Bottom) { continue; }
            bool owner = s.OwnerId == node_.Id;
            // Odd rows get a stripe and the hovered row gets the hover colour. Folder rows use
            // hover index i, and file rows use 1000 + i, as ShareListHit returns.
            if (hoverRow_ == i || (i % 2 == 1)) {
                using (SolidBrush rb = new SolidBrush(hoverRow_ == i ? Palette.Hover : Palette.Card)) {
                    g.FillRectangle(rb, lx, ry, cw, 44);
                }
            }
            // 文件夹小图标
            using (SolidBrush fb = new SolidBrush(Palette.Accent)) { PaintHelpers.FillRound(g, fb, new Rectangle(lx + 12, ry + 6, 32, 32), 4); }
            using (Pen fp = new Pen(Color.White, 1.3f)) {
                // The folder glyph is drawn around (28, 23) inside the row, the middle of the 32
                // px tile placed at (12, 6).
                int fx = lx + 28, fy = ry + 23;
                g.DrawLine(fp, fx - 8, fy - 3, fx - 4, fy - 7);
                g.DrawLine(fp, fx - 4, fy - 7, fx + 1, fy - 7);
                g.DrawLine(fp, fx + 1, fy - 7, fx + 1, fy - 3);
                g.DrawRectangle(fp, fx - 8, fy - 3, 16, 10);
            }
            // 名称列宽度，至少 90
            float nw2 = fc[1] - 56 - 8; if (nw2 < 90) { nw2 = 90; }
            PaintHelpers.Txt(g, PaintHelpers.Ellipsize(g, s.Name, PaintHelpers.F(10.5f, true), nw2), PaintHelpers.F(10.5f, true), Palette.Text, lx + 56, ry + 6);
            // The owner sees the local path on the second line, while other peers see who shared
            // the folder.
            string sub = owner ? s.Path : "来自 " + s.OwnerName;
            PaintHelpers.Txt(g, PaintHelpers.Ellipsize(g, sub, PaintHelpers.F(8.5f), nw2), PaintHelpers.F(8.5f), Palette.Sub, lx + 56, ry + 25);
            PaintHelpers.Txt(g, owner ? "本机" : PaintHelpers.Ellipsize(g, s.OwnerName, PaintHelpers.F(9.5f), fc[2] - fc[1] - 8), PaintHelpers.F(9.5f), owner ? Palette.Green : Palette.Text, lx + fc[1], ry + 14);
            // Perm 0 is green, 1 uses the accent text colour, and any other value is orange.
            Color pb = s.Perm == 0 ? Palette.Green : (s.Perm == 1 ? Palette.AccentText : Palette.Orange);
            PaintHelpers.Txt(g, SharePerm.Name(s.Perm), PaintHelpers.F(9.5f, true), pb, lx + fc[2], ry + 14);
            PaintHelpers.Txt(g, PaintHelpers.Ellipsize(g, PaintHelpers.Date(s.Ts), PaintHelpers.F(9f), fc[4] - fc[3] - 8), PaintHelpers.F(9f), Palette.Sub, lx + fc[3], ry + 14);
            // ShareRowOps supplies both button rectangles and captions for this row; for non-owned
            // rows, an empty caption means that button is not drawn.
            Rectangle b0, b1; string t0, t1; ShareRowOps(ry, owner, s.Perm, out b0, out t0, out b1, out t1);
            if (owner) {
                PaintHelpers.Btn(g, b0, t0, PaintHelpers.F(9f), hoverRow_ == i, false, Palette.Text);
                PaintHelpers.Btn(g, b1, t1, PaintHelpers.F(9f), hoverRow_ == i, false, Palette.Red);
            } else {
                if (t0.Length > 0) { PaintHelpers.Btn(g, b0, t0, PaintHelpers.F(9f, true), hoverRow_ == i, false, Palette.Blue); }
                if (t1.Length > 0) { PaintHelpers.Btn(g, b1, t1, PaintHelpers.F(9f, true), hoverRow_ == i, false, Palette.Blue); }
            }
        }
        // Restores to the state saved after the body clip, so the body clip still applies to the
        // file section.
        g.Restore(tableClip);
        if (shares_.Count == 0) {
            PaintHelpers.Txt(g, "还没有共享文件夹，点右上角 ＋ 添加，对端将实时看到。", PaintHelpers.F(9.5f), Palette.Sub, lx + 56, y + 10);
        }
        // Advances by at least 40 even with no folders, leaving room for the placeholder text;
        // ShareListHit and SepHit use the same minimum.
        y += Math.Max(hsrows, 40);

        // ---------- 共享文件区 ----------
        y += 12;
        PaintHelpers.Txt(g, "共享文件  ·  " + files_.Count, PaintHelpers.F(10f, true), Palette.Text, lx, y + 2);
        btnAddFile_ = new Rectangle(lx + cw - 24, y, 22, 20);
        DrawPlusBtn(g, btnAddFile_, hoverBtn_ == 14);
        y += 24;
        hdrFileR_.Clear();
        DrawTableHead(g, lx, y, cw, 28, ec, FileHeaders, sortFile_, sortFileDesc_, hoverHdrFile_, hdrFileR_);
        y += 28;
        for (int i = 0; i < filesView_.Count; i++) {
            FileMeta f = filesView_[i];
            int ry = y + i * 56;
            if (ry + 56 < clipB.Top || ry > clipB.Bottom) { continue; }
            if (hoverRow_ == 1000 + i || (i % 2 == 1)) {
                using (SolidBrush rb = new SolidBrush(hoverRow_ == 1000 + i ? Palette.Hover : Palette.Card)) {
                    g.FillRectangle(rb, lx, ry, cw, 56);
                }
            }
            string ext = "FILE";
            int dp = f.Name.LastIndexOf('.');
            // dp > 0 rejects names that start with a dot, and dp < Length − 1 rejects a trailing
            // dot; both cases keep "FILE". For example, "a.tar.gz" gives "GZ".
            if (dp > 0 && dp < f.Name.Length - 1) { ext = f.Name.Substring(dp + 1).ToUpperInvariant(); }
            // Badge text is at most 4 characters: "markdown" becomes "MARK".
            if (ext.Length > 4) { ext = ext.Substring(0, 4); }
            using (SolidBrush fb = new SolidBrush(Palette.Accent)) { PaintHelpers.FillRound(g, fb, new Rectangle(lx + 12, ry + 12, 32, 32), 4); }
            PaintHelpers.Txt(g, ext, PaintHelpers.F(8f, true), Color.White, lx + 16, ry + 21);
            float fnw = ec[1] - 56 - 8; if (fnw < 90) { fnw = 90; }
            PaintHelpers.Txt(g, PaintHelpers.Ellipsize(g, f.Name, PaintHelpers.F(10.5f, true), fnw), PaintHelpers.F(10.5f, true), Palette.Text, lx + 56, ry + 9);
            // Only the first 16 characters of the hash are shown, followed by an ellipsis.
            PaintHelpers.Txt(g, f.Sha1.Length > 16 ? f.Sha1.Substring(0, 16) + "…" : f.Sha1, PaintHelpers.F(8.5f), Palette.Sub, lx + 56, ry + 30);
            PaintHelpers.Txt(g, PaintHelpers.Ellipsize(g, Crypto.Size(f.Size), PaintHelpers.F(9.5f), ec[2] - ec[1] - 8), PaintHelpers.F(9.5f), Palette.Sub, lx + ec[1], ry + 19);
            bool owner = f.OwnerId == node_.Id;
            // The owner column shows PeerName for other owners, while FileCmp sorts that column by
            // OwnerHost or OwnerId.
            PaintHelpers.Txt(g, PaintHelpers.Ellipsize(g, owner ? "本机" : PeerName(f.OwnerId), PaintHelpers.F(9.5f), ec[3] - ec[2] - 8), PaintHelpers.F(9.5f), owner ? Palette.Green : Palette.Text, lx + ec[2], ry + 19);
            if (owner) {
                PaintHelpers.Txt(g, "● 已共享", PaintHelpers.F(9f), Palette.Green, lx + cw - 136, ry + 19);
                // FileRowRemove derives its x from bodyR_.Right; since lx + cw equals bodyR_.Right
                // − 16, the button sits 62 px in from the table's right edge.
                PaintHelpers.Btn(g, FileRowRemove(ry), "移除", PaintHelpers.F(9.5f, true), hoverRow_ == 1000 + i, false, Palette.Red);
            } else {
                Rectangle dlb = new Rectangle(lx + cw - 88, ry + 12, 72, 30);
                PaintHelpers.Btn(g, dlb, "下载", PaintHelpers.F(9.5f, true), hoverRow_ == 1000 + i, false, Palette.Blue);
                // Live progress is looked up by file id; when no entry exists, dp2 is left at 0 by
                // TryGetValue.
                double dp2; bool dpResume = progress_.TryGetValue(f.Fid, out dp2);
                // Without live progress, the bytes already stored locally give a resume fraction;
                // for example, 250 of 1000 bytes gives 0.25, filling a quarter of the cw − 160
                // track.
                if (!dpResume) { long have = node_.PartialOffset(f.Fid); if (have > 0 && f.Size > have) { dp2 = (double)have / f.Size; } }
                // The bar is drawn only while the fraction is strictly between 0 and 1, so files
                // not yet started and finished files show no bar.
                if (dp2 > 0 && dp2 < 1) {
                    using (SolidBrush tr = new SolidBrush(Palette.Line)) { g.FillRectangle(tr, lx + 56, ry + 46, cw - 160, 4); }
                    using (SolidBrush pgb = new SolidBrush(Palette.Blue)) { g.FillRectangle(pgb, lx + 56, ry + 46, (int)((cw - 160) * dp2), 4); }
                }
            }
        }
        if (files_.Count == 0) { PaintHelpers.Txt(g, "暂无共享文件，点右上角 ＋ 添加。", PaintHelpers.F(10f), Palette.Sub, lx + 56, y + 20); }
        // 顶部淡出遮罩
        PaintHelpers.TopFade(g, clipB, Palette.White, 10);
        // Restores before the browse popup so the popup is neither clipped nor shifted by the
        // scroll.
        g.Restore(clipSt);
        if (browseOpen_) { DrawBrowsePanel(g); }
    }

    // —— 可拖边框 + 可点击排序 的表头 ——
    private void DrawTableHead(Graphics g, int x, int y, int w, int h, int[] xs, string[] names, int sortKey, bool desc, int hoverKey, List<Rectangle> hits) {
        using (SolidBrush hb = new SolidBrush(Palette.Card)) { g.FillRectangle(hb, x, y, w, h); }
        for (int i = 0; i < names.Length; i++) {
            // The first header's text starts at 48 px, leaving the icon area of the rows free.
            int tx = i == 0 ? x + 48 : x + xs[i] + 2;
            // Text width runs to the next column offset, or to the right edge for the last column;
            // the first column keeps at least 40.
            int tw = (i == 0 ? xs[1] - 48 : (i + 1 < xs.Length ? xs[i + 1] - xs[i] : w - xs[i])) - 6; if (i == 0 && tw < 40) { tw = 40; }
            Rectangle cell = new Rectangle(x + (i == 0 ? 0 : xs[i]), y, i == 0 ? xs[1] : (i + 1 < xs.Length ? xs[i + 1] - xs[i] : w - xs[i]), h);
            // The last header cell is stretched to the table's right edge.
            if (i == names.Length - 1) { cell.Width = x + w - cell.X; }
            // Hit rectangles are appended in column order, so a hit at index i means sort key i.
            hits.Add(cell);
            if (hoverKey == i) { using (SolidBrush cb = new SolidBrush(Palette.Hover)) { PaintHelpers.FillRound(g, cb, cell, 3); } }
            string txt = names[i];
            bool active = sortKey == i;
            // The active sort column shows ▼ when descending and ▲ when ascending.
            if (active) { txt += desc ? " ▼" : " ▲"; }
            using (SolidBrush sb = new SolidBrush(active ? Palette.Text : Palette.Sub)) {
                g.DrawString(PaintHelpers.Ellipsize(g, txt, PaintHelpers.F(9f, true), tw - 8), PaintHelpers.F(9f, true), sb, tx, y + h / 2 - 8);
            }
        }
    }
    private void DrawPlusBtn(Graphics g, Rectangle r, bool hover) {
        using (SolidBrush b = new SolidBrush(hover ? Palette.Hover : Palette.White)) { PaintHelpers.FillRound(g, b, r, 4); }
        using (Pen p = new Pen(Palette.Line)) { PaintHelpers.DrawRound(g, p, r, 4); }
        using (Pen pk = new Pen(hover ? Palette.AccentText : Palette.Sub, 1.6f)) {
            pk.StartCap = LineCap.Round; pk.EndCap = LineCap.Round;
            // Draws a 10 px plus sign centred on the button, with round line ends.
            int cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
            g.DrawLine(pk, cx - 5, cy, cx + 5, cy);
            g.DrawLine(pk, cx, cy - 5, cx, cy + 5);
        }
    }

    // 列偏移 n+1 项（首项为 0）；cw 为后 n 列的宽度，从右往左依次排列
    public static int[] ColX(int w, int[] cw) {
        int[] o = new int[cw.Length + 1];
        int cur = w;
        // Columns are laid out from the right edge leftwards. For example, w = 800 and cw = {100,
        // 120} give o = {0, 580, 680}, so the first column spans 0–580.
        for (int i = cw.Length; i >= 1; i--) { o[i] = cur - cw[i - 1]; cur = o[i]; }
        return o;
    }
    // 钳制列 idx 的候选宽度 want：其余列固定、第一列保留 48px 状态条与 90px 最小宽度
    public static int ClampColW(int w, int[] cw, int idx, int want) {
        return ClampColW(w, cw, idx, want, 56);
    }
    public static int ClampColW(int w, int[] cw, int idx, int want, int minW) {
        int others = 0;
        for (int j = 0; j < cw.Length; j++) { if (j != idx) { others += cw[j]; } }
        // The widest allowed column leaves 48 + 90 px for the first column. For example, w = 800,
        // cw = {100, 120}, idx 0 and want 700 give others = 120 and a maximum of 542; a want of 30
        // returns 56.
        int maxW = w - 48 - 90 - others;
        // When the table is too narrow for the other columns, the maximum is raised to minW, so
        // the minimum width always wins.
        if (maxW < minW) { maxW = minW; }
        return Math.Max(minW, Math.Min(maxW, want));
    }
    // 分割线拖动：want = 起始列宽 + (起始鼠标X − 当前鼠标X)
    public static int ColDragWant(int startW, int startX, int x) { return startW + startX - x; }
    // 在行内垂直居中时的顶边
    public static int VAlignTop(int rowTop, int rowH, int textH) { return rowTop + (rowH - textH) / 2; }

    // ---------- 共享文件夹列表排序 ----------
    public static string ShareOwner(ShareItem s, string selfId) { return s.OwnerId == selfId ? "本机" : s.OwnerName; }
    // 比较函数（k: 0名称 1分享方 2权限 3时间；分享方列本机行优先）
    public static int ShareCmp(ShareItem a, ShareItem b, string selfId, int k) {
        int c;
        if (k == 0) { c = string.CompareOrdinal(a.Name, b.Name); }
        else if (k == 1) {
            // A row owned by this node ranks 0 and other rows rank 1, so local rows come before
            // remote ones.
            int so = (a.OwnerId == selfId ? 0 : 1).CompareTo(b.OwnerId == selfId ? 0 : 1);
            // Within the same group, owners are compared by the text shown in the column, where
            // "本机" stands for this node.
            c = so != 0 ? so : string.CompareOrdinal(ShareOwner(a, selfId), ShareOwner(b, selfId));
        } else if (k == 2) { c = a.Perm.CompareTo(b.Perm); }
        else if (k == 3) { c = a.Ts.CompareTo(b.Ts); }
        else { // 其余：本机行优先，再按权限
            int so = (a.OwnerId == selfId ? 0 : 1).CompareTo(b.OwnerId == selfId ? 0 : 1);
            c = so != 0 ? so : a.Perm.CompareTo(b.Perm);
        }
        return c;
    }
    public static List<ShareItem> SortShares(List<ShareItem> src, string selfId, int key, bool desc) {
        List<ShareItem> a = new List<ShareItem>(src);
        // Sorts a copy, so shares_ keeps its order. Descending negates the comparison, so on the
        // owner column the local rows move to the bottom.
        a.Sort(delegate(ShareItem x, ShareItem y) { int c = ShareCmp(x, y, selfId, key); return desc ? -c : c; });
        return a;
    }
    // ---------- 文件列表排序 ----------
    // k: 0文件名 1大小 2上传方（本机优先）；其余仅按本机优先
    public static int FileCmp(FileMeta a, FileMeta b, string selfId, int k) {
        int c;
        if (k == 0) { c = string.CompareOrdinal(a.Name, b.Name); }
        else if (k == 1) { c = a.Size.CompareTo(b.Size); }
        else if (k == 2) {
            // The owner sort text is "本机" for this node, otherwise the host name, or the owner id
            // when the host is empty.
            string na = a.OwnerId == selfId ? "本机" : (a.OwnerHost.Length > 0 ? a.OwnerHost : a.OwnerId);
            string nb = b.OwnerId == selfId ? "本机" : (b.OwnerHost.Length > 0 ? b.OwnerHost : b.OwnerId);
            int so = (a.OwnerId == selfId ? 0 : 1).CompareTo(b.OwnerId == selfId ? 0 : 1);
            c = so != 0 ? so : string.CompareOrdinal(na, nb);
        } else {
            // Any other key groups local files first and keeps no further order.
            int so = (a.OwnerId == selfId ? 0 : 1).CompareTo(b.OwnerId == selfId ? 0 : 1);
            c = so;
        }
        return c;
    }
    public static List<FileMeta> SortFiles(List<FileMeta> src, string selfId, int key, bool desc) {
        List<FileMeta> a = new List<FileMeta>(src);
        // Same copy-and-negate scheme as SortShares, so filesView_ never changes files_.
        a.Sort(delegate(FileMeta x, FileMeta y) { int c = FileCmp(x, y, selfId, key); return desc ? -c : c; });
        return a;
    }
    // 本机文件行的「移除」按钮
    private Rectangle FileRowRemove(int rowTop) { return new Rectangle(bodyR_.Right - 16 - 62, rowTop + 15, 60, 26); }
    // 共享行：列表命中（文件夹行 / 文件行），返回 -1/0..n-1/1000+i
    private int ShareListHit(Point p) {
        // The views are null before the first paint; the unsorted lists are used in that case.
        List<ShareItem> vs = sharesView_ != null ? sharesView_ : shares_;
        List<FileMeta> fvs = filesView_ != null ? filesView_ : files_;
        int lx = bodyR_.Left + 16;
        // Points outside the table's horizontal span, or above the body, hit nothing.
        if (p.X < lx || p.X > bodyR_.Right - 16) { return -1; }
        if (p.Y < bodyR_.Top + 6) { return -1; }
        // 10 top margin + 24 title + 26 head, the same offsets DrawFiles uses.
        int hsTop = bodyR_.Top + 10 + 24 + 26; // 第一行 top（未滚动）
        int hsAt = hsTop - scrollFiles_;
        if (vs.Count > 0 && p.Y >= hsAt && p.Y < hsAt + vs.Count * 44) {
            // Example: with bodyR_.Top 100 and no scroll, hsAt is 160, and y = 250 gives (250 −
            // 160) / 44 = row 2.
            int r = (p.Y - hsAt) / 44; if (r >= 0 && r < vs.Count) { return r; }
        }
        // Adds the folder rows (at least 40), the 12 gap, the 24 title and the 28 head, so titles
        // and headers between the tables return -1.
        int feTop = hsTop + Math.Max(vs.Count * 44, 40) + 12 + 24 + 28;
        int feAt = feTop - scrollFiles_;
        if (p.Y >= feAt && fvs.Count > 0) {
            // File rows give 1000 + index into the file view; rows past the end of the list return
            // -1.
            int r = (p.Y - feAt) / 56; if (r >= 0 && r < fvs.Count) { return 1000 + r; }
        }
        return -1;
    }
    // —— 分割线命中：返回文件夹列 i / 文件列 100+i，未命中 -1 ——
    private int SepHit(Point p) {
        int lx = bodyR_.Left + 16, cw = bodyR_.Width - 32;
        // Here the top is the folder table head, not its first row, so dividers can be grabbed in
        // the header too.
        int hsTop = bodyR_.Top + 10 + 24 - scrollFiles_;
        int hsRows = Math.Max(shares_.Count * 44, 40);
        int hsBottom = hsTop + 26 + hsRows;
        int[] fc = ColX(cw, colWFolder_);
        for (int i = 0; i < colWFolder_.Length; i++) {
            // A point within 3 px of column i's left edge, from the head down to the last row,
            // selects index i of colWFolder_.
            if (Math.Abs(p.X - (lx + fc[i + 1])) <= 3 && p.Y >= hsTop && p.Y < hsBottom) { return i; }
        }
        int[] ec = ColX(cw, colWFile_);
        // File table head top: folder section bottom + 12 gap + 24 title.
        int fsTop = hsBottom + 12 + 24; // 文件区表头 top
        for (int i = 0; i < colWFile_.Length; i++) {
            // File dividers return 100 + i and span the 28 px head plus one 56 px band per file.
            if (Math.Abs(p.X - (lx + ec[i + 1])) <= 3 && p.Y >= fsTop && p.Y < fsTop + 28 + files_.Count * 56) { return 100 + i; }
        }
        return -1;
    }

    // ---------- 共享文件夹浏览 ----------
    private void OpenBrowse(ShareItem s) {
        // Opening always starts at the share root (empty path) with a fresh item list.
        browseOpen_ = true; browseShare_ = s; browsePath_ = string.Empty;
        browseItems_ = new List<ShareEntry>(); browseLoading_ = true; browseErr_ = false; hoverBrowse_ = -1;
        // The panel is sized before the listing request, so it first takes the compact loading
        // height.
        ComputeBrowsePanel();
        node_.BrowseShare(s.OwnerId, s.Id, string.Empty);
        this.Invalidate();
    }
    private void ReloadBrowse() {
        browseItems_ = new List<ShareEntry>();
        browseLoading_ = true; browseErr_ = false; hoverBrowse_ = -1;
        ComputeBrowsePanel();
        // The request is skipped when no share is open; the panel is still resized and repainted.
        if (browseShare_ != null) { node_.BrowseShare(browseShare_.OwnerId, browseShare_.Id, browsePath_); }
        this.Invalidate();
    }
    private void ComputeBrowsePanel() {
        int header = 46;
        int row = 30;
        // A subfolder adds one row for the back link.
        int cnt = browseItems_.Count + (browsePath_.Length > 0 ? 1 : 0);
        // Loading, error and empty states all use a fixed 44 px body. Example: 5 items in a
        // subfolder give 46 + 6·30 + 26 = 252.
        int h = header + (browseLoading_ || browseErr_ || cnt == 0 ? 44 : cnt * row) + 26;
        int w = 400;
        int minY = bodyR_.Top + 10;
        int maxH = bodyR_.Bottom - minY - 12;
        // Capped to the body height; rows that no longer fit are cut off by the bottom check in
        // both drawing and clicking, and the list does not scroll.
        if (h > maxH) { h = maxH; }
        // The panel is 400 px wide, placed 20 px from the body's right edge and 10 px below its
        // top.
        int x = bodyR_.Right - w - 20;
        browseRect_ = new Rectangle(x, minY, w, h);
    }
    private void DrawBrowsePanel(Graphics g) {
        Rectangle p = browseRect_;
        using (SolidBrush sh = new SolidBrush(Color.FromArgb(45, 0, 0, 0))) { PaintHelpers.FillRound(g, sh, new Rectangle(p.X + 2, p.Y + 3, p.Width, p.Height), 8); }
        using (SolidBrush wb = new SolidBrush(Palette.White)) { PaintHelpers.FillRound(g, wb, p, 8); }
        using (Pen bd = new Pen(Palette.Line)) { PaintHelpers.DrawRound(g, bd, p, 8); }
        string host = browseShare_ != null ? (browseShare_.OwnerId == node_.Id ? "本机" : browseShare_.OwnerName) : string.Empty;
        PaintHelpers.Txt(g, PaintHelpers.Ellipsize(g, browseShare_ != null ? browseShare_.Name : string.Empty, PaintHelpers.F(10f, true), p.Width - 60), PaintHelpers.F(10f, true), Palette.Text, p.X + 14, p.Y + 8);
        string sub = "来自 " + host + "   ·   " + (browsePath_.Length == 0 ? "根目录" : "/" + browsePath_);
        PaintHelpers.Txt(g, PaintHelpers.Ellipsize(g, sub, PaintHelpers.F(8.5f), p.Width - 28), PaintHelpers.F(8.5f), Palette.Sub, p.X + 14, p.Y + 26);
        using (Pen ln = new Pen(Palette.LineSoft)) { g.DrawLine(ln, p.X + 8, p.Y + 44, p.Right - 8, p.Y + 44); }
        // 列表区（裁剪，滚动不画出面板）
        Rectangle li = new Rectangle(p.X + 12, p.Y + 46, p.Width - 24, p.Height - 46 - 26);
        GraphicsState gs = g.Save();
        g.SetClip(li, CombineMode.Intersect);
        int iy = li.Top;
        if (browseLoading_) { PaintHelpers.Txt(g, "正在读取目录…", PaintHelpers.F(9.5f), Palette.Sub, li.X + 8, iy + 10); }
        else if (browseErr_) { PaintHelpers.Txt(g, "读取失败（共享不存在或无读取权限）", PaintHelpers.F(9.5f), Palette.Red, li.X + 8, iy + 10); }
        else {
            if (browsePath_.Length > 0) {
                Rectangle up = new Rectangle(li.X, iy + 1, li.Width, 28);
                // Hover value -2 marks the back row; 0 and above mark item rows.
                if (hoverBrowse_ == -2) { using (SolidBrush hb = new SolidBrush(Palette.Hover)) { PaintHelpers.FillRound(g, hb, up, 4); } }
                PaintHelpers.Txt(g, "← 返回上级", PaintHelpers.F(9.5f, true), Palette.AccentText, li.X + 8, iy + 6);
                iy += 30;
            }
            for (int i = 0; i < browseItems_.Count; i++) {
                ShareEntry e = browseItems_[i];
                Rectangle r = new Rectangle(li.X, iy, li.Width, 30);
                // A row that would cross the list bottom stops the loop; ClickBrowse applies the
                // same check, so hidden rows cannot be clicked.
                if (iy + 30 > li.Bottom) { break; }
                if (hoverBrowse_ == i) { using (SolidBrush hb = new SolidBrush(Palette.Hover)) { PaintHelpers.FillRound(g, hb, r, 4); } }
                using (SolidBrush ib = new SolidBrush(e.Dir ? Palette.Accent : Palette.Sub)) { PaintHelpers.FillRound(g, ib, new Rectangle(li.X + 4, iy + 6, 18, 18), 3); }
                if (e.Dir) { using (Pen fp = new Pen(Color.White, 1.2f)) { g.DrawRectangle(fp, li.X + 8, iy + 12, 10, 7); } }
                else { PaintHelpers.Txt(g, "F", PaintHelpers.F(8f, true), Color.White, li.X + 10, iy + 8); }
                PaintHelpers.Txt(g, PaintHelpers.Ellipsize(g, e.Name, PaintHelpers.F(9.5f), li.Width - 190), PaintHelpers.F(9.5f), e.Dir ? Palette.Text : Palette.Text, li.X + 30, iy + 7);
                if (!e.Dir) {
                    PaintHelpers.Txt(g, Crypto.Size(e.Size), PaintHelpers.F(8.5f), Palette.Sub, r.Right - 158, iy + 9);
                    Rectangle drl = new Rectangle(r.Right - 66, iy + 4, 62, 22);
                    PaintHelpers.Btn(g, drl, "下载", PaintHelpers.F(8.5f, true), hoverBrowse_ == i, false, Palette.Blue);
                    // 该文件正在下载 → 在行下方画一条标记线
                    string k = PeerNode.ShareKey(browseShare_.Id, browsePath_.Length == 0 ? e.Name : browsePath_ + "/" + e.Name);
                    double pv; if (progress_.TryGetValue(k, out pv) && pv < 1) {
                        using (SolidBrush tb = new SolidBrush(Palette.Blue)) { g.FillRectangle(tb, li.X + 30, iy + 27, li.Width - 110, 2); }
                    }
                }
                iy += 30;
            }
            // The empty-folder text appears only at the root; an empty subfolder shows just the
            // back row.
            if (browseItems_.Count == 0 && browsePath_.Length == 0) { PaintHelpers.Txt(g, "（空目录）", PaintHelpers.F(9.5f), Palette.Sub, li.X + 8, iy + 8); }
        }
        g.Restore(gs);
        PaintHelpers.Txt(g, "目录点击进入 · 文件点「下载」先选保存位置", PaintHelpers.F(8f), Palette.Sub, p.X + 14, p.Bottom - 20);
    }
    private void ClickBrowse(Point p) {
        Rectangle li = new Rectangle(browseRect_.X + 12, browseRect_.Y + 46, browseRect_.Width - 24, browseRect_.Height - 46 - 26);
        int iy = li.Top;
        if (browsePath_.Length > 0) {
            if (new Rectangle(li.X, iy + 1, li.Width, 28).Contains(p)) {
                // Going up drops the last segment: "a/b/c" becomes "a/b", and "a" becomes the root
                // (empty path).
                int k = browsePath_.LastIndexOf('/');
                browsePath_ = k < 0 ? string.Empty : browsePath_.Substring(0, k);
                ReloadBrowse();
                return;
            }
            iy += 30;
        }
        for (int i = 0; i < browseItems_.Count; i++) {
            ShareEntry e = browseItems_[i];
            Rectangle r = new Rectangle(li.X, iy, li.Width, 30);
            if (iy + 30 > li.Bottom) { break; }
            if (r.Contains(p)) {
                if (e.Dir) {
                    // Entering a folder appends its name with "/", or uses the name alone at the
                    // root.
                    browsePath_ = browsePath_.Length == 0 ? e.Name : browsePath_ + "/" + e.Name;
                    ReloadBrowse();
                } else if (new Rectangle(r.Right - 66, iy + 4, 62, 22).Contains(p) && browseShare_ != null) {
                    string rel = browsePath_.Length == 0 ? e.Name : browsePath_ + "/" + e.Name;
                    // The share, path, size and name are copied into locals, so the delegate uses
                    // the values from the time of the click.
                    ShareItem sh = browseShare_; long fsz = e.Size; string fname = e.Name;
                    Ui(delegate { StartShareDownload(sh, rel, fsz, fname); }); this.Invalidate();
                }
                return;
            }
            iy += 30;
        }
    }
}
}
