using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace Ls
{
    // 主窗口：发送、侧栏面板、托盘、远程桌面页、共享页操作，以及驱动悬停 / 拖拽 / 尺寸 / 关闭的窗体事件。
    public partial class MainForm : Form
    {
        // 行背景候选色：头像 12 色的浅色版，名称同头像色板
        private static readonly string[] SwatchNames = { "蓝", "靛蓝", "紫", "青绿", "棕橙", "玫红", "绿", "红", "青蓝", "橙", "灰蓝", "洋红" };

        private static Color RowSwatch(int i)
        {
            Color p = PaintHelpers.AvatarColors[i % PaintHelpers.AvatarColors.Length];
            return Color.FromArgb(255 - (255 - p.R) * 22 / 100, 255 - (255 - p.G) * 22 / 100, 255 - (255 - p.B) * 22 / 100);
        }

        internal static string AppVersion()
        {
            Version v = typeof(MainForm).Assembly.GetName().Version;
            return v.Major + "." + v.Minor + "." + v.Build;
        }

        // ======================================================================
        // 发送
        // ======================================================================
        private void Send()
        {
            if (input_.Trim().Length == 0) return;
            Deliver(input_);
            input_ = string.Empty;
            emojiOpen_ = false;
            SyncHostFromState(false);
            PositionImeHosts();
            Invalidate();
        }

        /// <summary>把文本发给当前会话；自己的气泡由节点的 Chat 回显添加。</summary>
        private void Deliver(string text)
        {
            if (text == null || text.Trim().Length == 0) return;
            node_.SendChat(text, Conv.SendTarget(chatTarget_, node_.Id));
            scrollChat_ = 0;
            Invalidate();
        }

        private void EnsureSurface()
        {
            int w = Math.Max(1, ClientSize.Width), h = Math.Max(1, ClientSize.Height);
            if (surf_ != null && surf_.Width == w && surf_.Height == h) return;
            try
            {
                if (surf_ != null) surf_.Dispose();
                surf_ = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            }
            catch { surf_ = null; }
        }

        // ======================================================================
        // 节点 / 行
        // ======================================================================
        private string PeerName(string id) { return PeerNameById(id); }

        private string AvatarOf(string id)
        {
            if (id == node_.Id) return node_.Avatar;
            PeerInfo p = PeerById(id);
            return p != null ? p.Avatar : string.Empty;
        }

        private Image PhotoOf(string id)
        {
            if (id == node_.Id) return node_.Photo();
            PeerInfo p = PeerById(id);
            return p != null ? p.Photo() : null;
        }

        /// <summary>会话行底色：选中 / 悬停 / 常态三档，各自可在设置里选 12 种浅色之一，-1 跟随主题。</summary>
        private void RowColors(bool sel, bool hover, out Color c)
        {
            int k = sel ? node_.RowSelBg : hover ? node_.RowHoverBg : node_.RowBg;
            if (k >= 0 && k < PaintHelpers.AvatarColors.Length) c = RowSwatch(k);
            else c = sel ? Palette.Sel : hover ? Palette.Hover : Color.Empty;
        }

        private void DrawUnreadBadge(Graphics g, int right, int cy, int n)
        {
            if (n <= 0) return;
            string s = UnreadBook.Badge(n);
            Font f = PaintHelpers.F(8f, true);
            SizeF sz = g.MeasureString(s, f);
            int w = Math.Max(18, (int)sz.Width + 8);
            Rectangle r = new Rectangle(right - w, cy - 9, w, 18);
            using (SolidBrush b = new SolidBrush(Palette.Red)) PaintHelpers.FillRound(g, b, r, 9);
            PaintHelpers.Txt(g, s, f, Color.White, r.X + (r.Width - sz.Width) / 2f, r.Y + (r.Height - sz.Height) / 2f);
        }

        // ======================================================================
        // 侧栏工具行与三个面板（个人资料 / 设置 / 关于）
        // ======================================================================
        private bool ToolRowHit(Point p)
        {
            return !sideCollapsed_ && (toolUser_.Contains(p) || toolGear_.Contains(p) || toolAbout_.Contains(p));
        }

        private void SetAvatarPanel(bool open)
        {
            bool was = avatarOpen_;
            avatarOpen_ = open;
            if (open && !was && nickHost_ != null) { syncingHost_ = true; nickHost_.Text = node_.Nick; syncingHost_ = false; }
            if (!open && was) CommitNick();
            PositionImeHosts();
            Invalidate();
        }

        private void SetBgPanel(bool open)
        {
            bgOpen_ = open;
            if (!open) hotkeyCapture_ = false;
            Invalidate();
        }

        private void SetAboutPanel(bool open)
        {
            aboutOpen_ = open;
            Invalidate();
        }

        private void DrawSideTools(Graphics g)
        {
            Rectangle[] rs = { toolUser_, toolGear_, toolAbout_ };
            bool[] on = { avatarOpen_, bgOpen_, aboutOpen_ };
            for (int i = 0; i < rs.Length; i++)
            {
                Rectangle r = rs[i];
                if (on[i] || hoverTool_ == i)
                    using (SolidBrush b = new SolidBrush(on[i] ? Palette.AccentLight : Palette.Hover)) PaintHelpers.FillRound(g, b, r, 5);
                Color c = on[i] ? Palette.Accent : Palette.Sub;
                int cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
                if (i == 2) { PaintHelpers.IconInfo(g, r, c); continue; }
                using (Pen p = new Pen(c, 1.4f))
                {
                    if (i == 0)
                    {
                        g.DrawEllipse(p, cx - 3, cy - 7, 6, 6);
                        g.DrawArc(p, cx - 6, cy + 1, 12, 12, 180, 180);
                    }
                    else
                    {
                        g.DrawEllipse(p, cx - 3, cy - 3, 6, 6);
                        for (int k = 0; k < 8; k++)
                        {
                            double a = k * Math.PI / 4;
                            g.DrawLine(p, cx + (float)(Math.Cos(a) * 5), cy + (float)(Math.Sin(a) * 5), cx + (float)(Math.Cos(a) * 7), cy + (float)(Math.Sin(a) * 7));
                        }
                    }
                }
            }
        }

        private static void PanelBox(Graphics g, Rectangle r)
        {
            using (SolidBrush sh = new SolidBrush(Color.FromArgb(40, 0, 0, 0))) PaintHelpers.FillRound(g, sh, new Rectangle(r.X + 2, r.Y + 3, r.Width, r.Height), 8);
            using (SolidBrush wb = new SolidBrush(Palette.White)) PaintHelpers.FillRound(g, wb, r, 8);
            using (Pen bd = new Pen(Palette.Line)) PaintHelpers.DrawRound(g, bd, r, 8);
        }

        private void DrawAvatarPanel(Graphics g)
        {
            Rectangle pr = avatarPanel_;
            PanelBox(g, pr);
            PaintHelpers.Txt(g, "个人资料", PaintHelpers.F(10f, true), Palette.Text, pr.X + 14, pr.Y + 12);
            string spec = node_.Avatar;
            if (spec.Length == 0) PaintHelpers.Txt(g, "按节点 Id 取色", PaintHelpers.F(8.5f), Palette.Sub, pr.X + 14, pr.Y + 36);
            PaintHelpers.Avatar(g, new Rectangle(pr.Right - 50, pr.Y + 10, 36, 36), node_.Id, First(node_.Name), spec, node_.Photo());

            using (SolidBrush b = new SolidBrush(Palette.Field)) PaintHelpers.FillRound(g, b, nickField_, 5);
            using (Pen p = new Pen(nickHost_ != null && nickHost_.Focused ? Palette.Accent : Palette.Line)) PaintHelpers.DrawRound(g, p, nickField_, 5);
            PaintHelpers.Txt(g, "昵称", PaintHelpers.F(9f), Palette.Sub, nickField_.X + 10, nickField_.Y + 5);

            int color = PaintHelpers.SpecColor(spec), shape = PaintHelpers.SpecShape(spec);
            for (int i = 0; i < avatarSw_.Count; i++)
            {
                Rectangle r = avatarSw_[i];
                using (SolidBrush b = new SolidBrush(PaintHelpers.AvatarColors[i]))
                {
                    if (shape == 1) PaintHelpers.FillRound(g, b, r, 6); else g.FillEllipse(b, r);
                }
                if (color == i || hoverAvatar_ == i)
                    using (Pen p = new Pen(color == i ? Palette.Text : Palette.DimText, 1.5f))
                        g.DrawEllipse(p, r.X - 3, r.Y - 3, r.Width + 6, r.Height + 6);
            }
            if (hoverAvatar_ >= 0 && hoverAvatar_ < SwatchNames.Length)
                PaintHelpers.Txt(g, SwatchNames[hoverAvatar_], PaintHelpers.F(8.5f), Palette.Sub, pr.X + 14 + 6 * 36 - 6, avatarSw_[0].Y + 6);
            string[] shapes = { "圆形", "圆角" };
            for (int i = 0; i < avatarShape_.Count; i++)
                PaintHelpers.Btn(g, avatarShape_[i], shapes[i], PaintHelpers.F(9f), false, shape == i, Palette.Text);
            PaintHelpers.Btn(g, avatarPick_, PaintHelpers.SpecIsImg(spec) ? "换图片…" : "选图片…", PaintHelpers.F(9f), false, false, Palette.Text);
            PaintHelpers.Btn(g, avatarReset_, "恢复默认", PaintHelpers.F(9f), false, false, Palette.Text);
        }

        private void ClickAvatarPanel(Point p)
        {
            string spec = node_.Avatar;
            for (int i = 0; i < avatarSw_.Count; i++)
                if (avatarSw_[i].Contains(p)) { node_.SetAvatar(PaintHelpers.MakeSpec(i, PaintHelpers.SpecShape(spec))); Invalidate(); return; }
            for (int s = 0; s < avatarShape_.Count; s++)
                if (avatarShape_[s].Contains(p))
                {
                    node_.SetAvatar(PaintHelpers.SpecIsImg(spec) ? "img," + s : PaintHelpers.MakeSpec(PaintHelpers.SpecColor(spec), s));
                    Invalidate();
                    return;
                }
            if (avatarPick_.Contains(p))
            {
                try
                {
                    using (OpenFileDialog ofd = new OpenFileDialog())
                    {
                        ofd.Title = "选择头像图片";
                        ofd.Filter = "图片文件 (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif|所有文件 (*.*)|*.*";
                        if (ofd.ShowDialog(this) == DialogResult.OK) node_.SetAvatarImage(File.ReadAllBytes(ofd.FileName));
                    }
                }
                catch { lastLog_ = "文件对话框不可用"; }
                Invalidate();
                return;
            }
            if (avatarReset_.Contains(p)) { node_.SetAvatar(string.Empty); Invalidate(); return; }
            if (nickField_.Contains(p) && nickHost_ != null) nickHost_.Focus();
            Invalidate();
        }

        private static void DrawSwitch(Graphics g, Rectangle r, bool on, bool hover)
        {
            using (SolidBrush b = new SolidBrush(on ? (hover ? Palette.AccentHover : Palette.Accent) : (hover ? Palette.DimText : Palette.Dim))) PaintHelpers.FillRound(g, b, r, r.Height / 2);
            int d = r.Height - 6;
            using (SolidBrush k = new SolidBrush(Color.White)) g.FillEllipse(k, on ? r.Right - d - 3 : r.X + 3, r.Y + 3, d, d);
        }

        private void DrawBgPanel(Graphics g)
        {
            Rectangle pr = bgPanel_;
            PanelBox(g, pr);
            PaintHelpers.Txt(g, "设置", PaintHelpers.F(10f, true), Palette.Text, pr.X + 14, pr.Y + 12);
            PaintHelpers.Txt(g, "节点背景色", PaintHelpers.F(8.5f), Palette.Sub, pr.X + 14, pr.Y + 32);
            string[] groups = { "行背景", "悬停背景", "选中背景" };
            int[] cur = { node_.RowBg, node_.RowHoverBg, node_.RowSelBg };
            for (int k = 0; k < 3; k++) PaintHelpers.Txt(g, groups[k], PaintHelpers.F(9f), Palette.Text, pr.X + 14, pr.Y + 52 + k * BgGroupH - 2);
            for (int i = 0; i < bgSw_.Count; i++)
            {
                Rectangle r = bgSw_[i];
                using (SolidBrush b = new SolidBrush(RowSwatch(i % 12))) g.FillRectangle(b, r);
                bool sel = cur[i / 12] == i % 12;
                using (Pen p = new Pen(sel ? Palette.Accent : hoverBg_ == i ? Palette.Sub : Palette.Line, sel ? 2f : 1f)) g.DrawRectangle(p, r);
            }
            if (hoverBg_ >= 0 && hoverBg_ < bgSw_.Count)
            {
                string nm = SwatchNames[hoverBg_ % 12];
                float w = g.MeasureString(nm, PaintHelpers.F(9f)).Width;
                PaintHelpers.Txt(g, nm, PaintHelpers.F(9f), Palette.AccentText, pr.Right - 14 - w, pr.Y + 52 + hoverBg_ / 12 * BgGroupH - 2);
            }
            PaintHelpers.Btn(g, bgReset_, "恢复默认（跟随主题）", PaintHelpers.F(9f), false, false, Palette.Text);

            int th = (int)g.MeasureString("提示音", PaintHelpers.F(9.5f)).Height;
            PaintHelpers.Txt(g, "提示音", PaintHelpers.F(10f, true), Palette.Text, pr.X + 14, pr.Y + 228);
            PaintHelpers.Txt(g, "消息声音", PaintHelpers.F(9.5f), Palette.Text, pr.X + 14, VAlignTop(bgSndSw_.Y, bgSndSw_.Height, th));
            DrawSwitch(g, bgSndSw_, node_.Config.MsgSound, hoverSndSw_);
            DrawSoundFile(g, bgSndFile_, node_.MsgSoundFile, hoverSndFile_);
            PaintHelpers.Txt(g, "下载完成声音", PaintHelpers.F(9.5f), Palette.Text, pr.X + 14, VAlignTop(bgDoneSw_.Y, bgDoneSw_.Height, th));
            DrawSwitch(g, bgDoneSw_, node_.Config.DoneSound, hoverDoneSw_);
            DrawSoundFile(g, bgDoneFile_, node_.DoneSoundFile, hoverDoneFile_);

            PaintHelpers.Txt(g, "截图快捷键", PaintHelpers.F(9.5f), Palette.Text, pr.X + 14, VAlignTop(bgHotkeyBtn_.Y, bgHotkeyBtn_.Height, th));
            PaintHelpers.Btn(g, bgHotkeyBtn_, hotkeyCapture_ ? "按下组合键…" : node_.ShotHotkey, PaintHelpers.F(9f), hoverHotkey_, hotkeyCapture_, Palette.Text);
            PaintHelpers.Txt(g, "远程桌面许可", PaintHelpers.F(9.5f), Palette.Text, pr.X + 14, VAlignTop(bgRdSw_.Y, bgRdSw_.Height, th));
            DrawSwitch(g, bgRdSw_, node_.AllowRd, hoverRdSw_);
            PaintHelpers.Txt(g, "状态栏日志", PaintHelpers.F(9.5f), Palette.Text, pr.X + 14, VAlignTop(bgLogSw_.Y, bgLogSw_.Height, th));
            DrawSwitch(g, bgLogSw_, node_.ShowStatusLog, hoverLogSw_);
        }

        private static void DrawSoundFile(Graphics g, Rectangle r, string file, bool hover)
        {
            using (SolidBrush b = new SolidBrush(hover ? Palette.Hover : Palette.Field)) PaintHelpers.FillRound(g, b, r, 4);
            using (Pen p = new Pen(Palette.Line)) PaintHelpers.DrawRound(g, p, r, 4);
            string s = string.IsNullOrEmpty(file) ? "系统音（点击选择）" : Path.GetFileName(file);
            PaintHelpers.Txt(g, PaintHelpers.Ellipsize(g, s, PaintHelpers.F(8.5f), r.Width - 16), PaintHelpers.F(8.5f), Palette.Sub, r.X + 8, r.Y + 4);
        }

        private void ClickBgPanel(Point p)
        {
            NodeConfig cfg = node_.Config;
            for (int i = 0; i < bgSw_.Count; i++)
                if (bgSw_[i].Contains(p)) { node_.SetRowBg(i / 12, i % 12); Invalidate(); return; }
            if (bgReset_.Contains(p)) { for (int k = 0; k < 3; k++) node_.SetRowBg(k, -1); }
            else if (bgSndSw_.Contains(p)) { cfg.MsgSound = !cfg.MsgSound; Prefs.Save(cfg, cfg.DataDir); }
            else if (bgDoneSw_.Contains(p)) { cfg.DoneSound = !cfg.DoneSound; Prefs.Save(cfg, cfg.DataDir); }
            else if (bgSndFile_.Contains(p) || bgDoneFile_.Contains(p))
            {
                bool msg = bgSndFile_.Contains(p);
                try
                {
                    using (OpenFileDialog ofd = new OpenFileDialog())
                    {
                        ofd.Title = msg ? "选择消息声音（WAV）" : "选择下载完成声音（WAV）";
                        ofd.Filter = "WAV 声音|*.wav|全部文件|*.*";
                        if (ofd.ShowDialog(this) == DialogResult.OK)
                        {
                            if (msg) cfg.MsgSoundFile = ofd.FileName; else cfg.DoneSoundFile = ofd.FileName;
                            Prefs.Save(cfg, cfg.DataDir);
                            if (msg) Chime.Play(cfg.MsgSoundFile); else Chime.PlayDone(cfg.DoneSoundFile);
                        }
                    }
                }
                catch { lastLog_ = "文件对话框不可用"; }
            }
            else if (bgHotkeyBtn_.Contains(p)) hotkeyCapture_ = !hotkeyCapture_;
            else if (bgRdSw_.Contains(p)) node_.SetAllowRd(!node_.AllowRd);
            else if (bgLogSw_.Contains(p)) { cfg.ShowStatusLog = !cfg.ShowStatusLog; Prefs.Save(cfg, cfg.DataDir); }
            Invalidate();
        }

        private void DrawAboutPanel(Graphics g)
        {
            Rectangle pr = aboutPanel_;
            PanelBox(g, pr);
            g.DrawImage(AppIcon.Face(44), pr.X + 14, pr.Y + 16, 44, 44);
            PaintHelpers.Txt(g, SoftName, PaintHelpers.F(12f, true), Palette.Text, pr.X + 70, pr.Y + 16);
            PaintHelpers.Txt(g, "版本 v" + AppVersion(), PaintHelpers.F(9f), Palette.Sub, pr.X + 70, pr.Y + 42);
            Font lf = PaintHelpers.F(9.5f);
            SizeF sz = g.MeasureString(SoftSite, lf);
            aboutLink_ = new Rectangle(pr.X + 14, pr.Y + 86, (int)sz.Width + 4, (int)sz.Height + 2);
            PaintHelpers.Txt(g, SoftSite, lf, Palette.AccentText, aboutLink_.X, aboutLink_.Y);
            using (Pen p = new Pen(Palette.AccentText)) g.DrawLine(p, aboutLink_.X + 2, aboutLink_.Bottom - 2, aboutLink_.Right - 2, aboutLink_.Bottom - 2);
            PaintHelpers.Txt(g, SoftMail, lf, Palette.Sub, pr.X + 14, pr.Y + 116);
        }

        private void OpenAboutSite()
        {
            if (!ShellOpen("http://" + SoftSite)) lastLog_ = SoftSite;
        }

        // ======================================================================
        // 托盘与未读提醒
        // ======================================================================
        private void SetupTray()
        {
            try
            {
                trayIcon_ = TrayArt.Normal();
                trayIconUnread_ = TrayArt.Unread(1);
                NotifyIcon t = new NotifyIcon();
                t.Icon = trayIcon_;
                t.Text = "CowoCowo";
                ContextMenu m = new ContextMenu();
                m.MenuItems.Add("打开主窗口", delegate { ShowFromTray(); });
                m.MenuItems.Add("清空未读", delegate
                {
                    unread_.Prune(new List<string>());
                    SettleAlert("##broadcast##");
                    Invalidate();
                });
                m.MenuItems.Add("退出", delegate { exitRequested_ = true; Close(); });
                t.ContextMenu = m;
                t.DoubleClick += delegate { ShowFromTray(); };
                t.Visible = true;
                tray_ = t;
            }
            catch { tray_ = null; }
        }

        private void ShowFromTray()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            SettleAlert(chatTarget_);
        }

        private void StartAlert() { alertOn_ = true; alertPhase_ = 0; }

        /// <summary>会话被查看：清该会话未读；全部已读时托盘停止闪烁。</summary>
        private void SettleAlert(string key)
        {
            unread_.Clear(key);
            if (unread_.Total == 0)
            {
                alertOn_ = false;
                if (tray_ != null && trayIcon_ != null) try { tray_.Icon = trayIcon_; } catch { }
            }
            UpdateTrayText(unread_.Total);
        }

        private void TrayTip(string title, string text)
        {
            if (tray_ == null) return;
            try { tray_.ShowBalloonTip(3000, title.Length > 0 ? title : "新消息", text.Length > 0 ? text : "收到一条新消息", ToolTipIcon.Info); } catch { }
        }

        private void UpdateTrayText(int unread)
        {
            if (tray_ == null) return;
            string s = unread > 0 ? "CowoCowo · " + unread + " 条未读" : "CowoCowo";
            try { tray_.Text = s.Length > 63 ? s.Substring(0, 63) : s; } catch { }
        }

        private void TryCloseToTray()
        {
            if (Roster.HideToTray(tray_ != null, exitRequested_)) Hide(); else Close();
        }

        // ======================================================================
        // 远程桌面页
        // ======================================================================
        private Rectangle RdViewport()
        {
            if (rdFs_) return new Rectangle(0, 0, ClientSize.Width, ClientSize.Height);
            int top = btnStop_.Bottom + 8;
            return new Rectangle(bodyR_.X, top, bodyR_.Width, Math.Max(0, bodyR_.Bottom - top));
        }

        private Rectangle RdDest()
        {
            Rectangle vp = RdViewport();
            int fw = frame_ != null ? frame_.Width : rdFw_, fh = frame_ != null ? frame_.Height : rdFh_;
            return rdScale_ == -1 ? Rd.PeerDest(vp, fw, fh, rdSw_, rdSh_) : Rd.ScaledDest(vp, fw, fh, rdScale_);
        }

        /// <summary>画面之内且在视口之内（放大越界的画面不吃工具条的点击）。</summary>
        private bool RdHit(Rectangle dest, Point p) { return dest.Contains(p) && RdViewport().Contains(p); }

        private Rectangle RdScaleItem(int i) { return new Rectangle(rdScalePop_.X + 3, rdScalePop_.Y + 3 + i * 30, rdScalePop_.Width - 6, 30); }

        private void RdDisconnect()
        {
            if (rdTarget_.Length > 0) node_.StopFrame(rdTarget_);
            if (rdFs_) ToggleRdFs();
            rdConnected_ = false;
            rdTarget_ = string.Empty;
            rdBtnDown_ = 0;
            rdScaleOpen_ = false;
            if (frame_ != null) { frame_.Dispose(); frame_ = null; }
            rdFw_ = rdFh_ = rdSw_ = rdSh_ = rdFps_ = rdFpsPrev_ = 0;
            PositionImeHosts();
            Invalidate();
        }

        private void ToggleRdFs()
        {
            if (!rdFs_)
            {
                rdFsPrev_ = Bounds;
                rdFsState_ = WindowState;
                rdFs_ = true;
                TopMost = true;
                Rectangle sb;
                try { sb = Screen.FromControl(this).Bounds; } catch { sb = Screen.PrimaryScreen.Bounds; }
                if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
                Bounds = sb;
            }
            else
            {
                rdFs_ = false;
                TopMost = pinned_;
                Bounds = rdFsPrev_;
                WindowState = rdFsState_;
            }
            rdScaleOpen_ = false;
            ApplyWinRegion();
            ComputeLayout();
            PositionImeHosts();
            Invalidate();
        }

        private void DrawDesktop(Graphics g)
        {
            bool fs = rdFs_ && tab_ == 2;
            Rectangle vp = RdViewport();
            if (rdConnected_ && frame_ != null)
            {
                GraphicsState st = g.Save();
                g.SetClip(vp, CombineMode.Intersect);
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                g.DrawImage(frame_, RdDest());
                g.Restore(st);
            }
            else if (!fs)
            {
                string s = rdConnected_ ? "已连接，正在等待对端画面…（若长时间无画面，说明对端抓屏不可用）" : "当前未连接。";
                SizeF sz = g.MeasureString(s, PaintHelpers.F(10f));
                PaintHelpers.Txt(g, s, PaintHelpers.F(10f), Palette.Sub, vp.X + (vp.Width - sz.Width) / 2f, vp.Y + vp.Height / 2f - 20);
                if (!rdConnected_)
                {
                    const string hint = "鼠标移动 / 左键 / 右键 / 双击 / 滚轮实时回传";
                    SizeF hz = g.MeasureString(hint, PaintHelpers.F(9f));
                    PaintHelpers.Txt(g, hint, PaintHelpers.F(9f), Palette.DimText, vp.X + (vp.Width - hz.Width) / 2f, vp.Y + vp.Height / 2f + 6);
                }
            }

            if (!fs)
            {
                PaintHelpers.Btn(g, btnConnect_, "▶ 连接", PaintHelpers.F(9.5f, true), hoverBtn_ == 20, true, Palette.Text);
                PaintHelpers.Btn(g, btnStop_, "■ 断开", PaintHelpers.F(9.5f), hoverBtn_ == 21, false, Palette.Red, rdConnected_);
            }
            else
            {
                using (SolidBrush b = new SolidBrush(Color.FromArgb(hoverBtn_ == 21 ? 220 : 160, 30, 30, 30))) PaintHelpers.FillRound(g, b, btnStop_, 5);
                SizeF sz = g.MeasureString("■ 断开", PaintHelpers.F(9.5f));
                PaintHelpers.Txt(g, "■ 断开", PaintHelpers.F(9.5f), Color.White, btnStop_.X + (btnStop_.Width - sz.Width) / 2f, btnStop_.Y + (btnStop_.Height - sz.Height) / 2f);
            }
            DrawRdIcon(g, rdScaleR_, false, hoverBtn_ == 22 || rdScaleOpen_, fs);
            DrawRdIcon(g, rdFsR_, true, hoverBtn_ == 23, fs);

            if (!fs)
            {
                int sx = rdFsR_.Right + 14;
                PaintHelpers.Txt(g, rdConnected_ ? "● 已连接" : "○ 未连接", PaintHelpers.F(9.5f, true), rdConnected_ ? Palette.Green : Palette.Sub, sx, btnStop_.Y + 5);
                if (rdConnected_ && rdSw_ > 0)
                {
                    int si = Array.IndexOf(RdScales, rdScale_);
                    string stat = "对端 " + rdSw_ + "×" + rdSh_ + " · 帧 " + rdFw_ + "×" + rdFh_ + " · " + rdFps_ + " fps · 帧 " + frames_
                        + " · 显示 " + (si >= 0 ? RdScaleNames[si] : rdScale_ + "%") + " · 键鼠直通";
                    PaintHelpers.Txt(g, PaintHelpers.Ellipsize(g, stat, PaintHelpers.F(8.5f), bodyR_.Right - sx - 100), PaintHelpers.F(8.5f), Palette.Sub, sx + 78, btnStop_.Y + 6);
                }
            }

            if (rdScaleOpen_)
            {
                PanelBox(g, rdScalePop_);
                for (int i = 0; i < RdScaleNames.Length; i++)
                {
                    Rectangle r = RdScaleItem(i);
                    if (hoverScale_ == i) using (SolidBrush b = new SolidBrush(Palette.Hover)) PaintHelpers.FillRound(g, b, r, 4);
                    bool on = RdScales[i] == rdScale_;
                    PaintHelpers.Txt(g, (on ? "✓ " : "    ") + RdScaleNames[i], PaintHelpers.F(9f, on), on ? Palette.AccentText : Palette.Text, r.X + 8, r.Y + 7);
                }
            }
        }

        // 分辨率图标（四角框）/ 全屏图标（四角外扩箭头）
        private static void DrawRdIcon(Graphics g, Rectangle r, bool full, bool hover, bool dark)
        {
            if (dark || hover)
                using (SolidBrush b = new SolidBrush(dark ? Color.FromArgb(hover ? 220 : 160, 30, 30, 30) : Palette.Hover)) PaintHelpers.FillRound(g, b, r, 5);
            using (Pen p = new Pen(dark ? Color.White : Palette.Sub, 1.4f))
            {
                int x = r.X + 8, y = r.Y + 8, w = r.Width - 16, h = r.Height - 16;
                if (!full) { g.DrawRectangle(p, x, y + 2, w, h - 4); g.DrawLine(p, x + 3, y + h / 2, x + w - 3, y + h / 2); }
                else
                {
                    g.DrawLines(p, new Point[] { new Point(x, y + 4), new Point(x, y), new Point(x + 4, y) });
                    g.DrawLines(p, new Point[] { new Point(x + w - 4, y), new Point(x + w, y), new Point(x + w, y + 4) });
                    g.DrawLines(p, new Point[] { new Point(x, y + h - 4), new Point(x, y + h), new Point(x + 4, y + h) });
                    g.DrawLines(p, new Point[] { new Point(x + w - 4, y + h), new Point(x + w, y + h), new Point(x + w, y + h - 4) });
                }
            }
        }

        // ======================================================================
        // 共享页
        // ======================================================================
        /// <summary>「操作」列的两个按钮：本机共享 = 权限 / 移除；对端共享 = 浏览 / 上传（权限不允许则为空）。</summary>
        private void ShareRowOps(int rowTop, bool owner, int perm, out Rectangle b0, out string t0, out Rectangle b1, out string t1)
        {
            int lx = bodyR_.Left + 16, cw = bodyR_.Width - 32;
            int x = lx + ColX(cw, colWFolder_)[colWFolder_.Length];
            b0 = new Rectangle(x + 4, rowTop + 8, 66, 28);
            b1 = new Rectangle(x + 76, rowTop + 8, 66, 28);
            if (owner) { t0 = SharePerm.Name(perm); t1 = "移除"; }
            else
            {
                t0 = SharePerm.CanBrowse(perm) ? "浏览" : string.Empty;
                t1 = SharePerm.CanPut(perm) ? "上传" : string.Empty;
            }
        }

        private void ShowSharePermMenu(Point p, ShareItem s)
        {
            string[] tips = { "（可浏览与下载）", "（可浏览、下载与上传）", "（仅可上传写入）" };
            ContextMenu cm = new ContextMenu();
            for (int k = 0; k < 3; k++)
            {
                int perm = k;
                MenuItem mi = new MenuItem(SharePerm.Name(perm) + tips[perm], delegate
                {
                    node_.SetSharePerm(s.Id, perm);
                    lastLog_ = "已将共享 " + s.Name + " 设为" + SharePerm.Name(perm);
                    Invalidate();
                });
                mi.Checked = s.Perm == perm;
                cm.MenuItems.Add(mi);
            }
            cm.Show(this, p);
        }

        private void ShareFolder()
        {
            try
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "选择要共享的文件夹";
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        ShareItem s = node_.AddShare(dlg.SelectedPath, SharePerm.Ro);
                        lastLog_ = s != null ? "已共享文件夹: " + s.Name + "（默认只读，可在行内修改权限）" : "共享失败（目录无效或已共享）";
                    }
                }
            }
            catch { lastLog_ = "文件夹对话框不可用"; }
            Invalidate();
        }

        private void Share()
        {
            try
            {
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Title = "选择要共享的文件";
                    if (ofd.ShowDialog(this) == DialogResult.OK) node_.ShareFile(ofd.FileName);
                }
            }
            catch { lastLog_ = "文件对话框不可用，可用 --cli 的 /put 命令共享"; }
            Invalidate();
        }

        private void PickUpload(ShareItem s)
        {
            try
            {
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Title = "选择要上传到 " + s.Name + " 的文件";
                    if (ofd.ShowDialog(this) == DialogResult.OK) node_.UploadToShare(s.OwnerId, s.Id, ofd.FileName);
                }
            }
            catch { lastLog_ = "文件对话框不可用"; }
            Invalidate();
        }

        /// <summary>共享文件下载：先问保存位置，完成后由 MoveSavedChatFile 从 downloads 移过去。</summary>
        private void StartFileDownload(FileMeta m)
        {
            string dest = PromptSavePath(m.Name);
            if (dest == null) { lastLog_ = "已取消，未开始下载: " + m.Name; Invalidate(); return; }
            saveDest_[m.Fid] = dest;
            saveName_[m.Fid] = Crypto.SafeName(m.Name);
            SaveSaveDests();
            node_.RequestDownload(m.Fid);
            lastLog_ = "保存到 " + dest + "（下载中）";
            Invalidate();
        }

        private void StartShareDownload(ShareItem s, string rel, long size, string name)
        {
            string dest = PromptSavePath(name);
            if (dest == null) { lastLog_ = "已取消，未开始下载: " + name; Invalidate(); return; }
            string key = PeerNode.ShareKey(s.Id, rel);
            saveDest_[key] = dest;
            saveName_[key] = Crypto.SafeName(name);
            SaveSaveDests();
            lastLog_ = node_.DownloadFromShare(s.OwnerId, s.Id, rel, size, name)
                ? "保存到 " + dest + "（下载中）: " + name : "该文件正在下载中或无法下载: " + name;
            Invalidate();
        }

        // ======================================================================
        // 截图：钉屏与长截图提示
        // ======================================================================
        public void ShotPin(Bitmap shot, ShotOverlay ov, Rectangle screenRect)
        {
            ov.CloseSelf(); shotOverlay_ = null; Show(); RestoreAfterShot();
            try
            {
                new PinWindow(shot, screenRect).Show();
                lastLog_ = "截图已钉在屏幕上（拖动移动 · 双击关闭）";
            }
            catch (Exception ex) { shot.Dispose(); lastLog_ = "钉屏失败: " + ex.Message; }
            Invalidate();
        }

        public void NoteLongShotManual()
        {
            lastLog_ = "长截图：请手动向下滚动窗口，再点工具条「长截图」抓一屏，重复拼接；点发送完成";
            Invalidate();
        }

        /// <summary>钉在屏幕上的截图：无边框置顶，拖动移动，双击或 Esc 关闭。</summary>
        private class PinWindow : Form
        {
            readonly Bitmap shot_;
            Point at_;
            bool drag_;

            public PinWindow(Bitmap shot, Rectangle bounds)
            {
                shot_ = shot;
                Text = "截图钉屏";
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                ShowInTaskbar = false;
                TopMost = true;
                KeyPreview = true;
                DoubleBuffered = true;
                Bounds = bounds;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.DrawImage(shot_, ClientRectangle);
                using (Pen p = new Pen(Palette.Accent)) e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            }

            protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) { drag_ = true; at_ = e.Location; } }
            protected override void OnMouseUp(MouseEventArgs e) { drag_ = false; }
            protected override void OnMouseMove(MouseEventArgs e) { if (drag_) Location = new Point(Left + e.X - at_.X, Top + e.Y - at_.Y); }
            protected override void OnDoubleClick(EventArgs e) { Close(); }
            protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); }
            protected override void OnFormClosed(FormClosedEventArgs e) { shot_.Dispose(); base.OnFormClosed(e); }
        }

        // ======================================================================
        // 窗体事件：悬停、拖动窗口 / 边缘 / 列宽 / 查看器、远端鼠标移动、尺寸、首次显示、关闭
        // ======================================================================
        protected override void OnMouseMove(MouseEventArgs e)
        {
            Point p = e.Location;
            if (dragging_) { Point c = Cursor.Position; Location = new Point(locAt_.X + c.X - dragAt_.X, locAt_.Y + c.Y - dragAt_.Y); return; }
            if (resizeDir_ != 0) { ResizeTo(); return; }
            if (colDrag_ >= 0)
            {
                int cw = bodyR_.Width - 32, want = ColDragWant(colDragW_, colDragAt_, p.X);
                if (colDrag_ < 100) colWFolder_[colDrag_] = ClampColW(cw, colWFolder_, colDrag_, want, MinFolderCol[colDrag_]);
                else colWFile_[colDrag_ - 100] = ClampColW(cw, colWFile_, colDrag_ - 100, want, MinFileCol[colDrag_ - 100]);
                Invalidate();
                return;
            }
            if (viewerDragging_)
            {
                viewerPanX_ = viewerPanAtX_ + p.X - viewerDragAt_.X;
                viewerPanY_ = viewerPanAtY_ + p.Y - viewerDragAt_.Y;
                Invalidate();
                return;
            }
            if (tab_ == 2 && rdConnected_ && frame_ != null && rdSw_ > 0 && rdTarget_.Length > 0 && !viewerOpen_ && Crypto.Now() - rdMoveMs_ >= 40)
            {
                Rectangle dest = RdDest();
                if (RdHit(dest, p))
                {
                    rdMoveMs_ = Crypto.Now();
                    Point rp = Rd.ToRemote(p, dest, frame_.Width, frame_.Height, rdSw_, rdSh_);
                    node_.SendInput(rdTarget_, rp.X, rp.Y, 0, 0);
                }
            }
            string before = HoverState();
            UpdateHover(p);
            hoverEdge_ = EdgeDir(p);
            Cursor want2 = hoverEdge_ != 0 ? EdgeCursor(hoverEdge_) : (tab_ == 1 && SepHit(p) >= 0 ? Cursors.VSplit : Cursors.Default);
            if (Cursor != want2) Cursor = want2;
            if (HoverState() != before) Invalidate();
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            string before = HoverState();
            UpdateHover(new Point(-10000, -10000));
            if (HoverState() != before) Invalidate();
            base.OnMouseLeave(e);
        }

        private string HoverState()
        {
            return hoverPeer_ + "," + hoverTab_ + "," + hoverWin_ + "," + hoverBtn_ + "," + hoverTool_ + "," + hoverBg_ + "," + hoverAvatar_ + ","
                + hoverScale_ + "," + hoverRow_ + "," + hoverHdrFolder_ + "," + hoverHdrFile_ + "," + hoverBrowse_ + "," + hoverViewer_ + ","
                + viewerMenuHover_ + "," + hoverEmoji_ + "," + hoverFold_ + hoverNic_ + hoverSend_ + hoverShotHide_ + hoverRdSw_ + hoverLogSw_
                + hoverSndSw_ + hoverDoneSw_ + hoverSndFile_ + hoverDoneFile_ + hoverHotkey_;
        }

        private static int Hit(List<Rectangle> rs, Point p)
        {
            for (int i = 0; i < rs.Count; i++) if (rs[i].Contains(p)) return i;
            return -1;
        }

        private void UpdateHover(Point p)
        {
            bool fs = rdFs_ && tab_ == 2;
            bool panel = (avatarOpen_ && avatarPanel_.Contains(p)) || (bgOpen_ && bgPanel_.Contains(p)) || (aboutOpen_ && aboutPanel_.Contains(p));
            hoverFold_ = !fs && foldR_.Contains(p);
            hoverNic_ = !fs && nicR_.Contains(p);
            hoverWin_ = fs ? -1 : winPinR_.Contains(p) ? 3 : winR0_.Contains(p) ? 0 : winR1_.Contains(p) ? 1 : winR2_.Contains(p) ? 2 : -1;
            hoverTab_ = fs ? -1 : tabR0_.Contains(p) ? 0 : tabR1_.Contains(p) ? 1 : tabR2_.Contains(p) ? 2 : -1;
            hoverTool_ = fs || sideCollapsed_ ? -1 : toolUser_.Contains(p) ? 0 : toolGear_.Contains(p) ? 1 : toolAbout_.Contains(p) ? 2 : -1;
            hoverAvatar_ = avatarOpen_ ? Hit(avatarSw_, p) : -1;
            hoverBg_ = bgOpen_ ? Hit(bgSw_, p) : -1;
            hoverSndSw_ = bgOpen_ && bgSndSw_.Contains(p);
            hoverDoneSw_ = bgOpen_ && bgDoneSw_.Contains(p);
            hoverSndFile_ = bgOpen_ && bgSndFile_.Contains(p);
            hoverDoneFile_ = bgOpen_ && bgDoneFile_.Contains(p);
            hoverHotkey_ = bgOpen_ && bgHotkeyBtn_.Contains(p);
            hoverRdSw_ = bgOpen_ && bgRdSw_.Contains(p);
            hoverLogSw_ = bgOpen_ && bgLogSw_.Contains(p);

            Rectangle pl = PeerListRect();
            hoverPeer_ = -1;
            if (!fs && !panel && pl.Contains(p))
            {
                int idx = (p.Y - pl.Y + scrollPeers_) / PeerRowH();
                if (idx >= 0 && idx < SessionList().Count) hoverPeer_ = idx;
            }

            hoverViewer_ = -1; viewerMenuHover_ = -1;
            if (viewerOpen_)
            {
                hoverViewer_ = viewerCloseR_.Contains(p) ? 100 : Hit(viewerToolR_, p) + 1;
                if (viewerMore_) viewerMenuHover_ = Hit(viewerMenuItemR_, p);
            }

            // 截图菜单在图标悬停时展开：指针仍在图标或菜单上就保持
            bool keepShot = hoverBtn_ == 3 && tab_ == 0 && !viewerOpen_ && ShotMenuRect().Contains(p);
            hoverBtn_ = -1; hoverSend_ = false; hoverEmoji_ = -1; hoverRow_ = -1; hoverHdrFolder_ = -1; hoverHdrFile_ = -1;
            hoverBrowse_ = -1; hoverScale_ = -1;
            if (tab_ == 0 && !viewerOpen_ && !panel)
            {
                hoverBtn_ = keepShot ? 3 : Hit(iconBtns_, p);
                hoverSend_ = btnSend_.Contains(p);
                if (emojiOpen_) hoverEmoji_ = Hit(emojiCells_, p);
            }
            else if (tab_ == 1 && !viewerOpen_ && !panel)
            {
                if (browseOpen_ && browseRect_.Contains(p)) hoverBrowse_ = BrowseHit(p);
                else
                {
                    hoverBtn_ = btnAddFolder_.Contains(p) ? 13 : btnAddFile_.Contains(p) ? 14 : -1;
                    hoverRow_ = ShareListHit(p);
                    hoverHdrFolder_ = Hit(hdrFolderR_, p);
                    hoverHdrFile_ = Hit(hdrFileR_, p);
                }
            }
            else if (tab_ == 2 && !viewerOpen_ && !panel)
            {
                if (rdScaleOpen_) hoverScale_ = rdScalePop_.Contains(p) ? (p.Y - rdScalePop_.Y - 3) / 30 : -1;
                if (hoverScale_ >= RdScaleNames.Length) hoverScale_ = -1;
                hoverBtn_ = !fs && btnConnect_.Contains(p) ? 20 : btnStop_.Contains(p) ? 21 : rdScaleR_.Contains(p) ? 22 : rdFsR_.Contains(p) ? 23 : -1;
            }
            hoverShotHide_ = hoverBtn_ == 3 && ShotHideRect().Contains(p);
        }

        /// <summary>浏览面板的行命中：-2 返回上级，i 为条目，-1 未命中（与 ClickBrowse 同一几何）。</summary>
        private int BrowseHit(Point p)
        {
            Rectangle li = new Rectangle(browseRect_.X + 12, browseRect_.Y + 46, browseRect_.Width - 24, browseRect_.Height - 46 - 26);
            if (!li.Contains(p)) return -1;
            int iy = li.Top;
            if (browsePath_.Length > 0)
            {
                if (p.Y < iy + 30) return -2;
                iy += 30;
            }
            int i = (p.Y - iy) / 30;
            return i >= 0 && i < browseItems_.Count ? i : -1;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            lastState_ = WindowState;
            if (lastState_ == FormWindowState.Minimized) return;
            ComputeLayout();
            ApplyWinRegion();
            if (layered_) EnsureSurface();
            if (emojiOpen_) ComputeEmojiPanel();
            if (browseOpen_) ComputeBrowsePanel();
            Invalidate();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            TryEnableLayered();
            WinHotkey.Register(Handle, node_.ShotHotkey);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing && Roster.HideToTray(tray_ != null, exitRequested_))
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
            if (e.Cancel) return;
            timer_.Stop();
            if (tray_ != null) { tray_.Visible = false; tray_.Dispose(); tray_ = null; }
            node_.Stop();
        }
    }
}
