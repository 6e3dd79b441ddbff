/*
 * Handles the form's keyboard input, runs delayed scripted actions, reads clipboard images and
 * defines the small data types the form uses. OnKeyDown decides who gets a key in a fixed
 * priority: first Escape closes the topmost overlay, then a connected remote desktop session may
 * take the key, then paste, then the message input or the search box. SayLater, SayPeerLater,
 * ImageLater and Drive each sleep on a thread-pool thread and then hand their work to Ui, so
 * callers return at once and steps run after their delays. The structs at the end are plain value
 * layouts for interop, and ChatItem and SpeedSample are mutable records.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Ls
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Labels for the remote desktop scale menu, paired by index with RdScales, so both arrays
        /// must keep the same length and order.
        /// </summary>
        private static readonly string[] RdScaleNames = new[] {
            "适应窗口", "对端屏幕 1:1", "实际大小（100%）", "75%", "50%"
        };
        private static readonly int[] RdScales = new[] { 0, -1, 100, 75, 50 };
        private static readonly string[] FolderHeaders = new[] { "文件夹", "所属节点", "权限", "日期", "操作" };
        private static readonly string[] FileHeaders = new[] { "文件名", "大小", "来源", "操作" };
        /// <summary>
        /// Minimum column widths for the folder and file tables.
        /// </summary>
        private static readonly int[] MinFolderCol = new[] { 76, 56, 66, 90 };
        private static readonly int[] MinFileCol = new[] { 64, 64, 84 };

        /// <summary>
        /// Checks the "PNG" clipboard format before the plain bitmap format. Either result is
        /// copied into a new Bitmap, so the caller owns an image that no longer depends on the
        /// clipboard stream. Returns null when the clipboard is empty, has neither format or
        /// throws.
        /// </summary>
        static Image ClipboardImage()
        {
            try
            {
                IDataObject d = Clipboard.GetDataObject();
                if (d == null) return null;
                if (d.GetDataPresent("PNG"))
                {
                    MemoryStream ms = d.GetData("PNG") as MemoryStream;
                    // GDI+ needs the stream that Image.FromStream read from to stay open, so the
                    // image is copied before the using block disposes the decoded one.
                    if (ms != null) { ms.Position = 0; using (Image im = Image.FromStream(ms)) return new Bitmap(im); }
                }
                if (d.GetDataPresent(DataFormats.Bitmap))
                {
                    Image im = d.GetData(DataFormats.Bitmap) as Image;
                    if (im != null) return new Bitmap(im);
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Returns null instead of throwing if saving fails, so callers must check the result.
        /// </summary>
        static byte[] EncodePng(Image src)
        {
            try { using (MemoryStream ms = new MemoryStream()) { src.Save(ms, ImageFormat.Png); return ms.ToArray(); } }
            catch { return null; }
        }
        /// <summary>
        /// The Escape checks run in order, and the first open layer consumes the key. For example,
        /// with the image viewer and the emoji panel both open, one Escape closes only the viewer.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (viewerOpen_ && e.KeyCode == Keys.Escape)
            {
                CloseViewerByEsc();
                e.Handled = true; return;
            }
            if (rdScaleOpen_ && e.KeyCode == Keys.Escape) { rdScaleOpen_ = false; Invalidate(); e.Handled = true; return; }
            if (rdFs_ && e.KeyCode == Keys.Escape) { ToggleRdFs(); e.Handled = true; return; }
            if (emojiOpen_)
            {
                if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Return) { emojiOpen_ = false; PositionImeHosts(); Invalidate(); e.Handled = true; return; }
            }
            if (bgOpen_ && e.KeyCode == Keys.Escape) { SetBgPanel(false); e.Handled = true; return; }
            if (aboutOpen_ && e.KeyCode == Keys.Escape) { SetAboutPanel(false); e.Handled = true; return; }
            // 远程桌面已连接时，导航键和组合键交给远端
            if (tab_ == 2 && rdConnected_ && rdTarget_.Length > 0 && !viewerOpen_ && !bgOpen_ && !aboutOpen_ && !avatarOpen_)
            {
                int vk = (int)e.KeyCode;
                // Windows virtual-key codes for Tab, Page Up/Down, End, Home, the four arrows,
                // Insert, Delete and F1 to F24. The host would otherwise use these keys for focus
                // movement or menus.
                bool isNav = vk == 9 || vk == 33 || vk == 34 || vk == 35 || vk == 36 || vk == 37 || vk == 38 || vk == 39 || vk == 40 || vk == 45 || vk == 46 || (vk >= 112 && vk <= 135);
                // 单独按下的修饰键不发给对端
                if (vk == 16 || vk == 17 || vk == 18) { base.OnKeyDown(e); return; }
                if (e.Control || e.Alt)
                {
                    // 把本机真实的修饰键状态一起发过去：Ctrl / Alt / Shift
                    if (vk >= 1 && vk <= 255)
                    {
                        // Bit flags Ctrl=1, Alt=2, Shift=4. For example, Ctrl+Shift+Tab sends vk 9
                        // with mod 1|4 = 5.
                        int mod = (e.Control ? 1 : 0) | (e.Alt ? 2 : 0) | (e.Shift ? 4 : 0);
                        node_.SendRdKey(rdTarget_, vk, mod);
                        e.Handled = true; e.SuppressKeyPress = true; base.OnKeyDown(e); return;
                    }
                }
                if (isNav && vk >= 1 && vk <= 255)
                {
                    // Navigation keys without Ctrl or Alt carry only the Shift bit, either 4 or 0.
                    node_.SendRdKey(rdTarget_, vk, e.Shift ? 4 : 0);
                    e.Handled = true; e.SuppressKeyPress = true; base.OnKeyDown(e); return;
                }
                // Any other key stays local and goes through FocusHost(false) instead of being
                // sent.
                FocusHost(false);
                base.OnKeyDown(e); return;
            }
            // Ctrl+V 粘贴剪贴板内容
            if (e.Control && e.KeyCode == Keys.V && (inputFocus_ || searching_))
            {
                // The flag tells PasteFromClipboard whether to paste into the search box rather
                // than the message input.
                PasteFromClipboard(searching_); e.Handled = true; base.OnKeyDown(e); return;
            }
            if (inputFocus_)
            {
                if (e.KeyCode == Keys.Back && input_.Length > 0)
                {
                    // Backspace goes through EmojiArt.Backspace instead of trimming one char,
                    // unlike the search box below.
                    input_ = EmojiArt.Backspace(input_); Invalidate();
                }
                else if (e.KeyCode == Keys.Return && e.Shift)
                {
                    // Shift+Enter adds a newline and calls SyncHostFromState(false). Plain Enter
                    // sends the message.
                    input_ = input_ + "\n"; SyncHostFromState(false); Invalidate(); e.Handled = true;
                }
                else if (e.KeyCode == Keys.Return) { Send(); e.Handled = true; }
            }
            else if (searching_)
            {
                if (e.KeyCode == Keys.Back && search_.Length > 0) { search_ = search_.Substring(0, search_.Length - 1); Invalidate(); }
                else if (e.KeyCode == Keys.Escape) { search_ = string.Empty; searching_ = false; Invalidate(); }
            }
            base.OnKeyDown(e);
        }
        /// <summary>
        /// Sleeps delayMs on a pool thread, then sends text with an empty target through Ui.
        /// </summary>
        public void SayLater(string text, int delayMs)
        {
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                Thread.Sleep(delayMs);
                Ui(delegate { node_.SendChat(text, string.Empty); Invalidate(); });
            });
        }
        /// <summary>
        /// Sends to the first peer in node_.Peers() whose Id is not this node's own. If there is no
        /// such peer, nothing is sent, but the form still repaints.
        /// </summary>
        public void SayPeerLater(string text, int delayMs)
        {
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                Thread.Sleep(delayMs);
                Ui(delegate
                {
                    List<PeerInfo> list = node_.Peers();
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i].Id != node_.Id) { node_.SendChat(text, list[i].Id); break; }
                    }
                    Invalidate();
                });
            });
        }
        // 延时发一张图片
        public void ImageLater(string path, int delayMs)
        {
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                Thread.Sleep(delayMs);
                Ui(delegate
                {
                    string mime;
                    byte[] payload = MakeImagePayload(path, out mime);
                    byte[] thumb = MakeImageJpeg(path, 240, 176, 82);
                    if (payload == null || thumb == null) { lastLog_ = "图片读取失败: " + Path.GetFileName(path); }
                    else { node_.SendImage(payload, mime, thumb, Path.GetFileName(path), string.Empty); }
                    Invalidate();
                });
            });
        }
        /// <summary>
        /// Spec is "delay|tab|text" steps joined by ';'. "500|1|hi;1000|0|yo" queues two steps, at
        /// 500 ms and 1000 ms, each timed from the call and not from the step before. A step with
        /// fewer than three fields or a delay or tab that is not a number is skipped.
        /// </summary>
        public void Drive(string spec)
        {
            string[] steps = spec.Split(';');
            for (int i = 0; i < steps.Length; i++)
            {
                string[] a = steps[i].Split('|');
                if (a.Length < 3) { continue; }
                int delay;
                int tab;
                if (!int.TryParse(a[0], out delay) || !int.TryParse(a[1], out tab)) { continue; }
                string text = a[2];
                // The parsed values travel in the state array and are cast back inside the
                // callback.
                ThreadPool.QueueUserWorkItem(delegate(object st)
                {
                    object[] v = (object[])st;
                    Thread.Sleep((int)v[0]);
                    Ui(delegate
                    {
                        List<PeerInfo> roster = SessionList();
                        int t = (int)v[1];
                        // A tab index outside the roster falls back to 0. For example, tab 7 with
                        // a roster of three selects entry 0.
                        if (t < 0 || t >= roster.Count) { t = 0; }
                        selPeer_ = t;
                        string id = roster[t].Id;
                        // A broadcast id, or this node's own id, maps to the shared
                        // "##broadcast##" target. Unread is then cleared for that resolved target,
                        // not for the raw id.
                        chatTarget_ = Conv.IsBroadcast(id) || id == node_.Id ? "##broadcast##" : id;
                        scrollChat_ = 0;
                        unread_.Clear(chatTarget_);
                        Deliver((string)v[2]);
                        Invalidate();
                    });
                }, new object[] { delay, tab, text });
            }
        }
        public void ShowTab(int t)
        {
            tab_ = t;
            // Only switching to tab 0 clears the current chat's unread count.
            if (t == 0) { unread_.Clear(chatTarget_); }
            Invalidate();
        }
        /// <summary>
        /// Resetting caretOn_ and caretPhase_ shows the caret at once instead of waiting for the
        /// next blink.
        /// </summary>
        public void SetInputFocus() { inputFocus_ = true; caretOn_ = true; caretPhase_ = 0; }

        private struct ImePoint
        {
            public int X, Y;
            public ImePoint(int x, int y) { X = x; Y = y; }
        }

        private struct LPoint
        {
            public int X, Y;
            public LPoint(int x, int y) { X = x; Y = y; }
        }

        private struct LSize
        {
            public int Cx, Cy;
            public LSize(int cx, int cy) { Cx = cx; Cy = cy; }
        }

        /// <summary>
        /// Field order follows the Win32 COMPOSITIONFORM layout, so do not reorder it.
        /// </summary>
        private struct CompositionForm
        {
            public int dwStyle;
            public ImePoint ptCurrentPos;
            public ImeRect rcArea;
        }

        private struct ImeRect { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// Pack = 1 keeps the four bytes adjacent in declaration order, giving a 4-byte block.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct LBlend
        {
            public byte Op, Flags, Alpha, Format;
        }

        private class ChatItem
        {
            public string From = string.Empty;
            public string Name = string.Empty;
            public string Text = string.Empty;
            public string Key = string.Empty;
            public string Img = string.Empty;
            public string ImgFile = string.Empty;
            public string ImgName = string.Empty;
            public string FileId = string.Empty;
            public long ImgSize = 0;
            public string Mid = string.Empty;
            public bool Self = false;
            public bool Priv = false;
            public List<string> Readers = null;
            public List<string> RecvBy = null;
            public long RecvOff = -2;
            public long Ts = 0;
            /// <summary>
            /// Both Mark methods create their list on first use and ignore duplicate ids. Readers
            /// and RecvBy stay null until then, so readers of these fields must handle null.
            /// </summary>
            public void MarkReader(string id) { if (Readers == null) Readers = new List<string>(); if (!Readers.Contains(id)) Readers.Add(id); }
            public void MarkRecvDone(string id) { if (RecvBy == null) RecvBy = new List<string>(); if (!RecvBy.Contains(id)) RecvBy.Add(id); }
        }
        internal class SpeedSample
        {
            public long LastOff = 0;
            public long LastTick = 0;
            public long LastMove = 0;
            public double Speed = 0;
        }
    }
}
