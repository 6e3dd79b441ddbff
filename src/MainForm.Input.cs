/*
 * Turns raw mouse, wheel, keyboard, hotkey and clipboard input on the custom-drawn main window
 * into state changes and network calls. OnMouseDown runs an ordered series of hit tests against
 * cached rectangles: remote right-click, resize edges, remote full-screen, the viewer overlay,
 * side panels, title bar and tabs, then the active tab's body. The first match acts and returns.
 * OnMouseUp, OnDoubleClick and OnMouseWheel test the same rectangles, and remote-desktop input is
 * mapped through RdDest and Rd.ToRemote before node_.SendInput, with rdBtnDown_ pairing each press
 * with its release. Typed and pasted text flows through AppendChar into input_ or search_, and IME
 * windows are re-placed whenever the layout or open state changes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace Ls
{
    public partial class MainForm : Form
    {
        /* ---------------------------------------------------------------------
         * Mouse
         * ------------------------------------------------------------------ */
        protected override void OnMouseDown(MouseEventArgs e)
        {
            Point p = e.Location;
            // A right press on the remote tab is forwarded before any other hit test, even over
            // panels or the title bar. If any guard fails, the press falls through to the
            // left-button check below and goes to the base handler.
            if (e.Button == MouseButtons.Right && tab_ == 2 && rdConnected_ && frame_ != null
                && rdSw_ > 0 && rdTarget_.Length > 0)
            {
                // A press outside the drawn frame still ends here with a repaint, but sends
                // nothing.
                Rectangle dest = RdDest();
                if (RdHit(dest, p))
                {
                    Point rp = Rd.ToRemote(p, dest, frame_.Width, frame_.Height, rdSw_, rdSh_);
                    node_.SendInput(rdTarget_, rp.X, rp.Y, 7, 0);
                    // rdBtnDown_ = 2 marks a right press, so OnMouseUp sends code 8 at release
                    // instead of 6.
                    rdBtnDown_ = 2;
                }
                Invalidate();
                return;
            }
            // Everything below handles only the left button.
            if (e.Button != MouseButtons.Left) { base.OnMouseDown(e); return; }

            // Edge resizing outranks everything but the remote right-click. The start cursor and
            // bounds are stored so ResizeTo can build the new box from the total cursor offset
            // rather than from accumulated per-move deltas.
            int rdir = EdgeDir(p);
            if (rdir != 0)
            {
                resizeDir_ = rdir;
                resizeAt_ = Cursor.Position;
                resizeBounds_ = Bounds;
                return;
            }

            // In remote full-screen only the scale list, full-screen and stop buttons and the
            // frame respond. Every other click is swallowed here, so it never reaches the title
            // bar, tabs or side panel tested further down.
            if (rdFs_ && tab_ == 2)
            {
                if (rdScaleOpen_)
                {
                    // An open scale list takes the whole click. It always closes, and rdScale_
                    // changes only when the point hit an item, so clicking elsewhere just
                    // dismisses it.
                    int pick = -1;
                    for (int i = 0; i < RdScaleNames.Length; i++) if (RdScaleItem(i).Contains(p)) { pick = i; break; }
                    rdScaleOpen_ = false;
                    if (pick >= 0) rdScale_ = RdScales[pick];
                    Invalidate();
                    return;
                }
                if (rdScaleR_.Contains(p)) { rdScaleOpen_ = true; Invalidate(); return; }
                if (rdFsR_.Contains(p)) { ToggleRdFs(); return; }
                if (btnStop_.Contains(p)) { RdDisconnect(); return; }
                // A left press inside the frame sends code 5 and sets rdBtnDown_ to 1 for the
                // matching release.
                if (rdConnected_ && frame_ != null && rdSw_ > 0 && rdTarget_.Length > 0)
                {
                    Rectangle dest = RdDest();
                    if (RdHit(dest, p))
                    {
                        Point rp = Rd.ToRemote(p, dest, frame_.Width, frame_.Height, rdSw_, rdSh_);
                        node_.SendInput(rdTarget_, rp.X, rp.Y, 5, 0);
                        rdBtnDown_ = 1;
                    }
                }
                Invalidate();
                return;
            }

            // The same list handling outside full-screen runs before the viewer and panel tests,
            // so a click on a list item is not taken by anything below.
            if (rdScaleOpen_ && tab_ == 2)
            {
                int pick = -1;
                for (int i = 0; i < RdScaleNames.Length; i++) if (RdScaleItem(i).Contains(p)) { pick = i; break; }
                rdScaleOpen_ = false;
                if (pick >= 0) rdScale_ = RdScales[pick];
                Invalidate();
                return;
            }

            // While the viewer is open it is modal. It checks the More menu, then the close
            // button, tools, image drag and outside-dismiss, and a click inside the frame that
            // hits none of these is consumed.
            if (viewerOpen_)
            {
                if (viewerMore_)
                {
                    for (int i = 0; i < viewerMenuItemR_.Count; i++)
                        if (viewerMenuItemR_[i].Contains(p)) { ViewerMenu(i); Invalidate(); return; }
                    // Any click not on a menu item closes the More menu. A click on the menu's own
                    // area stops there, while others go on to the viewer controls.
                    viewerMore_ = false;
                    if (viewerMenuR_.Contains(p)) { Invalidate(); return; }
                }
                if (viewerCloseR_.Contains(p)) { viewerOpen_ = false; PositionImeHosts(); Invalidate(); return; }
                for (int i = 0; i < viewerToolR_.Count; i++)
                    if (viewerToolR_[i].Contains(p)) { ViewerTool(i); Invalidate(); return; }
                if (!viewerImgR_.IsEmpty && viewerImgR_.Contains(p))
                {
                    // The press point and the pan at that moment are kept, so the pan can later be
                    // set from the total offset since the press.
                    viewerDragging_ = true;
                    viewerDragAt_ = p;
                    viewerPanAtX_ = viewerPanX_;
                    viewerPanAtY_ = viewerPanY_;
                    Cursor = Cursors.SizeAll;
                    return;
                }
                // Clicking outside both the viewer frame and its pill closes the viewer and resets
                // the cursor.
                if (!viewerRect_.Contains(p) && !viewerPill_.Contains(p))
                {
                    viewerOpen_ = false;
                    PositionImeHosts();
                    Cursor = Cursors.Default;
                    Invalidate();
                    return;
                }
                Invalidate();
                return;
            }

            if (foldR_.Contains(p)) { ToggleSide(); return; }
            // Any exception from building the adapter menu is swallowed, so the click simply does
            // nothing.
            if (nicR_.Contains(p)) { try { ShowNicMenu(p); } catch { } return; }

            // The open states are captured first because the blocks below close panels before the
            // toolbar tests run. The toggles use the captured value, so clicking a panel's own
            // button closes it instead of reopening it.
            bool wasAvatarOpen = avatarOpen_;
            bool wasBgOpen = bgOpen_;
            bool wasAboutOpen = aboutOpen_;
            if (avatarOpen_)
            {
                if (avatarPanel_.Contains(p)) { ClickAvatarPanel(p); return; }
                SetAvatarPanel(false);
                // After the avatar panel closes, the click falls through only if it hit the
                // toolbar row or the avatar. One click can then switch to another panel; any other
                // click only closes.
                if (!ToolRowHit(p) && !avatarSelf_.Contains(p)) { Invalidate(); return; }
            }
            if (bgOpen_)
            {
                if (bgPanel_.Contains(p)) { ClickBgPanel(p); return; }
                bgOpen_ = false;
                Invalidate();
                if (!ToolRowHit(p) && !avatarSelf_.Contains(p)) return;
            }
            if (aboutOpen_)
            {
                if (aboutPanel_.Contains(p)) { if (aboutLink_.Contains(p)) OpenAboutSite(); return; }
                aboutOpen_ = false;
                Invalidate();
                if (!ToolRowHit(p) && !avatarSelf_.Contains(p)) return;
            }
            // Each toolbar button closes the other two panels and toggles its own, so at most one
            // panel is open.
            if (avatarSelf_.Contains(p)) { SetBgPanel(false); SetAboutPanel(false); SetAvatarPanel(!wasAvatarOpen); return; }
            if (!sideCollapsed_ && toolUser_.Contains(p)) { SetBgPanel(false); SetAboutPanel(false); SetAvatarPanel(!wasAvatarOpen); return; }
            if (!sideCollapsed_ && toolGear_.Contains(p)) { SetAvatarPanel(false); SetAboutPanel(false); SetBgPanel(!wasBgOpen); return; }
            if (!sideCollapsed_ && toolAbout_.Contains(p)) { SetAvatarPanel(false); SetBgPanel(false); SetAboutPanel(!wasAboutOpen); return; }

            // Window buttons are tested before dragging. A drag starts only when the window is not
            // maximized, and it records the screen cursor and window location for offset-based
            // moves.
            if (titleR_.Contains(p))
            {
                // Pinning mirrors pinned_ into TopMost.
                if (winPinR_.Contains(p)) { pinned_ = !pinned_; TopMost = pinned_; Invalidate(); return; }
                if (winR2_.Contains(p)) { TryCloseToTray(); return; }
                if (winR1_.Contains(p)) { ToggleMaximize(); return; }
                if (winR0_.Contains(p)) { WindowState = FormWindowState.Minimized; return; }
                if (IsMaximized()) return;
                dragging_ = true;
                dragAt_ = Cursor.Position;
                locAt_ = Location;
                return;
            }
            // Leaving tab 2 exits remote full-screen. Tab 0 keeps the input focus flag, while tabs
            // 1 and 2 drop focus and caret.
            if (tabR0_.Contains(p))
            { tab_ = 0; if (rdFs_) ToggleRdFs(); emojiOpen_ = false; browseOpen_ = false; PositionImeHosts(); Invalidate(); return; }
            if (tabR1_.Contains(p))
            { tab_ = 1; if (rdFs_) ToggleRdFs(); inputFocus_ = false; caretOn_ = false; emojiOpen_ = false; browseOpen_ = false; PositionImeHosts(); Invalidate(); return; }
            if (tabR2_.Contains(p)) { tab_ = 2; inputFocus_ = false; caretOn_ = false; emojiOpen_ = false; browseOpen_ = false; PositionImeHosts(); Invalidate(); return; }
            // The search box takes focus and shows the caret immediately (caretPhase_ 0), clearing
            // chat input focus.
            if (!sideCollapsed_ && searchR_.Contains(p)) { searching_ = true; inputFocus_ = false; caretOn_ = true; caretPhase_ = 0; emojiOpen_ = false; FocusHost(true); Invalidate(); return; }

            // With the emoji panel open, clicking a cell appends that emoji and focuses the input.
            // A click inside the panel is consumed. Any other click closes the panel and
            // continues, so it also acts on whatever it hit.
            if (tab_ == 0 && emojiOpen_)
            {
                for (int i = 0; i < emojiCells_.Count; i++)
                    if (emojiCells_[i].Contains(p)) { input_ += emojis_[i]; inputFocus_ = true; searching_ = false; caretOn_ = true; caretPhase_ = 0; emojiOpen_ = false; PositionImeHosts(); SyncHostFromState(false); FocusHost(false); Invalidate(); return; }
                if (emojiR_.Contains(p)) { Invalidate(); return; }
                emojiOpen_ = false;
                PositionImeHosts();
                // A click on the emoji button stops here; otherwise the toggle below would reopen
                // the panel it just closed.
                if (iconBtns_.Count > 0) { if (iconBtns_[0].Contains(p)) { Invalidate(); return; } }
                Invalidate();
            }

            if (tab_ == 0)
            {
                if (btnSend_.Contains(p)) { Send(); return; }
                // While hoverBtn_ is 3, the two screenshot menu entries are tested before the
                // icons. ShotMenuRect may return Rectangle.Empty, and that case is skipped.
                if (hoverBtn_ == 3)
                {
                    if (ShotHideRect().Contains(p)) { PickScreenShotHidden(); return; }
                    Rectangle shot = ShotMenuRect();
                    if (shot != Rectangle.Empty && shot.Contains(p)) { PickScreenShot(); return; }
                }
                // Icon 0 toggles the emoji panel and returns early. Icons 1 to 4 pick an image,
                // pick a file, take a screenshot or clear history, and then all leave the chat
                // input focused.
                for (int i = 0; i < iconBtns_.Count; i++)
                {
                    if (!iconBtns_[i].Contains(p)) continue;
                    if (i == 0)
                    {
                        emojiOpen_ = !emojiOpen_;
                        if (emojiOpen_) { ComputeEmojiPanel(); inputFocus_ = false; caretOn_ = false; }
                        PositionImeHosts();
                        Invalidate();
                        return;
                    }
                    if (i == 1) PickChatImage();
                    else if (i == 2) PickChatFile();
                    else if (i == 3) PickScreenShot();
                    else if (i == 4)
                    {
                        // Clearing empties the chat list, log, seen set and image cache, and
                        // prunes the node's images. It closes the viewer, whose image may be gone,
                        // then adds the welcome entry back.
                        chats_.Clear();
                        if (log_ != null) log_.Clear();
                        if (seen_ != null) seen_.Clear();
                        node_.PruneImages(null);
                        if (chatImgCache_.Count > 0) chatImgCache_.Clear();
                        if (viewerOpen_) { viewerOpen_ = false; PositionImeHosts(); }
                        AddWelcome();
                    }
                    emojiOpen_ = false;
                    inputFocus_ = true;
                    searching_ = false;
                    caretOn_ = true;
                    caretPhase_ = 0;
                    FocusHost(false);
                    Invalidate();
                    return;
                }
            }

            // Focusing the chat input clears search mode and restarts the caret blink.
            if (inputR_.Contains(p)) { inputFocus_ = true; searching_ = false; caretOn_ = true; caretPhase_ = 0; FocusHost(false); Invalidate(); return; }
            if (tab_ == 0 && msgR_.Contains(p))
            {
                // chatFileHits_/chatFileItems_ and chatImgHits_/chatImgItems_ are parallel lists,
                // so hit i opens item i.
                for (int i = 0; i < chatFileHits_.Count; i++) if (chatFileHits_[i].Contains(p)) { OpenChatFile(chatFileItems_[i]); Invalidate(); return; }
                for (int i = 0; i < chatImgHits_.Count; i++) if (chatImgHits_[i].Contains(p)) { OpenViewer(chatImgItems_[i]); Invalidate(); return; }
            }

            // The row index adds the scroll offset before dividing. For example, with pl.Y 100,
            // scrollPeers_ 30 and a row height of 40, a click at y 175 gives (75 + 30) / 40 = 2.
            List<PeerInfo> view = SessionList();
            Rectangle pl = PeerListRect();
            if (pl.Contains(p))
            {
                int idx = (p.Y - pl.Y + scrollPeers_) / PeerRowH();
                if (idx >= 0 && idx < view.Count)
                {
                    selPeer_ = idx;
                    string nid = view[idx].Id;
                    // Selecting a broadcast entry or this node targets the "##broadcast##"
                    // conversation without connecting. Any other peer is connected over TCP, the
                    // chat scroll resets, and SettleAlert runs for the new target.
                    chatTarget_ = (Conv.IsBroadcast(nid) || nid == node_.Id) ? "##broadcast##" : nid;
                    if (!Conv.IsBroadcast(nid) && nid != node_.Id) node_.ConnectTo(view[idx].Host, view[idx].Tcp);
                    scrollChat_ = 0;
                    SettleAlert(chatTarget_);
                    Invalidate();
                }
                // A click anywhere in the list area returns, even below the last row, so it does
                // not clear input focus.
                return;
            }
            if (tab_ == 0) { }
            else if (tab_ == 1)
            {
                // An open browse popup handles clicks inside it. A click outside closes it and
                // continues to the tests below.
                if (browseOpen_)
                {
                    if (browseRect_.Contains(p)) { ClickBrowse(p); return; }
                    browseOpen_ = false;
                }
                // SepHit returns folder column separators as 0..99 and file column separators as
                // 100 and up. The start x and that column's width are kept for the drag.
                int sep = SepHit(p);
                if (sep >= 0) { colDrag_ = sep; colDragAt_ = p.X; colDragW_ = sep < 100 ? colWFolder_[sep] : colWFile_[sep - 100]; return; }
                // inFiles excludes the top 8 pixels of the body from the button, header and row
                // tests.
                bool inFiles = p.Y >= bodyR_.Top + 8;
                if (inFiles && btnAddFolder_.Contains(p)) { ShareFolder(); return; }
                if (inFiles && btnAddFile_.Contains(p)) { Share(); return; }
                // Clicking the current sort column flips its direction, while a new column starts
                // ascending.
                for (int i = 0; inFiles && i < hdrFolderR_.Count; i++)
                    if (hdrFolderR_[i].Contains(p))
                    {
                        if (sortFolder_ == i) sortFolderDesc_ = !sortFolderDesc_;
                        else { sortFolder_ = i; sortFolderDesc_ = false; }
                        Invalidate();
                        return;
                    }
                for (int i = 0; inFiles && i < hdrFileR_.Count; i++)
                    if (hdrFileR_[i].Contains(p))
                    {
                        if (sortFile_ == i) sortFileDesc_ = !sortFileDesc_;
                        else { sortFile_ = i; sortFileDesc_ = false; }
                        Invalidate();
                        return;
                    }
                // ShareListHit returns a share row index below 1000 and a file row as 1000 plus
                // its index.
                int shareHit = ShareListHit(p);
                if (shareHit >= 0 && shareHit < 1000)
                {
                    ShareItem s = sharesView_[shareHit];
                    // Share rows are 44 pixels tall, below offsets of 10 + 24 + 26 and shifted
                    // by scrollFiles_. ShareRowOps lays out the row's two operation segments from
                    // this top, so these offsets must match the list layout.
                    int rowTop = bodyR_.Top + 10 + 24 + 26 + shareHit * 44 - scrollFiles_;
                    Rectangle seg1, seg2;
                    string t1, t2;
                    // On this node's own shares the segments open the permission menu or remove
                    // the share. On others' shares they browse or upload, each only when its label
                    // is non-empty.
                    ShareRowOps(rowTop, s.OwnerId == node_.Id, s.Perm, out seg1, out t1, out seg2, out t2);
                    if (s.OwnerId == node_.Id)
                    {
                        if (seg1.Contains(p)) { ShowSharePermMenu(p, s); return; }
                        if (seg2.Contains(p)) { node_.RemoveShare(s.Id); Invalidate(); return; }
                    }
                    else
                    {
                        if (t1.Length > 0 && seg1.Contains(p)) { OpenBrowse(s); return; }
                        if (t2.Length > 0 && seg2.Contains(p)) { PickUpload(s); return; }
                    }
                }
                else if (shareHit >= 1000)
                {
                    int fi = shareHit - 1000;
                    if (fi >= 0 && fi < filesView_.Count)
                    {
                        FileMeta m = filesView_[fi];
                        if (m.OwnerId == node_.Id)
                        {
                            // File rows start below the share list, which takes at least 40 pixels
                            // even when empty: 3 shares give 132, none give 40. Then 12 + 24 + 28
                            // pixels are added, and each row is 56 pixels tall.
                            int fileRowTop = bodyR_.Top + 10 + 24 + 26
                                + Math.Max(shares_.Count * 44, 40) + 12 + 24 + 28 + fi * 56 - scrollFiles_;
                            if (FileRowRemove(fileRowTop).Contains(p)) node_.UnshareFile(m.Fid);
                        }
                        else if (p.X >= bodyR_.Right - 104)
                        {
                            FileMeta mm = m;
                            Ui(new MethodInvoker(delegate { StartFileDownload(mm); }));
                        }
                    }
                }
            }
            else
            {
                // Connect requires a selected peer that is neither broadcast nor this node. It
                // connects, sets rdTarget_, requests a frame and resets the frame counter.
                // Otherwise it only writes a hint to lastLog_.
                if (btnConnect_.Contains(p))
                {
                    PeerInfo p2 = Selected();
                    if (p2 != null && !Conv.IsBroadcast(p2.Id) && p2.Id != node_.Id)
                    {
                        node_.ConnectTo(p2.Host, p2.Tcp);
                        rdTarget_ = p2.Id;
                        node_.RequestFrame(p2.Id);
                        rdConnected_ = true;
                        frames_ = 0;
                        lastLog_ = "已请求 " + p2.Name + " 的远程桌面";
                    }
                    else lastLog_ = "请先在左侧选择一个在线节点";
                    Invalidate();
                    return;
                }
                if (btnStop_.Contains(p)) { RdDisconnect(); return; }
                if (rdScaleR_.Contains(p)) { rdScaleOpen_ = !rdScaleOpen_; Invalidate(); return; }
                if (rdFsR_.Contains(p)) { ToggleRdFs(); return; }
                // A left press on the frame sends code 5 and calls FocusHost(false).
                if (rdConnected_ && frame_ != null && rdSw_ > 0 && rdTarget_.Length > 0)
                {
                    Rectangle dest = RdDest();
                    if (RdHit(dest, p))
                    {
                        Point rp = Rd.ToRemote(p, dest, frame_.Width, frame_.Height, rdSw_, rdSh_);
                        node_.SendInput(rdTarget_, rp.X, rp.Y, 5, 0);
                        rdBtnDown_ = 1;
                        FocusHost(false);
                    }
                }
            }
            // Any click not handled above drops input and search focus and hides the caret.
            inputFocus_ = false; searching_ = false; caretOn_ = false;
            Invalidate();
            base.OnMouseDown(e);
        }

        private int EdgeDir(Point p)
        {
            // Resizing is off while maximized or in remote full-screen, and edges overlapping the
            // title-bar buttons are left to those buttons.
            if (maximized_ || rdFs_) return 0;
            // don't steal edge from title-bar window buttons
            if (titleR_.Contains(p) && (winPinR_.Contains(p) || winR0_.Contains(p) || winR1_.Contains(p) || winR2_.Contains(p))) return 0;
            return WinResize.Dir(ClientSize.Width, ClientSize.Height, p);
        }
        private static Cursor EdgeCursor(int dir)
        {
            // Direction bits are 1 left, 2 right, 4 top and 8 bottom. Top-left and bottom-right
            // both have l == t and get SizeNWSE, while top-right and bottom-left get SizeNESW. A
            // dir of 0 falls through to SizeNS.
            bool l = (dir & 1) != 0, r = (dir & 2) != 0, t = (dir & 4) != 0, b = (dir & 8) != 0;
            if ((l || r) && (t || b)) return (l == t) ? Cursors.SizeNWSE : Cursors.SizeNESW;
            if (l || r) return Cursors.SizeWE;
            return Cursors.SizeNS;
        }
        private void ResizeTo()
        {
            // The box comes from the bounds and cursor saved at the press plus the total cursor
            // offset, limited by MinimumSize. Bounds is assigned only when it changes.
            Rectangle b = WinResize.Box(resizeBounds_, resizeDir_,
                Cursor.Position.X - resizeAt_.X, Cursor.Position.Y - resizeAt_.Y, MinimumSize);
            if (b != Bounds) Bounds = b;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Releasing ends any window, column, resize or viewer drag. The resize case returns
            // before the remote release, which cannot be pending because a resize press never sets
            // rdBtnDown_.
            dragging_ = false;
            if (colDrag_ >= 0) { colDrag_ = -1; PositionImeHosts(); }
            if (resizeDir_ != 0) { resizeDir_ = 0; PositionImeHosts(); return; }
            if (viewerDragging_) { viewerDragging_ = false; Cursor = Cursors.Default; }
            // The release is sent (6 after a left press, 8 after a right) only if the pointer is
            // still on the frame. rdBtnDown_ is cleared either way.
            if (rdBtnDown_ > 0 && tab_ == 2 && rdConnected_ && frame_ != null && rdSw_ > 0 && rdTarget_.Length > 0)
            {
                Point p = e.Location;
                Rectangle dest = RdDest();
                if (RdHit(dest, p))
                {
                    Point rp = Rd.ToRemote(p, dest, frame_.Width, frame_.Height, rdSw_, rdSh_);
                    node_.SendInput(rdTarget_, rp.X, rp.Y, rdBtnDown_ == 1 ? 6 : 8, 0);
                }
                rdBtnDown_ = 0;
            }
            base.OnMouseUp(e);
        }

        private void ToggleMaximize()
        {
            // Maximizing fills the current screen's working area and tracks maximized_ itself
            // rather than using WindowState. restore_ keeps the old bounds, and the primary screen
            // is used if looking up the current one throws.
            if (!IsMaximized())
            {
                restore_ = Bounds;
                maximized_ = true;
                Rectangle wa;
                try { wa = Screen.FromControl(this).WorkingArea; }
                catch { wa = Screen.PrimaryScreen.WorkingArea; }
                Bounds = wa;
            }
            else
            {
                maximized_ = false;
                // An empty restore_ leaves the bounds as they are when un-maximizing.
                if (!restore_.IsEmpty) Bounds = restore_;
            }
            PositionImeHosts();
            Invalidate();
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            // Double clicks are ignored while a side panel is open.
            if (avatarOpen_ || bgOpen_ || aboutOpen_) return;
            if (viewerOpen_)
            {
                Point p = PointToClient(Cursor.Position);
                if (viewerCanvas_.Contains(p))
                {
                    // In the viewer, zoom 0 means fit-to-canvas. A double click switches between
                    // fit and 1:1 and re-centres the pan.
                    viewerZoom_ = viewerZoom_ > 0 ? 0 : 1;
                    viewerPanX_ = 0; viewerPanY_ = 0;
                    Invalidate();
                }
                return;
            }
            // The remote double click sends code 3 at the current cursor position, taken from
            // Cursor.Position because the event carries no location.
            if (tab_ == 2 && rdConnected_ && frame_ != null && rdSw_ > 0 && rdTarget_.Length > 0)
            {
                Point p = PointToClient(Cursor.Position);
                Rectangle dest = RdDest();
                if (RdHit(dest, p))
                {
                    Point rp = Rd.ToRemote(p, dest, frame_.Width, frame_.Height, rdSw_, rdSh_);
                    node_.SendInput(rdTarget_, rp.X, rp.Y, 3, 0);
                }
                return;
            }
            base.OnDoubleClick(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (avatarOpen_ || bgOpen_ || aboutOpen_) return;
            if (viewerOpen_)
            {
                if (viewerCanvas_.Contains(e.Location))
                {
                    Image vimg = ViewerImage();
                    if (vimg != null)
                    {
                        // Each notch scales by 1.15, clamped to 0.1..8, starting from the fit
                        // scale when zoom is 0. The pan is rescaled about the cursor so the point
                        // under it stays put. For example, with the cursor 100 pixels right of
                        // centre, pan 0 and zoom 1 going to 1.15, viewerPanX_ becomes 100 − 100 ×
                        // 1.15 = −15.
                        double cur = viewerZoom_ > 0 ? viewerZoom_ : ViewerFitScale(vimg);
                        double target = e.Delta > 0 ? cur * 1.15 : cur / 1.15;
                        if (target < 0.1) target = 0.1;
                        if (target > 8) target = 8;
                        double ratio = target / cur;
                        float cx = viewerCanvas_.X + viewerCanvas_.Width / 2f, cy = viewerCanvas_.Y + viewerCanvas_.Height / 2f;
                        viewerPanX_ = (float)((e.X - cx) - ((e.X - cx) - viewerPanX_) * ratio);
                        viewerPanY_ = (float)((e.Y - cy) - ((e.Y - cy) - viewerPanY_) * ratio);
                        viewerZoom_ = target;
                    }
                    Invalidate();
                }
                return;
            }
            // On the remote tab the wheel is never scrolled locally. Over the frame it sends code
            // 4 with the raw Delta.
            if (tab_ == 2)
            {
                if (rdConnected_ && frame_ != null && rdSw_ > 0 && rdTarget_.Length > 0)
                {
                    Rectangle dest = RdDest();
                    if (RdHit(dest, e.Location))
                    {
                        Point rp = Rd.ToRemote(e.Location, dest, frame_.Width, frame_.Height, rdSw_, rdSh_);
                        node_.SendInput(rdTarget_, rp.X, rp.Y, 4, e.Delta);
                    }
                }
                return;
            }
            // Each event scrolls 40 pixels whatever the Delta size. The file scroll is clamped at
            // 0 here, while the chat scroll is not.
            int step = e.Delta > 0 ? 40 : -40;
            if (searchR_.Contains(e.Location) || e.X < sideW_) scrollPeers_ = Math.Max(0, scrollPeers_ - step);
            else if (tab_ == 0) scrollChat_ -= step;
            else if (tab_ == 1) scrollFiles_ = Math.Max(0, scrollFiles_ - step);
            Invalidate();
            base.OnMouseWheel(e);
        }

        /* ---------------------------------------------------------------------
         * Keyboard
         * ------------------------------------------------------------------ */
        private void AppendChar(char ch)
        {
            // The chat input takes priority over search. Typing into search resets the peer
            // selection to 0 and the chat target to broadcast.
            if (inputFocus_) { input_ += ch; caretOn_ = true; caretPhase_ = 0; Invalidate(); }
            else if (searching_) { search_ += ch; caretOn_ = true; caretPhase_ = 0; selPeer_ = 0; chatTarget_ = "##broadcast##"; Invalidate(); }
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // While remote control is active and the viewer is closed, Enter and Backspace go as
            // key codes 13 and 8, and printable characters go as text. Other control characters
            // pass to the base handler unhandled.
            if (tab_ == 2 && rdConnected_ && rdTarget_.Length > 0 && !viewerOpen_)
            {
                if (e.KeyChar == '\r') node_.SendRdKey(rdTarget_, 13, 0);
                else if (e.KeyChar == '\b') node_.SendRdKey(rdTarget_, 8, 0);
                else if (e.KeyChar >= ' ') node_.SendRdText(rdTarget_, e.KeyChar.ToString());
                else { base.OnKeyPress(e); return; }
                e.Handled = true;
                return;
            }
            // Control characters are never appended to the input or search text.
            if (char.IsControl(e.KeyChar)) { base.OnKeyPress(e); return; }
            AppendChar(e.KeyChar);
            e.Handled = true;
            base.OnKeyPress(e);
        }

        protected override void WndProc(ref Message m)
        {
            // Message 0x0312 carrying WinHotkey.ShotId takes a screenshot and is not passed on; the long-shot
            // ids finish or cancel the running long screenshot. Messages
            // 0x010D and 0x010F re-place the IME window and then go to the base handler.
            if (m.Msg == 0x0312 && m.WParam.ToInt32() == WinHotkey.ShotId)
            { PickScreenShot(); m.Result = IntPtr.Zero; return; }
            // 长截图期间的全局 Enter / Esc：完成或取消拼接
            if (m.Msg == 0x0312 && shotOverlay_ != null && m.WParam.ToInt32() == WinHotkey.LongEnterId) { shotOverlay_.FinishLongShot(); return; }
            if (m.Msg == 0x0312 && shotOverlay_ != null && m.WParam.ToInt32() == WinHotkey.LongEscId) { shotOverlay_.CancelLongShot(); return; }
            if (m.Msg == 0x010D || m.Msg == 0x010F) PositionIme();
            base.WndProc(ref m);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // In capture mode every key is consumed. Escape cancels, an unencodable combination
            // keeps capture running, and a valid one is saved and registered at once.
            if (hotkeyCapture_)
            {
                Keys k = keyData & Keys.KeyCode;
                if (k == Keys.Escape) { hotkeyCapture_ = false; Invalidate(); return true; }
                string combo = HotkeyCombo((keyData & Keys.Control) != 0, (keyData & Keys.Alt) != 0,
                    (keyData & Keys.Shift) != 0, k);
                if (combo != null)
                {
                    node_.SetShotHotkey(combo);
                    hotkeyCapture_ = false;
                    WinHotkey.Register(Handle, node_.ShotHotkey);
                    Invalidate();
                }
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // 输入事件 → 按键组合串；无法编码返回 null
        public static string HotkeyCombo(bool ctrl, bool alt, bool shift, Keys key)
        {
            // Only letters, digits and F1–F12 qualify, and Ctrl or Alt is required, so Shift+A
            // alone gives null. Modifiers are written in Ctrl, Alt, Shift order: Ctrl+Shift with
            // F5 gives "Ctrl+Shift+F5" and Alt with D7 gives "Alt+7".
            bool keyOk = (key >= Keys.A && key <= Keys.Z) || (key >= Keys.D0 && key <= Keys.D9)
                || (key >= Keys.F1 && key <= Keys.F12);
            if (!keyOk || (!ctrl && !alt)) return null;
            string s = (ctrl ? "Ctrl+" : "") + (alt ? "Alt+" : "") + (shift ? "Shift+" : "");
            if (key >= Keys.A && key <= Keys.Z) return s + (char)('A' + (key - Keys.A));
            if (key >= Keys.D0 && key <= Keys.D9) return s + (char)('0' + (key - Keys.D0));
            return s + key.ToString();
        }

        // 把输入法候选窗定位到当前输入框光标附近
        private void PositionIme() { PositionIme(Handle, searching_); }

        private void PositionIme(IntPtr hwnd, bool isSearch)
        {
            try
            {
                // A zero context means the window has none, and nothing is placed. The composition
                // window gets style 2 and a point.
                IntPtr ctx = ImmGetContext(hwnd);
                if (ctx == IntPtr.Zero) return;
                var cf = new CompositionForm();
                cf.dwStyle = 2;
                if (isSearch)
                {
                    // In search the point is 14 pixels in from the box's left edge and 6 pixels
                    // above its bottom.
                    cf.ptCurrentPos = new ImePoint(searchR_.X + 14, searchR_.Bottom - 6);
                }
                else
                {
                    int mx = inputR_.X + 14;
                    if (input_.Length > 0)
                    {
                        // The caret sits at the end of the text, so only the last line of input_
                        // wrapped at width − 24 is measured and its width added. The result is
                        // clamped 16 pixels short of the box's right edge.
                        using (Graphics g = CreateGraphics())
                        {
                            var lines = EmojiArt.WrapRich(g, input_, Font, inputR_.Width - 24, 17f);
                            if (lines.Count > 0) mx += (int)EmojiArt.MeasureLine(g, lines[lines.Count - 1], Font, 17f);
                        }
                    }
                    if (mx > inputR_.Right - 16) mx = inputR_.Right - 16;
                    cf.ptCurrentPos = new ImePoint(mx, inputR_.Y + 4);
                }
                ImmSetCompositionWindow(ctx, ref cf);
                ImmReleaseContext(hwnd, ctx);
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        private void AppendText(string text)
        {
            // Text is taken only while the chat input or search has focus. '\r' is dropped, and
            // each '\n' calls Send with the chat input focused, but is ignored in search.
            if (string.IsNullOrEmpty(text)) return;
            if (inputFocus_ || searching_)
            {
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (c == '\r') continue;
                    if (c == '\n') { if (inputFocus_) Send(); }
                    else AppendChar(c);
                }
                caretOn_ = true; caretPhase_ = 0;
                Invalidate();
            }
        }

        // Esc closes the topmost modal: fullscreen image viewer first
        private void CloseViewerByEsc()
        {
            // Esc leaves full-screen view first and resets zoom and pan to fit. A second Esc
            // closes the viewer.
            if (viewerFull_)
            {
                viewerFull_ = false;
                viewerZoom_ = 0; viewerPanX_ = 0; viewerPanY_ = 0;
            }
            else
            {
                viewerOpen_ = false;
                PositionImeHosts();
            }
            Invalidate();
        }

        // Ctrl+V: images are tried first, then text
        private void PasteFromClipboard(bool isSearch)
        {
            // lastPasteMs_ is updated only when a paste is accepted, so repeats keep being dropped
            // until 300 ms after the last accepted one.
            long now = Crypto.Now();
            // ignore repeats arriving within 300ms
            if (now - lastPasteMs_ < 300) return;
            lastPasteMs_ = now;
            // An image paste that succeeds ends the paste. Search never takes images.
            if (!isSearch && TryPasteClipImage()) return;
            try
            {
                if (!Clipboard.ContainsText()) return;
                string t = Clipboard.GetText();
                if (string.IsNullOrEmpty(t)) return;
                // Newlines become spaces in the search text, and the search host's caret moves to
                // the end.
                if (isSearch) { search_ = search_ + t.Replace("\r", "").Replace("\n", " "); SyncHostFromState(true); if (searchHost_ != null) searchHost_.SelectionStart = searchHost_.Text.Length; }
                else
                {
                    string before = input_;
                    AppendText(t);
                    SyncHostFromState(false);
                    if (inputHost_ != null) inputHost_.SelectionStart = inputHost_.Text.Length;
                    // If AppendText changed nothing, for example with no focus or only line
                    // breaks, it returns before resetting the selection.
                    if (input_ == before) return;
                }
                selPeer_ = 0;
                Invalidate();
            }
            catch (Exception) { }
        }

        private bool TryPasteClipImage()
        {
            // An image paste is refused while search is active, so the caller falls back to text.
            if (searching_) return false;
            Image img = ClipboardImage();
            if (img == null) return false;
            try
            {
                byte[] data;
                string name;
                // Images up to 1920 on both sides go as PNG, falling back to JPEG quality 90 if
                // PNG fails or exceeds 4,194,304 bytes (4 × 1024 × 1024). Larger images, such as
                // 2560×1440, always go as JPEG limited to 1920.
                if (img.Width <= 1920 && img.Height <= 1920)
                {
                    data = EncodePng(img); name = ".png";
                    if (data == null || data.Length > 4194304) { data = EncodeJpeg(img, 1920, 1920, 90L); name = ".jpg"; }
                }
                else
                {
                    data = EncodeJpeg(img, 1920, 1920, 90L); name = ".jpg";
                }
                // The thumbnail is a 240×176-limited JPEG at quality 82. If it or the main data
                // fails, the paste reports false so text is tried next.
                byte[] thumb = EncodeJpeg(img, 240, 176, 82L);
                if (data == null || thumb == null) { lastLog_ = "剪贴板图片无法转换"; return false; }
                // name holds only the extension, while fname adds a local timestamp for display.
                string fname = "剪贴板图片-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + name;
                // An empty id from SendImage means the send failed, and the failure is reported in
                // lastLog_.
                string id = node_.SendImage(data, name, thumb, fname, Conv.SendTarget(chatTarget_, node_.Id));
                lastLog_ = id.Length > 0 ? "已发送剪贴板图片（" + Crypto.Size(data.Length) + "）" : "图片发送失败（超过 4 MB 或格式不支持）";
                selPeer_ = 0;
                Invalidate();
                // This returns true even after a failed send, so no text paste is tried for the
                // same clipboard. An exception returns false, and finally always disposes the
                // clipboard image.
                return true;
            }
            catch { return false; }
            finally { img.Dispose(); }
        }
    }
}
