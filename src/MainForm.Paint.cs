/*
 * Paints the whole custom-drawn main window with GDI+, and also builds the network-adapter menu
 * and the message status labels. PaintAll is the entry point. It clears the surface, then either
 * shows only the remote desktop in full screen or draws these parts in order: title bar, side
 * panel, header, the active tab's body and the status bar. The side panel and body are each drawn
 * inside their own clip. Overlay panels, one hover tip, the image viewer, the frame border and the
 * side separator come last. Layout rectangles and hover/open flags are fields shared with the rest
 * of the form, and the side panel writes avatarSelf_ back during paint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Ls
{
    /// <summary>
    /// SOFT 风格的主窗口：微信式两栏（会话/文件）+ GDI+ 自绘。
    /// </summary>
    public partial class MainForm : Form
    {
        // ======================================================================
        // 绘制
        // ======================================================================
        private void PaintAll(Graphics g)
        {
            // Antialiasing and grid-fit text are set before any fill, so every helper call below
            // inherits them.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // When layered_ is set the surface starts as fully transparent pixels; otherwise it
            // starts as the title colour.
            if (layered_) g.Clear(Color.Transparent); else g.Clear(Palette.TitleBg);
            var w = ClientSize.Width; var h = ClientSize.Height;

            // 远程桌面全屏：画面占满整个窗体，标题/侧栏/输入条全部收起。
            if (rdFs_ && tab_ == 2)
            {
                // The full-screen path applies only while tab 2 is active. The black fill sits
                // under whatever DrawDesktop paints, and the early return skips the title, side
                // panel, status bar and frame entirely.
                using (var b = new SolidBrush(Color.Black)) g.FillRectangle(b, 0, 0, w, h);
                DrawDesktop(g);
                DrawHoverTip(g);
                if (viewerOpen_) DrawViewer(g);
                return;
            }

            // wr is the frame corner radius. It is 0 while maximized, which makes DrawFrame draw a
            // plain rectangle.
            int wr = IsMaximized() ? 0 : WinR;

            // 整窗白底：标题栏留白与聊天区同一底色。
            using (var b = new SolidBrush(Color.White)) g.FillRectangle(b, 0, 0, w, h);
            // Region fills go title, side, content, each over the white full-window fill, so any
            // gap between rectangles stays white.
            using (var b = new SolidBrush(Palette.TitleBg)) g.FillRectangle(b, titleR_);
            using (var b = new SolidBrush(Palette.Side)) g.FillRectangle(b, sideR_);
            using (var b = new SolidBrush(Palette.White)) g.FillRectangle(b, contentR_);
            // Divider at y = TitleH separates the title bar from everything below it.
            using (var pen = new Pen(Palette.Line)) g.DrawLine(pen, 0, TitleH, w, TitleH);

            DrawTitle(g);
            // The side panel is drawn with its clip replaced by sideR_. Save/Restore returns the
            // unclipped state so the header is not cut off.
            var st = g.Save();
            g.SetClip(sideR_);
            DrawSide(g);
            g.Restore(st);

            // The header is drawn after restoring, outside both the side and body clips.
            DrawHead(g);
            var st2 = g.Save();
            // Intersect with the current, restored clip limits scrolled chat, file or desktop
            // content to bodyR_, so it cannot paint over the header or status bar.
            g.SetClip(bodyR_, CombineMode.Intersect);
            // tab_ 0 is chat and 1 is files; any other value falls through to the desktop.
            if (tab_ == 0) DrawChat(g); else if (tab_ == 1) DrawFiles(g); else DrawDesktop(g);
            g.Restore(st2);

            // The status bar is filled after the body and outside its clip, and its top line spans
            // the full width.
            using (var b = new SolidBrush(Palette.Status)) g.FillRectangle(b, statusR_);
            using (var pen = new Pen(Palette.Line)) g.DrawLine(pen, 0, statusR_.Top, w, statusR_.Top);
            DrawStatus(g);

            // Overlays are painted after the base content so they sit on top. The viewer is
            // painted after the hover tip, so it covers it.
            if (avatarOpen_) DrawAvatarPanel(g);
            if (bgOpen_) DrawBgPanel(g);
            if (aboutOpen_) DrawAboutPanel(g);
            DrawHoverTip(g);
            if (viewerOpen_) DrawViewer(g);

            // The frame comes after all panels so no overlay can paint over the outer border.
            DrawFrame(g, wr, w, h);

            // 侧栏分隔
            using (var pen = new Pen(Palette.Line)) g.DrawLine(pen, sideW_, TitleH, sideW_, h - StatusH);
        }

        /// <summary>
        /// Draws the one-pixel outer border, with the shape chosen by the corner radius and by
        /// whether the window is layered.
        /// </summary>
        private void DrawFrame(Graphics g, int wr, int w, int h)
        {
            using (var border = new Pen(Palette.WinEdge))
            {
                // Width and height are reduced by one because DrawRectangle covers x..x+width
                // inclusive; without this the right and bottom edges would fall outside the client
                // area.
                if (wr <= 0) { g.DrawRectangle(border, 0, 0, w - 1, h - 1); return; }
                if (!layered_)
                {
                    // Non-layered: one rounded path with radius wr - 1 traces the whole border.
                    using (var gp = PaintHelpers.RoundF(new RectangleF(0, 0, w - 1, h - 1), wr - 1))
                        g.DrawPath(border, gp);
                }
                else
                {
                    // 圆角用位图填充，直边单独画
                    g.DrawLine(border, wr - 1, 0, w - wr, 0);
                    // Layered: only the four straight edges are drawn, running from wr - 1 to w -
                    // wr. The corners come from the bitmaps StampCorners copies in.
                    g.DrawLine(border, wr - 1, h - 1, w - wr, h - 1);
                    g.DrawLine(border, 0, wr - 1, 0, h - wr);
                    g.DrawLine(border, w - 1, wr - 1, w - 1, h - wr);
                }
            }
        }

        /// <summary>
        /// Builds the corner bitmaps once, lazily, and caches them in corners_; later calls reuse
        /// them. They are built from WinR, the title colour and the status colour.
        /// </summary>
        private void BuildCorners()
        {
            if (corners_ == null)
                corners_ = PaintHelpers.CornerSet(WinR, Palette.TitleBg, Palette.Status);
        }

        /// <summary>把四角蒙版逐像素贴到分层位图的四角。</summary>
        private void StampCorners(Bitmap target, int w, int h, int r)
        {
            // Copies r x r pixels from each corner bitmap into the target one pixel at a time.
            // Entries 0, 1, 6 and 7 go to top-left, top-right, bottom-left and bottom-right. The
            // target must be at least r wide and tall, and each corner bitmap at least r x r, or
            // GetPixel/SetPixel throw. Example: w = 800, r = 10, source (0,0) of entry 1 lands at
            // (790,0).
            BuildCorners();
            for (int y = 0; y < r; y++)
                for (int x = 0; x < r; x++)
                {
                    target.SetPixel(x, y, corners_[0].GetPixel(x, y));
                    target.SetPixel(w - r + x, y, corners_[1].GetPixel(x, y));
                    target.SetPixel(x, h - r + y, corners_[6].GetPixel(x, y));
                    target.SetPixel(w - r + x, h - r + y, corners_[7].GetPixel(x, y));
                }
        }

        /// <summary>
        /// The window counts as maximized if either the form's own flag or the WinForms window
        /// state says so.
        /// </summary>
        private bool IsMaximized() { return maximized_ || WindowState == FormWindowState.Maximized; }

        private void DrawTitle(Graphics g)
        {
            // 左：侧栏折叠
            if (hoverFold_)
                using (var b = new SolidBrush(Palette.Hover)) PaintHelpers.FillRound(g, b, foldR_, 4);
            using (var pen = new Pen(Palette.Text, 1.4f))
            {
                // Centre of the fold button; both chevron glyphs are drawn relative to this point.
                int cx = foldR_.X + foldR_.Width / 2, cy = foldR_.Y + foldR_.Height / 2;
                // Collapsed: two chevrons with their apex on the right (">>"), e.g. cx+1 and cx+5.
                // Expanded: two with their apex on the left ("<<").
                if (sideCollapsed_)
                {
                    g.DrawLine(pen, cx - 3, cy - 4, cx + 1, cy); g.DrawLine(pen, cx + 1, cy, cx - 3, cy + 4);
                    g.DrawLine(pen, cx + 1, cy - 4, cx + 5, cy); g.DrawLine(pen, cx + 5, cy, cx + 1, cy + 4);
                }
                else
                {
                    g.DrawLine(pen, cx - 1, cy - 4, cx - 5, cy); g.DrawLine(pen, cx - 5, cy, cx - 1, cy + 4);
                    g.DrawLine(pen, cx + 3, cy - 4, cx - 1, cy); g.DrawLine(pen, cx - 1, cy, cx + 3, cy + 4);
                }
            }

            // 居中应用名
            PaintHelpers.TxtV(g, SoftName, PaintHelpers.F(8.5f), Palette.Sub, 38, TitleH);

            // 右：窗口按钮（三键齐平，叉按钮没有多余留白；置顶单独退到左侧）
            PaintHelpers.WinBtn(g, winPinR_, 3, hoverWin_ == 3, false, pinned_);
            // Window buttons 0 to 2 plus pin button 3. Each is highlighted when hoverWin_ equals
            // its index; button 1 also receives the maximized state and the pin button receives
            // pinned_.
            PaintHelpers.WinBtn(g, winR0_, 0, hoverWin_ == 0);
            PaintHelpers.WinBtn(g, winR1_, 1, hoverWin_ == 1, IsMaximized());
            PaintHelpers.WinBtn(g, winR2_, 2, hoverWin_ == 2);
        }

        // ======================================================================
        // 左侧栏
        // ======================================================================
        private void DrawSide(Graphics g)
        {
            // The collapsed side panel is a separate, narrower layout, and nothing from the full
            // layout below is drawn.
            if (sideCollapsed_)
            {
                DrawSideMini(g);
                return;
            }

            // ---------- 置顶：本机节点 ----------
            var av = new Rectangle(16, TitleH + 14, 46, 46);
            // avatarSelf_ is rewritten on every paint, so it always matches whichever layout, full
            // or mini, was drawn last.
            avatarSelf_ = av;
            PaintHelpers.Avatar(g, av, node_.Id, First(node_.Name), node_.Avatar, node_.Photo());
            // While the profile panel is open, an accent ring is drawn 3 px outside the avatar.
            if (avatarOpen_)
                using (var pen = new Pen(Palette.Accent, 1.4f)) g.DrawEllipse(pen, av.X - 3, av.Y - 3, av.Width + 6, av.Height + 6);
            // 在线指示
            PaintHelpers.Dot(g, av.Right - 9, av.Bottom - 9, 12, Palette.Green);

            // The node name is ellipsized to sideW_ - 88, the width from x = 74 to 14 px before
            // the panel edge.
            PaintHelpers.TxtE(g, node_.Name, PaintHelpers.F(12.5f, true), Palette.Text, 74, TitleH + 19, sideW_ - 88);
            PaintHelpers.Txt(g, node_.Host + ":" + node_.TcpPort, PaintHelpers.F(9f), Palette.Sub, 74, TitleH + 42);

            DrawSideTools(g);

            // 搜索框
            using (var b = new SolidBrush(Palette.Field)) PaintHelpers.FillRound(g, b, searchR_, 6);
            // The search box border thickens and turns accent-coloured while searching_ is set.
            using (var pen = new Pen(searching_ ? Palette.Accent : Palette.Line, searching_ ? 1.5f : 1f))
                PaintHelpers.DrawRound(g, pen, searchR_, 6);
            // 搜索图标
            int sx = searchR_.X + 16, sy = searchR_.Y + 16;
            using (var pen = new Pen(Palette.Sub, 1.4f)) { g.DrawEllipse(pen, sx - 6, sy - 6, 10, 10); g.DrawLine(pen, sx + 3, sy + 3, sx + 8, sy + 8); }
            // When the native search host exists and has focus, it shows the text itself, so
            // painted text and caret are skipped to avoid drawing it twice.
            bool editing = searchHost_ != null && searchHost_.Focused;
            if (!editing)
            {
                // 没有原生编辑框时仍按本地状态画文字，确保搜索能力永远可用。
                string show = search_.Length > 0 ? search_ : "搜索节点 / IP";
                // Shows the placeholder (search nodes / IP) in the sub colour while search_ is
                // empty, and the query in the text colour otherwise.
                PaintHelpers.Txt(g, show, PaintHelpers.F(9.5f), search_.Length > 0 ? Palette.Text : Palette.Sub, searchR_.X + 32, searchR_.Y + 8);
                if (searching_ && caretOn_)
                {
                    // The caret x is the text origin plus the measured width of search_. It is
                    // drawn only on blink phases where caretOn_ is true.
                    float tx = searchR_.X + 32 + g.MeasureString(search_, PaintHelpers.F(9.5f)).Width;
                    float cyy = searchR_.Y + 7;
                    using (var pen = new Pen(Palette.Text, 1.3f)) g.DrawLine(pen, tx, cyy, tx, cyy + 15);
                }
            }

            // 节点列表
            int online = node_.LinkedCount;
            // Section label showing the node's linked count, not the number of rows in the list
            // below.
            PaintHelpers.Txt(g, "在线节点  ·  " + online, PaintHelpers.F(9.5f, true), Palette.Sub, 16, TitleH + 136);
            using (var pen = new Pen(Palette.Line)) g.DrawLine(pen, 14, TitleH + 156, sideW_ - 14, TitleH + 156);

            // Rows have a fixed height and are positioned by index minus the scroll offset.
            var pl = PeerListRect();
            int rowH = PeerRowH();
            var peers = SessionList();
            // The clip is the peer list area intersected with the side panel. It replaces the
            // sideR_ clip set by PaintAll, so half-scrolled rows are cut at the list edges.
            var clip = Rectangle.Intersect(pl, sideR_);
            var st = g.Save();
            g.SetClip(clip);
            for (int i = 0; i < peers.Count; i++)
            {
                // Example: pl.Y = 200, rowH = 62, scrollPeers_ = 90, i = 2 gives ry = 200 + 124 -
                // 90 = 234.
                int ry = pl.Y + i * rowH - scrollPeers_;
                // Rows lying entirely above or below the visible list are skipped without drawing.
                if (ry + rowH < pl.Y || ry > pl.Bottom) continue;
                var p = peers[i];
                bool bcast = Conv.IsBroadcast(p.Id);
                // The broadcast row is selected whenever the target is broadcast. Any other row
                // needs an exact id match with a non-broadcast target.
                bool sel = bcast ? Conv.IsBroadcast(chatTarget_) : (!Conv.IsBroadcast(chatTarget_) && p.Id == chatTarget_);
                var r = new Rectangle(8, ry + 3, sideW_ - 16, rowH - 6);
                Color rc;
                // RowColors leaves Color.Empty when the row needs no background, and then no fill
                // is drawn.
                RowColors(sel, i == hoverPeer_, out rc);
                if (rc != Color.Empty) using (var b = new SolidBrush(rc)) PaintHelpers.FillRound(g, b, r, 5);

                if (bcast)
                {
                    PaintHelpers.BroadcastIcon(g, new Rectangle(14, ry + 13, 36, 36));
                    // Broadcast unread count is looked up under its own fixed key, not p.Id.
                    int ub = unread_.Of("##broadcast##");
                    // Title width shrinks by 30 px whenever there is an unread count, leaving room
                    // for the badge at the right edge.
                    PaintHelpers.TxtE(g, "广播会话", PaintHelpers.F(11f, true), Palette.Text, 62, ry + 11, sideW_ - 76 - (ub > 0 ? 30 : 0));
                    PaintHelpers.Txt(g, "所有在线节点可见", PaintHelpers.F(9f), Palette.Sub, 62, ry + 32);
                    // Badge is centred vertically in the row, 16 px from the panel edge.
                    DrawUnreadBadge(g, sideW_ - 16, ry + rowH / 2, ub);
                }
                else
                {
                    PaintHelpers.Avatar(g, new Rectangle(14, ry + 13, 36, 36), p.Id, First(Roster.Title(p)), p.Avatar, p.Photo());
                    PaintHelpers.Dot(g, 44, ry + 41, 9, Palette.Green);
                    int u = unread_.Of(p.Id);
                    PaintHelpers.TxtE(g, Roster.Title(p), PaintHelpers.F(11f, true), Palette.Text, 62, ry + 11, sideW_ - 76 - (u > 0 ? 30 : 0));
                    PaintHelpers.Txt(g, Roster.Sub(p), PaintHelpers.F(9f), Palette.Sub, 62, ry + 32);
                    DrawUnreadBadge(g, sideW_ - 16, ry + rowH / 2, u);
                }
            }
            g.Restore(st);
        }

        private void DrawSideMini(Graphics g)
        {
            // The mini layout puts every avatar in one column at x = 10, 36 px wide.
            int cx = 10;
            // 本机
            var av = new Rectangle(cx, TitleH + 14, 36, 36);
            avatarSelf_ = av;
            PaintHelpers.Avatar(g, av, node_.Id, First(node_.Name), node_.Avatar, node_.Photo());
            PaintHelpers.Dot(g, av.Right - 8, av.Bottom - 8, 10, Palette.Green);
            // Divider under the self avatar at TitleH + 58.
            using (var pen = new Pen(Palette.Line)) g.DrawLine(pen, 8, TitleH + 58, sideW_ - 8, TitleH + 58);

            var pl = PeerListRect();
            int rowH = PeerRowH();
            var peers = SessionList();
            var st = g.Save();
            // Same clipping as the full list: the list rectangle intersected with the side panel.
            g.SetClip(Rectangle.Intersect(pl, sideR_));
            for (int i = 0; i < peers.Count; i++)
            {
                int ry = pl.Y + i * rowH - scrollPeers_;
                if (ry + rowH < pl.Y || ry > pl.Bottom) continue;
                var p = peers[i];
                bool bcast = Conv.IsBroadcast(p.Id);
                // Selection rule is identical to the full layout.
                bool sel = bcast ? Conv.IsBroadcast(chatTarget_) : (!Conv.IsBroadcast(chatTarget_) && p.Id == chatTarget_);
                var r = new Rectangle(4, ry + 2, sideW_ - 8, rowH - 4);
                Color rc;
                RowColors(sel, i == hoverPeer_, out rc);
                if (rc != Color.Empty) using (var b = new SolidBrush(rc)) PaintHelpers.FillRound(g, b, r, 5);
                var av2 = new Rectangle(cx, ry + 4, 36, 36);
                if (bcast) PaintHelpers.BroadcastIcon(g, av2);
                else
                {
                    PaintHelpers.Avatar(g, av2, p.Id, First(Roster.Title(p)), p.Avatar, p.Photo());
                    PaintHelpers.Dot(g, av2.Right - 7, av2.Bottom - 7, 9, Palette.Green);
                }
                // Unread here is looked up by p.Id for every row, broadcast included.
                int u = unread_.Of(p.Id);
                // The mini layout shows unread only as a red dot with a side-coloured ring, never
                // a count.
                if (u > 0)
                {
                    var dr = new Rectangle(av2.Right - 10, av2.Y, 10, 10);
                    using (var b = new SolidBrush(Palette.Side)) g.FillEllipse(b, dr.X - 1, dr.Y - 1, 12, 12);
                    using (var b = new SolidBrush(Palette.Red)) g.FillEllipse(b, dr);
                }
            }
            g.Restore(st);
            // 底部计数徽章
            int online = node_.LinkedCount;
            // The online count badge sits 28 px above the side panel's bottom, after the clip has
            // been restored.
            var bq = new Rectangle(11, sideR_.Bottom - 28, 34, 18);
            using (var b = new SolidBrush(Palette.AccentLight)) PaintHelpers.FillRound(g, b, bq, 4);
            string num = online.ToString();
            var sz = g.MeasureString(num, PaintHelpers.F(9f, true));
            // The number is centred by its measured width: (34 - width) / 2 from the badge's left
            // edge.
            PaintHelpers.Txt(g, num, PaintHelpers.F(9f, true), Palette.AccentText, bq.X + (bq.Width - sz.Width) / 2, bq.Y + 1);
        }

        /// <summary>
        /// Draws at most one tooltip per paint. The checks run in a fixed priority order, and each
        /// matching case returns: chat toolbar, pin button, side tools, background presets, remote
        /// desktop buttons, tabs, and finally the hovered peer row.
        /// </summary>
        private void DrawHoverTip(Graphics g)
        {
            // hoverBtn_ is checked against both arrays, so an index past either one draws nothing
            // here.
            if (tab_ == 0 && !emojiOpen_ && !viewerOpen_ && hoverBtn_ >= 0 && hoverBtn_ < iconTips_.Length && hoverBtn_ < iconBtns_.Count)
            {
                var br = iconBtns_[hoverBtn_];
                // Hovering button 3 while the screenshot menu rectangle exists draws that menu
                // instead of a tip.
                if (hoverBtn_ == 3 && ShotMenuRect() != Rectangle.Empty)
                {
                    var mr = ShotMenuRect();
                    // A low-alpha shadow is drawn offset by (1,2) under the menu.
                    using (var b = new SolidBrush(Color.FromArgb(38, 0, 0, 0))) PaintHelpers.FillRound(g, b, new Rectangle(mr.X + 1, mr.Y + 2, mr.Width, mr.Height), 5);
                    using (var b = new SolidBrush(Palette.White)) PaintHelpers.FillRound(g, b, mr, 5);
                    using (var pen = new Pen(Palette.Line)) PaintHelpers.DrawRound(g, pen, mr, 5);
                    PaintHelpers.Txt(g, "截图", PaintHelpers.F(9f), Palette.Sub, mr.X + 12, mr.Y + 5);
                    // Vertical divider at x + 50 separates the screenshot label from the
                    // hide-screenshot option.
                    using (var pen = new Pen(Palette.Line)) g.DrawLine(pen, mr.X + 50, mr.Y + 7, mr.X + 50, mr.Bottom - 7);
                    var hr = ShotHideRect();
                    if (hoverShotHide_)
                        using (var b = new SolidBrush(Palette.AccentLight)) PaintHelpers.FillRound(g, b, hr, 4);
                    PaintHelpers.Txt(g, "隐藏会话截图", PaintHelpers.F(9f, hoverShotHide_), hoverShotHide_ ? Palette.AccentText : Palette.Text, hr.X + 6, hr.Y + 4);
                }
                else
                {
                    string tip = iconTips_[hoverBtn_];
                    var f = PaintHelpers.F(9f);
                    var sz = g.MeasureString(tip, f);
                    // The tip box starts 38 px below the button's top, and its width is the
                    // measured text plus 18.
                    var tr = new Rectangle(br.X, br.Y + 38, (int)sz.Width + 18, 24);
                    using (var b = new SolidBrush(Palette.White)) PaintHelpers.FillRound(g, b, tr, 4);
                    using (var pen = new Pen(Palette.Line)) PaintHelpers.DrawRound(g, pen, tr, 4);
                    PaintHelpers.Txt(g, tip, f, Palette.Text, tr.X + 9, tr.Y + 4);
                }
                return;
            }
            if (hoverWin_ == 3)
            {
                string tip = pinned_ ? "取消置顶" : "置顶";
                var f = PaintHelpers.F(9.5f);
                var sz = g.MeasureString(tip, f);
                int tw = (int)sz.Width + 20;
                // The pin tip is centred horizontally under the pin button, 5 px below it.
                var tr = new Rectangle(winPinR_.X + (winPinR_.Width - tw) / 2, winPinR_.Bottom + 5, tw, 28);
                using (var b = new SolidBrush(Color.FromArgb(28, 0, 0, 0))) PaintHelpers.FillRound(g, b, new Rectangle(tr.X + 2, tr.Y + 2, tr.Width, tr.Height), 4);
                using (var b = new SolidBrush(Color.White)) PaintHelpers.FillRound(g, b, tr, 4);
                using (var pen = new Pen(Palette.Line)) PaintHelpers.DrawRound(g, pen, tr, 4);
                PaintHelpers.Txt(g, tip, f, Palette.Text, tr.X + 10, tr.Y + 6);
                return;
            }
            // A tool's tip appears only while its own panel (profile, settings, about) is closed.
            if ((hoverTool_ == 0 && !avatarOpen_) || (hoverTool_ == 1 && !bgOpen_) || (hoverTool_ == 2 && !aboutOpen_))
            {
                string tip = hoverTool_ == 0 ? "个人资料" : hoverTool_ == 1 ? "设置" : "关于";
                Rectangle br = hoverTool_ == 0 ? toolUser_ : hoverTool_ == 1 ? toolGear_ : toolAbout_;
                var f = PaintHelpers.F(9.5f);
                var sz = g.MeasureString(tip, f);
                int tw = (int)sz.Width + 20;
                // 气泡置于按钮左侧，靠近窗口右缘时保证不出界
                int left = Math.Min(toolUser_.Left, Math.Min(toolGear_.Left, toolAbout_.Left));
                int tx = left - 6 - tw;
                if (tx < 6) tx = 6;
                if (tx + tw > sideW_ - 6) tx = sideW_ - 6 - tw;
                TipBox(g, new Rectangle(tx, br.Y - 1, tw, 28), tip);
                return;
            }
            // Ends the chain here, before the desktop, tab and peer tips.
            if (bgOpen_ && hoverBg_ >= 0) return; // 预设底板自带说明
            // Button 22 is the resolution button and 23 is full screen. Neither tip shows while
            // the scale menu is open.
            if (tab_ == 2 && !rdScaleOpen_ && (hoverBtn_ == 22 || hoverBtn_ == 23))
            {
                string tip = hoverBtn_ == 22 ? "显示分辨率" : (rdFs_ ? "退出全屏" : "全屏");
                var br = hoverBtn_ == 22 ? rdScaleR_ : rdFsR_;
                int tw = (int)g.MeasureString(tip, PaintHelpers.F(9.5f)).Width + 20;
                TipBox(g, new Rectangle(br.X - 6, br.Bottom + 3, tw, 28), tip);
                return;
            }
            // 菜单栏按钮悬浮文字
            if (hoverTab_ >= 0 && hoverTab_ <= 2)
            {
                string tip = hoverTab_ == 0 ? "聊天" : (hoverTab_ == 1 ? "共享" : "远程桌面");
                var br = hoverTab_ == 0 ? tabR0_ : (hoverTab_ == 1 ? tabR1_ : tabR2_);
                var f = PaintHelpers.F(9.5f);
                var sz = g.MeasureString(tip, f);
                int tw = (int)sz.Width + 20;
                // Tab tips are centred under their tab icon, 5 px below it.
                var tr = new Rectangle(br.X + (br.Width - tw) / 2, br.Bottom + 5, tw, 28);
                using (var b = new SolidBrush(Color.FromArgb(28, 0, 0, 0))) PaintHelpers.FillRound(g, b, new Rectangle(tr.X + 2, tr.Y + 2, tr.Width, tr.Height), 4);
                using (var b = new SolidBrush(Color.White)) PaintHelpers.FillRound(g, b, tr, 4);
                using (var pen = new Pen(Palette.Line)) PaintHelpers.DrawRound(g, pen, tr, 4);
                PaintHelpers.Txt(g, tip, f, Palette.Text, tr.X + 10, tr.Y + 6);
                return;
            }
            // Peer tips come last. The index is checked against the list fetched now, so a hover
            // left over from a longer list draws nothing.
            if (hoverPeer_ < 0) return;
            var peers = SessionList();
            if (hoverPeer_ >= peers.Count) return;
            var p = peers[hoverPeer_];
            // Same top as the row background in DrawSide (row top + 3), so the tip lines up with
            // the highlighted row.
            int ry = PeerListRect().Y + hoverPeer_ * PeerRowH() - scrollPeers_ + 3;
            if (Conv.IsBroadcast(p.Id))
            {
                const string tip = "广播会话   ·   所有在线节点可见";
                var f = PaintHelpers.F(9.5f);
                var sz = g.MeasureString(tip, f);
                var pt = TipPos((int)sz.Width + 20, 28, ry);
                TipBox(g, new Rectangle(pt.X, pt.Y, (int)sz.Width + 20, 28), tip);
                return;
            }
            // Every non-broadcast peer gets the three-line card instead of a plain tip.
            DrawPeerCard(g, p, ry);
        }

        /// <summary>
        /// The card is sized from its content. Width is a 62 px label column plus the widest value
        /// plus 24, with a minimum of 184. Height is fixed for three rows. Example: widest value
        /// 120 gives 206. lines must hold at least three entries, or the drawing loop throws.
        /// </summary>
        private void DrawPeerCard(Graphics g, PeerInfo p, int rowTop)
        {
            var lines = Roster.Hover(p);
            string[] labels = { "昵称", "计算机名", "地址" };
            var fSmall = PaintHelpers.F(8.5f);
            var fVal = PaintHelpers.F(9f);
            var fName = PaintHelpers.F(9.5f, true);
            int labelW = 62, valW = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                var f = i == 0 ? fName : fVal;
                int w = (int)g.MeasureString(lines[i], f).Width;
                if (w > valW) valW = w;
            }
            int tw = labelW + valW + 24;
            if (tw < 184) tw = 184;
            int th = 73; // 行距 19，上下各 8
            // The position is clamped by TipPos, so the card stays beside the side panel and
            // inside the window.
            var pt = TipPos(tw, th, rowTop);
            var tr = new Rectangle(pt.X, pt.Y, tw, th);
            // Shadow offset is (2,3) here, one pixel lower than the other bubbles.
            using (var b = new SolidBrush(Color.FromArgb(28, 0, 0, 0))) PaintHelpers.FillRound(g, b, new Rectangle(tr.X + 2, tr.Y + 3, tr.Width, tr.Height), 5);
            using (var b = new SolidBrush(Color.White)) PaintHelpers.FillRound(g, b, tr, 5);
            using (var pen = new Pen(Palette.Line)) PaintHelpers.DrawRound(g, pen, tr, 5);
            for (int i = 0; i < 3; i++)
            {
                int y = tr.Y + 8 + i * 19;
                PaintHelpers.Txt(g, labels[i], fSmall, Palette.Sub, tr.X + 10, y + 1);
                PaintHelpers.Txt(g, lines[i], i == 0 ? fName : fVal, Palette.Text, tr.X + 10 + labelW, y);
            }
        }

        /// <summary>工具气泡绘制在侧栏外，因此不受裁剪；竖直位置大致对齐悬停行。</summary>
        private Point TipPos(int w, int h, int rowTop)
        {
            // The bubble starts 8 px right of the side panel and is pulled left if it would pass
            // the window's right edge minus 8.
            int x = sideW_ + 8;
            if (x + w > ClientSize.Width - 8) x = ClientSize.Width - 8 - w;
            int y = rowTop;
            // Clamped above the status bar first and below the title bar second, so the top limit
            // wins when the window is too short. Example: statusR_.Top = 600, h = 73, rowTop = 560
            // gives y = 521.
            if (y + h > statusR_.Top - 6) y = statusR_.Top - 6 - h;
            if (y < TitleH + 6) y = TitleH + 6;
            return new Point(x, y);
        }

        /// <summary>气泡共用同一套样式：白底、灰细边框。</summary>
        private void TipBox(Graphics g, Rectangle r, string s)
        {
            // Shared bubble: an offset translucent shadow, a white fill, a line border and text
            // padded 10,6.
            using (var b = new SolidBrush(Color.FromArgb(28, 0, 0, 0))) PaintHelpers.FillRound(g, b, new Rectangle(r.X + 2, r.Y + 2, r.Width, r.Height), 4);
            using (var b = new SolidBrush(Color.White)) PaintHelpers.FillRound(g, b, r, 4);
            using (var pen = new Pen(Palette.Line)) PaintHelpers.DrawRound(g, pen, r, 4);
            PaintHelpers.Txt(g, s, PaintHelpers.F(9.5f), Palette.Text, r.X + 10, r.Y + 6);
        }

        /// <summary>
        /// Returns the first UTF-16 code unit, or "?" for null or empty, as the avatar letter.
        /// </summary>
        private string First(string s) { return string.IsNullOrEmpty(s) ? "?" : s.Substring(0, 1); }

        // ======================================================================
        // 顶栏（会话/文件）
        // ======================================================================
        private void DrawHead(Graphics g)
        {
            // The header's bottom divider is drawn one pixel inside headR_.
            using (var pen = new Pen(Palette.Line)) g.DrawLine(pen, headR_.Left, headR_.Bottom - 1, headR_.Right, headR_.Bottom - 1);

            string name, line;
            if (tab_ == 0)
            {
                // In private chat the prefix is measured first, so the session name is ellipsized
                // to 220 px minus the prefix width.
                if (InPrivate())
                {
                    var nameF = PaintHelpers.F(10f, true);
                    float prW = g.MeasureString("[私聊]", nameF).Width;
                    name = "[私聊]" + PaintHelpers.Ellipsize(g, SessionName(), nameF, 220f - prW);
                }
                else name = "广播会话";
                if (InPrivate())
                    line = PaintHelpers.Ellipsize(g, Roster.PrivSub(PeerById(chatTarget_)), PaintHelpers.F(9f), tabR0_.Left - (headR_.Left + 30) - 18);
                else
                    line = "所有在线节点可见";
            }
            else if (tab_ == 1)
            {
                name = "共享";
                line = shares_.Count + " 个共享文件夹 · " + files_.Count + " 个文件 · 点对点分块直传";
            }
            else
            {
                name = "远程桌面";
                // Resolution text is shown only when connected and rdSw_ is positive; otherwise
                // the connect instruction is shown.
                line = rdConnected_ && rdSw_ > 0
                    ? PaintHelpers.Ellipsize(g, PeerNameById(rdTarget_), PaintHelpers.F(9f), 160) + " · 真实画面 " + rdSw_ + " × " + rdSh_ + " · 鼠标实时回传"
                    : "在左侧选择一个在线节点，点「▶ 连接所选节点」接管其屏幕";
            }
            PaintHelpers.Txt(g, name, PaintHelpers.F(10f, true), Palette.Text, headR_.Left + 18, headR_.Top + 12);
            PaintHelpers.Dot(g, headR_.Left + 18, headR_.Top + 37, 7, Palette.Green);
            PaintHelpers.Txt(g, line, PaintHelpers.F(9f), Palette.Sub, headR_.Left + 30, headR_.Top + 32);

            // Each tab icon is told separately whether it is active and whether it is hovered.
            PaintHelpers.TabIcon(g, tabR0_, 0, tab_ == 0, hoverTab_ == 0);
            PaintHelpers.TabIcon(g, tabR1_, 1, tab_ == 1, hoverTab_ == 1);
            PaintHelpers.TabIcon(g, tabR2_, 2, tab_ == 2, hoverTab_ == 2);
        }

        // ======================================================================
        // 状态条
        // ======================================================================
        private void DrawStatus(Graphics g)
        {
            // All status text shares one baseline, 8 px below the status bar top.
            int ty = statusR_.Top + 8;
            PaintHelpers.Dot(g, 16, statusR_.Top + 11, 8, Palette.Green);
            PaintHelpers.Txt(g, "已连接", PaintHelpers.F(9f, true), Palette.Text, 30, ty);
            if (hoverNic_)
                using (var b = new SolidBrush(Palette.Hover)) PaintHelpers.FillRound(g, b, nicR_, 4);
            // The adapter label is drawn inside nicR_, which gets a hover fill.
            PaintHelpers.Txt(g, (node_.Wireless ? "Wi-Fi" : "以太网") + "  ▾", PaintHelpers.F(9f), Palette.AccentText, nicR_.Left + 6, ty);
            if (node_.ShowStatusLog && lastLog_.Length > 0)
            {
                // Log text is cut to 52 characters plus an ellipsis, then right-aligned 16 px from
                // the edge using its measured width.
                string logText = lastLog_.Length > 52 ? lastLog_.Substring(0, 52) + "…" : lastLog_;
                float logW = g.MeasureString(logText, PaintHelpers.F(9f)).Width;
                PaintHelpers.Txt(g, logText, PaintHelpers.F(9f), Palette.AccentText, statusR_.Right - logW - 16, ty);
            }
        }

        /// <summary>
        /// Builds the adapter menu fresh on each call. Every item saves the config, sets lastLog_
        /// and invalidates, so the status bar shows the change on the next paint.
        /// </summary>
        private void ShowNicMenu(Point p)
        {
            var list = node_.Nics;
            string active = node_.CurrentIfaceKey;
            var cm = new ContextMenu();
            var auto = new MenuItem("自动选择（所有网卡并行发现）");
            // "Automatic" is checked exactly when no interface is configured (empty Iface).
            auto.Checked = node_.Config.Iface.Length == 0;
            // Selecting automatic clears the interface with an empty key.
            auto.Click += (a, b) => { node_.SetInterface(""); Prefs.Save(node_.Config, node_.Config.DataDir); lastLog_ = "已恢复自动选择网卡"; Invalidate(); };
            cm.MenuItems.Add(auto);
            cm.MenuItems.Add("-");
            for (int i = 0; i < list.Count; i++)
            {
                var nic = list[i];
                // key is a per-iteration local, so each click handler captures its own adapter
                // key.
                string key = nic.Key;
                var mi = new MenuItem((nic.Wireless ? "[Wi-Fi] " : "") + nic.Name + "  " + key);
                // An adapter is checked only when an explicit interface is configured and its
                // non-empty key equals the active one. In automatic mode no adapter is checked.
                mi.Checked = node_.Config.Iface.Length > 0 && key.Length > 0 && key == active;
                mi.Click += (a, b) => { node_.SetInterface(key); Prefs.Save(node_.Config, node_.Config.DataDir); lastLog_ = "已切换网卡: " + node_.NetworkLabel; Invalidate(); };
                cm.MenuItems.Add(mi);
            }
            cm.MenuItems.Add("-");
            // The toggle label is chosen once, when the menu is built.
            cm.MenuItems.Add(node_.BroadcastOn ? "定向广播补充：开（点击关闭）" : "定向广播补充：关（点击开启）", (a, b) =>
            {
                // The click flips the saved UseBroadcast setting and writes the config at once.
                node_.Config.UseBroadcast = !node_.Config.UseBroadcast;
                Prefs.Save(node_.Config, node_.Config.DataDir);
                lastLog_ = node_.BroadcastOn ? "已开启定向广播补充" : "已关闭定向广播补充";
                Invalidate();
            });
            // Menu opens at the given client point, raised by 4 px.
            cm.Show(this, new Point(p.X, p.Y - 4));
        }

        // ======================================================================
        // 文本工具
        // ======================================================================
        internal static string StatusText(bool priv, int readers, bool hasFile, long recvOff, long size, int recvBy)
        {
            // File messages take the first match in order: received count, progress, received,
            // waiting, sent.
            if (hasFile)
            {
                // Private chats, or a single receiver, show "received by peer"; group files show
                // the count.
                if (recvBy > 0) return (priv || recvBy == 1) ? "对方已接收" : "已接收 " + recvBy;
                // Progress is offset * 100 / size, capped at 99 so it never reads 100 before
                // completion. Example: 512 of 1024 gives 50%; offset equal to size gives 100,
                // shown as 99.
                if (recvOff >= 0 && size > 0) return "接收中 " + (int)Math.Min(99, recvOff * 100 / size) + "%";
                // A non-negative offset with a size of 0 or less counts as received.
                if (recvOff >= 0) return "对方已接收";
                // -1 means waiting for the peer to receive; any other negative offset falls
                // through to "sent".
                if (recvOff == -1) return "对方待接收";
                return "已发送";
            }
            // Text messages show "read", with the reader count only in groups with more than one
            // reader; otherwise "unread".
            if (readers > 0) return (priv || readers == 1) ? "已读" : "已读 " + readers;
            return "未读";
        }
    }
}
