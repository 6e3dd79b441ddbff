using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Ls {
// ==========================================================
// 截图遮罩
//  在冻结的桌面截图上拖选区域，选区内标注：
//  矩形/椭圆/箭头/画笔/荧光笔/文字/序号/马赛克 + 颜色 + 撤销；工具栏 发送/取消/复制/保存。
//  合成时把标注画进裁出的选区图。
// ==========================================================
public class ShotOverlay : Form {
    private readonly MainForm owner_;
    private readonly Rectangle vb_;
    private readonly Bitmap base_;
    private Point start_ = Point.Empty, cur_;
    private Rectangle selRect_;
    private bool fixed_ = false;
    private ShotStroke stroke_;
    private readonly List<ShotStroke> strokes_ = new List<ShotStroke>();

    internal const int ShotBtnTool0 = 2, ShotBtnLastTool = 8, ShotBtnColor = 9, ShotBtnUndo = 10;
    internal static readonly string[] ShotNames = { "发送", "取消", "矩形", "椭圆", "箭头",
        "画笔", "文字", "序号", "马赛克", "颜色", "撤销", "复制", "保存" };
    internal static readonly Color[] ShotPalette = { Color.FromArgb(229, 72, 77), Color.FromArgb(245, 107, 21),
        Color.FromArgb(247, 201, 72), Color.FromArgb(70, 167, 88), Color.FromArgb(0, 144, 255),
        Color.FromArgb(142, 78, 198), Color.FromArgb(31, 31, 31), Color.White };
    // 画笔样式：0 画笔(Pen 实心) / 1 荧光笔(Marker 半透明大描边)
    private int tool_ = 0, penStyle_ = 0;
    private Color curCol_ = Color.FromArgb(229, 72, 77);
    private Rectangle tbRect_, penMenu_ = Rectangle.Empty, colMenu_ = Rectangle.Empty,
        textMenu_ = Rectangle.Empty, seqMenu_ = Rectangle.Empty;
    private TextBox textEdit_;
    private TextBox seqEdit_; // 序号起始数字: 副菜单内单行输入
    // 文字/序号参数
    internal static readonly string[] TextFontNames = { "雅黑", "宋体", "黑体", "楷体" };
    internal static readonly string[] TextFontFamilies = { "Microsoft YaHei", "SimSun", "SimHei", "KaiTi" };
    internal static readonly float[] TextSizes = { 12f, 14f, 16f, 20f, 26f }; // 文字字号: 默认 14
    private int textFontIdx_ = 0;
    internal static readonly string[] SeqSizeNames = { "小", "中", "大", "特大" };
    internal static readonly int[] SeqDia = { 18, 22, 28, 36 }; // 序号直径
    private int textSizeIdx_ = 1;
    private int seqSizeIdx_ = 1;
    private int seqNext_ = 1;
    private static readonly Dictionary<string, Font> inkFonts_ = new Dictionary<string, Font>();
    // 解析序号副菜单起始数字: 非法/<1 回落 1, 上限 9999
    internal static int ParseSeqStart(string s) {
        int v;
        if (!int.TryParse((s ?? string.Empty).Trim(), out v) || v < 1) v = 1;
        if (v > 9999) v = 9999;
        return v;
    }
    // 文字/序号墨迹字体: 按 字族|字号 缓存复用(禁每帧堆新 Font)
    internal static Font InkFont(string family, float size) {
        string key = family + "|" + size.ToString("0.#");
        Font f;
        if (!inkFonts_.TryGetValue(key, out f)) {
            try { f = new Font(family, size, FontStyle.Bold); }
            catch { try { f = new Font(T.FontName(), size, FontStyle.Bold); }
                catch { f = new Font(FontFamily.GenericSansSerif, size, FontStyle.Bold); } }
            inkFonts_[key] = f;
        }
        return f;
    }
    internal Font ShotFont() { return InkFont(TextFontFamilies[textFontIdx_], TextSizes[textSizeIdx_]); }
    internal static Font SeqFont(int dia) { return InkFont(T.FontName(), Math.Max(7f, dia * 0.42f)); }
    // 文字测量: 优先 GDI 测量, 失败时按字符数估算
    private static SizeF ShotTextSize(Graphics g, string s, Font f, int cjkW) {
        try { return g.MeasureString(s, f); }
        catch {
            int lat = 0, cjk = 0;
            for (int i = 0; i < s.Length; i++) { if (s[i] < 128) lat++; else cjk++; }
            return new SizeF(lat * (cjkW * 0.55f) + cjk * cjkW, cjkW + 8f);
        }
    }
    private static void ShotText(Graphics g, string s, Font f, Brush b, float x, float y) {
        try { g.DrawString(s, f, b, x, y); } catch { }
    }
    private readonly List<Rectangle> btns_ = new List<Rectangle>();
    private int hoverBtn_ = -1;
    private System.Windows.Forms.Timer topTimer_;
    private int topTick_;

    public ShotOverlay(MainForm owner, Rectangle vb, Bitmap baseBmp) {
        owner_ = owner; vb_ = vb; base_ = baseBmp;
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual;
        Bounds = vb; TopMost = true; ShowInTaskbar = false; KeyPreview = true;
        Cursor = Cursors.Cross; DoubleBuffered = true;
        Text = "CowoCowo 截图";
    }
    // 选区矩形(拖拽或校正框)
    public static Rectangle ShotSel(Point a, Point b) {
        return new Rectangle(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
    }
    private Rectangle Sel() { return fixed_ ? selRect_ : ShotSel(start_, cur_); }
    // 工具栏浮在选区下方右对齐(放不下则上方/贴边)
    public static Rectangle ShotToolbar(Rectangle sel, int screenW, int screenH, int tw, int th) {
        int x = sel.Right - tw; if (x < 8) x = 8;
        if (x > screenW - 8 - tw) x = Math.Max(8, screenW - 8 - tw);
        int y = sel.Bottom + 10;
        if (y + th > screenH - 8) y = sel.Top - th - 10;
        if (y < 8) y = Math.Max(8, Math.Min(screenH - 8 - th, sel.Bottom + 10));
        return new Rectangle(x, y, tw, th);
    }
    public static int HitBtn(List<Rectangle> btns, Point p) {
        for (int i = 0; i < btns.Count; i++) if (btns[i].Contains(p)) return i;
        return -1;
    }
    private void LayoutToolbar() {
        btns_.Clear();
        int tw = 12 + 30 * ShotNames.Length + 16;
        tbRect_ = ShotToolbar(Sel(), Width, Height, tw, 44);
        int x = tbRect_.X + 8;
        for (int i = 0; i < ShotNames.Length; i++) {
            btns_.Add(new Rectangle(x, tbRect_.Y + 7, 30, 30));
            x += 30; if (i == 1 || i == 8) x += 6; // 取消之后 + 马赛克之后 加分隔
        }
    }

    protected override void OnShown(EventArgs e) {
        base.OnShown(e);
        TopMost = true;
        try { Activate(); Focus(); } catch { }
        if (topTimer_ == null) {
            topTimer_ = new System.Windows.Forms.Timer();
            topTimer_.Interval = 80;
            topTimer_.Tick += delegate {
                topTick_++;
                TopMost = false; TopMost = true;
                try { Activate(); Focus(); } catch { }
                if (topTick_ >= 4) { topTimer_.Stop(); topTimer_.Dispose(); topTimer_ = null; }
            };
            topTimer_.Start();
        }
    }

    protected override void OnKeyDown(KeyEventArgs e) {
        if (e.KeyCode == Keys.Escape) {
            if (textEdit_ != null) { CloseTextBox(false); e.Handled = true; return; }
            if (penMenu_ != Rectangle.Empty || colMenu_ != Rectangle.Empty || textMenu_ != Rectangle.Empty || seqMenu_ != Rectangle.Empty) { CloseMenus(); Invalidate(); e.Handled = true; return; }
            owner_.ShotCancel(this);
            e.Handled = true; return;
        }
        base.OnKeyDown(e);
    }

    // ---- 文字 ----
    private void OpenTextBox(int x, int y) {
        CloseTextBox(true);
        textEdit_ = new TextBox();
        textEdit_.BorderStyle = BorderStyle.FixedSingle;
        textEdit_.Font = ShotFont();
        textEdit_.ForeColor = curCol_;
        textEdit_.BackColor = Color.FromArgb(255, 254, 244);
        int w = Math.Min(220, Math.Max(80, Sel().Right - x - 4));
        textEdit_.Bounds = new Rectangle(x, y, w, (int)TextSizes[textSizeIdx_] + 10);
        textEdit_.KeyDown += delegate(object s, KeyEventArgs e) {
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Return) { CommitTextBox(); e.Handled = true; e.SuppressKeyPress = true; }
        };
        Controls.Add(textEdit_);
        textEdit_.Show();
        textEdit_.Focus();
        Invalidate();
    }
    private void CommitTextBox() {
        string txt = textEdit_ != null ? textEdit_.Text : "";
        if (txt.Trim().Length > 0) {
            ShotStroke ss = new ShotStroke();
            ss.Type = 5; ss.Text = txt; ss.Col = curCol_;
            ss.FontF = TextFontFamilies[textFontIdx_]; ss.FontSz = TextSizes[textSizeIdx_];
            ss.Pts.Add(new Point(textEdit_.Left, textEdit_.Top + 2));
            strokes_.Add(ss);
        }
        CloseTextBox(true);
    }
    private void CloseTextBox(bool repaint) {
        if (textEdit_ != null) {
            TextBox tb = textEdit_; textEdit_ = null;
            Controls.Remove(tb);
            try { tb.Dispose(); } catch { }
            try { Activate(); Focus(); } catch { }
        }
        if (repaint) Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        if (e.Button != MouseButtons.Left) { base.OnMouseDown(e); return; }
        if (fixed_) {
            if (textEdit_ != null) { CommitTextBox(); }
            if (seqEdit_ != null) { CommitSeqEdit(); }
            if (penMenu_ != Rectangle.Empty) { int pr = HitPenMenu(new Point(e.X, e.Y)); if (pr >= 0) { penStyle_ = pr; penMenu_ = Rectangle.Empty; Invalidate(); return; } penMenu_ = Rectangle.Empty; Invalidate(); }
            if (colMenu_ != Rectangle.Empty) { int pi = HitColMenu(new Point(e.X, e.Y)); if (pi >= 0) { curCol_ = ShotPalette[pi]; colMenu_ = Rectangle.Empty; Invalidate(); return; } colMenu_ = Rectangle.Empty; Invalidate(); }
            if (textMenu_ != Rectangle.Empty) { int to = HitTextMenu(new Point(e.X, e.Y)); if (to >= 0) { if (to / 16 == 0) textFontIdx_ = to % 16; else textSizeIdx_ = to % 16; if (textEdit_ != null) { textEdit_.Font = ShotFont(); textEdit_.Height = (int)TextSizes[textSizeIdx_] + 10; } textMenu_ = Rectangle.Empty; Invalidate(); return; } textMenu_ = Rectangle.Empty; Invalidate(); }
            if (seqMenu_ != Rectangle.Empty) { int so = HitSeqMenu(new Point(e.X, e.Y)); if (so >= 0) { seqSizeIdx_ = so % 16; CloseMenus(); Invalidate(); return; } bool within = Sel().Contains(e.X, e.Y); CloseMenus(); if (!within) { Invalidate(); return; } }
            int bi = HitBtn(btns_, new Point(e.X, e.Y));
            if (bi >= 0) { PressBtn(bi); return; }
            if (Sel().Contains(e.X, e.Y)) {
                if (tool_ >= 1 && tool_ <= 4 || tool_ == 7) { // 形状起笔
                    stroke_ = new ShotStroke(); stroke_.Type = tool_; stroke_.Col = curCol_;
                    stroke_.Hi = (tool_ == 4 && penStyle_ == 1);
                    stroke_.Pts.Add(new Point(e.X, e.Y));
                    Invalidate(); return;
                }
                if (tool_ == 5) { OpenTextBox(e.X, e.Y - 11); return; }
                if (tool_ == 6) { // 序号: 点一下即落盘, 每次加编号
                    ShotStroke ss = new ShotStroke(); ss.Type = 6; ss.Col = curCol_;
                    ss.Pts.Add(new Point(e.X, e.Y)); ss.Dia = SeqDia[seqSizeIdx_];
                    ss.Num = seqNext_++; strokes_.Add(ss);
                    Invalidate(); return;
                }
                return;
            }
            strokes_.Clear(); stroke_ = null; CloseTextBox(false); tool_ = 0;
            fixed_ = false; start_ = new Point(e.X, e.Y); cur_ = start_;
            Invalidate(); return;
        }
        start_ = new Point(e.X, e.Y); cur_ = start_;
        Invalidate();
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        if (!start_.IsEmpty && !fixed_) {
            cur_ = new Point(e.X, e.Y);
            Invalidate();
        } else if (stroke_ != null) {
            Point p = new Point(e.X, e.Y);
            if (stroke_.Type == 4) stroke_.Pts.Add(p);
            else if (stroke_.Pts.Count == 1) stroke_.Pts.Add(p); else stroke_.Pts[1] = p;
            Invalidate();
        } else if (fixed_) {
            int h = HitBtn(btns_, new Point(e.X, e.Y));
            if (h != hoverBtn_) { hoverBtn_ = h; Invalidate(); }
        }
        base.OnMouseMove(e);
    }
    protected override void OnMouseUp(MouseEventArgs e) {
        if (e.Button == MouseButtons.Left && !start_.IsEmpty && !fixed_) {
            Rectangle r = Sel();
            start_ = Point.Empty;
            r.Intersect(new Rectangle(0, 0, base_.Width, base_.Height));
            if (r.Width < 4 || r.Height < 4) { owner_.ShotCancel(this); return; }
            selRect_ = r; fixed_ = true;
            LayoutToolbar();
            Invalidate(); return;
        }
        if (stroke_ != null) {
            bool keep;
            if (stroke_.Type == 6) keep = true;
            else if (stroke_.Type == 7) {
                Rectangle mr = stroke_.Pts.Count == 2 ? ShotSel(stroke_.Pts[0], stroke_.Pts[1]) : Rectangle.Empty;
                mr.Intersect(new Rectangle(0, 0, base_.Width, base_.Height));
                keep = (mr.Width > 6 && mr.Height > 6);
                if (keep) stroke_.Mos = MosaicRegion(base_, mr, 12); // 选定时定型: 缩小后 nearest 放大
                stroke_.Pts.Clear(); stroke_.Pts.Add(mr.Location);
            }
            else if (stroke_.Type == 4) keep = stroke_.Pts.Count > 1;
            else keep = (stroke_.Pts.Count == 2 && (Math.Abs(stroke_.Pts[0].X - stroke_.Pts[1].X) > 2 || Math.Abs(stroke_.Pts[0].Y - stroke_.Pts[1].Y) > 2));
            if (keep) strokes_.Add(stroke_); else if (stroke_.Mos != null) { try { stroke_.Mos.Dispose(); } catch {} }
            stroke_ = null;
            Invalidate(); return;
        }
        base.OnMouseUp(e);
    }
    private void PressBtn(int i) {
        if (i == 0) { owner_.ShotDone(Composite(), this); return; }
        if (i == 1) { owner_.ShotCancel(this); return; }
        if (i == ShotBtnColor) { CloseMenus(); colMenu_ = ColMenuBox(); Invalidate(); return; }
        if (i == ShotBtnUndo) {
            if (textEdit_ != null) CloseTextBox(true);
            else if (strokes_.Count > 0) { ShotStroke ud = strokes_[strokes_.Count-1]; if (ud.Mos != null) { try { ud.Mos.Dispose(); } catch {} } if (ud.Type == 6 && ud.Num == seqNext_ - 1) seqNext_ = ud.Num; strokes_.RemoveAt(strokes_.Count - 1); }
            Invalidate(); return;
        }
        if (i == ShotBtnUndo+1) { owner_.ShotCopy(Composite(), this); return; }
        if (i == ShotBtnUndo+2) { owner_.ShotSave(Composite(), this); return; }
        if (i >= 2 && i <= 8) {
            CloseMenus();
            if (tool_ == i - 1) { if (i == 5) penMenu_ = PenMenuBox(); else if (i == 6) textMenu_ = TextMenuBox(); else if (i == 7) OpenSeqMenu(); else tool_ = 0; }
            else { tool_ = i - 1; if (i == 5) penMenu_ = PenMenuBox(); else if (i == 6) textMenu_ = TextMenuBox(); else if (i == 7) OpenSeqMenu(); }
        }
        Invalidate();
    }
    private void CloseMenus() { penMenu_ = Rectangle.Empty; colMenu_ = Rectangle.Empty; textMenu_ = Rectangle.Empty; CloseSeqEdit(); seqMenu_ = Rectangle.Empty; }
    // 马赛克: 先缩小(InterpolationMode HighQuality) 再 nearest 放大, 让选区原图变成可见马赛克色块
    public static Bitmap MosaicRegion(Bitmap src, Rectangle r, int block) {
        int sw = Math.Max(1, r.Width / block), sh = Math.Max(1, r.Height / block);
        using (Bitmap small = new Bitmap(sw, sh)) {
            using (Graphics gs = Graphics.FromImage(small)) { gs.InterpolationMode = InterpolationMode.HighQualityBilinear; gs.DrawImage(src, new Rectangle(0,0,sw,sh), r, GraphicsUnit.Pixel); }
            Bitmap m = new Bitmap(r.Width, r.Height);
            using (Graphics gm = Graphics.FromImage(m)) { gm.InterpolationMode = InterpolationMode.NearestNeighbor; gm.PixelOffsetMode = PixelOffsetMode.Half; gm.DrawImage(small, 0, 0, r.Width, r.Height); }
            return m;
        }
    }
    // 工具栏下方(放不下则上方)、按锚钮水平居中、收束在屏幕内的副菜单矩形
    private Rectangle SubMenuBox(int anchorBtn, int w, int h) {
        Rectangle ab = btns_[anchorBtn];
        int x = ab.X + ab.Width / 2 - w / 2;
        if (x < 6) x = 6; if (x + w > Width - 6) x = Width - 6 - w;
        int y = tbRect_.Bottom + 6;
        if (y + h > Height - 6) y = tbRect_.Top - h - 6;
        return new Rectangle(x, y, w, h);
    }
    private Rectangle PenMenuBox() { return SubMenuBox(5, 96, 60); }
    private Rectangle ColMenuBox() { return SubMenuBox(9, 110, 58); }
    private Rectangle TextMenuBox() { return SubMenuBox(6, 260, 66); }
    private Rectangle SeqMenuBox() { return SubMenuBox(7, 200, 66); }
    private void OpenSeqMenu() { seqMenu_ = SeqMenuBox(); OpenSeqEdit(); }
    // 序号起始数字: 副菜单内单行输入框(MaxLength 4), 生存期=seqMenu_ 生存期
    private void OpenSeqEdit() {
        CloseSeqEdit();
        seqEdit_ = new TextBox();
        seqEdit_.BorderStyle = BorderStyle.FixedSingle;
        seqEdit_.Font = T.F(9.5f);
        seqEdit_.MaxLength = 4;
        seqEdit_.Text = seqNext_.ToString();
        int rowH = (seqMenu_.Height - 12) / 2;
        seqEdit_.Bounds = new Rectangle(seqMenu_.X + 44, seqMenu_.Y + 6 + rowH + 6, 64, rowH - 6);
        seqEdit_.TextChanged += delegate { seqNext_ = ParseSeqStart(seqEdit_.Text); };
        seqEdit_.KeyDown += delegate(object s, KeyEventArgs e) {
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Return) {
                CommitSeqEdit(); e.Handled = true; e.SuppressKeyPress = true;
            }
        };
        Controls.Add(seqEdit_);
        seqEdit_.Show();
        try { seqEdit_.Focus(); } catch { }
    }
    // Enter/点击: 读框落 seqNext_ -> 移除输入框, 焦点回到遮罩
    private void CommitSeqEdit() {
        if (seqEdit_ != null) seqNext_ = ParseSeqStart(seqEdit_.Text);
        CloseSeqEdit();
        try { Activate(); Focus(); } catch { }
        Invalidate();
    }
    // 移除起始数字输入框
    private void CloseSeqEdit() {
        if (seqEdit_ != null) {
            TextBox tb = seqEdit_; seqEdit_ = null;
            Controls.Remove(tb);
            try { tb.Dispose(); } catch { }
        }
    }
    // 文字/序号副菜单共用的两行芯片命中: 返回 行*16+列, 未命中 -1
    public static int HitChips(Rectangle menu, Point p, int chipsX, int cw, int cols) {
        int rowH = (menu.Height - 12) / 2;
        int row = (p.Y < menu.Y + 6 + rowH) ? 0 : 1;
        int col = (p.X - chipsX) / (cw + 4);
        if (col < 0 || col >= cols) return -1;
        int ry = menu.Y + 6 + row * (rowH + 4);
        if (p.X < chipsX || p.Y < ry || p.Y > ry + rowH) return -1;
        return row * 16 + col;
    }
    private int HitTextMenu(Point p) {
        if (textMenu_ == Rectangle.Empty || !textMenu_.Contains(p)) return -1;
        return HitChips(textMenu_, p, textMenu_.X + 44, 38, 4);
    }
    private int HitSeqMenu(Point p) {
        if (seqMenu_ == Rectangle.Empty || !seqMenu_.Contains(p)) return -1;
        int hit = HitChips(seqMenu_, p, seqMenu_.X + 44, 34, 4);
        return (hit >= 0 && hit < 16) ? hit : -1;
    }
    private int HitPenMenu(Point p) {
        if (!penMenu_.Contains(p)) return -1;
        return p.Y < penMenu_.Y + penMenu_.Height / 2 ? 0 : 1;
    }
    private int HitColMenu(Point p) {
        if (!colMenu_.Contains(p)) return -1;
        int cw = (colMenu_.Width - 12) / 4, rh = (colMenu_.Height - 12) / 2;
        int col = Math.Max(0, Math.Min(3, (p.X - colMenu_.X - 6) / cw));
        int row = Math.Max(0, Math.Min(1, (p.Y - colMenu_.Y - 6) / rh));
        return row * 4 + col;
    }

    // 合成: 裁出选区并画上标注
    internal Bitmap Composite() {
        Rectangle r = Sel();
        Bitmap res = base_.Clone(r, base_.PixelFormat);
        using (Graphics g = Graphics.FromImage(res)) {
            g.TranslateTransform(-r.X, -r.Y);
            g.SetClip(r);
            DrawStrokes(g);
        }
        return res;
    }

    private void DrawStrokes(Graphics g) {
        for (int i = 0; i < strokes_.Count; i++) DrawStroke(g, strokes_[i]);
        if (stroke_ != null) DrawStroke(g, stroke_);
    }
    // 单笔标注渲染: 1 矩形 / 2 椭圆 / 3 箭头 / 4 画笔 / 5 文字 / 6 序号 / 7 马赛克
    internal static void DrawStroke(Graphics g, ShotStroke s) {
        if (s.Type == 5) {
            using (SolidBrush tb = new SolidBrush(s.Col)) {
                Font fo = s.FontF.Length > 0 && s.FontSz > 0 ? InkFont(s.FontF, s.FontSz) : InkFont(T.FontName(), 14f);
                string[] lines = s.Text.Split(new char[] { '\n' });
                int lh = (int)((s.FontSz > 0 ? s.FontSz : 14f) + 5f);
                for (int r = 0; r < lines.Length; r++) ShotText(g, lines[r], fo, tb, s.Pts[0].X, s.Pts[0].Y + r * lh);
            }
            return;
        }
        if (s.Type == 6) {
            int dia = s.Dia > 0 ? s.Dia : 22;
            string ns = s.Num.ToString(); Font fni = SeqFont(dia);
            SizeF nsz = ShotTextSize(g, ns, fni, dia / 2);
            int cw = Math.Max(dia, (int)Math.Ceiling(nsz.Width) + 8);
            using (SolidBrush bg = new SolidBrush(s.Col))
                g.FillEllipse(bg, s.Pts[0].X - cw/2, s.Pts[0].Y - dia/2, cw, dia);
            using (SolidBrush tw = new SolidBrush(Color.White))
                ShotText(g, ns, fni, tw, s.Pts[0].X - nsz.Width / 2f + 1f, s.Pts[0].Y - nsz.Height / 2f);
            return;
        }
        if (s.Type == 7 && s.Mos != null) { g.DrawImage(s.Mos, s.Pts[0].X, s.Pts[0].Y); return; }
        if (s.Type == 7 && s.Pts.Count >= 2) { using (Pen dp = new Pen(s.Col, 1.2f)) { dp.DashStyle = DashStyle.Dash; g.DrawRectangle(dp, ShotSel(s.Pts[0], s.Pts[1])); } return; }
        using (Pen pen = new Pen(s.Hi ? Color.FromArgb(90, s.Col) : s.Col, s.Hi ? 14f : 2.5f)) {
            pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round;
            if (s.Hi) pen.LineJoin = LineJoin.Round; // 荧光笔折线拐角圆角(不尖角)
            if (s.Type == 1 && s.Pts.Count == 2) g.DrawRectangle(pen, ShotSel(s.Pts[0], s.Pts[1]));
            else if (s.Type == 2 && s.Pts.Count == 2) g.DrawEllipse(pen, ShotSel(s.Pts[0], s.Pts[1]));
            else if (s.Type == 3 && s.Pts.Count == 2) {
                Point a = s.Pts[0], b = s.Pts[1];
                g.DrawLine(pen, a, b);
                double ang = Math.Atan2(b.Y - a.Y, b.X - a.X);
                for (int sgn = -1; sgn <= 1; sgn += 2) {
                    double ha = ang + (2.670353755551324) * sgn;
                    g.DrawLine(pen, b, new Point(b.X + (int)(14*Math.Cos(ha)), b.Y + (int)(14*Math.Sin(ha))));
                }
            } else if (s.Type == 4 && s.Pts.Count > 1) {
                g.DrawLines(pen, s.Pts.ToArray());
            }
        }
    }
    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.DrawImage(base_, 0, 0);
        if (start_.IsEmpty && !fixed_) {
            using (SolidBrush dark = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
                e.Graphics.FillRectangle(dark, ClientRectangle);
            const string hint = "拖拽选择截图区域 · Esc 取消"; Font hf = T.F(11f, true);
            using (SolidBrush hb = new SolidBrush(Color.White)) {
                SizeF hs = ShotTextSize(e.Graphics, hint, hf, 13);
                Rectangle hr = new Rectangle((Width - (int)hs.Width - 32) / 2, 24, (int)hs.Width + 32, (int)hs.Height + 16);
                using (SolidBrush shot = new SolidBrush(Color.FromArgb(190, 30, 30, 30))) T.FillRound(e.Graphics, shot, hr, 6);
                ShotText(e.Graphics, hint, hf, hb, hr.X + 16, hr.Y + 8);
            }
            return;
        }
        Rectangle sel = Sel();
        using (SolidBrush dsh = new SolidBrush(Color.FromArgb(110, 0, 0, 0))) {
            e.Graphics.FillRectangle(dsh, 0, 0, Width, Math.Max(0, sel.Top));
            e.Graphics.FillRectangle(dsh, 0, sel.Bottom, Width, Math.Max(0, Height - sel.Bottom));
            e.Graphics.FillRectangle(dsh, 0, sel.Top, Math.Max(0, sel.Left), sel.Height);
            e.Graphics.FillRectangle(dsh, sel.Right, sel.Top, Math.Max(0, Width - sel.Right), sel.Height);
        }
        using (Pen win = new Pen(Color.White, 1f)) e.Graphics.DrawRectangle(win, sel.X-1, sel.Y-1, sel.Width+2, sel.Height+2);
        using (Pen acc = new Pen(C.Accent, 1.5f)) e.Graphics.DrawRectangle(acc, sel.X, sel.Y, sel.Width, sel.Height);
        string dim = sel.Width + " × " + sel.Height; Font dimF = T.F(9f, true);
        using (SolidBrush dtb = new SolidBrush(Color.White)) {
            SizeF ds = ShotTextSize(e.Graphics, dim, dimF, 9);
            int dims_x = fixed_ ? sel.Left + 8 : Math.Min(sel.Right, Width - 8) - (int)ds.Width - 14;
            int dims_y = fixed_ ? sel.Top + 8 : sel.Bottom + 6;
            if (!fixed_ && dims_y + ds.Height + 10 > Height) dims_y = sel.Top - (int)ds.Height - 16;
            Rectangle dr = new Rectangle(dims_x, dims_y, (int)ds.Width + 14, (int)ds.Height + 10);
            using (SolidBrush db = new SolidBrush(Color.FromArgb(210, 20, 100, 200))) T.FillRound(e.Graphics, db, dr, 4);
            ShotText(e.Graphics, dim, dimF, dtb, dr.X + 7, dr.Y + 5);
        }
        GraphicsState savedClip = e.Graphics.Save();
        e.Graphics.SetClip(sel);
        DrawStrokes(e.Graphics);
        e.Graphics.Restore(savedClip);
        if (fixed_) {
            if (btns_.Count == 0) LayoutToolbar();
            DrawToolbar(e.Graphics);
        }
    }

    // 工具栏: 阴影底板 + 各钮图标 + hover 提示 + 副菜单
    private void DrawToolbar(Graphics g) {
        using (SolidBrush shd = new SolidBrush(Color.FromArgb(40, 0, 0, 0))) T.FillRound(g, shd, new Rectangle(tbRect_.X + 1, tbRect_.Y + 3, tbRect_.Width, tbRect_.Height), 10);
        using (SolidBrush bb = new SolidBrush(C.White)) T.FillRound(g, bb, tbRect_, 10);
        using (Pen lp = new Pen(C.Line, 1f)) T.DrawRound(g, lp, tbRect_, 10);
        for (int i = 0; i < btns_.Count; i++) {
            bool isTool = (i >= ShotBtnTool0 && i <= ShotBtnLastTool);
            bool on = isTool && tool_ == i - ShotBtnTool0 + 1;
            if (i == 0) { // 发送=Accent 主钮(白图标)
                using (SolidBrush ba = new SolidBrush(hoverBtn_ == 0 ? C.AccentHover : C.Accent)) T.FillRound(g, ba, btns_[i], 6);
                ShotIcon(g, i, btns_[i], Color.White);
            } else if (i == ShotBtnColor) { // 颜色钮: hover 底+实心圆(带描边区分白圆)
                if (hoverBtn_ == i) using (SolidBrush bhv = new SolidBrush(C.Hover)) T.FillRound(g, bhv, btns_[i], 6);
                int cx = btns_[i].X + btns_[i].Width/2, cy = btns_[i].Y + btns_[i].Height/2;
                using (SolidBrush ccf = new SolidBrush(curCol_)) g.FillEllipse(ccf, cx - 6, cy - 6, 13, 13);
                using (Pen lp = new Pen(hoverBtn_ == i ? C.Text : C.Sub, 1.2f)) g.DrawEllipse(lp, cx - 6, cy - 6, 13, 13);
            } else {
                if (on || hoverBtn_ == i) { using (SolidBrush bo = new SolidBrush(on ? C.AccentLight : C.Hover)) T.FillRound(g, bo, btns_[i], 6); }
                ShotIcon(g, i, btns_[i], on ? C.AccentText : (hoverBtn_ == i ? C.Text : C.Sub));
            }
            if (i == 1 || i == ShotBtnLastTool) { // 分隔条
                float sepx = btns_[i].Right + 4 - 0.5f; // 半像素中心线, 1px 竖线
                using (Pen lp = new Pen(C.Line, 1f)) g.DrawLine(lp, sepx, btns_[i].Top + 2, sepx, btns_[i].Bottom - 2);
            }
            if (hoverBtn_ == i) { // hover tip: 按钮上方居中提示
                string tip = ShotNames[i]; Font tf = T.F(8.5f); SizeF ts = ShotTextSize(g, tip, tf, 9);
                Rectangle tr = new Rectangle(btns_[i].X + btns_[i].Width / 2 - (int)ts.Width / 2 - 10, tbRect_.Y - 26, (int)ts.Width + 20, 20);
                if (tr.X < 4) tr.X = 4; if (tr.Right > Width - 4) tr.X = Width - 4 - tr.Width;
                using (SolidBrush tshd = new SolidBrush(Color.FromArgb(28, 0, 0, 0))) T.FillRound(g, tshd, new Rectangle(tr.X+2, tr.Y+2, tr.Width, tr.Height), 4);
                using (SolidBrush tbb = new SolidBrush(C.White)) T.FillRound(g, tbb, tr, 4);
                using (Pen tlp = new Pen(C.Line)) T.DrawRound(g, tlp, tr, 4);
                using (SolidBrush ttb = new SolidBrush(C.Text)) ShotText(g, tip, tf, ttb, tr.X + 10, tr.Y + 3);
            }
        }
        if (penMenu_ != Rectangle.Empty) DrawPenMenu(g);
        if (colMenu_ != Rectangle.Empty) DrawColMenu(g);
        if (textMenu_ != Rectangle.Empty) DrawTextMenu(g);
        if (seqMenu_ != Rectangle.Empty) DrawSeqMenu(g);
    }

    // 文字/序号副菜单共用壳子: 白底描边 + 阴影 + 2 行芯片(Accent 高亮)
    private void DrawChipMenu(Graphics g, Rectangle menu, string l1, string l2, string[] row0, string[] row1, int sel0, int sel1, int chipsX, int cw) {
        using (SolidBrush mshd = new SolidBrush(Color.FromArgb(40, 0, 0, 0))) T.FillRound(g, mshd, new Rectangle(menu.X + 1, menu.Y + 3, menu.Width, menu.Height), 8);
        using (SolidBrush mbb = new SolidBrush(C.White)) T.FillRound(g, mbb, menu, 8);
        using (Pen mlp = new Pen(C.Line, 1f)) T.DrawRound(g, mlp, menu, 8);
        int rowH = (menu.Height - 12) / 2;
        for (int r = 0; r < 2; r++) {
            int ry = menu.Y + 6 + r * (rowH + 4);
            T.Txt(g, r == 0 ? l1 : l2, T.F(8.5f), C.Sub, menu.X + 8, ry + rowH / 2 - 6);
            string[] row = (r == 0) ? row0 : row1;
            int sel = (r == 0) ? sel0 : sel1;
            for (int i = 0; i < row.Length; i++) {
                Rectangle cr = new Rectangle(chipsX + i * (cw + 4), ry, cw, rowH);
                bool on = (i == sel);
                if (on) using (SolidBrush bchip = new SolidBrush(C.AccentLight)) T.FillRound(g, bchip, cr, 5);
                using (Pen pchip = new Pen(on ? C.Accent : C.Line, on ? 1.3f : 1f)) T.DrawRound(g, pchip, cr, 5);
                Font cf = T.F(8.5f, on); SizeF tsz = ShotTextSize(g, row[i], cf, 9);
                using (SolidBrush tchip = new SolidBrush(on ? C.AccentText : C.Text))
                    ShotText(g, row[i], cf, tchip, cr.X + (cr.Width - tsz.Width) / 2f, cr.Y + (rowH - tsz.Height) / 2f + 1);
            }
        }
    }
    private void DrawTextMenu(Graphics g) { DrawChipMenu(g, textMenu_, "字体", "字号", TextFontNames, new string[] { "12", "14", "16", "20", "26" }, textFontIdx_, textSizeIdx_, textMenu_.X + 44, 38); }
    private void DrawSeqMenu(Graphics g) { DrawChipMenu(g, seqMenu_, "大小", "起始", SeqSizeNames, new string[0], seqSizeIdx_, -1, seqMenu_.X + 44, 34); }
    // 画笔副菜单: 2 条目(画笔/荧光笔), 当前项打勾
    private void DrawPenMenu(Graphics g) {
        using (SolidBrush mshd = new SolidBrush(Color.FromArgb(40, 0, 0, 0))) T.FillRound(g, mshd, new Rectangle(penMenu_.X + 1, penMenu_.Y + 3, penMenu_.Width, penMenu_.Height), 8);
        using (SolidBrush mbb = new SolidBrush(C.White)) T.FillRound(g, mbb, penMenu_, 8);
        using (Pen mlp = new Pen(C.Line, 1f)) T.DrawRound(g, mlp, penMenu_, 8);
        for (int k = 0; k < 2; k++) {
            Rectangle its = new Rectangle(penMenu_.X + 6, penMenu_.Y + 6 + k * 26, penMenu_.Width - 12, 22);
            bool on = (penStyle_ == k);
            if (on) using (SolidBrush bsel = new SolidBrush(C.AccentLight)) T.FillRound(g, bsel, its, 5);
            using (SolidBrush tsel = new SolidBrush(on ? C.AccentText : C.Text))
                ShotText(g, k == 0 ? "画笔" : "荧光笔", T.F(9.5f), tsel, its.X + 14, its.Y + 3);
            if (on) { using (Pen ck = new Pen(C.Accent, 1.6f)) { ck.StartCap = LineCap.Round; ck.EndCap = LineCap.Round; g.DrawLines(ck, new Point[]{ new Point(its.X+3,its.Y+11), new Point(its.X+6,its.Y+15), new Point(its.X+12,its.Y+6) }); } }
        }
    }
    // 颜色副菜单: 背景 + 4x2 圆角色块 + 当前色外描边
    private void DrawColMenu(Graphics g) {
        using (SolidBrush mshd = new SolidBrush(Color.FromArgb(40, 0, 0, 0))) T.FillRound(g, mshd, new Rectangle(colMenu_.X + 1, colMenu_.Y + 3, colMenu_.Width, colMenu_.Height), 8);
        using (SolidBrush mbb = new SolidBrush(C.White)) T.FillRound(g, mbb, colMenu_, 8);
        using (Pen mlp = new Pen(C.Line, 1f)) T.DrawRound(g, mlp, colMenu_, 8);
        for (int i = 0; i < ShotPalette.Length; i++) {
            int col = i % 4, row = i / 4;
            Rectangle cr = new Rectangle(colMenu_.X + 6 + col * 26, colMenu_.Y + 6 + row * 26, 20, 20);
            using (SolidBrush cb = new SolidBrush(ShotPalette[i])) T.FillRound(g, cb, cr, 5);
            using (Pen clp = new Pen(C.Line, 1f)) T.DrawRound(g, clp, cr, 5);
            if (ShotPalette[i].ToArgb() == curCol_.ToArgb()) using (Pen cring = new Pen(C.Accent, 1.6f)) T.DrawRound(g, cring, new Rectangle(cr.X - 2, cr.Y - 2, cr.Width + 4, cr.Height + 4), 7);
        }
    }
    public static void ShotIcon(Graphics g, int id, Rectangle r, Color c) {
        int cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
        using (Pen p = new Pen(c, 1.3f)) {
            p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
            if (id == 0) { // 发送: 纸飞机
                g.DrawPolygon(p, new Point[] { new Point(cx-7,cy-6), new Point(cx+7,cy), new Point(cx-7,cy+6), new Point(cx-7,cy+2), new Point(cx+2,cy), new Point(cx-7,cy-2) });
            } else if (id == 1) { // 取消: 叉
                g.DrawLine(p, cx-5,cy-5, cx+5,cy+5); g.DrawLine(p, cx+5,cy-5, cx-5,cy+5);
            } else if (id == 2) { // 矩形
                g.DrawRectangle(p, cx-6, cy-5, 12, 10);
            } else if (id == 3) { // 椭圆
                g.DrawEllipse(p, cx-6, cy-6, 13, 12);
            } else if (id == 4) { // 箭头: L形带箭头
                g.DrawLine(p, cx-6,cy+5, cx+6,cy-5); g.DrawLines(p, new Point[] { new Point(cx,cy-5), new Point(cx+6,cy-5), new Point(cx+6,cy+1) });
            } else if (id == 5) { // 画笔: 45度马克笔
                GraphicsState sv = g.Save();
                g.TranslateTransform(cx, cy); g.RotateTransform(45);
                g.DrawRectangle(p, -2, -8, 4, 11);
                g.DrawLine(p, -2,-3, 2,-3); g.DrawLines(p, new Point[] { new Point(-2,3), new Point(0,7), new Point(2,3) });
                g.Restore(sv);
            } else if (id == 6) { // 文字
                g.DrawLine(p, cx-5,cy-5, cx+5,cy-5); g.DrawLine(p, cx,cy-5, cx,cy+5);
            } else if (id == 7) { // 序号: 实心圆 + 内白色小 "1"
                using (SolidBrush sb = new SolidBrush(c)) g.FillEllipse(sb, cx-7, cy-7, 14, 14);
                SizeF ns = ShotTextSize(g, "1", T.F(8f, true), 8);
                using (SolidBrush wb = new SolidBrush(Color.White)) ShotText(g, "1", T.F(8f, true), wb, cx - ns.Width / 2f + 1, cy - 6);
            } else if (id == 8) { // 马赛克: 2x2 格样
                using (SolidBrush sb = new SolidBrush(c)) { g.FillRectangle(sb, cx-6, cy-6, 6, 6); g.FillRectangle(sb, cx, cy, 6, 6); }
                using (SolidBrush sb = new SolidBrush(Color.FromArgb(90, c))) { g.FillRectangle(sb, cx, cy-6, 6, 6); g.FillRectangle(sb, cx-6, cy, 6, 6); }
            } else if (id == 10) { // 撤销: 弧线后退箭头
                g.DrawArc(p, cx-6, cy-6, 12, 12, 180, 180);
                g.DrawLine(p, cx-6, cy, cx-6, cy+4);
                g.DrawLines(p, new Point[] { new Point(cx-3,cy+1), new Point(cx-6,cy+4), new Point(cx-9,cy+1) });
            } else if (id == 11) { // 复制: 2 层重叠矩形
                g.DrawRectangle(p, cx-6, cy-6, 9, 9);
                g.DrawLines(p, new Point[] { new Point(cx-1,cy-2), new Point(cx+6,cy-2), new Point(cx+6,cy+6), new Point(cx-2,cy+6), new Point(cx-2,cy+1) });
            } else { // 保存: 下箭头入托盘
                g.DrawLine(p, cx, cy-7, cx, cy+1);
                g.DrawLines(p, new Point[] { new Point(cx-3,cy-2), new Point(cx,cy+2), new Point(cx+3,cy-2) });
                g.DrawLines(p, new Point[] { new Point(cx-6,cy+2), new Point(cx-6,cy+6), new Point(cx+6,cy+6), new Point(cx+6,cy+2) });
            }
        }
    }

    // 停置顶计时器, 关窗并释放底图
    public void CloseSelf() { if (topTimer_ != null) { topTimer_.Stop(); topTimer_.Dispose(); topTimer_ = null; } Close(); base_.Dispose(); }
    protected override void OnFormClosed(FormClosedEventArgs e) { base.OnFormClosed(e); }

}}
