/*
 * Runs a full-screen overlay over a frozen screenshot. A left drag picks a region, and mouse-up
 * fixes it and lays out a toolbar. Later presses go to a submenu, a toolbar button, or become
 * annotation strokes inside the region. Committed strokes sit in strokes_, the one being dragged
 * sits in stroke_, and Composite crops base_ to the region and replays the strokes to build the
 * bitmap handed to owner_. Long capture hides the overlay, scrolls the window under the region on
 * a timer, grabs the same screen rectangle each tick and stitches frames by matching overlapping
 * rows, then shows a preview.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Ls
{
    /// <summary>
    /// 全屏截图覆盖层。拖拽框选区域，选区确定后出现标注工具栏：
    /// 矩形、椭圆、箭头、画笔、文字、序号、马赛克、颜色、撤销、复制、保存、钉屏与长截图。
    /// </summary>
    public class ShotOverlay : Form
    {
        /// <summary>
        /// Receives every outcome: ShotDone, ShotCancel, ShotCopy, ShotSave and ShotPin each get
        /// this overlay passed along with the result.
        /// </summary>
        private readonly MainForm owner_;
        /// <summary>
        /// Screen rectangle the overlay covers. Adding its origin turns a client point into a
        /// screen point: with vb_ at (-1920, 0), client X 100 is screen X -1820.
        /// </summary>
        private readonly Rectangle vb_;
        /// <summary>
        /// Frozen image painted at (0,0). Selections and mosaic rectangles are clipped to its size,
        /// and mosaics sample its pixels, so strokes never end up inside a mosaic. CloseSelf
        /// disposes it after Close.
        /// </summary>
        private readonly Bitmap    base_;

        /// <summary>
        /// Point.Empty doubles as "no drag in progress". OnMouseUp resets it, which stops
        /// OnMouseMove from tracking cur_ once the selection is fixed.
        /// </summary>
        private Point     start_ = Point.Empty;        // 拖拽起点，空=未开始
        private Point     cur_;
        /// <summary>
        /// Holds the selection after it is clipped to base_. It is only read while fixed_ is true;
        /// before that, Sel derives the rectangle from start_ and cur_.
        /// </summary>
        private Rectangle selRect_;
        private bool      fixed_;                       // 选区已确定
        /// <summary>
        /// Kept in drawing order, and Undo removes from the end. stroke_ is the shape being
        /// dragged; it is drawn on top and joins this list on mouse-up only if it is big enough.
        /// </summary>
        private readonly List<ShotStroke> strokes_ = new List<ShotStroke>();
        private ShotStroke stroke_;
        /// <summary>
        /// Always equals the toolbar button index minus one: button 2 (rectangle) gives 1 and
        /// button 8 (mosaic) gives 7. A value of 0 makes presses inside the selection draw nothing.
        /// </summary>
        private int       tool_;                        // 0 选区 1 矩形 2 椭圆 3 箭头 4 画笔 5 文字 6 序号 7 马赛克
        private Color     curCol_ = Color.FromArgb(229, 72, 77);
        private int       penStyle_;                    // 画笔 子菜单：0 画笔 1 荧光笔
        private Rectangle penMenu_ = Rectangle.Empty;
        private Rectangle colMenu_ = Rectangle.Empty;   // 颜色面板展开时的矩形，Empty=未展开
        /// <summary>
        /// HitColMenu and DrawColMenu lay these eight out four per row, so index = row * 4 +
        /// column. The first entry equals curCol_'s starting value, so it shows as selected at
        /// first.
        /// </summary>
        internal static readonly Color[] ShotPalette = new[] {
            Color.FromArgb(229, 72, 77),  Color.FromArgb(245, 107, 21), Color.FromArgb(247, 201, 72),
            Color.FromArgb(70, 167, 88),  Color.FromArgb(0, 144, 255),  Color.FromArgb(142, 78, 198),
            Color.FromArgb(31, 31, 31),   Color.White };
        private TextBox   textEdit_;                     // 文字标注输入框，空=未编辑
        private TextBox   seqEdit_;                      // 序号子菜单的起始数字输入框
        /// <summary>
        /// TextFontNames and TextFontFamilies are parallel arrays indexed by textFontIdx_. The
        /// first fills the menu chips; the second is the family handed to InkFont.
        /// </summary>
        internal static readonly string[] TextFontNames = new[] { "雅黑", "宋体", "黑体", "楷体" };
        internal static readonly string[] TextFontFamilies = new[] { "Microsoft YaHei", "SimSun", "SimHei", "KaiTi" };
        internal static readonly float[]  TextSizes = new[] { 12f, 14f, 16f, 20f, 26f };
        private int       textFontIdx_;                  // TextFontFamilies 下标，默认 雅黑
        internal static readonly string[] SeqSizeNames = new[] { "小", "中", "大", "特大" };
        /// <summary>
        /// Marker diameters in pixels, parallel to SeqSizeNames and indexed by seqSizeIdx_. SeqFont
        /// derives the digit size from the chosen diameter.
        /// </summary>
        internal static readonly int[]    SeqDia = new[] { 18, 22, 28, 36 };
        private int       textSizeIdx_ = 1;              // TextSizes 下标，默认 14
        private int       seqSizeIdx_  = 1;              // SeqDia 下标，默认 中=22
        /// <summary>
        /// Incremented for each marker placed. Undo rolls it back only when the removed marker
        /// holds the latest number, and the start box in the sequence submenu overwrites it as the
        /// user types.
        /// </summary>
        private int       seqNext_     = 1;              // 下一枚序号，每落一枚 +1
        private Rectangle textMenu_ = Rectangle.Empty;  //  文字 子菜单：字体/字号
        private Rectangle seqMenu_  = Rectangle.Empty;  //  序号 子菜单：大小（按下时弹开）
        private Rectangle tbRect_;
        /// <summary>
        /// Index k always matches ShotNames[k]. LayoutToolbar or LayoutPreviewToolbar rebuilds it,
        /// and OnPaint and DrawLongPreview lay it out on demand when it is empty.
        /// </summary>
        private readonly List<Rectangle> btns_ = new List<Rectangle>();
        private int       hoverBtn_ = -1;
        /// <summary>
        /// The annotation tools occupy buttons 2..8. Separators after buttons 1 and 8 split
        /// send/cancel, the tools and the rest. Copy (11) and save (12) are matched by literal
        /// index in PressBtn.
        /// </summary>
        internal const int ShotBtnTool0    = 2;     // 标注 矩形 … 马赛克  2..8
        internal const int ShotBtnLastTool = 8;
        internal const int ShotBtnColor    = 9;     // 9 颜色
        internal const int ShotBtnUndo     = 10;     // 10 撤销
        internal const int ShotBtnPin      = 13;     // 13 钉屏
        internal const int ShotBtnLong     = 14;     // 14 长截图
        /// <summary>
        /// The order here fixes every button index, the ShotIcon ids and the constants above. The
        /// strings also go to Localizer.Translate for tooltips, so reordering them moves every
        /// mapping.
        /// </summary>
        internal static readonly string[] ShotNames = { "发送", "取消", "矩形", "椭圆", "箭头", "画笔", "文字", "序号", "马赛克", "颜色", "撤销", "复制", "保存", "钉屏", "长截图" };

        /// <summary>
        /// Lives only for the few re-raise ticks after OnShown, then disposes itself and goes back
        /// to null.
        /// </summary>
        private System.Windows.Forms.Timer topTimer_;   // 显示后反复置顶几次
        private int       topTick_;
        /// <summary>
        /// Static, so every overlay shares these fonts and they are never removed. Code using
        /// InkFont must not dispose the Font it gets back.
        /// </summary>
        private static readonly Dictionary<string, Font> inkFonts_ = new Dictionary<string, Font>();

        // 长截图。截选区这一块 → 滚一格 → 再截 → 尾部重叠对得上就接上，没动静就停。
        private bool      longShot_;                     // 长截图进行中
        /// <summary>
        /// longShot_ runs from BeginLongShot to StopLongShot, longRunning_ tracks the auto-scroll
        /// timer, and longPreview_ switches OnPaint to the preview and blocks new strokes.
        /// </summary>
        private bool      longRunning_;                  // 自动滚动计时器在跑
        private bool      longPreview_;                  // 录完后的预览态
        /// <summary>
        /// Grows by stitching. Once it is non-null, Composite returns a copy of it instead of the
        /// annotated crop.
        /// </summary>
        private Bitmap    longBmp_;                      // 已拼接的长图
        /// <summary>
        /// Screen coordinates taken once at start, so GrabColumn keeps capturing the same screen
        /// rectangle while the overlay is hidden.
        /// </summary>
        private int       longSelX_, longSelY_, longSelW_, longSelH_;   // 选区的屏幕坐标与大小
        private int       longStep_;                     // 每次滚动的量
        /// <summary>
        /// Counts ticks in a row that added no stitchable rows or whose grab failed. It goes back
        /// to 0 whenever rows are added or when scrolling falls back to the plain wheel.
        /// </summary>
        private int       longIdle_;                     // 连续没有新内容的次数
        private int       longFrames_;
        private int       longStartMs_;
        /// <summary>
        /// LongTimerTick calls Application.DoEvents, which can dispatch another Tick. This flag
        /// makes such a nested tick return at once instead of scrolling and stitching on top of the
        /// running one.
        /// </summary>
        private bool      capturing_;
        /// <summary>
        /// A frame is only stitched if the result stays at or below this height, and reaching it is
        /// one of the stop conditions.
        /// </summary>
        private const int LongMaxH = 16000;
        private System.Windows.Forms.Timer longTimer_;
        /// <summary>
        /// Set when WinWheel.ScrollTo reports failure or after two idle ticks. From then on each
        /// tick calls WinWheel.Scroll at the centre point.
        /// </summary>
        private bool      longLegacyScroll_;             // 改用普通滚轮
        /// <summary>
        /// Centre of the selection in screen coordinates, used both to find the target window and
        /// as the scroll point.
        /// </summary>
        private int       longCx_, longCy_;              // 滚动落点（选区中心）
        internal const int LongFrameLimit = 220;
        internal const int LongTimeLimitMs = 60000;
        // 速度三档：每次滚动的量。
        private static readonly int[] LongSteps = new int[] { 120, 240, 400 };
        private static readonly string[] LongStepNames = new[] { "慢", "中", "快" };
        private Rectangle longMenu_ = Rectangle.Empty; // 长截图的速度菜单，点按钮弹开
        /// <summary>
        /// Set with WinWheel.WindowAt at start on Windows only. While it is zero, ticks use plain
        /// WinWheel.Scroll.
        /// </summary>
        private IntPtr longTarget_ = IntPtr.Zero;   // 滚哪一扇窗
        private int longStepIdx_ = 1;               // 当前速度档 = LongSteps 下标，默认 中
        /// <summary>
        /// Borderless, positioned by hand over vb, topmost and out of the taskbar. KeyPreview lets
        /// OnKeyDown see Esc and Enter even while a child TextBox has focus. Double buffering keeps
        /// the many Invalidate calls during drags from flickering.
        /// </summary>
        public ShotOverlay(MainForm owner, Rectangle vb, Bitmap baseBmp)
        {
            owner_ = owner; vb_ = vb; base_ = baseBmp;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = vb;
            TopMost = true; ShowInTaskbar = false;
            KeyPreview = true;
            Cursor = Cursors.Cross;
            DoubleBuffered = true;
            Text = "CowoCowo 截图";
        }

        /// <summary>
        /// 序号的起始值：不是数字或小于 1 时取 1，上限 9999。
        /// </summary>
        internal static int ParseSeqStart(string s)
        {
            // Examples: " 12 " gives 12, "abc" or "0" gives 1, "12345" gives 9999, and null is
            // read as empty. A number too large for int fails TryParse and also gives 1.
            int n;
            if (!int.TryParse((s ?? "").Trim(), out n) || n < 1) n = 1;
            if (n > 9999) n = 9999;
            return n;
        }

        /// <summary>
        /// 子菜单排版：返回 { 标签列宽, 条目宽, 菜单总宽 }。kind 0 文字、1 序号、2 长截图。
        /// </summary>
        internal static int[] ChipLayout(string lang, int kind)
        {
            // 英文标签更宽，给足宽度。
            bool en = lang == "en";
            // Width is label column + 8 + cols chips of pad with 4 px gaps + a 4 px margin.
            // Chinese: text menu 44 + 8 + 5 × 42 + 4 = 266, sequence menu 208, long menu 200
            // raised to 224. English long menu: 58 + 8 + 3 × 56 + 4 = 238. DrawChipMenu,
            // DrawLongMenu and HitChips all place chips at menu.X + w0 with a step of pad + 4, so
            // the three stay in step through this one result.
            int w0, pad, cols;
            if (kind == 0) { w0 = en ? 58 : 44; pad = en ? 50 : 38; cols = 5; }
            else if (kind == 1) { w0 = en ? 58 : 44; pad = en ? 52 : 34; cols = 4; }
            else { w0 = en ? 58 : 44; pad = en ? 52 : 44; cols = 3; }
            int menuW = w0 + 8 + cols * (pad + 4) + 4;
            if (kind == 2) menuW = Math.Max(menuW, 224);   // 长截图菜单的最小宽度
            return new int[] { w0, pad, menuW };
        }

        /// <summary>
        /// 在 prev 底部找与 next 顶部重叠的行数，从 maxOv 往下试到 minOv。
        /// 隔行、取 colSample 列比较 RGB 平均绝对差，≤24 即认为对上。对不上返回 -1。
        /// </summary>
        internal static int LongOverlap(Bitmap prev, Bitmap next, int maxOv, int minOv, int colSample)
        {
            // A null frame or a width mismatch gives -1. maxOv is clamped to both heights, and if
            // that pushes it below minOv there is no overlap to test.
            if (prev == null || next == null) return -1;
            if (prev.Width != next.Width) return -1;
            int ph = prev.Height, nh = next.Height, w = prev.Width;
            if (maxOv > ph) maxOv = ph;
            if (maxOv > nh) maxOv = nh;
            if (maxOv < minOv) return -1;
            // 横向均匀取几列采样
            int[] cols = new int[colSample];
            // Sample columns spread evenly and never touch the edges. With w 700 and colSample 7
            // they are 87, 175, 262, 350, 437, 525 and 612. The long product keeps c * w from
            // overflowing int on very wide frames.
            for (int c = 0; c < colSample; c++) cols[c] = (int)((long)(c + 1) * w / (colSample + 1));
            // prev 底部 f 行与 next 顶部 f 行比较：prev[ph-f+i] ~ next[i]，第一个足够接近的即最长重叠。
            for (int f = maxOv; f >= minOv; f--)
            {
                // For overlap f, even rows i of next are compared with prev row ph - f + i. With
                // ph 600 and f 500, prev rows 100, 102, … pair with next rows 0, 2, …, which makes
                // 250 rows × 7 columns = 1750 samples. The mean is per sample, summed over R, G
                // and B, so 24 allows about 8 per channel. Testing from maxOv downward means the
                // first match is the longest overlap.
                long diffSum = 0; int cnt = 0;
                for (int i = 0; i < f; i += 2)
                {
                    int pr = ph - f + i, nr = i;
                    for (int ci = 0; ci < colSample; ci++)
                    {
                        Color pa = prev.GetPixel(cols[ci], pr), nb = next.GetPixel(cols[ci], nr);
                        diffSum += Math.Abs(pa.R - nb.R) + Math.Abs(pa.G - nb.G) + Math.Abs(pa.B - nb.B);
                        cnt++;
                    }
                }
                // cnt is only 0 when f is 0, which can happen if minOv is 0 or less; that
                // candidate is skipped.
                if (cnt == 0) continue;
                long mean = diffSum / cnt;
                if (mean <= 24) return f;
            }
            return -1;
        }

        /// <summary>把 prev 和 next（去掉顶部 ov 行重叠）竖着接起来。</summary>
        internal static Bitmap LongStitch(Bitmap prev, Bitmap next, int ov)
        {
            // Always returns a new bitmap the caller owns, even when nothing is added, so the
            // caller can dispose both inputs afterwards. ov is clamped to 0..next.Height.
            if (prev == null) return next == null ? null : (Bitmap)next.Clone();
            if (next == null) return (Bitmap)prev.Clone();
            if (ov < 0) ov = 0; if (ov > next.Height) ov = next.Height;
            int add = next.Height - ov;
            if (add <= 0) return (Bitmap)prev.Clone();
            // Example: prev 600 rows, next 600 rows, ov 500. The result is 700 rows tall, and next
            // rows 500–599 are copied into rows 600–699. Width and pixel format come from prev;
            // LongOverlap already required equal widths.
            Bitmap o = new Bitmap(prev.Width, prev.Height + add, prev.PixelFormat);
            using (Graphics g = Graphics.FromImage(o))
            {
                g.DrawImage(prev, 0, 0);
                g.DrawImage(next, new Rectangle(0, prev.Height, prev.Width, add),
                            new Rectangle(0, ov, next.Width, add), GraphicsUnit.Pixel);
            }
            return o;
        }

        /// <summary>标注文字的字体缓存。字体不可用时退回默认字体。</summary>
        internal static Font InkFont(string family, float size)
        {
            // The key rounds size to one decimal: 14 gives "14" and 14.5 gives "14.5". Fallback
            // order is the requested family, then PaintHelpers.FontName(), then generic sans
            // serif. Whatever succeeds is cached under the requested key, so a failing family is
            // not tried again.
            string k = family + "|" + size.ToString("0.#");
            Font f;
            if (!inkFonts_.TryGetValue(k, out f))
            {
                try { f = new Font(family, size, FontStyle.Bold); }
                catch { try { f = new Font(PaintHelpers.FontName(), size, FontStyle.Bold); } catch { f = new Font(FontFamily.GenericSansSerif, size, FontStyle.Bold); } }
                inkFonts_[k] = f;
            }
            return f;
        }
        internal Font ShotFont() { return InkFont(TextFontFamilies[textFontIdx_], TextSizes[textSizeIdx_]); }
        /// <summary>
        /// Digit size is 0.42 of the diameter, at least 7: 22 gives 9.24, 18 gives 7.56 and 36
        /// gives 15.12.
        /// </summary>
        internal static Font SeqFont(int dia) { return InkFont(PaintHelpers.FontName(), Math.Max(7f, dia * 0.42f)); }
        static SizeF ShotTextSize(Graphics g, string s, Font f, int cjkW)
        {
            // When measuring throws, the size is estimated instead: each char below 128 counts
            // 0.55 × cjkW, every other char a full cjkW, and height is cjkW + 8. "A1中" with cjkW
            // 10 gives 21 × 18.
            try { return g.MeasureString(s, f); }
            catch
            {
                int lat = 0, cjk = 0;
                for (int k = 0; k < s.Length; k++) { if (s[k] < 128) lat++; else cjk++; }
                return new SizeF(lat * (cjkW * 0.55f) + cjk * cjkW, cjkW + 8);
            }
        }
        // 标注文字是用户的输入，绘制出错时跳过，不影响整个截图。
        static void ShotText(Graphics g, string s, Font f, Brush b, float x, float y)
        {
            try { g.DrawString(s, f, b, x, y); } catch {}
        }

        /// <summary>
        /// Turns two corners in any order into a rectangle: (50,80) and (20,10) give X 20, Y 10, W
        /// 30, H 70. Equal points give zero size.
        /// </summary>
        public static Rectangle ShotSel(Point a, Point b)
        {
            return new Rectangle(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
        }

        /// <summary>
        /// Used everywhere the region matters, so painting during a drag and after fixing share one
        /// path.
        /// </summary>
        private Rectangle Sel()
        {
            return fixed_ ? selRect_ : ShotSel(start_, cur_);
        }

        /// <summary>
        /// Right-aligns the bar to the selection, keeps 8 px from the screen edges, and prefers
        /// below over above. Example: selection Right 300, Bottom 250, tw 478 on 1920×1080 gives tx
        /// -178, raised to 8, and ty 260. If the selection bottom is 1050, 1060 + 44 passes 1072,
        /// so the bar moves above. If that is also off-screen, it is clamped inside the screen even
        /// if it overlaps the selection.
        /// </summary>
        public static Rectangle ShotToolbar(Rectangle sel, int screenW, int screenH, int tw, int th)
        {
            int tx = sel.Right - tw;
            if (tx < 8) tx = 8;
            if (tx > screenW - 8 - tw) tx = Math.Max(8, screenW - 8 - tw);
            int ty = sel.Bottom + 10;
            if (ty + th > screenH - 8) ty = sel.Top - th - 10;
            if (ty < 8) ty = Math.Max(8, Math.Min(screenH - 8 - th, sel.Bottom + 10));
            return new Rectangle(tx, ty, tw, th);
        }

        /// <summary>
        /// Returns the first button containing p. Buttons never overlap, so the result is unique,
        /// and -1 means no button.
        /// </summary>
        public static int HitBtn(List<Rectangle> btns, Point p)
        {
            for (int k = 0; k < btns.Count; k++) if (btns[k].Contains(p)) return k;
            return -1;
        }

        private void LayoutToolbar()
        {
            btns_.Clear();
            // 15 names give 478 px: 8 px padding, 15 × 30 px buttons, two 6 px gaps after buttons
            // 1 and 8, and 8 px at the right end. Buttons are 30 × 30, 7 px below the top of the
            // 44 px bar.
            int tw = 28 + 30 * ShotNames.Length;
            tbRect_ = ShotToolbar(Sel(), Width, Height, tw, 44);
            int px = tbRect_.X + 8;
            for (int k = 0; k < ShotNames.Length; k++)
            {
                btns_.Add(new Rectangle(px, tbRect_.Y + 7, 30, 30));
                px += 30;
                if (k == 1 || k == 8) px += 6;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            TopMost = true;
            try { Activate(); Focus(); } catch {}
            // Raises the form again every 80 ms. Each tick toggles TopMost off and on and
            // reactivates, and the timer stops after the fourth tick, about 320 ms. The null check
            // keeps a second timer from starting while one still runs.
            if (topTimer_ == null)
            {
                topTimer_ = new System.Windows.Forms.Timer();
                topTimer_.Interval = 80;
                topTimer_.Tick += delegate {
                    topTick_ += 1;
                    TopMost = false; TopMost = true;
                    try { Activate(); Focus(); } catch {}
                    if (topTick_ >= 4) { topTimer_.Stop(); topTimer_.Dispose(); topTimer_ = null; }
                };
                topTimer_.Start();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Esc closes one layer per press: an open text box (its text is thrown away), then any
            // open submenu, and only then the whole capture. Enter while recording stops into
            // preview; Enter in preview sends Composite, which is the stitched image.
            if (e.KeyCode == Keys.Escape)
            {
                // 正在输入文字：Esc 放弃输入
                if (textEdit_ != null) { CloseTextBox(false); e.Handled = true; return; }
                // 有子菜单展开时 Esc 只收起菜单
                if (longMenu_ != Rectangle.Empty || penMenu_ != Rectangle.Empty || colMenu_ != Rectangle.Empty
                    || textMenu_ != Rectangle.Empty || seqMenu_ != Rectangle.Empty)
                { CloseMenus(); Invalidate(); e.Handled = true; return; }
                owner_.ShotCancel(this); e.Handled = true;
            }
            else if (e.KeyCode == Keys.Enter && longShot_)
            {
                // 长截图录制中：Enter 结束并进入预览
                StopLongShot(false); Invalidate(); e.Handled = true;
            }
            else if (e.KeyCode == Keys.Enter && longPreview_)
            { owner_.ShotDone(Composite(), this); e.Handled = true; }
            else base.OnKeyDown(e);
        }

        void OpenTextBox(int x, int y)
        {
            // Any box already open is committed first, so pressing elsewhere with the text tool
            // keeps earlier text. Width follows the room left in the selection: a press 100 px
            // from its right edge gives 96, kept within 80..220. Height is font size + 10, so size
            // 14 gives 24.
            CloseTextBox(true);
            textEdit_ = new TextBox();
            textEdit_.BorderStyle = BorderStyle.FixedSingle;
            textEdit_.Font = ShotFont();
            textEdit_.ForeColor = curCol_;
            textEdit_.BackColor = Color.FromArgb(255, 254, 244);
            int w = Math.Min(220, Math.Max(80, Sel().Right - x - 4));
            textEdit_.Bounds = new Rectangle(x, y, w, (int)TextSizes[textSizeIdx_] + 10);
            // Enter commits the text. SuppressKeyPress keeps the key from also reaching the
            // TextBox.
            textEdit_.KeyDown += delegate(object s, KeyEventArgs e)
            { if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Return) { CommitTextBox(); e.Handled = true; e.SuppressKeyPress = true; } };
            Controls.Add(textEdit_); textEdit_.Show(); textEdit_.Focus();
            Invalidate();
        }

        void CommitTextBox()
        {
            // Whitespace-only input adds nothing. The stroke copies the font family, size and
            // colour at commit time, so later menu changes don't restyle placed text. It is drawn
            // at the box's left edge, 2 px below its top.
            string s = textEdit_ != null ? textEdit_.Text : "";
            if (s.Trim().Length > 0)
            {
                var st = new ShotStroke();
                st.Type = 5; st.Text = s; st.Col = curCol_;
                st.FontF = TextFontFamilies[textFontIdx_]; st.FontSz = TextSizes[textSizeIdx_];
                st.Pts.Add(new Point(textEdit_.Left, textEdit_.Top + 2));
                strokes_.Add(st);
            }
            CloseTextBox(true);
        }

        void CloseTextBox(bool repaint)
        {
            if (textEdit_ != null)
            {
                // The field is cleared before Remove and Dispose, so any code that runs during
                // removal already sees no open box. Focus then returns to the overlay.
                TextBox t = textEdit_; textEdit_ = null;
                Controls.Remove(t); try { t.Dispose(); } catch {}
                try { Activate(); Focus(); } catch {}
            }
            if (repaint) Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) { base.OnMouseDown(e); return; }
            // With a fixed selection, a press goes in order to pending edits, each open submenu,
            // the toolbar, and then the selection. An open submenu that is missed is closed and
            // the press carries on down this chain. The sequence menu is the exception: a miss
            // outside the selection only closes it.
            if (fixed_)
            {
                // Pending text and start-number edits are committed first, so a press anywhere
                // keeps what was typed.
                if (textEdit_ != null) CommitTextBox();
                if (seqEdit_ != null) CommitSeqEdit();
                // 长截图菜单：先看它。它要么点中一档速度，要么点开始；点别处就地收走，不连累底下的工具栏。
                if (longMenu_ != Rectangle.Empty)
                {
                    // With the menu 68 px high, HitChips treats presses above Y + 34 as row 0.
                    // Only row 0 hits 0..2 pick a speed. Row 1 returns 16 or more and falls
                    // through to the start and cancel boxes at Y + 40, whose rectangles must match
                    // DrawLongMenu.
                    int[] mcl = ChipLayout(Localizer.Lang, 2);
                    int hit = HitChips(longMenu_, new Point(e.X, e.Y), longMenu_.X + mcl[0], mcl[1], 3);
                    if (hit >= 0 && hit < 3) { SetLongStep(hit); longMenu_ = Rectangle.Empty; Invalidate(); return; }
                    Rectangle mgo = new Rectangle(longMenu_.X + 8, longMenu_.Y + 40, 100, 22);
                    Rectangle mcan = new Rectangle(longMenu_.X + longMenu_.Width - 108, longMenu_.Y + 40, 100, 22);
                    if (mgo.Contains(e.X, e.Y)) { longMenu_ = Rectangle.Empty; BeginLongShot(); Invalidate(); return; }
                    if (mcan.Contains(e.X, e.Y)) { longMenu_ = Rectangle.Empty; Invalidate(); return; }
                    longMenu_ = Rectangle.Empty; Invalidate();
                }
                if (penMenu_ != Rectangle.Empty)
                {
                    int hit = HitPenMenu(new Point(e.X, e.Y));
                    if (hit >= 0) { penStyle_ = hit; penMenu_ = Rectangle.Empty; Invalidate(); return; }
                    penMenu_ = Rectangle.Empty; Invalidate();
                }
                if (colMenu_ != Rectangle.Empty)
                {
                    int hit = HitColMenu(new Point(e.X, e.Y));
                    if (hit >= 0) { curCol_ = ShotPalette[hit]; colMenu_ = Rectangle.Empty; Invalidate(); return; }
                    colMenu_ = Rectangle.Empty; Invalidate();
                }
                // 文字 / 序号 子菜单：点中条目就选，点别处就收。
                if (textMenu_ != Rectangle.Empty)
                {
                    int hit = HitTextMenu(new Point(e.X, e.Y));
                    if (hit >= 0)
                    {
                        // hit / 16 is the row (0 font, 1 size) and hit % 16 is the column. An open
                        // text box is restyled at once so it matches the new setting.
                        if (hit / 16 == 0) textFontIdx_ = hit % 16; else textSizeIdx_ = hit % 16;
                        if (textEdit_ != null) { textEdit_.Font = ShotFont(); textEdit_.Height = (int)TextSizes[textSizeIdx_] + 10; }
                        textMenu_ = Rectangle.Empty; Invalidate(); return;
                    }
                    textMenu_ = Rectangle.Empty; Invalidate();
                }
                if (seqMenu_ != Rectangle.Empty)
                {
                    int hit = HitSeqMenu(new Point(e.X, e.Y));
                    if (hit >= 0) { seqSizeIdx_ = hit % 16; CloseMenus(); Invalidate(); return; }
                    bool selHit = Sel().Contains(e.X, e.Y);
                    CloseMenus();               // 收走子菜单也把起始格关了
                    if (!selHit) { Invalidate(); return; }
                    // 点在选区内：落进下面的 tool_ == 6 分支当一枚
                }
                // A toolbar hit consumes the press, so tools never start a stroke on top of the
                // bar.
                int bk = HitBtn(btns_, new Point(e.X, e.Y));
                if (bk >= 0) { PressBtn(bk); return; }
                // In preview the image is the stitched bitmap, which Composite returns without
                // strokes, so annotation presses are ignored.
                if (longPreview_) return;       // 长截图预览中不画标注
                if (Sel().Contains(e.X, e.Y))
                {
                    // Shapes, pen and mosaic start a drag stroke that snapshots the colour and,
                    // for the pen, the highlighter choice. Text and markers are placed on a single
                    // press.
                    if (tool_ >= 1 && tool_ <= 4 || tool_ == 7)
                    {
                        stroke_ = new ShotStroke(); stroke_.Type = tool_; stroke_.Col = curCol_; stroke_.Hi = tool_ == 4 && penStyle_ == 1;
                        stroke_.Pts.Add(new Point(e.X, e.Y)); Invalidate(); return;
                    }
                    if (tool_ == 5)
                    { OpenTextBox(e.X, e.Y - 11); return; }
                    if (tool_ == 6)
                    {
                        // A marker is committed at once with the current size and number, and
                        // seqNext_ moves on, so presses number 1, 2, 3 ….
                        var sq = new ShotStroke(); sq.Type = 6; sq.Col = curCol_;
                        sq.Pts.Add(new Point(e.X, e.Y)); sq.Dia = SeqDia[seqSizeIdx_]; sq.Num = seqNext_;
                        seqNext_++; strokes_.Add(sq); Invalidate(); return;
                    }
                    return;
                }
                // A press outside the selection throws away all strokes and any open text box,
                // drops the tool, and starts a new selection drag from this point.
                foreach (var s in strokes_) if (s.Mos != null) { try { s.Mos.Dispose(); } catch {} }
                strokes_.Clear(); stroke_ = null; CloseTextBox(false);
                tool_ = 0; fixed_ = false;
                start_ = new Point(e.X, e.Y); cur_ = start_; Invalidate();
            }
            else
            { start_ = new Point(e.X, e.Y); cur_ = start_; Invalidate(); }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Only one branch runs per move: a selection drag updates cur_; a stroke drag extends
            // stroke_; otherwise, once fixed, toolbar hover is tracked.
            if (!start_.IsEmpty && !fixed_)
            { cur_ = new Point(e.X, e.Y); Invalidate(); }
            else if (stroke_ != null)
            {
                Point q = new Point(e.X, e.Y);
                // The pen keeps every point as a polyline. Rectangle, ellipse, arrow and mosaic
                // keep only two points, and the second is replaced on each move.
                if (stroke_.Type == 4) stroke_.Pts.Add(q);
                else if (stroke_.Pts.Count == 1) stroke_.Pts.Add(q);
                else stroke_.Pts[1] = q;
                Invalidate();
            }
            else if (fixed_)
            {
                // Repaints only when the hovered button changes, not on every move.
                int h = HitBtn(btns_, new Point(e.X, e.Y));
                if (h != hoverBtn_) { hoverBtn_ = h; Invalidate(); }
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && !start_.IsEmpty && !fixed_)
            {
                Rectangle r = Sel();
                start_ = Point.Empty;               // 拖拽结束
                // Clips the drag to base_, so a selection never reaches past the captured pixels.
                r.Intersect(new Rectangle(0, 0, base_.Width, base_.Height));
                // A selection under 4 px on either side cancels the whole capture, so a plain
                // click without dragging closes the overlay.
                if (r.Width < 4 || r.Height < 4) { owner_.ShotCancel(this); return; }
                selRect_ = r; fixed_ = true; LayoutToolbar(); Invalidate();
            }
            else if (stroke_ != null)
            {
                bool ok;
                // stroke_ is only created for types 1–4 and 7, so this type 6 branch just accepts.
                if (stroke_.Type == 6) ok = true;
                else if (stroke_.Type == 7)
                {
                    // Only a two-point drag gives a rectangle; a press without moving stays empty
                    // and is rejected. The rectangle is clipped to base_ and must be over 6 px
                    // both ways. Its pixels are baked now from base_ in 12 px blocks, and the
                    // points shrink to the top-left corner, where DrawStroke draws Mos.
                    Rectangle mr = stroke_.Pts.Count == 2 ? ShotSel(stroke_.Pts[0], stroke_.Pts[1]) : Rectangle.Empty;
                    mr.Intersect(new Rectangle(0, 0, base_.Width, base_.Height));
                    ok = mr.Width > 6 && mr.Height > 6;
                    if (ok) stroke_.Mos = MosaicRegion(base_, mr, 12);
                    stroke_.Pts.Clear(); stroke_.Pts.Add(mr.Location);
                }
                else ok = stroke_.Type == 4 ? stroke_.Pts.Count > 1
                    : stroke_.Pts.Count == 2 && (Math.Abs(stroke_.Pts[0].X - stroke_.Pts[1].X) > 2 || Math.Abs(stroke_.Pts[0].Y - stroke_.Pts[1].Y) > 2);
                if (ok) strokes_.Add(stroke_);
                else if (stroke_.Mos != null) { try { stroke_.Mos.Dispose(); } catch {} }
                stroke_ = null; Invalidate();
            }
            else base.OnMouseUp(e);
        }

        private void PressBtn(int i)
        {
            // Send while recording first stops into preview, so Composite returns the stitched
            // image.
            if (i == 0) { if (longShot_) StopLongShot(false); owner_.ShotDone(Composite(), this); return; }
            else if (i == 1) { owner_.ShotCancel(this); return; }
            else if (i == ShotBtnLong)
            {
                // Pressing the long button while recording grabs one frame by hand on non-Windows
                // when the timer isn't running; otherwise it throws the long image away and
                // returns to the normal selection.
                if (longShot_) { // 录制中再按：非 Windows 下手动截一帧，否则放弃长截图
                    if (!longRunning_ && Environment.OSVersion.Platform != PlatformID.Win32NT) LongGrabOnce();
                    else StopLongShot(true); Invalidate(); return;
                }
                // Toggles the speed menu: all menus close, and it reopens only if it was closed
                // before.
                bool was = longMenu_ != Rectangle.Empty; CloseMenus();
                if (!was) longMenu_ = LongMenuBox();
                Invalidate();
            }
            else if (i == ShotBtnColor) { CloseMenus(); colMenu_ = ColMenuBox(); Invalidate(); }
            else if (i == ShotBtnUndo) { if (textEdit_ != null) CloseTextBox(true); else if (strokes_.Count > 0) { var last = strokes_[strokes_.Count - 1]; if (last.Mos != null) { try { last.Mos.Dispose(); } catch {} } if (last.Type == 6 && last.Num == seqNext_ - 1) seqNext_ = last.Num; strokes_.RemoveAt(strokes_.Count - 1); } Invalidate(); }
            else if (i == 11) { owner_.ShotCopy(Composite(), this); return; }
            else if (i == 12) { owner_.ShotSave(Composite(), this); return; }
            else if (i == ShotBtnPin)
            {
                // The pin rectangle is sent in screen coordinates by adding vb_'s origin to the
                // selection.
                Rectangle r = Sel();
                owner_.ShotPin(Composite(), this,
                    new Rectangle(vb_.X + r.X, vb_.Y + r.Y, r.Width, r.Height));
                return;
            }
            else if (i >= ShotBtnTool0 && i <= ShotBtnLastTool)
            {
                // Button i selects tool i - 1. Pressing the active pen, text or sequence tool
                // reopens its submenu; pressing any other active tool drops back to tool 0.
                CloseMenus();
                if (tool_ == i - 1)
                {
                    if (i == 5) penMenu_ = PenMenuBox();
                    else if (i == 6) textMenu_ = TextMenuBox();
                    else if (i == 7) OpenSeqMenu();
                    else tool_ = 0;
                }
                else
                {
                    tool_ = i - 1;
                    if (i == 5) penMenu_ = PenMenuBox();
                    else if (i == 6) textMenu_ = TextMenuBox();
                    else if (i == 7) OpenSeqMenu();
                }
            }
            Invalidate();
        }

        /// <summary>
        /// The start box is removed without parsing, because TextChanged has already copied each
        /// typed value into seqNext_.
        /// </summary>
        void CloseMenus() { penMenu_ = Rectangle.Empty; colMenu_ = Rectangle.Empty; textMenu_ = Rectangle.Empty; CloseSeqEdit(); seqMenu_ = Rectangle.Empty; longMenu_ = Rectangle.Empty; }

        /// <summary>
        /// Speed menu: width from ChipLayout kind 2, 68 px tall, anchored under the long-capture
        /// button.
        /// </summary>
        Rectangle LongMenuBox() { int[] mcl = ChipLayout(Localizer.Lang, 2); return SubMenuBox(ShotBtnLong, mcl[2], 68); }

        /// <summary>
        /// 马赛克块区。src 是底图，r 是底图坐标系里要打块的矩形。
        /// 先把源区缩小到 1/block 分辨率再放大，只处理这一块区域。
        /// </summary>
        public static Bitmap MosaicRegion(Bitmap src, Rectangle r, int block)
        {
            // Example: r 120 × 90 with block 12 gives a 10 × 7 thumbnail with bilinear averaging.
            // Nearest-neighbour scaling back to 120 × 90, with half-pixel offset, turns each
            // thumbnail pixel into one solid block of about 12 × 13 px. Both sizes are at least 1,
            // r must lie inside src (OnMouseUp clips it), and the caller owns the result.
            int tw = Math.Max(1, r.Width / block), th = Math.Max(1, r.Height / block);
            Bitmap small = new Bitmap(tw, th);
            using (Graphics g = Graphics.FromImage(small))
            { g.InterpolationMode = InterpolationMode.HighQualityBilinear; g.DrawImage(src, new Rectangle(0, 0, tw, th), r, GraphicsUnit.Pixel); }
            Bitmap mo = new Bitmap(r.Width, r.Height);
            using (Graphics g = Graphics.FromImage(mo))
            { g.InterpolationMode = InterpolationMode.NearestNeighbor; g.PixelOffsetMode = PixelOffsetMode.Half; g.DrawImage(small, 0, 0, r.Width, r.Height); }
            small.Dispose();
            return mo;
        }

        /// <summary>在工具栏下方（放不下则上方）弹出 w × h 的子菜单，水平居中对齐 anchorBtn，并夹在覆盖层内。</summary>
        Rectangle SubMenuBox(int anchorBtn, int w, int h)
        {
            // Centres the menu on its button and keeps it 6 px inside the overlay. Example: button
            // centre 300 and w 96 give x 252. The menu opens 6 px below the toolbar unless that
            // runs off the bottom, in which case it opens above.
            Rectangle b = btns_[anchorBtn];
            int x = b.X + b.Width / 2 - w / 2;
            if (x < 6) x = 6; if (x + w > Width - 6) x = Width - 6 - w;
            int y = tbRect_.Bottom + 6;            // 优先开在工具栏下方
            if (y + h > Height - 6) y = tbRect_.Top - h - 6;
            return new Rectangle(x, y, w, h);
        }

        /// <summary>画笔 子菜单：画笔 / 荧光笔。</summary>
        Rectangle PenMenuBox() { return SubMenuBox(5, 96, 60); }
        Rectangle ColMenuBox() { return SubMenuBox(9, 110, 58); }

        /// <summary>
        /// Text and sequence menus take their width from ChipLayout; both are 66 px tall, which
        /// gives 27 px rows in HitChips and DrawChipMenu.
        /// </summary>
        Rectangle TextMenuBox() { int[] mcl = ChipLayout(Localizer.Lang, 0); return SubMenuBox(6, mcl[2], 66); }
        Rectangle SeqMenuBox()  { int[] mcl = ChipLayout(Localizer.Lang, 1); return SubMenuBox(7, mcl[2], 66); }

        /// <summary>序号子菜单：弹出菜单并打开起始数字输入框。</summary>
        void OpenSeqMenu()
        {
            // The menu box must be set before OpenSeqEdit, which places the start box from
            // seqMenu_.
            seqMenu_ = SeqMenuBox();
            OpenSeqEdit();
        }

        void OpenSeqEdit()
        {
            CloseSeqEdit();
            seqEdit_ = new TextBox(); seqEdit_.BorderStyle = BorderStyle.FixedSingle;
            seqEdit_.Font = PaintHelpers.F(9.5f); seqEdit_.MaxLength = 4; seqEdit_.Text = seqNext_.ToString();
            // With a 66 px menu, rowH is 27, so the box sits at (X + w0, Y + 39), 64 × 21. That is
            // the second row, where DrawSeqMenu draws only a label and no chips.
            int rowH = (seqMenu_.Height - 12) / 2;
            seqEdit_.Bounds = new Rectangle(seqMenu_.X + ChipLayout(Localizer.Lang, 1)[0], seqMenu_.Y + 6 + rowH + 6, 64, rowH - 6);
            // 边输入边更新下一枚序号；Enter 提交。
            seqEdit_.TextChanged += delegate { seqNext_ = ParseSeqStart(seqEdit_.Text); };
            seqEdit_.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Return) { CommitSeqEdit(); e.Handled = true; e.SuppressKeyPress = true; } };
            Controls.Add(seqEdit_); seqEdit_.Show(); try { seqEdit_.Focus(); } catch {}
        }

        void CommitSeqEdit()
        {
            // Parses the box, removes it, and hands focus back to the overlay so Esc and Enter
            // reach OnKeyDown.
            if (seqEdit_ != null) seqNext_ = ParseSeqStart(seqEdit_.Text);
            CloseSeqEdit();
            try { Activate(); Focus(); } catch {}
            Invalidate();
        }

        void CloseSeqEdit()
        {
            if (seqEdit_ != null) { TextBox t = seqEdit_; seqEdit_ = null; Controls.Remove(t); try { t.Dispose(); } catch {} }
        }

        /// <summary>两行子菜单里命中的条目：行号 × 16 + 列号，未命中返回 -1。</summary>
        public static int HitChips(Rectangle menu, Point p, int chipsX, int cw, int cols)
        {
            // With a 66 px menu, rowH is 27: presses above Y + 33 are row 0, and row-1 chips start
            // at Y + 37, so the 4 px gap between rows is rejected by the y check. The column is
            // (p.X - chipsX) / (cw + 4), so a gap pixel counts as the chip on its left. The p.X <
            // chipsX test catches presses just left of the chips, which truncate to column 0. The
            // result is row × 16 + column.
            int rowH = (menu.Height - 12) / 2, row = p.Y < menu.Y + 6 + rowH ? 0 : 1;
            int c = (p.X - chipsX) / (cw + 4);
            if (c < 0 || c >= cols) return -1;
            int y = menu.Y + 6 + row * (rowH + 4);
            if (p.X < chipsX || p.Y < y || p.Y > y + rowH) return -1;
            return row * 16 + c;
        }

        /// <summary>
        /// Returns -1 when the menu is closed or the point falls outside it, before asking
        /// HitChips. Row 1 holds a chip for each of the TextSizes, row 0 one for each font.
        /// </summary>
        int HitTextMenu(Point p)
        { if (textMenu_ == Rectangle.Empty || !textMenu_.Contains(p)) return -1; int[] mcl = ChipLayout(Localizer.Lang, 0); int hit = HitChips(textMenu_, p, textMenu_.X + mcl[0], mcl[1], TextSizes.Length); return hit >= TextFontNames.Length && hit < 16 ? -1 : hit; }

        /// <summary>
        /// Only row-0 hits (sizes) count, because row 1 holds the start box, not chips.
        /// </summary>
        int HitSeqMenu(Point p)
        { if (seqMenu_ == Rectangle.Empty || !seqMenu_.Contains(p)) return -1; int[] mcl = ChipLayout(Localizer.Lang, 1); int hit = HitChips(seqMenu_, p, seqMenu_.X + mcl[0], mcl[1], 4); return hit >= 0 && hit < 16 ? hit : -1; }

        /// <summary>画笔子菜单里的点击落在哪一格。返回 0/1，未命中 -1。</summary>
        int HitPenMenu(Point p) { return penMenu_.Contains(p) ? (p.Y < penMenu_.Y + penMenu_.Height / 2 ? 0 : 1) : -1; }

        /// <summary>依点击落在哪一格：4 列 × 2 行，行序同 ShotPalette。不在面板内返回 -1。</summary>
        int HitColMenu(Point p)
        {
            if (!colMenu_.Contains(p)) return -1;
            // A 110 × 58 panel gives cells 24 wide and 23 tall. A press at offset (60, 40) gives
            // column (60 - 6) / 24 = 2 and row (40 - 6) / 23 = 1, so index 6. Clamping makes
            // margin presses pick the nearest edge swatch.
            int sw = (colMenu_.Width - 12) / 4, rowH = (colMenu_.Height - 12) / 2;
            int col = Math.Max(0, Math.Min(3, (p.X - colMenu_.X - 6) / sw));
            int row = Math.Max(0, Math.Min(1, (p.Y - colMenu_.Y - 6) / rowH));
            return row * 4 + col;
        }

        /// <summary>选区左上角的屏幕坐标（覆盖层原点 + 选区偏移）。</summary>
        internal static Point LongGrabOrigin(Rectangle vb, Rectangle sel) { return new Point(vb.X + sel.X, vb.Y + sel.Y); }

        void BeginLongShot()
        {
            Rectangle sel = Sel();
            // Under 4 px the capture doesn't start, matching the minimum selection size.
            if (sel.Width < 4 || sel.Height < 4) return;   // 选区太小不开
            Point org = LongGrabOrigin(vb_, sel);
            // Screen position and size are fixed now; GrabColumn and the scroll point use these
            // from here on.
            longSelX_ = org.X; longSelY_ = org.Y;
            longSelW_ = sel.Width; longSelH_ = sel.Height;
            longStep_ = LongSteps[longStepIdx_];
            longIdle_ = 0; capturing_ = false;
            longFrames_ = 0; longStartMs_ = Environment.TickCount;
            longLegacyScroll_ = false; longPreview_ = false;
            longCx_ = longSelX_ + longSelW_ / 2; longCy_ = longSelY_ + longSelH_ / 2;
            longShot_ = true;
            // The old long image is freed first, so the Composite call after it takes the crop
            // path. The first frame is therefore the annotated selection from base_.
            if (longBmp_ != null) { try { longBmp_.Dispose(); } catch {} longBmp_ = null; }
            Bitmap first = Composite(); longBmp_ = first;
            // The overlay is hidden, messages pumped, and 120 ms waited, so the overlay is off
            // screen before the first grab and WindowAt sees the window underneath.
            try { Visible = false; } catch {}
            try { Application.DoEvents(); } catch {}
            System.Threading.Thread.Sleep(120);
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) longTarget_ = WinWheel.WindowAt(longCx_, longCy_);
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // On Windows, keys are registered on owner_'s handle for the length of the
                // recording; StopLongShot and CloseSelf unregister them.
                try { WinHotkey.RegisterLongKeys(owner_.Handle); } catch {}
            }
            // The timer is created once and reused by later recordings; the Tick handler is
            // attached only at creation.
            if (longTimer_ == null) { longTimer_ = new System.Windows.Forms.Timer(); longTimer_.Interval = 220; longTimer_.Tick += LongTimerTick; }
            longRunning_ = true; longTimer_.Start();
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) owner_.NoteLongShotManual();
        }

        /// <summary>录制中每一拍：滚动一格，截选区，与已拼的长图找重叠后接上；没有新内容就计空转，满足条件即停止。</summary>
        void LongTimerTick(object sender, EventArgs e)
        {
            // The capture goes ahead only while the timer is meant to run, a long image exists and
            // no tick is already inside this body.
            if (!longRunning_ || longBmp_ == null || capturing_) return;
            capturing_ = true;
            try
            {
                // Plain wheel scrolling at the centre is used when legacy mode is on or no target
                // window was found. A failed targeted scroll switches to legacy for later ticks.
                if (longLegacyScroll_ || longTarget_ == IntPtr.Zero) WinWheel.Scroll(longCx_, longCy_, longStep_);
                else if (!WinWheel.ScrollTo(longTarget_, longCx_, longCy_, longStep_)) longLegacyScroll_ = true;
                // Waits 150 ms and pumps messages so the scrolled content is repainted before the
                // grab.
                System.Threading.Thread.Sleep(150);
                Application.DoEvents();
                Bitmap frame = GrabColumn();
                if (frame != null)
                {
                    // Looks for the overlap at the bottom of the whole stitched image: at most
                    // selection height minus 8, at least 8 rows, sampled over 7 columns. With a
                    // 600 px selection and content that moved 100 rows, ov is 500 and 100 rows are
                    // added.
                    int ov = LongOverlap(longBmp_, frame, Math.Min(longSelH_ - 8, longBmp_.Height), 8, 7);
                    int add = LongNewRows(ov, frame.Height, 24);
                    if (add <= 0 || longBmp_.Height + add > LongMaxH) longIdle_++; else longIdle_ = 0;
                    // A frame is stitched only within LongMaxH. Stitching builds a new bitmap, and
                    // only then is the old one disposed.
                    if (add > 0 && longBmp_.Height + add <= LongMaxH)
                    {
                        Bitmap nb = LongStitch(longBmp_, frame, ov);
                        if (nb != null) { longBmp_.Dispose(); longBmp_ = nb; }
                    }
                    frame.Dispose();
                }
                else longIdle_++;
            }
            catch { longIdle_++; }
            finally { capturing_ = false; }
            // 定向滚动连续无效时改用普通滚轮再试。
            if (!longLegacyScroll_ && longIdle_ >= 2 && longFrames_ < LongFrameLimit)
            { longLegacyScroll_ = true; longIdle_ = 0; Invalidate(); return; }
            // A tick that switches to legacy scrolling returns before this line, so it isn't
            // counted toward LongFrameLimit. Because the switch also resets longIdle_, idle stops
            // only happen after two more empty ticks in legacy mode.
            longFrames_++;
            int curH = longBmp_ == null ? 0 : longBmp_.Height;
            int elapsed = Environment.TickCount - longStartMs_;
            // Elapsed time comes from Environment.TickCount taken at start.
            if (LongShouldStop(longIdle_, curH, LongMaxH, longFrames_, elapsed)) StopLongShot(false);
            Invalidate();
        }

        /// <summary>按屏幕坐标截取选区。失败返回 null。</summary>
        Bitmap GrabColumn()
        {
            try
            {
                // Captures the stored screen rectangle as 24-bit RGB. The caller disposes the
                // frame, and null means the capture threw.
                Bitmap b = new Bitmap(longSelW_, longSelH_, PixelFormat.Format24bppRgb);
                using (Graphics g = Graphics.FromImage(b))
                    g.CopyFromScreen(longSelX_, longSelY_, 0, 0, new Size(longSelW_, longSelH_));
                return b;
            }
            catch { return null; }
        }

        /// <summary>手动截一帧并拼接到长图上（不自动滚动时使用）。</summary>
        internal void LongGrabOnce()
        {
            // Runs only during a recording whose timer is stopped. It uses the same overlap and
            // cap rules as a tick but doesn't count idle frames.
            if (!longShot_ || longRunning_) return;
            Bitmap frame = GrabColumn();
            if (frame != null && longBmp_ != null)
            {
                int ov = LongOverlap(longBmp_, frame, Math.Min(longSelH_ - 8, longBmp_.Height), 8, 7);
                int add = LongNewRows(ov, frame.Height, 24);
                if (add > 0 && longBmp_.Height + add <= LongMaxH)
                {
                    Bitmap nb = LongStitch(longBmp_, frame, ov);
                    if (nb != null) { longBmp_.Dispose(); longBmp_ = nb; }
                }
                frame.Dispose();
            }
            Invalidate();
        }

        internal void SetLongStep(int idx)
        {
            // Out-of-range values are ignored. longStep_ changes together with the index, so a
            // change during recording applies on the next tick.
            if (idx < 0 || idx >= LongSteps.Length) return;
            longStepIdx_ = idx; longStep_ = LongSteps[idx];
        }

        /// <summary>结束录制。discard=true 丢掉长图回到普通选区；false 则进入预览。</summary>
        void StopLongShot(bool discard)
        {
            // Always stops the timer, unregisters keys and clears the target, even when no
            // recording is active, and only then returns.
            if (longTimer_ != null) longTimer_.Stop();
            longRunning_ = false;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try { WinHotkey.UnregisterLongKeys(owner_.Handle); } catch {}
            }
            longTarget_ = IntPtr.Zero;
            if (!longShot_) return;
            longShot_ = false;
            if (discard)
            {
                // Discarding frees the long image, so Composite goes back to the crop. The normal
                // toolbar from before recording is kept if it is still laid out.
                if (longBmp_ != null) { try { longBmp_.Dispose(); } catch {} longBmp_ = null; }
                longPreview_ = false;
                if (btns_.Count == 0) LayoutToolbar();
            }
            else if (longBmp_ != null)
            {
                // Keeping switches to preview with a centred toolbar near the bottom.
                longPreview_ = true;
                LayoutPreviewToolbar();
            }
            // The overlay was hidden by BeginLongShot, so it is shown again, brought to the front
            // and pumped so the new state paints at once.
            if (!Visible) { try { Show(); } catch {} }
            TopMost = true; try { Activate(); Focus(); BringToFront(); } catch {}
            Invalidate();
            // 让窗口立即处理重绘等消息。
            try { Application.DoEvents(); } catch {}
        }

        /// <summary>预览态的工具栏：水平居中，贴近底部。</summary>
        void LayoutPreviewToolbar()
        {
            btns_.Clear();
            int tw = 28 + 30 * ShotNames.Length;
            // Example on 1920 × 1080: X = (1920 - 478) / 2 = 721 and Y = 1080 - 60 = 1020, with
            // button spacing as in LayoutToolbar.
            tbRect_ = new Rectangle(Math.Max(8, (Width - tw) / 2), Math.Max(8, Height - 44 - 16), tw, 44);
            int px = tbRect_.X + 8;
            for (int k = 0; k < ShotNames.Length; k++)
            {
                btns_.Add(new Rectangle(px, tbRect_.Y + 7, 30, 30)); px += 30;
                if (k == 1 || k == 8) px += 6;
            }
        }

        /// <summary>
        /// 重叠之外新增的行数。对不上或新增不足 minAdd 行时返回 0。
        /// </summary>
        internal static int LongNewRows(int ov, int frameH, int minAdd)
        {
            // Examples: ov 500 with frameH 600 gives 100; ov 590 gives 10, under 24, so 0; ov -1
            // (no match) gives 0. A 0 counts as idle in LongTimerTick.
            if (ov < 0 || frameH <= 0) return 0;
            int add = frameH - ov;
            if (add < minAdd) return 0;
            return add;
        }

        /// <summary>
        /// 何时停止录制。四条：连续两次没有新内容、高度到上限、帧数到上限、时间到上限。
        /// </summary>
        internal static bool LongShouldStop(int idle, int height, int maxH, int frames, int elapsedMs)
        {
            // Stops on two idle ticks, reaching LongMaxH, LongFrameLimit frames or
            // LongTimeLimitMs. A height of 0 (no image) never triggers the height rule.
            if (idle >= 2) return true;
            if (height > 0 && height >= maxH) return true;
            if (frames >= LongFrameLimit) return true;
            if (elapsedMs >= LongTimeLimitMs) return true;
            return false;
        }

        /// <summary>
        /// 长图预览里图在窗口中的矩形：客户区（顶上让出提示条，底下让出按钮栏），按图的宽高比等比放进去。
        /// </summary>
        internal static Rectangle LongPreviewRect(int imgW, int imgH, int winW, int winH, int bottomReserve)
        {
            // Example: a 700 × 5000 image in 1920 × 1080 with 68 px kept at the bottom gives
            // availH 1080 - 68 - 52 - 12 = 948 and availW 1888. Scale is min(2.70, 0.19), so the
            // image shows at about 132 × 948, centred at x 894, y 52. Non-positive sizes give
            // Empty, which DrawLongPreview skips.
            if (imgW <= 0 || imgH <= 0 || winW <= 0 || winH <= 0) return Rectangle.Empty;
            int top = 52;                               // 让出顶部提示条
            int availH = Math.Max(40, winH - bottomReserve - top - 12);
            int availW = Math.Max(40, winW - 32);
            double sx = (double)availW / imgW, sy = (double)availH / imgH, s = Math.Min(sx, sy);
            if (s <= 0) return Rectangle.Empty;
            int w = Math.Max(1, (int)(imgW * s)), h = Math.Max(1, (int)(imgH * s));
            int x = (winW - w) / 2, y = top + Math.Max(0, (availH - h) / 2);
            return new Rectangle(x, y, w, h);
        }

        /// <summary>
        /// Not called inside this class; it lets outside code cancel the whole capture through
        /// owner_.
        /// </summary>
        internal void CancelLongShot()
        {
            owner_.ShotCancel(this);
        }

        /// <summary>
        /// Not called inside this class; it stops recording into preview, or just repaints if no
        /// recording is running.
        /// </summary>
        internal void FinishLongShot()
        {
            if (longShot_) StopLongShot(false);
            else Invalidate();
        }

        internal Bitmap Composite()
        {
            // The stitched image is returned as is, without strokes, since strokes can't be added
            // in preview.
            if (longBmp_ != null) return (Bitmap)longBmp_.Clone();   // 长截图：发送的就是这张长图
            Rectangle r = Sel();
            // The caller owns the returned copy. r is the selection, already clipped to base_, so
            // the crop stays inside it.
            Bitmap o = base_.Clone(r, base_.PixelFormat);
            using (Graphics g = Graphics.FromImage(o))
            {
                // Strokes hold overlay coordinates, so shifting by -r lines them up with the crop,
                // and the clip cuts anything that crosses the selection edge.
                g.TranslateTransform(-r.X, -r.Y);
                g.SetClip(r);                   // 标注不得画出截图边界
                DrawStrokes(g);
            }
            return o;
        }

        private void DrawStrokes(Graphics g)
        {
            for (int k = 0; k < strokes_.Count; k++) DrawStroke(g, strokes_[k]);
            // The stroke being dragged is drawn last, so painting and Composite both show it above
            // committed strokes.
            if (stroke_ != null) DrawStroke(g, stroke_);
        }

        /// <summary>
        /// 画一笔标注：文字、序号、马赛克、矩形、椭圆、箭头、画笔。
        /// </summary>
        internal static void DrawStroke(Graphics g, ShotStroke s)
        {
            if (s.Type == 5)                    // 文字：按行绘制
            {
                using (var b = new SolidBrush(s.Col))
                {
                    // Without a stored font it falls back to PaintHelpers.FontName() at 14. Lines
                    // split on '\n' are drawn FontSz + 5 apart: 14 gives 19 px, and 19 is also
                    // used when FontSz is 0.
                    Font f = s.FontF.Length > 0 && s.FontSz > 0 ? InkFont(s.FontF, s.FontSz) : InkFont(PaintHelpers.FontName(), 14);
                    string[] lines = s.Text.Split(new[] { '\n' });
                    int th = (int)(s.FontSz > 0 ? s.FontSz + 5 : 19);
                    for (int L = 0; L < lines.Length; L++)
                        ShotText(g, lines[L], f, b, s.Pts[0].X, s.Pts[0].Y + L * th);
                }
            }
            else if (s.Type == 6)               // 序号：彩色圆底白字
            {
                // The marker grows into a pill when the number is wide: dw is the larger of d and
                // the measured width + 8. The white digits are centred on the press point, and a
                // missing Dia falls back to 22.
                int d = s.Dia > 0 ? s.Dia : 22;
                string num = s.Num.ToString();
                Font f = SeqFont(d);
                SizeF sz = ShotTextSize(g, num, f, d / 2);
                int dw = Math.Max(d, (int)Math.Ceiling(sz.Width) + 8);
                using (var b = new SolidBrush(s.Col))
                    g.FillEllipse(b, s.Pts[0].X - dw / 2, s.Pts[0].Y - d / 2, dw, d);
                using (var b = new SolidBrush(Color.White))
                    ShotText(g, num, f, b, s.Pts[0].X - sz.Width / 2f + 1, s.Pts[0].Y - sz.Height / 2f);
            }
            else if (s.Type == 7 && s.Mos != null) g.DrawImage(s.Mos, s.Pts[0].X, s.Pts[0].Y);
            else if (s.Type == 7 && s.Pts.Count >= 2)   // 马赛克尚未生成时画虚线框提示区域
            { using (var pen = new Pen(s.Col, 1.2f) { DashStyle = DashStyle.Dash }) g.DrawRectangle(pen, ShotSel(s.Pts[0], s.Pts[1])); }
            else using (var pen = new Pen(s.Hi ? Color.FromArgb(90, s.Col) : s.Col, s.Hi ? 14f : 2.5f))
            {
                pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round;
                if (s.Hi) pen.LineJoin = LineJoin.Round;
                if (s.Type == 1 && s.Pts.Count == 2) g.DrawRectangle(pen, ShotSel(s.Pts[0], s.Pts[1]));
                else if (s.Type == 2 && s.Pts.Count == 2) g.DrawEllipse(pen, ShotSel(s.Pts[0], s.Pts[1]));
                else if (s.Type == 3 && s.Pts.Count == 2)
                {
                    Point a = s.Pts[0], b = s.Pts[1];
                    g.DrawLine(pen, a, b);
                    // Each head line is 14 px long at ±0.85π from the shaft direction, so both
                    // fold back from the tip at b.
                    double ang = Math.Atan2(b.Y - a.Y, b.X - a.X);
                    for (int sgn = -1; sgn <= 1; sgn += 2)
                    {
                        double ha = ang + Math.PI * 0.85 * sgn;
                        g.DrawLine(pen, b, new Point(b.X + (int)(14 * Math.Cos(ha)), b.Y + (int)(14 * Math.Sin(ha))));
                    }
                }
                else if (s.Type == 4 && s.Pts.Count > 1) g.DrawLines(pen, s.Pts.ToArray());
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // In preview nothing else is painted; the stitched image, its caption and the toolbar
            // make up the whole screen.
            if (longPreview_ && longBmp_ != null)
            {
                DrawLongPreview(e.Graphics);
                return;
            }
            e.Graphics.DrawImage(base_, 0, 0);
            // Before any drag, the whole screen is dimmed and a centred hint is shown.
            if (start_.IsEmpty && !fixed_)
            {
                using (var dim = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
                    e.Graphics.FillRectangle(dim, ClientRectangle);
                string hint = "拖拽选择截图区域 · Esc 取消";
                Font f = PaintHelpers.F(11f, true);
                using (var b = new SolidBrush(Color.White))
                {
                    SizeF s = ShotTextSize(e.Graphics, hint, f, 13);
                    var r = new Rectangle((Width - (int)s.Width - 32) / 2, 24, (int)s.Width + 32, (int)s.Height + 16);
                    using (var p = new SolidBrush(Color.FromArgb(190, 30, 30, 30))) PaintHelpers.FillRound(e.Graphics, p, r, 6);
                    ShotText(e.Graphics, hint, f, b, r.X + 16, r.Y + 8);
                }
                return;
            }
            // Four bands dim everything around the selection, so it stays at full brightness. The
            // Max(0, …) terms keep the band sizes from going negative.
            Rectangle s2 = Sel();
            using (var dim = new SolidBrush(Color.FromArgb(110, 0, 0, 0)))
            {
                e.Graphics.FillRectangle(dim, 0, 0, Width, Math.Max(0, s2.Top));
                e.Graphics.FillRectangle(dim, 0, s2.Bottom, Width, Math.Max(0, Height - s2.Bottom));
                e.Graphics.FillRectangle(dim, 0, s2.Top, Math.Max(0, s2.Left), s2.Height);
                e.Graphics.FillRectangle(dim, s2.Right, s2.Top, Math.Max(0, Width - s2.Right), s2.Height);
            }
            using (var p = new Pen(Color.White, 1f))
                e.Graphics.DrawRectangle(p, s2.X - 1, s2.Y - 1, s2.Width + 2, s2.Height + 2);
            using (var p = new Pen(Palette.Accent, 1.5f))
                e.Graphics.DrawRectangle(p, s2.X, s2.Y, s2.Width, s2.Height);
            string dim2 = s2.Width + " × " + s2.Height;
            Font f2 = PaintHelpers.F(9f, true);
            using (var b = new SolidBrush(Color.White))
            {
                SizeF ss = ShotTextSize(e.Graphics, dim2, f2, 9);
                // While dragging, the size label sits below the bottom-right corner, or above the
                // selection if it would run off the bottom. Once fixed, it sits inside the
                // top-left corner.
                int lx = fixed_ ? s2.Left + 8 : Math.Min(s2.Right, Width - 8) - (int)ss.Width - 14;
                int ly = fixed_ ? s2.Top + 8 : s2.Bottom + 6;
                if (!fixed_ && ly + ss.Height + 10 > Height) ly = s2.Top - (int)ss.Height - 16;
                var r = new Rectangle(lx, ly, (int)ss.Width + 14, (int)ss.Height + 10);
                using (var p = new SolidBrush(Color.FromArgb(210, 20, 100, 200))) PaintHelpers.FillRound(e.Graphics, p, r, 4);
                ShotText(e.Graphics, dim2, f2, b, r.X + 7, r.Y + 5);
            }
            // Strokes are clipped to the selection on screen exactly as Composite clips them, so
            // what shows matches the output.
            GraphicsState gs = e.Graphics.Save();
            e.Graphics.SetClip(s2);
            DrawStrokes(e.Graphics);
            e.Graphics.Restore(gs);
            if (fixed_)
            {
                // Lays out the toolbar on demand, in case it was cleared.
                if (btns_.Count == 0) LayoutToolbar();
                DrawToolbar(e.Graphics);
            }
            // During a recording this adds a status line next to the toolbar; it goes only to the
            // overlay, never into longBmp_.
            if (longBmp_ != null) DrawLongStatus(e.Graphics);
        }

        void DrawToolbar(Graphics g)
        {
            using (var sp = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
                PaintHelpers.FillRound(g, sp, new Rectangle(tbRect_.X + 1, tbRect_.Y + 3, tbRect_.Width, tbRect_.Height), 10);
            using (var p = new SolidBrush(Palette.White)) PaintHelpers.FillRound(g, p, tbRect_, 10);
            using (var p = new Pen(Palette.Line, 1f)) PaintHelpers.DrawRound(g, p, tbRect_, 10);
            for (int k = 0; k < btns_.Count; k++)
            {
                // Only tool buttons can show as active, when tool_ equals the button index minus
                // one.
                bool isTool = k >= ShotBtnTool0 && k <= ShotBtnLastTool;
                bool on = isTool && tool_ == k - 1;
                if (k == 0)
                {
                    using (var p = new SolidBrush(hoverBtn_ == 0 ? Palette.AccentHover : Palette.Accent))
                        PaintHelpers.FillRound(g, p, btns_[k], 6);
                    ShotIcon(g, k, btns_[k], Color.White);
                }
                else if (k == ShotBtnColor)         // 颜色：圆点显示当前颜色，悬停时画底衬
                {
                    if (hoverBtn_ == k) using (var p = new SolidBrush(Palette.Hover)) PaintHelpers.FillRound(g, p, btns_[k], 6);
                    int cx = btns_[k].X + btns_[k].Width / 2, cy = btns_[k].Y + btns_[k].Height / 2;
                    using (var p = new SolidBrush(curCol_)) g.FillEllipse(p, cx - 6, cy - 6, 13, 13);
                    using (var p = new Pen(hoverBtn_ == k ? Palette.Text : Palette.Sub, 1.2f)) g.DrawEllipse(p, cx - 6, cy - 6, 13, 13);
                }
                else
                {
                    // 选中的工具：强调色浅底 + 强调色图标
                    if (on || hoverBtn_ == k)
                        using (var p = new SolidBrush(on ? Palette.AccentLight : Palette.Hover))
                            PaintHelpers.FillRound(g, p, btns_[k], 6);
                    ShotIcon(g, k, btns_[k], on ? Palette.AccentText : (hoverBtn_ == k ? Palette.Text : Palette.Sub));
                }
                // Separators sit in the middle of the 6 px gaps after buttons 1 and 8; the .5 puts
                // the 1 px line on a pixel centre.
                if (k == 1 || k == 8)               // 分隔线：发送/取消 | 标注工具 | 其余
                { float x = btns_[k].Right + 3.5f; using (var p = new Pen(Palette.Line, 1f)) g.DrawLine(p, x, btns_[k].Top + 2, x, btns_[k].Bottom - 2); }
                // The tooltip sits 26 px above the bar, centred on the button, and is kept 4 px
                // inside the overlay.
                if (hoverBtn_ == k)                 // 悬停提示气泡
                {
                    string tip = Localizer.Translate(ShotNames[k]); Font fp = PaintHelpers.F(9f);
                    SizeF sz = ShotTextSize(g, tip, fp, 9);
                    var tr = new Rectangle(btns_[k].X + btns_[k].Width / 2 - (int)sz.Width / 2 - 10, tbRect_.Y - 26, (int)sz.Width + 20, 20);
                    if (tr.X < 4) tr.X = 4; if (tr.Right > Width - 4) tr.X = Width - 4 - tr.Width;
                    using (var sh = new SolidBrush(Color.FromArgb(28, 0, 0, 0)))
                        PaintHelpers.FillRound(g, sh, new Rectangle(tr.X + 2, tr.Y + 2, tr.Width, tr.Height), 4);
                    using (var p = new SolidBrush(Palette.White)) PaintHelpers.FillRound(g, p, tr, 4);
                    using (var p = new Pen(Palette.Line)) PaintHelpers.DrawRound(g, p, tr, 4);
                    using (var b = new SolidBrush(Palette.Text)) ShotText(g, tip, fp, b, tr.X + 10, tr.Y + 3);
                }
            }
            // Submenus are drawn after the buttons, so an open menu covers the toolbar.
            if (penMenu_ != Rectangle.Empty) DrawPenMenu(g);
            if (colMenu_ != Rectangle.Empty) DrawColMenu(g);
            if (textMenu_ != Rectangle.Empty) DrawTextMenu(g);
            if (seqMenu_ != Rectangle.Empty) DrawSeqMenu(g);
            if (longMenu_ != Rectangle.Empty) DrawLongMenu(g);
        }

        /// <summary>长截图菜单：速度三档 + 开始 / 取消。</summary>
        void DrawLongMenu(Graphics g)
        {
            Rectangle mr = longMenu_;
            using (var sp = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
                PaintHelpers.FillRound(g, sp, new Rectangle(mr.X + 1, mr.Y + 3, mr.Width, mr.Height), 8);
            using (var p = new SolidBrush(Palette.White)) PaintHelpers.FillRound(g, p, mr, 8);
            using (var p = new Pen(Palette.Line, 1f)) PaintHelpers.DrawRound(g, p, mr, 8);
            int[] mcl = ChipLayout(Localizer.Lang, 2);
            PaintHelpers.Txt(g, Localizer.Translate("速度"), PaintHelpers.F(8.5f), Palette.Sub, mr.X + 8, mr.Y + 11);
            for (int k = 0; k < LongStepNames.Length; k++)
            {
                // Chip positions match HitChips row 0, which OnMouseDown uses for speed presses.
                Rectangle chip = new Rectangle(mr.X + mcl[0] + k * (mcl[1] + 4), mr.Y + 6, mcl[1], 24);
                bool on = k == longStepIdx_;
                if (on) using (var p = new SolidBrush(Palette.AccentLight)) PaintHelpers.FillRound(g, p, chip, 5);
                using (var p = new Pen(on ? Palette.Accent : Palette.Line, on ? 1.3f : 1f)) PaintHelpers.DrawRound(g, p, chip, 5);
                string name = Localizer.Translate(LongStepNames[k]); SizeF sz = ShotTextSize(g, name, PaintHelpers.F(8.5f, on), 9);
                using (var b = new SolidBrush(on ? Palette.AccentText : Palette.Text))
                    ShotText(g, name, PaintHelpers.F(8.5f, on), b, chip.X + (chip.Width - sz.Width) / 2, chip.Y + 5);
            }
            // These start and cancel rectangles are repeated in OnMouseDown; the two must move
            // together.
            Rectangle go = new Rectangle(mr.X + 8, mr.Y + 40, 100, 22), can = new Rectangle(mr.X + mr.Width - 108, mr.Y + 40, 100, 22);
            using (var p = new SolidBrush(Palette.Accent)) PaintHelpers.FillRound(g, p, go, 5);
            using (var p = new SolidBrush(Palette.Card)) PaintHelpers.FillRound(g, p, can, 5);
            using (var p = new Pen(Palette.Line, 1f)) PaintHelpers.DrawRound(g, p, can, 5);
            string goT = Localizer.Translate("开始滚动截图"), canT = Localizer.Translate("取消"); Font l = PaintHelpers.F(9f, true), es = PaintHelpers.F(9f);
            SizeF gs = ShotTextSize(g, goT, l, 9), cs = ShotTextSize(g, canT, es, 9);
            using (var b = new SolidBrush(Color.White)) ShotText(g, goT, l, b, go.X + (go.Width - gs.Width) / 2, go.Y + 3);
            using (var b = new SolidBrush(Palette.Text)) ShotText(g, canT, es, b, can.X + (can.Width - cs.Width) / 2, can.Y + 3);
        }

        /// <summary>长截图预览：深色背景上等比显示长图，顶部提示尺寸，底部是工具栏。</summary>
        void DrawLongPreview(Graphics g)
        {
            using (var b = new SolidBrush(Color.FromArgb(28, 30, 32)))
                g.FillRectangle(b, ClientRectangle);

            // Reserves the toolbar height plus 24 px at the bottom, so the image never runs under
            // the buttons.
            int tbH = tbRect_.Height + 24;              // 底部留给工具栏
            Rectangle disp = LongPreviewRect(longBmp_.Width, longBmp_.Height, Width, Height, tbH);
            if (disp != Rectangle.Empty)
            {
                using (var p = new SolidBrush(Color.White))
                    g.FillRectangle(p, disp.X - 2, disp.Y - 2, disp.Width + 4, disp.Height + 4);
                try
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(longBmp_, disp);
                }
                catch {}
                using (var p = new Pen(Palette.Line, 1f)) g.DrawRectangle(p, disp.X - 2, disp.Y - 2, disp.Width + 4, disp.Height + 4);
            }

            string tip = Localizer.Translate("长截图完成") + " · " + longBmp_.Width + " × " + longBmp_.Height + " · " + Localizer.Translate("发送/保存为原图，Esc 取消");
            Font f = PaintHelpers.F(9.5f, true);
            SizeF sz = ShotTextSize(g, tip, f, 10);
            int pw = (int)sz.Width + 28, th = 30;
            Rectangle tr = new Rectangle((Width - pw) / 2, 14, pw, th);
            using (var p = new SolidBrush(Color.FromArgb(220, 24, 26, 28))) PaintHelpers.FillRound(g, p, tr, 6);
            using (var p = new SolidBrush(Color.White)) ShotText(g, tip, f, p, tr.X + 14, tr.Y + 7);

            if (btns_.Count == 0) LayoutPreviewToolbar();
            DrawToolbar(g);
        }

        /// <summary>录制中：工具栏旁显示一行状态（状态 + 总高）。这一条是覆盖层上的提示，不会录进图里。</summary>
        void DrawLongStatus(Graphics g)
        {
            string tip = Localizer.Translate(longRunning_ ? "正在滚动拼接…" : "已就绪") + " · " + longBmp_.Height + "px · " + Localizer.Translate("Enter 显示长图 / Esc 取消截图");
            Font f = PaintHelpers.F(9f, true); SizeF ss = ShotTextSize(g, tip, f, 10);
            int w = (int)ss.Width + 24, h = 26;
            // Sits above the toolbar, kept 6 px inside the overlay sideways; it drops below the
            // bar if there is no room above.
            int lx = Math.Max(6, Math.Min(Width - w - 6, tbRect_.X)), ly = tbRect_.Top - h - 6;
            if (ly < 6) ly = tbRect_.Bottom + 6;
            using (var cp = new SolidBrush(Color.FromArgb(215, 30, 30, 30))) PaintHelpers.FillRound(g, cp, new Rectangle(lx, ly, w, h), 5);
            using (var b = new SolidBrush(Color.White)) ShotText(g, tip, f, b, lx + 12, ly + 5);
        }

        /// <summary>文字/序号 子菜单画法：两行，每行左侧标签 + 若干条目，选中项用强调色淡底 + 描边。</summary>
        void DrawChipMenu(Graphics g, Rectangle menu, string l1, string l2, string[] row0, string[] row1, int sel0, int sel1, int chipsX, int cw)
        {
            using (var sp = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
                PaintHelpers.FillRound(g, sp, new Rectangle(menu.X + 1, menu.Y + 3, menu.Width, menu.Height), 8);
            using (var p = new SolidBrush(Palette.White)) PaintHelpers.FillRound(g, p, menu, 8);
            using (var p = new Pen(Palette.Line, 1f)) PaintHelpers.DrawRound(g, p, menu, 8);
            // Row layout (y = menu.Y + 6 + r × (rowH + 4), chips from chipsX stepping cw + 4) must
            // stay identical to HitChips, or presses land on the wrong chip.
            int rowH = (menu.Height - 12) / 2;
            for (int r = 0; r < 2; r++)
            {
                int y = menu.Y + 6 + r * (rowH + 4);
                PaintHelpers.Txt(g, r == 0 ? l1 : l2, PaintHelpers.F(8.5f), Palette.Sub, menu.X + 8, y + rowH / 2 - 6);
                string[] names = r == 0 ? row0 : row1;
                int sel = r == 0 ? sel0 : sel1;
                for (int k = 0; k < names.Length; k++)
                {
                    var chip = new Rectangle(chipsX + k * (cw + 4), y, cw, rowH);
                    bool on = k == sel;
                    if (on) using (var p = new SolidBrush(Palette.AccentLight)) PaintHelpers.FillRound(g, p, chip, 5);
                    using (var p = new Pen(on ? Palette.Accent : Palette.Line, on ? 1.3f : 1f)) PaintHelpers.DrawRound(g, p, chip, 5);
                    Font f = PaintHelpers.F(8.5f, on);
                    string name = Localizer.Translate(names[k]);
                    SizeF ssz = ShotTextSize(g, name, f, 9);
                    using (var b = new SolidBrush(on ? Palette.AccentText : Palette.Text))
                        ShotText(g, name, f, b, chip.X + (chip.Width - ssz.Width) / 2, chip.Y + (rowH - ssz.Height) / 2 + 1);
                }
            }
        }

        /// <summary>
        /// Row 1 shows the TextSizes values as labels in the same order, so their index matches
        /// textSizeIdx_.
        /// </summary>
        void DrawTextMenu(Graphics g) { int[] mcl = ChipLayout(Localizer.Lang, 0); DrawChipMenu(g, textMenu_, "字体", "字号", TextFontNames, new[] { "12", "14", "16", "20", "26" }, textFontIdx_, textSizeIdx_, textMenu_.X + mcl[0], mcl[1]); }
        /// <summary>
        /// Row 1 gets no chips and no selection (-1), leaving room for the start-number box from
        /// OpenSeqEdit.
        /// </summary>
        void DrawSeqMenu(Graphics g)  { int[] mcl = ChipLayout(Localizer.Lang, 1); DrawChipMenu(g, seqMenu_, "大小", "起始", SeqSizeNames, new string[0], seqSizeIdx_, -1, seqMenu_.X + mcl[0], mcl[1]); }

        /// <summary>画笔子菜单：选中项高亮并在左侧画勾。</summary>
        void DrawPenMenu(Graphics g)
        {
            using (var sp = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
                PaintHelpers.FillRound(g, sp, new Rectangle(penMenu_.X + 1, penMenu_.Y + 3, penMenu_.Width, penMenu_.Height), 8);
            using (var p = new SolidBrush(Palette.White)) PaintHelpers.FillRound(g, p, penMenu_, 8);
            using (var p = new Pen(Palette.Line, 1f)) PaintHelpers.DrawRound(g, p, penMenu_, 8);
            for (int k = 0; k < 2; k++)
            {
                // Rows are 22 px tall and 26 px apart from Y + 6; HitPenMenu splits the 60 px menu
                // at 30, between the two rows.
                var r = new Rectangle(penMenu_.X + 6, penMenu_.Y + 6 + k * 26, penMenu_.Width - 12, 22);
                bool on = penStyle_ == k;
                if (on) using (var p = new SolidBrush(Palette.AccentLight)) PaintHelpers.FillRound(g, p, r, 5);
                using (var b = new SolidBrush(on ? Palette.AccentText : Palette.Text))
                    ShotText(g, Localizer.Translate(k == 0 ? "画笔" : "荧光笔"), PaintHelpers.F(9.5f), b, r.X + 14, r.Y + 3);
                if (on) using (var p = new Pen(Palette.Accent, 1.6f))
                    { p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; g.DrawLines(p, new[] { new Point(r.X + 3, r.Y + 11), new Point(r.X + 6, r.Y + 15), new Point(r.X + 12, r.Y + 6) }); }
            }
        }

        void DrawColMenu(Graphics g)
        {
            using (var sp = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
                PaintHelpers.FillRound(g, sp, new Rectangle(colMenu_.X + 1, colMenu_.Y + 3, colMenu_.Width, colMenu_.Height), 8);
            using (var p = new SolidBrush(Palette.White)) PaintHelpers.FillRound(g, p, colMenu_, 8);
            using (var p = new Pen(Palette.Line, 1f)) PaintHelpers.DrawRound(g, p, colMenu_, 8);
            for (int k = 0; k < ShotPalette.Length; k++)
            {
                // Swatches are 20 px on a 26 px grid, four per row. The current colour is matched
                // by ARGB value and gets an accent ring.
                int col = k % 4, row = k / 4;
                var sw = new Rectangle(colMenu_.X + 6 + col * 26, colMenu_.Y + 6 + row * 26, 20, 20);
                using (var p = new SolidBrush(ShotPalette[k])) PaintHelpers.FillRound(g, p, sw, 5);
                using (var p = new Pen(Palette.Line, 1f)) PaintHelpers.DrawRound(g, p, sw, 5);
                if (ShotPalette[k].ToArgb() == curCol_.ToArgb())
                    using (var p = new Pen(Palette.Accent, 1.6f)) PaintHelpers.DrawRound(g, p, new Rectangle(sw.X - 2, sw.Y - 2, sw.Width + 4, sw.Height + 4), 7);
            }
        }

        /// <summary>
        /// 工具栏图标，id 为按钮序号。
        /// </summary>
        public static void ShotIcon(Graphics g, int id, Rectangle r, Color c)
        {
            // id is the button index, so the icons follow ShotNames. Id 9 (colour) has no branch
            // because DrawToolbar paints that button itself.
            int cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
            using (var p = new Pen(c, 1.3f))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                if (id == 0) g.DrawPolygon(p, new[] { new Point(cx - 7, cy - 6), new Point(cx + 7, cy), new Point(cx - 7, cy + 6),
                                                     new Point(cx - 7, cy + 2), new Point(cx + 2, cy), new Point(cx - 7, cy - 2) });
                else if (id == 1) { g.DrawLine(p, cx - 5, cy - 5, cx + 5, cy + 5); g.DrawLine(p, cx + 5, cy - 5, cx - 5, cy + 5); }
                else if (id == 2) g.DrawRectangle(p, cx - 6, cy - 5, 12, 10);
                else if (id == 3) g.DrawEllipse(p, cx - 6, cy - 6, 13, 12);
                else if (id == 4) { g.DrawLine(p, cx - 6, cy + 5, cx + 6, cy - 5); g.DrawLines(p, new[] { new Point(cx, cy - 5), new Point(cx + 6, cy - 5), new Point(cx + 6, cy + 1) }); }
                else if (id == 5) { GraphicsState gst = g.Save(); g.TranslateTransform(cx, cy); g.RotateTransform(45); g.DrawRectangle(p, -2, -8, 4, 11); g.DrawLine(p, -2, -3, 2, -3); g.DrawLines(p, new[] { new Point(-2, 3), new Point(0, 7), new Point(2, 3) }); g.Restore(gst); }
                else if (id == 6) { g.DrawLine(p, cx - 5, cy - 5, cx + 5, cy - 5); g.DrawLine(p, cx, cy - 5, cx, cy + 5); }
                else if (id == 7) { using (var b = new SolidBrush(c)) g.FillEllipse(b, cx - 7, cy - 7, 14, 14); SizeF s7 = ShotTextSize(g, "1", PaintHelpers.F(8f, true), 8); using (var b = new SolidBrush(Color.White)) ShotText(g, "1", PaintHelpers.F(8f, true), b, cx - s7.Width / 2 + 1, cy - 6); }
                else if (id == 8) { using (var b = new SolidBrush(c)) { g.FillRectangle(b, cx - 6, cy - 6, 6, 6); g.FillRectangle(b, cx, cy, 6, 6); } using (var b = new SolidBrush(Color.FromArgb(90, c))) { g.FillRectangle(b, cx, cy - 6, 6, 6); g.FillRectangle(b, cx - 6, cy, 6, 6); } }
                else if (id == 10) { g.DrawArc(p, cx - 6, cy - 6, 12, 12, 180, 180); g.DrawLine(p, cx - 6, cy, cx - 6, cy + 4); g.DrawLines(p, new[] { new Point(cx - 3, cy + 1), new Point(cx - 6, cy + 4), new Point(cx - 9, cy + 1) }); }
                else if (id == 11) { g.DrawRectangle(p, cx - 6, cy - 6, 9, 9); g.DrawLines(p, new[] { new Point(cx - 1, cy - 2), new Point(cx + 6, cy - 2), new Point(cx + 6, cy + 6), new Point(cx - 2, cy + 6), new Point(cx - 2, cy + 1) }); }
                else if (id == 12) { g.DrawLine(p, cx, cy - 7, cx, cy + 1); g.DrawLines(p, new[] { new Point(cx - 3, cy - 2), new Point(cx, cy + 2), new Point(cx + 3, cy - 2) }); g.DrawLines(p, new[] { new Point(cx - 6, cy + 2), new Point(cx - 6, cy + 6), new Point(cx + 6, cy + 6), new Point(cx + 6, cy + 2) }); }
                else if (id == 13) // 钉屏：大头针
                { g.DrawLine(p, cx - 3, cy - 6, cx + 4, cy + 1); g.DrawLine(p, cx + 4, cy + 1, cx + 6, cy + 7); g.DrawLine(p, cx - 6, cy - 3, cx - 2, cy + 1); using (var b = new SolidBrush(c)) { g.FillEllipse(b, cx - 5, cy - 7, 5, 5); g.FillRectangle(b, cx - 4, cy + 3, 4, 3); } }
                else if (id == ShotBtnLong) { g.DrawRectangle(p, cx - 5, cy - 7, 10, 14); g.DrawLines(p, new[] { new Point(cx - 3, cy - 2), new Point(cx, cy + 1), new Point(cx + 3, cy - 2) }); g.DrawLines(p, new[] { new Point(cx - 3, cy + 2), new Point(cx, cy + 5), new Point(cx + 3, cy + 2) }); }
            }
        }

        public void CloseSelf()
        {
            // Unregisters the long-capture keys and stops both timers before closing, so no tick
            // runs on a closed form. The long image is freed, and the mosaic bitmaps and base_ are
            // disposed only after Close.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            { try { WinHotkey.UnregisterLongKeys(owner_.Handle); } catch {} }
            if (longTimer_ != null) { longTimer_.Stop(); longTimer_.Dispose(); longTimer_ = null; }
            longRunning_ = false; longPreview_ = false;
            if (longBmp_ != null) { try { longBmp_.Dispose(); } catch {} longBmp_ = null; }
            if (topTimer_ != null) { topTimer_.Stop(); topTimer_.Dispose(); topTimer_ = null; }
            Close();
            foreach (var s in strokes_) if (s.Mos != null) { try { s.Mos.Dispose(); } catch {} }
            base_.Dispose();
        }

        protected override void OnFormClosed(FormClosedEventArgs e) { base.OnFormClosed(e); }
    }
}
