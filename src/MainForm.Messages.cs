/*
 * Paints the chat message list, the input box and attached file cards, and handles clicks that
 * open, download, pause or save chat attachments and images. DrawChat lays out each visible
 * message, and for each one DrawBubbleBody draws the screenshot, the file card (DrawFileChip) and
 * the text lines. While drawing, it refills the parallel hit lists (chatImgHits_/chatImgItems_,
 * chatFileHits_/chatFileItems_) so a click can be matched to the message drawn at that spot.
 * OpenChatFile uses saveDest_/saveName_ to record where a download should end up, and
 * MoveSavedChatFile later moves the finished file from DataDir/downloads to that path. Only
 * saveDest_ is written to savedest.json. Thumbnails go into chatImgCache_, and the full-size image
 * for the viewer goes into viewerCacheImg_.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Ls
{
    public partial class MainForm : Form
    {
        //已读/未读文字
        internal static string ReadStatus(bool priv, int readers)
        {
            // With at least one reader, private chats and single readers show plain "read", while
            // a broadcast read by several shows the count, e.g. 3 readers gives "已读 3".
            if (readers > 0) return priv || readers == 1 ? "已读" : "已读 " + readers;
            return "未读";
        }

        //消息行的已读/未读状态
        void DrawSelfStatus(Graphics g, ChatItem c, int bx, int by, int bh)
        {
            if (!c.Self) return;
            // A null reader list counts as zero readers, so the text falls back to unread.
            int n = c.Readers == null ? 0 : c.Readers.Count;
            string st = ReadStatus(c.Priv, n);
            if (st.Length == 0) return;
            Font f = PaintHelpers.F(9);
            SizeF sz = g.MeasureString(st, f);
            // The status sits 10px to the left of the bubble's left edge (bx), measured from its
            // own width.
            int sx = bx - 10 - (int)sz.Width;
            if (sx < msgR_.Left + 8) return;     //气泡太宽时让位，避免盖住消息体
            // Centers the text vertically against the bubble height bh.
            int sy = by + (bh - (int)sz.Height) / 2;
            // Read status uses the accent color and unread uses the secondary text color.
            PaintHelpers.Txt(g, st, f, n > 0 ? Palette.Accent : Palette.Sub, sx, sy);
        }
        //消息体里的截图与文字
        void DrawBubbleBody(Graphics g, ChatItem c, Image im, int tw, int th,
                            int chipH, List<string> ln, float em, float lh, int bx, int by, Color txtColor)
        {
            // Content starts 8px below the bubble top, and ty advances past each block so the
            // image, file card and text stack downward.
            int ty = by + 8;
            if (im != null && tw > 0 && th > 0)
            {
                // The screenshot is inset 12px from the bubble's left edge and drawn inside a 6px
                // rounded clip; the saved graphics state is restored right after, so later drawing
                // is not clipped.
                Rectangle ir = new Rectangle(bx + 12, ty, tw, th);
                GraphicsState sv = PaintHelpers.ClipRound(g, ir, 6);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(im, ir);
                g.Restore(sv);
                using (Pen p = new Pen(Color.FromArgb(70, 0, 0, 0))) PaintHelpers.DrawRound(g, p, ir, 6);
                ty = ir.Bottom + 6;
                // Adds the image rectangle and its message at the same index, so a click inside ir
                // can be traced back to c.
                chatImgHits_.Add(ir);
                chatImgItems_.Add(c);
            }
            if (chipH > 0)
            {
                // The file card is always 300px wide, and the text starts 6px below the bottom it
                // returns.
                ty = DrawFileChip(g, c, bx + 12, ty, 300, chipH).Bottom + 6;
            }
            for (int k = 0; k < ln.Count; k++)
            {
                // Lines holding emoji art go through EmojiArt so the glyphs are drawn inline;
                // other lines are plain text, each spaced lh apart.
                if (EmojiArt.Contains(ln[k]))
                    EmojiArt.DrawLine(g, ln[k], PaintHelpers.F(9), txtColor, bx + 12, ty + k * lh, em, lh);
                else
                    PaintHelpers.Txt(g, ln[k], PaintHelpers.F(9), txtColor, bx + 12, ty + k * lh);
            }
        }
        //聊天文件卡片
        Rectangle DrawFileChip(Graphics g, ChatItem c, int x, int y, int w, int h)
        {
            // Draws a rounded card with a document icon, the file name, and a size/status line. It
            // records the card rectangle for click hit-testing and returns it so the caller can
            // continue below it.
            Rectangle r = new Rectangle(x, y, w, h);
            // Own messages sit on the accent bubble, so the card uses translucent white; messages
            // from others use the field color and line color.
            using (SolidBrush b = new SolidBrush(c.Self ? Color.FromArgb(45, 255, 255, 255) : Palette.Field))
                PaintHelpers.FillRound(g, b, r, 6);
            using (Pen p = new Pen(c.Self ? Color.FromArgb(80, 255, 255, 255) : Palette.Line))
                PaintHelpers.DrawRound(g, p, r, 6);
            // The icon's top-left sits 11px inside the card. The polyline traces a page 12 wide
            // and 21 tall with its top-right corner cut, the next two lines draw the fold, and the
            // last three draw text rows.
            int px = r.X + 11, py = r.Y + 11;
            Color fgc = c.Self ? Color.White : Palette.Blue;
            using (Pen p = new Pen(fgc, 1.3f))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round;
                g.DrawLines(p, new Point[]
                {
                    new Point(px, py), new Point(px + 8, py), new Point(px + 12, py + 4),
                    new Point(px + 12, py + 21), new Point(px, py + 21), new Point(px, py)
                });
                g.DrawLine(p, px + 8, py, px + 8, py + 4);
                g.DrawLine(p, px + 8, py + 4, px + 12, py + 4);
                g.DrawLine(p, px + 3, py + 9, px + 9, py + 9);
                g.DrawLine(p, px + 3, py + 13, px + 9, py + 13);
                g.DrawLine(p, px + 3, py + 17, px + 9, py + 17);
            }
            //聊天附件状态
            string st = c.Self
                ? StatusText(c.Priv, c.Readers == null ? 0 : c.Readers.Count, true, c.RecvOff, c.ImgSize, c.RecvBy == null ? 0 : c.RecvBy.Count)
                : "点击下载";
            //上传速度
            string spd = string.Empty;
            // Upload speed is added only when RecvOff is non-negative and the RecvBy list is
            // empty.
            if (c.Self && c.RecvOff >= 0)                    //只有对方已在收时才有上传速度
            {
                int cnt = c.RecvBy == null ? 0 : c.RecvBy.Count;
                if (cnt == 0) spd = SpeedText(ReadSpeed(upSpeeds_, c.FileId));
            }
            st += spd;
            //本机接收聊天文件：下载中点击可暂停，已暂停可继续
            if (!c.Self)
            {
                // Progress comes from progress_ when known, otherwise from the partial byte offset
                // on disk. E.g. no progress entry, off = 250000 and ImgSize = 1000000 gives pct =
                // 25.
                double dl; progress_.TryGetValue(PeerNode.ChatFileKey(c.FileId), out dl);
                long off = node_.PartialOffset(PeerNode.ChatFileKey(c.FileId));
                int pct = dl > 0 ? (int)Math.Round(dl * 100) : (c.ImgSize > 0 ? (int)(off * 100 / c.ImgSize) : 0);
                // Order matters: an active download wins, then a paused one, then a finished one
                // (dl ≥ 1), then a partial file that can be resumed; otherwise "click to download"
                // stays.
                if (node_.IsChatDownloading(c.FileId)){ spd = SpeedText(ReadSpeed(dlSpeeds_, PeerNode.ChatFileKey(c.FileId))); st = "下载中 " + pct + "%" + spd + " · 点击暂停"; }
                else if (chatPaused_.Contains(PeerNode.ChatFileKey(c.FileId))) st = "已暂停 " + pct + "% · 点击继续";
                else if (dl >= 1) st = "已下载";
                else if (off > 0 && c.ImgSize > off) st = "继续下载 " + pct + "%";
            }
            // Prefixes the human-readable size when known, e.g. "1.2 MB · 已下载".
            string meta = (c.ImgSize > 0 ? Crypto.Size(c.ImgSize) + " · " : string.Empty) + st;
            Font metaFont = PaintHelpers.F(8);
            // The meta line may use the card width minus 42 (258px for a 300px card). If it is too
            // wide with the speed text, the speed is dropped first, before ellipsizing cuts the
            // rest.
            int maxm = w - 42; if (spd.Length > 0) { if (g.MeasureString(meta, metaFont).Width > maxm) meta = meta.Replace(spd, string.Empty); }
            // The name is drawn bold from x+34, past the icon, and ellipsized to width minus 62.
            // An empty name shows the generic "文件".
            PaintHelpers.Txt(g, PaintHelpers.Ellipsize(g, c.ImgName.Length > 0 ? c.ImgName : "文件", PaintHelpers.F(9, true), w - 62),
                  PaintHelpers.F(9, true), c.Self ? Color.White : Palette.Text, r.X + 34, r.Y + 8);
            PaintHelpers.Txt(g, PaintHelpers.Ellipsize(g, meta, metaFont, maxm), metaFont,
                  c.Self ? Color.FromArgb(210, 255, 255, 255) : Palette.Sub, r.X + 34, r.Y + 25);
            // Same parallel-list scheme as the image hits: index i of chatFileHits_ matches
            // chatFileItems_.
            chatFileHits_.Add(r);
            chatFileItems_.Add(c);
            return r;
        }
        /// <summary>
        /// Tries the OS shell association first, then xdg-open; either exception is swallowed and
        /// false is returned only if both fail.
        /// </summary>
        static bool ShellOpen(string path)
        {
            try { System.Diagnostics.Process.Start(path); return true; } catch { }
            try { System.Diagnostics.Process.Start("xdg-open", path); return true; } catch { }
            return false;
        }
        /// <summary>打开聊天附件：发送端用源文件；接收端优先尝试默认应用打开下载目录下的同名副本</summary>
        void OpenChatFile(ChatItem c)
        {
            // Messages without a file id are not attachments and are ignored.
            if (c == null || c.FileId.Length == 0) return;
            if (c.Self)
            {
                // The sender opens its own source file, looked up in the node's outbox by file id.
                OutboxItem src = node_.SentFile(c.FileId);
                if (src != null && System.IO.File.Exists(src.Path))
                    lastLog_ = ShellOpen(src.Path) ? "已用系统默认程序打开: " + src.Path : "无法用默认程序打开，本机路径: " + src.Path;
                else
                    lastLog_ = "本机源文件已不存在，接收端将无法下载该附件";
            }
            else
            {
                // have starts true only when progress_ reports the download as complete, but
                // opening below also needs a real path in chat.
                double done; bool have = progress_.TryGetValue(PeerNode.ChatFileKey(c.FileId), out done) && done >= 1.0;
                string chat = string.Empty;
                if (c.ImgName.Length > 0)
                {
                    string cp = System.IO.Path.Combine(System.IO.Path.Combine(node_.Config.DataDir, "downloads"), Crypto.SafeName(c.ImgName));
                    try
                    {
                        // A copy in downloads counts only if its length matches the announced
                        // size, or the size is unknown (≤ 0), so a half-written file is not
                        // opened.
                        if (System.IO.File.Exists(cp)
                            && (c.ImgSize <= 0 || new System.IO.FileInfo(cp).Length == c.ImgSize))
                        { chat = cp; have = true; }
                    }
                    catch { }
                }
                if (have && chat.Length > 0)
                    lastLog_ = ShellOpen(chat) ? "已用系统默认程序打开: " + chat : "无法用默认程序打开，副本路径: " + chat;
                else
                {
                    string sk = PeerNode.ChatFileKey(c.FileId);
                    // Next it tries the user's chosen save path, again checking the size, and
                    // opens it if it is complete.
                    if (saveDest_.ContainsKey(sk))
                    {
                        try
                        {
                            string sp = saveDest_[sk];
                            if (System.IO.File.Exists(sp))
                            {
                                if (c.ImgSize <= 0 || new System.IO.FileInfo(sp).Length == c.ImgSize)
                                {
                                    lastLog_ = ShellOpen(sp) ? "已用系统默认程序打开: " + sp : "无法用默认程序打开，副本路径: " + sp;
                                    return;
                                }
                            }
                        }
                        catch { }
                    }
                    // Clicking a running download pauses it and remembers the key in chatPaused_,
                    // so the card shows "paused" and the next click resumes through the code
                    // below.
                    if (node_.IsChatDownloading(c.FileId))
                    {
                        if (node_.PauseChatFile(c.FileId)) { if (!chatPaused_.Contains(sk)) chatPaused_.Add(sk); lastLog_ = "已暂停下载，点击文件片可继续: " + c.ImgName; }
                        else lastLog_ = "暂停失败：该下载已结束或已中断";
                        return;
                    }
                    //可指定保存位置，取消则不下载
                    string dir = PromptSaveChatFile(c);
                    if (dir == null) { lastLog_ = "已取消，未开始下载: " + c.ImgName; return; }
                    // Records the target path and the safe file name under the chat-file key, so
                    // MoveSavedChatFile can move the finished file; only the destinations are
                    // persisted.
                    saveDest_[sk] = dir;
                    saveName_[sk] = Crypto.SafeName(c.ImgName.Length > 0 ? c.ImgName : "文件");
                    SaveSaveDests();
                    // 续传进度要在开始下载前取
                    long off0 = node_.PartialOffset(PeerNode.ChatFileKey(c.FileId));
                    bool ok = node_.DownloadChatFile(c.From, c.FileId, c.ImgName, c.ImgSize);
                    // A started download is no longer paused.
                    if (ok) chatPaused_.Remove(sk);
                    lastLog_ = !ok ? "该附件正在下载中或无法下载"
                        : off0 > 0 && c.ImgSize > off0 ? "继续下载聊天文件（已收 " + off0 * 100 / c.ImgSize + "%）→ " + dir
                        : "保存到 " + dir + "（下载中）";
                }
            }
        }
        /// <summary>另存为对话框；返回保存路径，取消返回 null</summary>
        string PromptSaveChatFile(ChatItem c)
        {
            // Uses the attachment name, or the generic "文件" when it is empty.
            return PromptSavePath(c.ImgName.Length > 0 ? c.ImgName : "文件");
        }

        /// <summary>另存为对话框；返回保存路径，取消返回 null</summary>
        string PromptSavePath(string name)
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "保存文件";
                // The suggested name goes through Crypto.SafeName, the same as the stored name.
                dlg.FileName = Crypto.SafeName(name.Length > 0 ? name : "文件");
                if (lastSaveDir_.Length > 0 && System.IO.Directory.Exists(lastSaveDir_)) dlg.InitialDirectory = lastSaveDir_;
                // Cancelling the dialog or leaving the name empty returns null to the caller.
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.FileName.Length == 0) return null;
                // Remembers the chosen folder so the next dialog opens there; a path that cannot
                // be resolved leaves the previous folder.
                try { lastSaveDir_ = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(dlg.FileName)); }
                catch { }
                return dlg.FileName;
            }
        }

        /// <summary>
        /// 下载完成后把文件从 node.Config.DataDir/downloads 移到用户另存路径。
        /// </summary>
        void MoveSavedChatFile(string key)
        {
            string dest, nm;
            // Both the destination and the stored name must exist for this key, or the move is
            // skipped silently.
            if (!saveDest_.TryGetValue(key, out dest)) return;
            if (!saveName_.TryGetValue(key, out nm)) return;
            string dlDir = System.IO.Path.Combine(node_.Config.DataDir, "downloads");
            string src = System.IO.Path.Combine(dlDir, nm);
            try
            {
                //原名找不到时按文件 id 找成品
                if (!System.IO.File.Exists(src)
                    && key.StartsWith("sh:", System.StringComparison.Ordinal))
                {
                    // For keys like "sh:<x>:<id>", the file id is the text after the second colon.
                    // E.g. "sh:ab:f1" finds the colon at index 5 and yields "f1". If there is no
                    // second colon or nothing after it, fid stays empty.
                    int colon = key.IndexOf(':', 3);
                    string fid = colon > 0 && colon + 1 < key.Length
                        ? key.Substring(colon + 1) : string.Empty;
                    if (fid.Length > 0)
                    {
                        string alt = System.IO.Path.Combine(
                            dlDir, Crypto.SafeName(fid));
                        if (System.IO.File.Exists(alt)) src = alt;
                    }
                }
                if (!System.IO.File.Exists(src))
                {
                    // If there is no source but the destination already exists, the file is
                    // treated as already saved.
                    if (System.IO.File.Exists(dest)) { lastLog_ = "已保存到: " + dest; string done = lastLog_; Ui(new MethodInvoker(delegate { lastLog_ = done; Invalidate(); })); return; }
                    lastLog_ = "下载完成，但 downloads 里没有成品: " + nm;
                    string miss = lastLog_;
                    // The status text is also sent through Ui together with a repaint, so the
                    // message is shown.
                    Ui(new MethodInvoker(delegate { lastLog_ = miss; Invalidate(); }));
                    return;
                }
                // If source and destination resolve to the same path (case-insensitive), there is
                // nothing to move.
                try { if (string.Equals(System.IO.Path.GetFullPath(src), System.IO.Path.GetFullPath(dest), System.StringComparison.OrdinalIgnoreCase)) { lastLog_ = "已保存到: " + dest; string same = lastLog_; Ui(new MethodInvoker(delegate { lastLog_ = same; Invalidate(); })); return; } }
                catch { }
                // An existing destination is replaced: it is deleted first because File.Move will
                // not overwrite, and missing parent folders are created.
                if (System.IO.File.Exists(dest)) System.IO.File.Delete(dest);
                string parent = System.IO.Path.GetDirectoryName(dest);
                if (parent.Length > 0 && !System.IO.Directory.Exists(parent)) System.IO.Directory.CreateDirectory(parent);
                System.IO.File.Move(src, dest);
                lastLog_ = "已保存到: " + dest;
                string msg = lastLog_;
                Ui(new MethodInvoker(delegate { lastLog_ = msg; Invalidate(); }));
            }
            catch (Exception ex) { lastLog_ = "移动到保存位置失败（成品保留在 downloads）: " + ex.Message; }
        }


        /// <summary>
        /// Restores save destinations from DataDir/savedest.json, keeping only pairs where both key
        /// and value are non-empty. A missing file or parse error leaves saveDest_ unchanged.
        /// </summary>
        void LoadSaveDests()
        {
            try
            {
                string p = System.IO.Path.Combine(node_.Config.DataDir, "savedest.json");
                if (!System.IO.File.Exists(p)) return;
                Dictionary<string, object> m = Json.Parse(System.IO.File.ReadAllText(p));
                if (m == null) return;
                foreach (KeyValuePair<string, object> kv in m)
                {
                    string v = Json.S(kv.Value);
                    if (kv.Key.Length > 0 && v.Length > 0) saveDest_[kv.Key] = v;
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the full saveDest_ map back to savedest.json as a flat JSON object; write errors
        /// are swallowed.
        /// </summary>
        void SaveSaveDests()
        {
            try
            {
                Dictionary<string, object> m = Json.Obj();
                foreach (KeyValuePair<string, string> kv in saveDest_) m[kv.Key] = kv.Value;
                System.IO.File.WriteAllText(System.IO.Path.Combine(node_.Config.DataDir, "savedest.json"), Json.Stringify(m));
            }
            catch { }
        }

        /// <summary>
        /// Opening the viewer resets zoom, pan, fullscreen, menu and hover state, and disposes the
        /// cached full image so ViewerImage loads the new message's picture.
        /// </summary>
        void OpenViewer(ChatItem c)
        {
            if (c == null || (c.Img.Length == 0 && c.ImgFile.Length == 0)) return;
            viewerOpen_ = true;
            viewerB64_ = c.Img;
            viewerImgFile_ = c.ImgFile;
            viewerName_ = c.ImgName.Length > 0 ? c.ImgName : "图片";
            viewerSize_ = c.ImgSize;
            viewerSaved_ = string.Empty;
            viewerZoom_ = 0;
            viewerPanX_ = 0;
            viewerPanY_ = 0;
            viewerFull_ = false;
            viewerMore_ = false;
            viewerDragging_ = false;
            hoverViewer_ = 0;
            viewerMenuHover_ = -1;
            if (viewerCacheImg_ != null){viewerCacheImg_.Dispose();viewerCacheImg_ = null;}
            PositionImeHosts();
        }

        /// <summary>优先从磁盘原文件打开，否则用消息内嵌的图</summary>
        Image ViewerImage()
        {
            // Loads the image once per viewer session and reuses it until OpenViewer clears it. A
            // failed load leaves null, so the next call tries again.
            if (viewerCacheImg_ != null) return viewerCacheImg_;
            try
            {
                string path = viewerImgFile_.Length > 0 ? node_.ImagePath(viewerImgFile_) : string.Empty;
                if (path.Length > 0)
                {
                    // The file is opened with ReadWrite sharing and copied into a new Bitmap, so
                    // the stream can close while the image stays usable.
                    using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                    using (Image src = Image.FromStream(fs))
                        viewerCacheImg_ = new Bitmap(src);
                }
                else
                {
                    byte[] bytes = Crypto.UnB64(viewerB64_);
                    // The MemoryStream is not disposed, because GDI+ images from streams need the
                    // stream kept open for their lifetime.
                    if (bytes != null && bytes.Length > 0) viewerCacheImg_ = Image.FromStream(new System.IO.MemoryStream(bytes));
                }
            }
            catch { viewerCacheImg_ = null; }
            return viewerCacheImg_;
        }

        void SaveViewerCopy()
        {
            // Saving needs the original image file; an image that exists only inline as base64
            // cannot be saved from here.
            if (viewerImgFile_.Length == 0)
            {
                viewerSaved_ = "该消息没有原图文件";
                return;
            }
            // An empty result from SaveImageCopy means the original was missing.
            string saved = node_.SaveImageCopy(viewerImgFile_, viewerName_);
            viewerSaved_ = saved.Length > 0 ? "已保存到 " + saved : "原图文件缺失，无法保存";
        }

        void DrawChat(Graphics g)
        {
            List<ChatItem> cs = new List<ChatItem>();
            // Only messages for the current session key (chatTarget_) are shown.
            for (int i = 0; i < chats_.Count; i++) if (chats_[i].Key == chatTarget_) cs.Add(chats_[i]);
            Rectangle r = msgR_;
            GraphicsState sv = g.Save();
            g.SetClip(r, CombineMode.Intersect);
            // Hit lists are rebuilt on every paint, so clicks always match the current layout.
            chatImgHits_.Clear();
            chatImgItems_.Clear();
            chatFileHits_.Clear();
            chatFileItems_.Clear();
            // 预排版：各消息气泡高度 = 文字 + 截图 + 顶 + 底
            List<int> hs = new List<int>();
            int total = 0;
            List<string>[] cws = new List<string>[cs.Count];
            int[] imW = new int[cs.Count];
            int[] imH = new int[cs.Count];
            for (int i = 0; i < cs.Count; i++)
            {
                // Text wraps at 400px, the same font used when drawing.
                cws[i] = cs[i].Text.Length > 0 ? EmojiArt.WrapRich(g, cs[i].Text, PaintHelpers.F(9), 400, 15f) : new List<string>();
                if (cs[i].Img.Length > 0 || cs[i].ImgFile.Length > 0)
                {
                    Image im = ChatImage(cs[i]);
                    if (im != null) { imW[i] = im.Width; imH[i] = im.Height; }
                }
                bool file = cs[i].FileId.Length > 0;
                // Content height stacks the image, a 44px file card and 16px per text line, with
                // an 8px gap between blocks present. E.g. an image 100 high plus 2 text lines
                // gives 100 + 32 + 8 = 140.
                int h = (imH[i] > 0 ? imH[i] : 0) + (file ? 44 + (imH[i] > 0 ? 8 : 0) : 0) + (cws[i].Count > 0 ? cws[i].Count * 16 + (imH[i] > 0 || file ? 8 : 0) : 0);
                // The row adds 30 for the header and bubble offset plus 14 of padding. A 140
                // content height gives 184; a message with no content still gets 30 + 12 = 42.
                int bh = 30 + (h > 0 ? h + 14 : cws[i].Count * 16 + 12);
                hs.Add(bh);
                // An 8px gap follows each row, and total is used to clamp scrolling.
                total += bh + 8;
            }
            scrollChat_ = Roster.ClampChatScroll(scrollChat_, total, msgR_.Height);
            // Messages are anchored to the bottom: with no scroll, the last row ends at
            // msgR_.Bottom, and scrolling moves everything down.
            int y = msgR_.Bottom - total - scrollChat_;
            for (int i = 0; i < cs.Count; i++)
            {
                ChatItem c = cs[i];
                int bh = hs[i];
                // Rows outside the message area are skipped, but y still advances below so later
                // rows keep their positions.
                if (y + bh > msgR_.Top && y < msgR_.Bottom)
                {
                    List<string> cw = cws[i];
                    Image im = imH[i] > 0 ? ChatImage(c) : null;
                    float maxl = 0;
                    for (int j = 0; j < cw.Count; j++)
                        maxl = Math.Max(maxl, EmojiArt.Contains(cw[j]) ? EmojiArt.MeasureLine(g, cw[j], PaintHelpers.F(9), 15f) : g.MeasureString(cw[j], PaintHelpers.F(9)).Width);
                    bool file = c.FileId.Length > 0;
                    // Width is the wider of image+24 and longest line+24, raised to 324 for file
                    // cards and capped at 424.
                    int bw = Math.Max(imW[i] > 0 ? imW[i] + 24 : 0, (int)maxl + 24);
                    if (file) bw = Math.Max(bw, 324);
                    if (bw > 424) bw = 424;
                    // Own messages align to the right edge and others to the left, each leaving
                    // 40px for the avatar.
                    int x = c.Self ? msgR_.Right - 40 - bw : msgR_.Left + 40;
                    int by = y + 24;
                    int tw = imW[i], th = imH[i], chipH = (imH[i] > 0 ? imH[i] : 0) + (file ? 44 + (imH[i] > 0 ? 8 : 0) : 0);
                    // The bubble height matches the stacked content plus 16 padding and starts
                    // 24px below the row top, under the header.
                    Rectangle box = new Rectangle(x, by, bw, chipH + (cw.Count > 0 ? cw.Count * 16 + (imH[i] > 0 || file ? 8 : 0) : 0) + 16);
                    if (c.Self)
                    {
                        // Drawn before the bubble fill, so the status sits left of the bubble only
                        // when there is room.
                        DrawSelfStatus(g, c, x, by, box.Height);
                        using (SolidBrush b = new SolidBrush(Palette.Accent)) PaintHelpers.FillRound(g, b, box, 8);
                        PaintHelpers.Avatar(g, new Rectangle(msgR_.Right - 32, y + 20, 28, 28), node_.Id, First(node_.Name), node_.Avatar, node_.Photo());
                        // The name and time sit above the right end of the bubble, 110px in from
                        // its right edge.
                        PaintHelpers.Txt(g, c.Name + "  " + PaintHelpers.Clock(c.Ts), PaintHelpers.F(9), Palette.Sub, x + bw - 110, y + 4);
                        DrawBubbleBody(g, c, im, tw, th, file ? 44 : 0, cw, 15f, 16f, x, by, Color.White);
                    }
                    else
                    {
                        using (SolidBrush b = new SolidBrush(Palette.White)) PaintHelpers.FillRound(g, b, box, 8);
                        using (Pen p = new Pen(Palette.Line)) PaintHelpers.DrawRound(g, p, box, 8);
                        PaintHelpers.Avatar(g, new Rectangle(msgR_.Left, y + 20, 28, 28), c.From, First(c.Name), AvatarOf(c.From), PhotoOf(c.From));
                        // Messages from others get a "[私聊]" prefix when private, and their avatar
                        // comes from the sender's id.
                        PaintHelpers.Txt(g, (c.Priv ? "[私聊] " : string.Empty) + c.Name + "  " + PaintHelpers.Clock(c.Ts), PaintHelpers.F(9), Palette.Sub, x, y + 4);
                        DrawBubbleBody(g, c, im, tw, th, file ? 44 : 0, cw, 15f, 16f, x, by, Palette.Text);
                    }
                }
                y += bh + 8;
            }
            g.Restore(sv);
            // 消息区顶部渐变：滚动内容渐隐到纯白（跟随圆角内容区）
            PaintHelpers.TopFade(g, msgR_, Palette.White, 10);
            // An empty private session shows a centered hint naming the peer.
            if (cs.Count == 0 && InPrivate())
            {
                string em = "与 " + PaintHelpers.Ellipsize(g, SessionName(), PaintHelpers.F(11), 170) + " 的单独会话  ·  消息仅对方可见";
                SizeF ms = g.MeasureString(em, PaintHelpers.F(11));
                PaintHelpers.Txt(g, em, PaintHelpers.F(11), Palette.Sub, msgR_.Left + (msgR_.Width - ms.Width) / 2, msgR_.Top + msgR_.Height / 2 - 10);
            }
            using (SolidBrush b = new SolidBrush(Palette.Field)) PaintHelpers.FillRound(g, b, inputR_, 6);
            using (Pen p = new Pen(inputFocus_ ? Palette.Accent : Palette.Line, inputFocus_ ? 1.5f : 1f)) PaintHelpers.DrawRound(g, p, inputR_, 6);
            // 原生 TextBox 负责显示文字/中文IME/退格选区/光标，避免自绘抢占文本层
            bool hostFocused = inputHost_ != null && inputHost_.Focused;
            // 宿主获得焦点时由系统绘制文本/composition/caret，避免自绘盖住预编辑
            if (!hostFocused)
            {
                if (input_.Length == 0) PaintHelpers.Txt(g, "输入消息…  Enter 发送 · Shift+Enter 换行" + (InPrivate() ? "（私聊 " + PaintHelpers.Ellipsize(g, SessionName(), PaintHelpers.F(10), 90f) + "）" : "（广播给所有节点）"), PaintHelpers.F(10), Palette.Sub, inputR_.X + 12, inputR_.Y + 10);
                else
                {
                    List<string> lns = EmojiArt.WrapRich(g, input_, PaintHelpers.F(10.5f), inputR_.Width - 10 * 2 - 4, 17f);
                    int skip = Math.Max(0, lns.Count - 3);
                    for (int i = skip; i < lns.Count; i++)
                        EmojiArt.DrawLine(g, lns[i], PaintHelpers.F(10.5f), Palette.Text, inputR_.X + 12, inputR_.Y + 10 + (i - skip) * 19, 17f, 19f);
                }
                // 闪烁光标（原生输入时由宿主绘制，这里不交叠）
                if (inputFocus_ && caretOn_)
                {
                    float cx2, cy2;
                    if (input_.Length == 0){cx2 = inputR_.X + 12;cy2 = inputR_.Y + 10;}
                    else
                    {
                        List<string> lns = EmojiArt.WrapRich(g, input_, PaintHelpers.F(10.5f), inputR_.Width - 10 * 2 - 4, 17f);
                        int li = lns.Count - 1; if (li < 0) li = 0;
                        // The caret goes at the end of the last wrapped line, on the lowest
                        // visible row: min(lines, 3) − 1, e.g. row 2 for 5 lines.
                        int shown = Math.Min(lns.Count, 3) - 1; if (shown < 0) shown = 0;
                        cx2 = inputR_.X + 12 + EmojiArt.MeasureLine(g, lns[li], PaintHelpers.F(10.5f), 17f);
                        cy2 = inputR_.Y + 10 + shown * 19;
                    }
                    using (Pen pc = new Pen(Palette.Text, 1.3f)) g.DrawLine(pc, cx2, cy2, cx2, cy2 + 16);
                }
            }
            for (int i = 0; i < iconBtns_.Count; i++) PaintHelpers.ToolIcon(g, iconBtns_[i], i, hoverBtn_ == i);
            // The send button is enabled only when the input has non-whitespace text.
            bool send = input_.Trim().Length > 0;
            PaintHelpers.Btn(g, btnSend_, "发送 (S)", PaintHelpers.F(10, true), hoverSend_, true, Palette.Text, send);
            if (emojiOpen_) DrawEmojiPanel(g);
        }

        Image ChatImage(ChatItem c)
        {
            if (c == null || (c.Img.Length == 0 && c.ImgFile.Length == 0)) return null;
            // File images are keyed by file name. Inline images are keyed by base64 length in hex
            // plus the first 24 characters, so two different images with the same length and
            // prefix share one entry.
            string key = c.ImgFile.Length > 0 ? "f:" + c.ImgFile : "b:" + c.Img.Length.ToString("x") + ":" + c.Img.Substring(0, Math.Min(24, c.Img.Length));
            Image im;
            // Failed loads are cached as null too, so they are not retried until the cache is
            // cleared.
            if (chatImgCache_.TryGetValue(key, out im)) return im;
            im = null;
            try
            {
                if (c.ImgFile.Length > 0)
                {
                    string p = node_.ImagePath(c.ImgFile);
                    // Disk images are shrunk to thumbnails, so the full original is not kept in
                    // the cache.
                    if (p.Length > 0) im = ThumbFromFile(p);   //缩略图，不把整张原图留在内存缓存里
                }
                else
                {
                    byte[] bytes = Crypto.UnB64(c.Img);
                    if (bytes != null && bytes.Length > 0) im = Image.FromStream(new System.IO.MemoryStream(bytes));
                }
            }
            catch { im = null; }
            // Once more than 80 entries exist, every cached image is disposed and the cache
            // emptied before the new one is added.
            if (chatImgCache_.Count > 80) { foreach (Image old in chatImgCache_.Values) if (old != null) old.Dispose(); chatImgCache_.Clear(); }
            chatImgCache_[key] = im;
            return im;
        }

        /// <summary>从磁盘读图做气泡缩略图</summary>
        static Image ThumbFromFile(string path)
        {
            using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            using (Image src = Image.FromStream(fs))
            {
                const double maxW = 240, maxH = 176;
                // Scales to fit 240×176 and never enlarges. E.g. 960×540 gives s = min(0.25,
                // 0.326) = 0.25, so the thumbnail is 240×135.
                double s = Math.Min(maxW / src.Width, maxH / src.Height);
                if (s > 1) s = 1;
                // Each side is at least 1px, so very thin images still produce a valid Bitmap.
                int w = Math.Max(1, (int)(src.Width * s));
                int h = Math.Max(1, (int)(src.Height * s));
                Bitmap bmp = new Bitmap(w, h);
                using (Graphics g = Graphics.FromImage(bmp)){g.InterpolationMode = InterpolationMode.HighQualityBicubic;g.DrawImage(src, new Rectangle(0, 0, w, h));}
                return bmp;
            }
        }
    }
}
