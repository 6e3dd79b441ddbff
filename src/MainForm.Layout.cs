using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Ls {
  // Borderless main window:
  // left - profile card + online peers
  // right - topbar + chat timeline + composer.
  public partial class MainForm : Form {
    // ---------- per-pixel alpha host ----------
    // The backdrop is rendered to an in-memory bitmap and pushed with
    // UpdateLayeredWindow, giving the window per-pixel alpha.
    // Failure anywhere returns false.
    private bool PushSurface() {
      if (surf_ == null || !IsHandleCreated) return false;
      IntPtr screen = IntPtr.Zero, mem = IntPtr.Zero, dib = IntPtr.Zero, old = IntPtr.Zero;
      try {
        screen = GetDC(IntPtr.Zero);
        if (screen == IntPtr.Zero) return false;
        mem = CreateCompatibleDC(screen);
        if (mem == IntPtr.Zero) return false;
        dib = surf_.GetHbitmap(Color.FromArgb(0));
        old = SelectObject(mem, dib);
        LSize size = new LSize(surf_.Width, surf_.Height);
        Point loc = PointToScreen(Point.Empty);
        LPoint dst = new LPoint(loc.X, loc.Y);
        LPoint src = new LPoint(0, 0);
        LBlend blend = new LBlend();
        blend.Op = 0;     // AC_SRC_OVER
        blend.Flags = 0;
        blend.Alpha = 255;
        blend.Format = 1; // AC_SRC_ALPHA
        return UpdateLayeredWindow(Handle, screen, ref dst, ref size, mem, ref src, 0, ref blend, 2);
      } catch {
        return false;
      } finally {
        try { if (old != IntPtr.Zero) SelectObject(mem, old); } catch {}
        try { if (dib != IntPtr.Zero) DeleteObject(dib); } catch {}
        try { if (mem != IntPtr.Zero) DeleteDC(mem); } catch {}
        try { if (screen != IntPtr.Zero) ReleaseDC(IntPtr.Zero, screen); } catch {}
      }
    }

    // Full compose into surf_; the outer corners are stamped unless maximized.
    private void PaintSurface() {
      using (Graphics g = Graphics.FromImage(surf_)) PaintAll(g);
      if (!IsMaximized()) StampCorners(surf_, surf_.Width, surf_.Height, WinR);
    }

    // Sanity gate: a composed-but-empty surface must NEVER be pushed (that
    // would give a wholly transparent window).
    // Reject surfaces that are tiny, undrawn (center pixel transparent), or
    // whose top-left corner is not transparent.
    private bool SurfaceSane() {
      if (surf_ == null || surf_.Width < 40 || surf_.Height < 40) return false;
      if (surf_.GetPixel(surf_.Width / 2, surf_.Height / 2).A < 250) return false;
      if (!IsMaximized()) { if (surf_.GetPixel(0, 0).A != 0) return false; }
      return true;
    }

    // Enable the per-pixel alpha host. Idempotent; attempted only when the
    // host opts in. Installation is composed-then-push: surface first, then
    // the window style, then an UpdateLayeredWindow push. Any failure falls
    // back to the windowed renderer.
    private void TryEnableLayered() {
      if (!wantLayered_) return;
      if (layered_) return;
      if (!IsHandleCreated) return;
      // COWO_NO_LAYERED=1 keeps the windowed renderer.
      if (Environment.GetEnvironmentVariable("COWO_NO_LAYERED") == "1") return;
      try {
        EnsureSurface();
        if (surf_ == null) return;
        layered_ = true;
        // Compose into the surface BEFORE touching the window (render gate).
        try { PaintSurface(); } catch { AbortLayered(); return; }
        if (!SurfaceSane()) { AbortLayered(); return; }
        SetLayeredStyle(true);
        if (!PushSurface()) { AbortLayered(); return; }
        ApplyWinRegion();                // drops user32 Region
        Invalidate();
      } catch {
        AbortLayered();
      }
    }

    // Single undo path: back to the windowed renderer.
    private void AbortLayered() {
      layered_ = false;
      SetLayeredStyle(false);
      if (surf_ != null) { surf_.Dispose(); surf_ = null; }
      ApplyWinRegion();
      if (IsHandleCreated) Invalidate();
    }

    // Debug/QA: render the current frame and save it as PNG so the alpha
    // edge can be verified by pixel analysis. Does not touch the live UI.
    private void DumpAlpha(string path) {
      try {
        using (Bitmap bmp = new Bitmap(ClientSize.Width, ClientSize.Height,
                 System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
          using (Graphics g = Graphics.FromImage(bmp)) {
            bool prev = layered_;
            layered_ = true;
            PaintAll(g);
            layered_ = prev;
            if (!IsMaximized()) StampCorners(bmp, bmp.Width, bmp.Height, WinR);
          }
          bmp.Save(path, ImageFormat.Png);
        }
      } catch {}
    }

    private void ApplyWinRegion() {
      // Layered mode: NO user32 Region - the shape comes from source alpha.
      if (layered_) {
        if (winRegion_ != null) {
          winRegion_ = null;
          Region = null;
        }
        return;
      }
      Rectangle full = new Rectangle(0, 0, ClientSize.Width, ClientSize.Height);
      bool round = !IsMaximized() && !rdFs_ && full.Width >= 20 && full.Height >= 20;
      Region next = round ? PaintHelpers.RoundRegion(full, WinR) : null;
      Region old = winRegion_;
      winRegion_ = next;
      Region = next;
      if (old != null) old.Dispose();
    }

    // Reload peers, files and shares from the node; drop a browsed share or
    // private chat target that no longer exists and prune unread counters.
    private void RefreshData() {
      peers_ = node_.Peers();
      files_ = node_.Files.List();
      shares_ = node_.AllShares();
      if (browseOpen_ && browseShare_ != null) {
        bool keep = false;
        for (int i = 0; i < shares_.Count; i++) if (shares_[i].Id == browseShare_.Id) { keep = true; break; }
        if (!keep) browseOpen_ = false;
      }
      if (!Conv.IsBroadcast(chatTarget_) && chatTarget_ != node_.Id) {
        bool has = false;
        for (int i = 0; i < peers_.Count; i++) if (peers_[i].Id == chatTarget_) { has = true; break; }
        if (!has) { chatTarget_ = "##broadcast##"; selPeer_ = 0; }
      }
      if (chatTarget_ == node_.Id) { chatTarget_ = "##broadcast##"; selPeer_ = 0; }
      List<string> alive = new List<string>();
      for (int i = 0; i < peers_.Count; i++) alive.Add(peers_[i].Id);
      unread_.Prune(alive);
    }

    // ---------------- layout ----------------
    private void ComputeLayout() {
      int W = ClientSize.Width, H = ClientSize.Height;
      if (rdFs_ && tab_ == 2) {
        int rm = 12;
        int rx = W - 14;
        rdFsR_ = new Rectangle(rx - 28, rm, 28, 28);
        rx = rx - 36;
        rdScaleR_ = new Rectangle(rx - 28, rm, 28, 28);
        rx = rx - 36;
        btnStop_ = new Rectangle(rx - 74, rm + 1, 74, 28);
        btnConnect_ = new Rectangle(-400, -400, 1, 1);
        inputR_ = msgR_ = searchR_ = new Rectangle(-400, -400, 1, 1);
        rdScalePop_ = new Rectangle(rdScaleR_.X - 44, rdScaleR_.Bottom + 8, 132, RdScaleNames.Length * 30 + 6);
        PositionImeHosts();
        return;
      }
      foldR_ = new Rectangle(8, 4, 20, 20);
      titleR_ = new Rectangle(0, 0, W, TitleH);
      sideR_ = new Rectangle(0, TitleH, sideW_, H - TitleH - StatusH);
      statusR_ = new Rectangle(0, H - StatusH, W, StatusH);
      nicR_ = new Rectangle(76, statusR_.Top + 4, 96, 22);
      contentR_ = new Rectangle(sideW_, TitleH, W - sideW_, H - TitleH - StatusH);
      headR_ = new Rectangle(sideW_, TitleH, W - sideW_, HeadH);
      bodyR_ = new Rectangle(sideW_, TitleH + HeadH, W - sideW_, H - TitleH - HeadH - StatusH);
      searchR_ = new Rectangle(14, TitleH + 96, sideW_ - 28, 32);
      tabR2_ = new Rectangle(W - 18 - 40, TitleH + 12, 40, 28);
      tabR1_ = new Rectangle(tabR2_.Left - 6 - 40, TitleH + 12, 40, 28);
      tabR0_ = new Rectangle(tabR1_.Left - 6 - 40, TitleH + 12, 40, 28);
      avatarPanel_ = new Rectangle(8, TitleH + 98, 244, 262);
      nickField_ = new Rectangle(avatarPanel_.X + 14, avatarPanel_.Y + 62, avatarPanel_.Width - 28, 26);
      avatarSw_.Clear();
      int aox = avatarPanel_.X + 14, aoy = avatarPanel_.Y + 100;
      for (int i = 0; i < PaintHelpers.AvatarColors.Length; i++)
        avatarSw_.Add(new Rectangle(aox + (i % 6) * 36, aoy + (i / 6) * 36, 28, 28));
      avatarShape_.Clear();
      int shop = aoy + 72 + 14;
      avatarShape_.Add(new Rectangle(aox, shop, 100, 28));
      avatarShape_.Add(new Rectangle(aox + 110, shop, 100, 28));
      avatarPick_ = new Rectangle(aox, shop + 38, 100, 28);
      avatarReset_ = new Rectangle(aox + 110, shop + 38, 100, 28);
      toolAbout_ = new Rectangle(sideW_ - 44, TitleH + 62, 30, 26);
      toolGear_ = new Rectangle(toolAbout_.Left - 34, TitleH + 62, 30, 26);
      toolUser_ = new Rectangle(toolGear_.Left - 34, TitleH + 62, 30, 26);
      aboutPanel_ = new Rectangle(8, TitleH + 98, 244, 196);
      // Preferences panel — accordion under toolGear_, below avatarPanel_.
      bgPanel_ = new Rectangle(8, TitleH + 98, 244, 508);
      bgSw_.Clear();
      // Preset swatches in rows of 12; the strip starts below the header.
      int bsx = bgPanel_.X + 14, swSz = 16, stepX = 18, cols = 12;
      for (int i = 0; i < BgSwatches; i++) {
        int sy = bgPanel_.Y + 52 + (i / cols) * BgGroupH + 16;
        bgSw_.Add(new Rectangle(bsx + (i % cols) * stepX, sy, swSz, swSz));
      }
      bgReset_ = new Rectangle(bgPanel_.X + 14, bgPanel_.Y + 186, bgPanel_.Width - 28, 28);
      bgSndSw_ = new Rectangle(bgPanel_.Right - 58, bgPanel_.Y + 258, 44, 22);
      bgSndFile_ = new Rectangle(bgPanel_.X + 14, bgPanel_.Y + 284, bgPanel_.Width - 28, 22);
      bgDoneSw_ = new Rectangle(bgPanel_.Right - 58, bgPanel_.Y + 310, 44, 22);
      bgDoneFile_ = new Rectangle(bgPanel_.X + 14, bgPanel_.Y + 336, bgPanel_.Width - 28, 22);
      bgHotkeyBtn_ = new Rectangle(bgPanel_.Right - 128, bgPanel_.Y + 375, 114, 22);
      bgRdSw_ = new Rectangle(bgPanel_.Right - 58, bgPanel_.Y + 413, 44, 22);
      bgLogSw_ = new Rectangle(bgPanel_.Right - 58, bgPanel_.Y + 451, 44, 22);
      winR2_ = new Rectangle(W - 14 - 30, 4, 30, 20);
      winR1_ = new Rectangle(winR2_.Left - 32, 4, 30, 20);
      winR0_ = new Rectangle(winR1_.Left - 32, 4, 30, 20);
      winPinR_ = new Rectangle(winR0_.Left - 32, 4, 30, 20);
      int bx = bodyR_.Left + 16, bw = bodyR_.Width - 32;
      // composer has a fixed height of 100px.
      int composerH = 100;
      // The composer's bottom margin equals the window radius.
      int cComposerBottom = WinR;
      inputR_ = new Rectangle(bx, bodyR_.Bottom - cComposerBottom - composerH, bw, composerH);
      sendR_ = new Rectangle(inputR_.Right - 10 - 88, inputR_.Bottom - 32, 88, 28);
      msgR_ = new Rectangle(bx, bodyR_.Top + 8, bw, inputR_.Top - 8 - (bodyR_.Top + 8));
      iconBtns_.Clear();
      int ix = inputR_.X + 8, iy = inputR_.Bottom - 32;
      for (int i = 0; i < iconTips_.Length; i++) {
        iconBtns_.Add(new Rectangle(ix, iy, 28, 28));
        ix += 32;
      }
      btnConnect_ = new Rectangle(bx + 6, bodyR_.Top + 8, 130, 28);
      btnStop_ = new Rectangle(bx + 144, bodyR_.Top + 8, 74, 28);
      rdScaleR_ = new Rectangle(btnStop_.Right + 12, btnStop_.Top, 28, 28);
      rdFsR_ = new Rectangle(rdScaleR_.Right + 8, btnStop_.Top, 28, 28);
      rdScalePop_ = new Rectangle(rdScaleR_.X - 44, rdScaleR_.Bottom + 8, 132, RdScaleNames.Length * 30 + 6);
      btnSend_ = sendR_;
      if (emojiOpen_) ComputeEmojiPanel();
      PositionImeHosts();
    }

    // ---------------- input hosts ----------------
    private void InitImeHosts() {
      inputHost_ = new ImeTextBox();
      inputHost_.BorderStyle = BorderStyle.None;
      inputHost_.BackColor = Palette.Field;
      inputHost_.ForeColor = Palette.Text;
      inputHost_.Font = PaintHelpers.F(10.5f);
      inputHost_.Multiline = true;
      inputHost_.WordWrap = true;
      inputHost_.AcceptsReturn = false;
      inputHost_.ScrollBars = ScrollBars.None;
      inputHost_.TabStop = false;
      inputHost_.TextChanged += delegate { HostTextChanged(false); };
      inputHost_.KeyDown += delegate(object s, KeyEventArgs e) { HostKeyDown(false, e); };
      inputHost_.Enter += delegate {
        inputFocus_ = true; searching_ = false; emojiOpen_ = false;
        caretOn_ = true; caretPhase_ = 0; PositionImeHosts(); Invalidate();
      };
      inputHost_.Leave += delegate {
        Control f = ActiveControl;
        if (f != inputHost_ && f != searchHost_) { inputFocus_ = false; caretOn_ = false; PositionImeHosts(); Invalidate(); }
      };
      // Backspace deletes an emoji chip as one unit.
      inputHost_.BackspaceText = EmojiArt.Backspace;
      inputHost_.Composition = delegate(IntPtr h) { PositionIme(h, false); };
      Controls.Add(inputHost_);

      searchHost_ = new ImeTextBox();
      searchHost_.BorderStyle = BorderStyle.None;
      searchHost_.BackColor = Palette.Field;
      searchHost_.ForeColor = Palette.Text;
      searchHost_.Font = PaintHelpers.F(9.5f);
      searchHost_.Multiline = false;
      searchHost_.TabStop = false;
      searchHost_.TextChanged += delegate { HostTextChanged(true); };
      searchHost_.KeyDown += delegate(object s, KeyEventArgs e) { HostKeyDown(true, e); };
      searchHost_.Enter += delegate {
        searching_ = true; inputFocus_ = false;
        caretOn_ = true; caretPhase_ = 0; PositionImeHosts(); Invalidate();
      };
      searchHost_.Leave += delegate {
        Control f = ActiveControl;
        if (f != inputHost_ && f != searchHost_) { searching_ = false; caretOn_ = false; PositionImeHosts(); Invalidate(); }
      };
      searchHost_.BackspaceText = EmojiArt.Backspace;
      searchHost_.Composition = delegate(IntPtr h) { PositionIme(h, true); };
      Controls.Add(searchHost_);

      nickHost_ = new ImeTextBox();
      nickHost_.BorderStyle = BorderStyle.None;
      nickHost_.BackColor = Palette.Field;
      nickHost_.ForeColor = Palette.Text;
      nickHost_.Font = PaintHelpers.F(9.5f);
      nickHost_.Multiline = false;
      nickHost_.TabStop = false;
      nickHost_.TextChanged += delegate { if (!syncingHost_) Invalidate(); };
      nickHost_.KeyDown += delegate(object s, KeyEventArgs e) {
        if (e.KeyCode == Keys.Return) { CommitNick(); e.SuppressKeyPress = true; }
        else if (e.KeyCode == Keys.Escape) {
          syncingHost_ = true; nickHost_.Text = node_.Nick; syncingHost_ = false;
          Invalidate(); e.SuppressKeyPress = true;
        }
      };
      nickHost_.Leave += delegate { if (avatarOpen_) CommitNick(); PositionImeHosts(); Invalidate(); };
      nickHost_.BackspaceText = EmojiArt.Backspace;
      nickHost_.Composition = delegate(IntPtr h) { PositionIme(h, false); };
      Controls.Add(nickHost_);

      PositionImeHosts();
    }

    // Avatar-panel nickname is committed onto the node (a direct display set -
    // never the conversation/chatTarget, so the chat input stays untouched).
    // Cleaned via NodeConfig.CleanNick before use.
    private void CommitNick() {
      if (nickHost_ == null) return;
      string v = NodeConfig.CleanNick(nickHost_.Text);
      if (v != nickHost_.Text) { syncingHost_ = true; nickHost_.Text = v; syncingHost_ = false; }
      if (v == node_.Nick) return;
      node_.SetNick(v);
      Invalidate();
    }

    // Place the native edit controls over the panel they serve, or park them
    // off-screen when hidden.
    private void PositionImeHosts() {
      if (inputHost_ == null || searchHost_ == null) return;
      try {
        if (tab_ == 0 && inputFocus_ && !emojiOpen_ && !viewerOpen_) {
          inputHost_.Bounds = new Rectangle(inputR_.X + 9, inputR_.Y + 5,
            Math.Max(40, inputR_.Width - 22), Math.Max(20, inputR_.Height - 40));
        } else if (tab_ == 2 && rdConnected_ && !viewerOpen_) {
          // Remote desktop mode: the hidden host sits inside the body so it
          // keeps receiving keys and IME input for the remote machine.
          inputHost_.Bounds = new Rectangle(bodyR_.Right - 280, bodyR_.Bottom - 22, 260, 16);
        } else inputHost_.Bounds = new Rectangle(-400, -400, 1, 1);

        if (!sideCollapsed_ && searching_ && !viewerOpen_) {
          searchHost_.Bounds = new Rectangle(searchR_.X + 29, searchR_.Y + 5, Math.Max(40, searchR_.Width - 37), searchR_.Height - 10);
        } else searchHost_.Bounds = new Rectangle(-400, -400, 1, 1);

        if (nickHost_ != null) {
          if (avatarOpen_ && nickField_.Width > 0)
            nickHost_.Bounds = new Rectangle(nickField_.X + 48, nickField_.Y + 5, Math.Max(40, nickField_.Width - 58), nickField_.Height - 10);
          else nickHost_.Bounds = new Rectangle(-400, -400, 1, 1);
        }
      } catch {}
    }

    private void HostTextChanged(bool isSearch) {
      if (syncingHost_) return;
      ImeTextBox h = isSearch ? searchHost_ : inputHost_;
      string t = h.Text;
      if (!isSearch && tab_ == 2 && rdConnected_ && rdTarget_.Length > 0) {
        if (t.Length > 0) {
          node_.SendRdText(rdTarget_, t);
          syncingHost_ = true; h.Text = string.Empty; syncingHost_ = false;
        }
        Invalidate();
        return;
      }
      if (isSearch) {
        search_ = t.Replace("\r", string.Empty).Replace("\n", string.Empty);
        selPeer_ = 0;
        chatTarget_ = "##broadcast##";
      } else input_ = t.Replace("\r", string.Empty);
      caretOn_ = true; caretPhase_ = 0; Invalidate();
    }

    private void HostKeyDown(bool isSearch, KeyEventArgs e) {
      ImeTextBox h = isSearch ? searchHost_ : inputHost_;
      if (h.Composing) return;
      // Remote desktop: keep ALL keys out of the hidden composer (Backspace/Space/
      // Return would otherwise edit input_ and "send" into the void) and route
      // them to the remote machine.
      if (!isSearch && tab_ == 2 && rdConnected_ && rdTarget_.Length > 0 && !viewerOpen_) {
        if (e.KeyCode == Keys.Escape && rdFs_) { ToggleRdFs(); e.Handled = true; e.SuppressKeyPress = true; return; }
        int vk = (int)e.KeyCode;
        if (vk >= 1 && vk <= 255) {
          int mods = (e.Control ? 1 : 0) | (e.Alt ? 2 : 0) | (e.Shift ? 4 : 0);
          node_.SendRdKey(rdTarget_, vk, mods);
        }
        e.Handled = true; e.SuppressKeyPress = true; return;
      }
      if (viewerOpen_ && e.KeyCode == Keys.Escape) { CloseViewerByEsc(); e.Handled = true; e.SuppressKeyPress = true; return; }
      if (emojiOpen_ && (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Return)) {
        emojiOpen_ = false; PositionImeHosts(); Invalidate(); e.Handled = true; e.SuppressKeyPress = true; return;
      }
      // Ctrl+V is handled by this form so emoji on the clipboard land as chips.
      if (e.Control && e.KeyCode == Keys.V) { PasteFromClipboard(isSearch); e.Handled = true; e.SuppressKeyPress = true; return; }
      if (e.KeyCode == Keys.Return) {
        if (e.Shift && !isSearch) {
          // Explicit newline at the caret - bypasses the multiline control's
          // internal WM_CHAR newline handling entirely.
          string cur = h.Text ?? string.Empty;
          int ss = h.SelectionStart, sl = h.SelectionLength;
          if (ss < 0 || ss > cur.Length) { ss = cur.Length; sl = 0; }
          if (ss + sl > cur.Length) sl = cur.Length - ss;
          h.Text = cur.Substring(0, ss) + "\r\n" + cur.Substring(ss + sl);
          h.SelectionStart = ss + 2; h.SelectionLength = 0;
          try { h.ScrollToCaret(); } catch {}
          e.Handled = true; e.SuppressKeyPress = true;
          return;
        }
        if (!isSearch) Send();
        e.Handled = true; e.SuppressKeyPress = true;
      } else if (isSearch && e.KeyCode == Keys.Escape) {
        search_ = string.Empty; searching_ = false; caretOn_ = false;
        syncingHost_ = true; h.Text = string.Empty; syncingHost_ = false;
        PositionImeHosts(); Invalidate(); e.Handled = true;
      }
    }

    // state text uses LF between lines; the multiline control needs CRLF
    private static string ToHostText(string s) {
      if (string.IsNullOrEmpty(s)) return string.Empty;
      return s.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
    }

    private void SyncHostFromState(bool isSearch) {
      if (isSearch) {
        if (searchHost_ != null && searchHost_.Text != search_) {
          syncingHost_ = true; searchHost_.Text = search_; syncingHost_ = false;
        }
      } else if (inputHost_ != null && inputHost_.Text != ToHostText(input_)) {
        syncingHost_ = true; inputHost_.Text = ToHostText(input_); syncingHost_ = false;
      }
    }

    private void FocusHost(bool isSearch) {
      ImeTextBox h = isSearch ? searchHost_ : inputHost_;
      if (h == null) return;
      syncingHost_ = true; h.Text = isSearch ? search_ : ToHostText(input_);
      h.SelectionStart = h.Text.Length; syncingHost_ = false;
      PositionImeHosts();
      h.Focus();
    }

    // ---------------- peers ----------------
    // Session list area: below the fixed header (search box + all-nodes),
    // filling the rest of the side panel.
    private Rectangle PeerListRect() {
      int top = sideCollapsed_ ? TitleH + 66 : TitleH + 160;
      int bottom = sideR_.Bottom - (sideCollapsed_ ? 34 : 0);
      if (bottom < top) bottom = top;
      return new Rectangle(0, top, sideW_, bottom - top);
    }

    private int PeerRowH() { return sideCollapsed_ ? 44 : 62; }

    public void SetSideCollapsed(bool c) {
      sideCollapsed_ = c; sideW_ = c ? SideMini : SideExpanded;
      // Collapsing the sidebar also closes its panels.
      if (c) { SetAvatarPanel(false); SetBgPanel(false); SetAboutPanel(false); }
      // Snap to the final layout; stop any running slide.
      if (anim_ != null) { anim_.Stop(); }
      searching_ = false;
      ComputeLayout(); Invalidate();
    }

    private void ToggleSide() {
      sideCollapsed_ = !sideCollapsed_;
      searching_ = false; inputFocus_ = false;
      // Mutual exclusion: collapsing the sidebar also retracts the panel.
      if (sideCollapsed_) { SetAvatarPanel(false); SetBgPanel(false); SetAboutPanel(false); }
      if (anim_ == null) { anim_ = new System.Windows.Forms.Timer(); anim_.Interval = 16; anim_.Tick += delegate { StepSide(); }; }
      anim_.Start();   // settles to the exact target width and stops itself
      Invalidate();
    }

    private void StepSide() {
      int target = sideCollapsed_ ? SideMini : SideExpanded;
      if (sideW_ == target) { anim_.Stop(); return; }
      int delta = target - sideW_, step = 28;
      sideW_ = Math.Abs(delta) <= step ? target : sideW_ + (delta > 0 ? step : -step);
      ComputeLayout(); Invalidate();
      if (sideW_ == target) anim_.Stop();
    }

    // Name/machine/host substring filter over the listed peers.
    private List<PeerInfo> ShownPeers() {
      List<PeerInfo> r = new List<PeerInfo>();
      for (int i = 0; i < peers_.Count; i++) {
        if (!Roster.InList(peers_[i], node_.Id)) continue;
        if (search_.Length == 0 ||
            peers_[i].Name.IndexOf(search_, StringComparison.OrdinalIgnoreCase) >= 0 ||
            peers_[i].Machine.IndexOf(search_, StringComparison.OrdinalIgnoreCase) >= 0 ||
            peers_[i].Host.IndexOf(search_, StringComparison.OrdinalIgnoreCase) >= 0)
          r.Add(peers_[i]);
      }
      return r;
    }

    private List<PeerInfo> SessionList() {
      List<PeerInfo> r = new List<PeerInfo>();
      PeerInfo all = new PeerInfo(); all.Id = "##broadcast##"; all.Name = "广播会话";
      all.Host = string.Empty; all.Tcp = 0;
      r.Add(all);
      r.AddRange(ShownPeers());
      return r;
    }

    private bool InPrivate() { return !Conv.IsBroadcast(chatTarget_) && chatTarget_ != node_.Id; }

    private string SessionName() {
      if (Conv.IsBroadcast(chatTarget_)) return "全部节点";
      if (chatTarget_ == node_.Id) return node_.Name;
      return PeerNameById(chatTarget_);
    }

    private PeerInfo PeerById(string id) {
      for (int i = 0; i < peers_.Count; i++) if (peers_[i].Id == id) return peers_[i];
      return null;
    }

    private string PeerNameById(string id) { PeerInfo p = PeerById(id); return p != null ? p.Name : id; }

    private PeerInfo Selected() {
      List<PeerInfo> l = SessionList();
      return selPeer_ > 0 && selPeer_ < l.Count ? l[selPeer_] : null;
    }

    // ---------------- paint ----------------
    protected override void OnPaint(PaintEventArgs e) {
      // Layered mode: compose into the 32bpp surf_ with the same PaintAll
      // every backend uses, then push it with UpdateLayeredWindow. A failed
      // compose or push falls back to the windowed renderer.
      if (layered_) {
        EnsureSurface();
        if (surf_ == null) { PaintAll(e.Graphics); return; }
        try { PaintSurface(); } catch { AbortLayered(); return; }
        if (!PushSurface()) { AbortLayered(); }
        return;
      }
      // Windowed renderer: identical PaintAll geometry.
      PaintAll(e.Graphics);
    }
  }
}
