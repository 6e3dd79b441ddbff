/*
 * Runs the borderless, owner-drawn main window over a PeerNode and turns the node's events into
 * chat, file-transfer, share-browsing and remote-desktop state. The constructor attaches handlers
 * to the node, and each handler hands its work to the UI thread through Ui before changing fields
 * and calling Invalidate to repaint. Chat history comes from ChatLog and new messages are appended
 * to it, while read and receive state for our own messages is written to and restored from
 * SeenLog. A 200 ms timer blinks the caret, sends queued read receipts, measures the remote frame
 * rate once per second and flashes the tray icon. A read receipt goes out at once when its
 * conversation is being watched; otherwise it waits in pendingSeen_ until FlushSeen finds that
 * conversation watched.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Ls
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Source of all incoming events, and the sink for read receipts, stop-frame requests and
        /// image pruning.
        /// </summary>
        private readonly PeerNode node_;

        /// <summary>
        /// In-memory chat list, capped at 300 items by the Chat handler, which drops the oldest;
        /// LoadHistory also reads at most 300 records.
        /// </summary>
        private readonly List<ChatItem> chats_ = new List<ChatItem>();
        /// <summary>
        /// File id to received fraction in 0..1, set by the Progress handler; a non-positive total
        /// is stored as 0.
        /// </summary>
        private readonly Dictionary<string, double> progress_ = new Dictionary<string, double>();
        private readonly List<string> chatPaused_ = new List<string>(); // 聊天里被暂停的文件
        private readonly Dictionary<string, string> saveDest_ = new Dictionary<string, string>(); // fileId→另存路径（默认收）
        private readonly Dictionary<string, string> saveName_ = new Dictionary<string, string>(); // fileId→代替文件名
        private string lastSaveDir_ = string.Empty;
        // 传输速度（列表与聊天里的进度条共用）
        private readonly Dictionary<string, SpeedSample> dlSpeeds_ = new Dictionary<string, SpeedSample>();
        /// <summary>
        /// dlSpeeds_ is fed by the Progress handler and upSpeeds_ by the FStat handler; TickSpeed
        /// removes an entry when its transfer finishes.
        /// </summary>
        private readonly Dictionary<string, SpeedSample> upSpeeds_ = new Dictionary<string, SpeedSample>();
        private bool viewerOpen_;
        private Rectangle viewerRect_;   // 面板
        private Rectangle viewerImgR_;   // 图像区域（面板内）
        private int hoverViewer_;        // 0 无 1 关闭 2 菜单
        private Rectangle viewerCanvas_;  // 画布
        private Rectangle viewerCloseR_;
        /// <summary>
        /// -1 means no avatar swatch is hovered; the same convention holds for the other hover
        /// indexes below.
        /// </summary>
        private int hoverAvatar_ = -1; private readonly List<Rectangle> avatarSw_ = new List<Rectangle>();
        private readonly List<Rectangle> avatarShape_ = new List<Rectangle>(); // 头像形状小方块
        private int hoverTool_ = -1; private readonly List<Rectangle> bgSw_ = new List<Rectangle>();
        private int hoverBg_ = -1; // 背景设置滑块悬停
        private List<PeerInfo> peers_ = new List<PeerInfo>();
        private List<FileMeta> files_ = new List<FileMeta>();
        private List<ShareItem> shares_ = new List<ShareItem>();

        private string input_ = string.Empty;
        private string search_ = string.Empty;
        private string lastLog_ = string.Empty;
        private readonly UnreadBook unread_ = new UnreadBook();
        private Rectangle viewerPill_; private bool viewerFull_; private double viewerZoom_; private float viewerPanX_; private float viewerPanY_; // 放大/平移
        private bool viewerDragging_; private Point viewerDragAt_; private float viewerPanAtX_, viewerPanAtY_;
        private readonly Dictionary<string, Image> chatImgCache_ = new Dictionary<string, Image>();
        private readonly List<Rectangle> chatImgHits_ = new List<Rectangle>();
        private readonly List<ChatItem> chatImgItems_ = new List<ChatItem>();
        private readonly List<Rectangle> chatFileHits_ = new List<Rectangle>();
        private readonly List<ChatItem> chatFileItems_ = new List<ChatItem>();
        private string viewerImgFile_ = string.Empty, viewerName_ = string.Empty, viewerB64_ = string.Empty, viewerSaved_ = string.Empty;
        private bool viewerMore_;                 // 更多菜单打开
        private Rectangle viewerMenuR_;           // 更多菜单面板
        private readonly List<Rectangle> viewerToolR_ = new List<Rectangle>(); // 5 枚按钮
        private readonly List<Rectangle> viewerMenuItemR_ = new List<Rectangle>();
        private int viewerMenuHover_ = -1; // 菜单项悬停
        private Image viewerCacheImg_; private long viewerSize_;
        private bool avatarOpen_; private Rectangle avatarPanel_, avatarSelf_, avatarReset_, avatarPick_, nickField_;
        private Rectangle toolUser_, toolGear_, toolAbout_;
        private bool aboutOpen_;
        private Rectangle aboutPanel_, aboutLink_;
        internal const string SoftName = "Cowo Cowo";
        internal const string SoftSite = "www.product-site.example";
        internal const string SoftMail = "contact@product-site.example";
        private bool bgOpen_; private Rectangle bgPanel_, bgReset_, bgRdSw_, bgLogSw_, bgSndSw_, bgDoneSw_, bgSndFile_, bgDoneFile_, bgHotkeyBtn_;
        private bool hoverRdSw_, hoverLogSw_, hoverSndSw_, hoverDoneSw_, hoverSndFile_, hoverDoneFile_, hoverHotkey_;
        private bool hotkeyCapture_; // 正在录制截图快捷键
        private const int BgSwatches = 36; // 背景滑块候选数量
        private const int BgGroupH = 46;   // 交互组整组高度（滚动步长）
        private int tab_;
        private int selPeer_;
        private int hoverPeer_ = -1;
        private int hoverTab_ = -1;
        private int hoverWin_ = -1;
        private int hoverBtn_ = -1;
        private int hoverRow_ = -1;
        private bool inputFocus_;
        private bool searching_;
        /// <summary>
        /// Key of the conversation on screen; Watching compares it with ChatItem.Key, and this
        /// broadcast key is also given to the welcome item and to loaded records that have an empty
        /// key.
        /// </summary>
        private string chatTarget_ = "##broadcast##";
        /// <summary>
        /// Empty while no remote session is active; the Frame handler drops frames from any peer
        /// other than this one.
        /// </summary>
        private string rdTarget_ = string.Empty;
        private bool rdConnected_;
        private ImeTextBox inputHost_, searchHost_, nickHost_;
        private bool syncingHost_;
        private long lastPasteMs_;
        private int rdScale_;   // 远控缩放 %
        private bool rdScaleOpen_;
        private int hoverScale_ = -1;
        private bool rdFs_;                        // 远控全屏（无边框置顶）
        private Rectangle rdScaleR_, rdFsR_, rdScalePop_, rdFsPrev_;
        private FormWindowState rdFsState_;
        private int rdBtnDown_;                    // 远端按下的鼠标按键
        private bool hoverSend_;
        private bool pinned_;
        private ShotOverlay shotOverlay_;          // 截图覆盖层
        private bool hoverShotHide_;
        private int scrollChat_;
        private int scrollFiles_;
        private int scrollPeers_;
        /// <summary>
        /// Default column widths in pixels, one per column named in the trailing comment.
        /// </summary>
        private readonly int[] colWFolder_ = new int[] { 96, 62, 84, 150 }; // 文件夹页：名称 节点 大小 路径
        private readonly int[] colWFile_ = new int[] { 80, 144, 90 };       // 文件页：名称 来自 大小
        private int sortFolder_ = -1; private bool sortFolderDesc_;
        private int sortFile_ = -1; private bool sortFileDesc_;
        private int colDrag_ = -1, colDragAt_, colDragW_;
        private int hoverHdrFolder_ = -1;
        private int hoverHdrFile_ = -1;
        private readonly List<Rectangle> hdrFolderR_ = new List<Rectangle>();
        private readonly List<Rectangle> hdrFileR_ = new List<Rectangle>();
        private Rectangle btnAddFolder_, btnAddFile_;
        private List<ShareItem> sharesView_;
        private List<FileMeta> filesView_;
        /// <summary>
        /// Pixel heights of the title bar, header and status bar.
        /// </summary>
        private readonly int TitleH = 27;
        private readonly int HeadH = 52;
        private readonly int StatusH = 30;
        // 会话区宽度（拖拽径向调整）
        private int sideW_ = 258;
        /// <summary>
        /// Conversation key to a list of {message id, sender id} pairs whose read receipts are
        /// waiting until the conversation is watched.
        /// </summary>
        private readonly Dictionary<string, List<string[]>> pendingSeen_ = new Dictionary<string, List<string[]>>();
        private Rectangle nicR_; // 用户卡片点可改昵称
        private bool emojiOpen_; // 表情面板
        private readonly List<Rectangle> iconBtns_ = new List<Rectangle>(); // 图标按钮命中区
        private readonly string[] iconTips_ = new string[] { "表情", "图片", "文件", "截图", "清屏" };
        private ChatLog log_;
        private SeenLog seen_;
        private readonly List<Rectangle> emojiCells_ = new List<Rectangle>();
        private int hoverEmoji_ = -1;
        private readonly string[] emojis_ = EmojiArt.Tokens;
        private Rectangle emojiR_;

        // 共享浏览（右侧面板）
        private bool browseOpen_;
        private string browsePath_ = string.Empty;
        private List<ShareEntry> browseItems_ = new List<ShareEntry>();
        private Rectangle browseRect_;
        private ShareItem browseShare_;
        private bool browseLoading_, browseErr_;
        private int hoverBrowse_ = -1;

        // 远控画面与统计
        private Bitmap frame_;
        /// <summary>
        /// Frame width and height and the sender's screen width and height, as reported with each
        /// frame.
        /// </summary>
        private int rdFw_, rdFh_, rdSw_, rdSh_;
        /// <summary>
        /// frames_ counts every decoded frame; rdFpsPrev_ holds its value one second ago, and
        /// rdFpsTick_ counts 200 ms timer ticks up to five.
        /// </summary>
        private int frames_;
        private int rdFps_;
        private int rdFpsPrev_;
        private int rdFpsTick_;
        private long rdMoveMs_;

        // 无框圆角窗口
        private const int WinR = 10;
        private Region winRegion_;
        /// <summary>
        /// wantLayered_ is set from an environment variable in the constructor; layered_, surf_ and
        /// corners_ hold the layered-window drawing state.
        /// </summary>
        private bool wantLayered_;
        private bool layered_;
        private Bitmap surf_;
        private Bitmap[] corners_;

        private bool dragging_;
        private Point dragAt_, locAt_;
        private int resizeDir_;
        private int hoverEdge_;
        private Point resizeAt_;
        private Rectangle resizeBounds_;

        private Rectangle titleR_, sideR_, statusR_, contentR_, headR_, bodyR_;
        private Rectangle searchR_, msgR_, inputR_, sendR_;
        private Rectangle tabR0_, tabR1_, tabR2_;
        private Rectangle winPinR_, winR0_, winR1_, winR2_;
        private Rectangle foldR_;
        private const int SideExpanded = 258;
        private const int SideMini = 56;
        private bool sideCollapsed_;
        private bool hoverFold_;
        private bool hoverNic_;
        private bool maximized_;
        private Rectangle restore_;
        private FormWindowState lastState_;
        private Timer anim_;
        private bool caretOn_;
        private int caretPhase_;

        private Rectangle btnConnect_, btnStop_, btnSend_;
        private Timer timer_;
        private NotifyIcon tray_;
        private bool exitRequested_;
        private Icon trayIcon_;
        private Icon trayIconUnread_;
        /// <summary>
        /// alertOn_ turns on tray icon flashing, and alertPhase_ counts timer ticks for the flash
        /// cycle.
        /// </summary>
        private bool alertOn_;
        private int alertPhase_;

        #region IME
        /// <summary>
        /// Win32 composition-form style that places the IME composition window at a given point.
        /// </summary>
        private const int CFS_POINT = 2;

        [DllImport("imm32.dll")]
        private static extern IntPtr ImmGetContext(IntPtr hWnd);

        [DllImport("imm32.dll")]
        private static extern bool ImmSetCompositionWindow(IntPtr hIMC, ref CompositionForm form);

        [DllImport("imm32.dll")]
        private static extern bool ImmReleaseContext(IntPtr hWnd, IntPtr hIMC);

        // ===== 窗口分层 GDI 合成（圆角外透明）=====
        const int WS_EX_LAYERED = 0x80000;
        const int GWL_EXSTYLE = -20;
        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr hDC);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr hDC);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObj);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr hObj);
        [DllImport("user32.dll")] static extern bool UpdateLayeredWindow(IntPtr hWnd, IntPtr hDst, ref LPoint dst, ref LSize size, IntPtr hSrc, ref LPoint src, int key, ref LBlend blend, int flags);
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr hWnd, int index, int value);

        /// <summary>
        /// Reads the extended window style, sets or clears only the layered bit, and writes the
        /// style back only when it changed. It does nothing before the handle exists, and any
        /// interop failure is ignored.
        /// </summary>
        private void SetLayeredStyle(bool on)
        {
            if (!IsHandleCreated) return;
            try
            {
                int ex = GetWindowLong(Handle, GWL_EXSTYLE);
                int want = on ? (ex | WS_EX_LAYERED) : (ex & ~WS_EX_LAYERED);
                if (want != ex) SetWindowLong(Handle, GWL_EXSTYLE, want);
            }
            catch { }
        }

        #endregion

        /// <summary>
        /// Handlers are attached in BindNode before the logs are opened, but each one goes through
        /// Ui, which does nothing while the window handle has not been created.
        /// </summary>
        public MainForm(PeerNode node)
        {
            node_ = node;
            // Layered drawing is requested only when the variable is exactly "1".
            wantLayered_ = Environment.GetEnvironmentVariable("COWO_LAYERED") == "1";
            Text = "CowoCowo";
            Icon = AppIcon.Window();
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            // The starting client size comes from the node's configuration, with 880 x 580 as the
            // minimum.
            ClientSize = new Size(node.Config.Width, node.Config.Height);
            MinimumSize = new Size(880, 580);
            BackColor = Palette.Deep;
            DoubleBuffered = true;
            // All painting is done by the form itself, double-buffered, and a resize repaints the
            // whole client area.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
            Font = PaintHelpers.F(9.5f);
            ImeMode = ImeMode.NoControl;
            BindNode();
            log_ = new ChatLog(node.Config.DataDir);
            seen_ = new SeenLog(node.Config.DataDir);
            seen_.Load();

            ComputeLayout();
            ApplyWinRegion();
            RefreshData();
            InitImeHosts();

            // Ticks every 200 ms, so five ticks make one second for the frame-rate counter.
            timer_ = new Timer();
            timer_.Interval = 200;
            timer_.Tick += delegate
            {
                // 输入框/搜索框光标闪烁
                if (inputFocus_ || searching_)
                {
                    // The caret flips every second tick, that is every 400 ms; while neither field
                    // has focus it stays hidden and its phase is reset.
                    caretPhase_++;
                    if (caretPhase_ >= 2) { caretPhase_ = 0; caretOn_ = !caretOn_; }
                }
                else { caretOn_ = false; caretPhase_ = 0; }
                // Runs on every tick, so queued receipts go out within about 200 ms of their
                // conversation becoming watched.
                FlushSeen();
                // 每秒一次：帧率统计
                if (++rdFpsTick_ >= 5)
                {
                    rdFps_ = frames_ - rdFpsPrev_;
                    rdFpsPrev_ = frames_;
                    rdFpsTick_ = 0;
                    if (tab_ == 2) Invalidate();
                }

                if (!alertOn_)
                {
                    return;
                }

                // alertPhase_ % 4 < 2 shows the unread icon for two ticks and the normal icon for
                // two, an 800 ms cycle; errors from setting the icon are ignored.
                alertPhase_++;
                if (tray_ != null && trayIcon_ != null && trayIconUnread_ != null)
                {
                    try
                    {
                        tray_.Icon = (alertPhase_ % 4 < 2) ? trayIconUnread_ : trayIcon_;
                    }
                    catch
                    {
                    }
                }
            };
            timer_.Start();
            // The tray icon is skipped when the configuration sets NoTray.
            if (!node.Config.NoTray) SetupTray();
            // The welcome item is added only when no history was loaded or loading failed.
            if (!LoadHistory()) AddWelcome();

            // 启动时加载默认保存路径
            LoadSaveDests();
        }

        /// <summary>
        /// Keeps a smoothed bytes-per-second rate for key k from successive offsets. The first call
        /// only records a baseline, and a negative LastOff is likewise treated as no baseline.
        /// After that, forward progress over elapsed time gives an instant rate blended 60/40 with
        /// the old one. For example, going from 1,000,000 to 1,500,000 bytes in 250 ms gives
        /// 2,000,000 B/s, and with a previous 1,000,000 the result is 1,400,000. The offset never
        /// moves backwards, and done drops the sample.
        /// </summary>
        internal static void TickSpeed(Dictionary<string, SpeedSample> d, string k, long off, bool done)
        {
            if (done) { d.Remove(k); return; }
            SpeedSample s;
            long now = Crypto.Now();
            if (!d.TryGetValue(k, out s))
            {
                s = new SpeedSample();
                s.LastOff = off;
                s.LastTick = s.LastMove = now;
                d[k] = s;
                return;
            }
            if (s.LastOff < 0)
            {
                s.LastOff = off;
                s.LastTick = now;
                return;
            }
            // Both conditions must hold: a repeated or lower offset leaves Speed unchanged, and a
            // zero time gap would divide by zero.
            if (off > s.LastOff && now > s.LastTick)
            {
                double inst = (off - s.LastOff) * 1000.0 / (now - s.LastTick);
                s.Speed = s.Speed <= 0 ? inst : s.Speed * 0.6 + inst * 0.4;
                s.LastMove = now;
            }
            // Max keeps a late, lower offset from later producing a jump or a negative rate.
            s.LastOff = Math.Max(s.LastOff, off);
            s.LastTick = now;
        }

        // 3s 无进度视为停滞，显速归零
        internal static double ReadSpeed(Dictionary<string, SpeedSample> d, string k)
        {
            SpeedSample s;
            return d.TryGetValue(k, out s) && s.Speed > 0 && Crypto.Now() - s.LastMove < 3000 ? s.Speed : 0;
        }

        /// <summary>
        /// Returns an empty string for zero, so callers can always append the result after a size.
        /// </summary>
        internal static string SpeedText(double bps)
        {
            return bps <= 0 ? string.Empty : " · " + Crypto.Size((long)bps) + "/s";
        }

        // 切回界面线程
        private void Ui(MethodInvoker act)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(act); }
            catch { }
        }

        /// <summary>
        /// Each handler marshals to the UI thread through Ui, so the form's fields are only changed
        /// there. The share-list handler is the exception: it parses JSON on the calling thread and
        /// marshals only the final update.
        /// </summary>
        private void BindNode()
        {
            node_.Chat += (from, name, text, ts, priv, to, imgB64, imgFile, fname, fsize, fid, mid) => Ui(() =>
            {
                ChatItem it = new ChatItem();
                it.From = from;
                it.Name = name;
                it.Text = text;
                it.Img = imgB64;
                it.ImgFile = imgFile;
                it.ImgName = fname;
                it.ImgSize = fsize;
                it.FileId = fid;
                it.Mid = mid;
                it.Ts = ts;
                // An item is our own when the sender id equals the node id; Conv.Key maps the
                // privacy flag, recipient, sender and our id to the conversation key used for
                // filtering and unread counts.
                it.Self = from == node_.Id;
                it.Priv = priv;
                it.Key = Conv.Key(priv, to, from, node_.Id);
                chats_.Add(it);
                // Drops the oldest item once the list passes 300, keeping the list at 300.
                if (chats_.Count > 300) chats_.RemoveAt(0);
                SaveChat(it);
                scrollChat_ = 0;
                // Only other peers' messages reach receipts, unread counts and alerts.
                if (!it.Self) OnIncoming(it);
                Invalidate();
            });

            node_.Seen += (mid, reader) => Ui(() =>
            {
                // Searches newest first and marks only the first own message with that id.
                for (int i = chats_.Count - 1; i >= 0; i--)
                {
                    if (chats_[i].Self && chats_[i].Mid == mid)
                    {
                        chats_[i].MarkReader(reader);
                        break;
                    }
                }
                // Also persisted, so LoadHistory can restore readers after a restart.
                if (seen_ != null) seen_.MarkReader(mid, reader);
                Invalidate();
            });

            // Reports how far a peer has received a file we sent. RecvOff only grows, completion
            // records the receiver and raises RecvOff to the full size, and only the newest own
            // message with that file id is updated.
            node_.FStat += (fid, from, off, size, done) => Ui(() =>
            {
                for (int i = chats_.Count - 1; i >= 0; i--)
                {
                    ChatItem it = chats_[i];
                    if (!it.Self || it.FileId != fid) continue;
                    if (done)
                    {
                        it.MarkRecvDone(from);
                        if (size > it.RecvOff) it.RecvOff = size;
                    }
                    else if (off > it.RecvOff)
                    {
                        it.RecvOff = off;
                    }
                    if (seen_ != null && it.Mid.Length > 0) seen_.MarkRecv(it.Mid, from, off, size, done);
                    // Upload speed is sampled per file id, not per receiver, so reports from
                    // several receivers feed the same sample.
                    TickSpeed(upSpeeds_, fid, off, done);
                    break;
                }
                Invalidate();
            });

            node_.Changed += () => Ui(() =>
            {
                RefreshData();
                Invalidate();
            });

            // 共享目录列表回应
            node_.Message += m =>
            {
                if (Json.S(Json.Get(m, "t")) != "share.files") return;
                string sid = Json.S(Json.Get(m, "sid"));
                bool ok = Json.B(Json.Get(m, "ok"));
                List<ShareEntry> items = new List<ShareEntry>();
                if (ok)
                {
                    List<object> arr = Json.A(Json.Get(m, "files"));
                    if (arr != null)
                    {
                        for (int i = 0; i < arr.Count; i++)
                        {
                            Dictionary<string, object> o = Json.O(arr[i]);
                            if (o == null) continue;
                            items.Add(new ShareEntry(Json.S(Json.Get(o, "n")), Json.L(Json.Get(o, "s")), Json.B(Json.Get(o, "d")), Json.L(Json.Get(o, "t"))));
                        }
                    }
                }
                Ui(() =>
                {
                    if (!browseOpen_ || browseShare_ == null || browseShare_.Id != sid) return;
                    browseLoading_ = false;
                    browseErr_ = !ok;
                    browseItems_ = items;
                    ComputeBrowsePanel();
                    Invalidate();
                });
            };

            node_.Frame += (from, jpg, fw, fh, sw, sh) => Ui(() =>
            {
                // Ignores frames from peers other than the current remote target, and empty
                // payloads.
                if (rdTarget_.Length == 0 || from != rdTarget_) return;
                if (jpg == null || jpg.Length == 0) return;
                try
                {
                    Bitmap bmp;
                    // Copying into a new Bitmap lets the stream and source image be disposed right
                    // away, since GDI+ needs a stream to stay open for the life of an image loaded
                    // from it.
                    using (MemoryStream ms = new MemoryStream(jpg))
                    using (Image src = Image.FromStream(ms))
                    {
                        bmp = new Bitmap(src);
                    }
                    // The old frame is disposed only after the new one decodes; a failed decode
                    // keeps the previous frame and counters.
                    if (frame_ != null) frame_.Dispose();
                    frame_ = bmp;
                    rdFw_ = fw;
                    rdFh_ = fh;
                    rdSw_ = sw;
                    rdSh_ = sh;
                    rdConnected_ = true;
                    frames_++;
                    Invalidate();
                }
                catch { }
            });

            node_.Log += s => Ui(() =>
            {
                lastLog_ = s;
                // On tab 0 the log text is stored without a repaint.
                if (tab_ != 0) Invalidate();
            });

            // Ends any active remote session whatever peer was denied, but leaves fullscreen only
            // when the denying peer is the current target. The status text uses the peer's name
            // for the current target and its raw id otherwise.
            node_.RdDenied += pid => Ui(() =>
            {
                bool current = rdTarget_ == pid;
                if (rdTarget_.Length > 0) node_.StopFrame(rdTarget_);
                if (current && rdFs_) ToggleRdFs();
                rdConnected_ = false;
                rdTarget_ = string.Empty;
                rdBtnDown_ = 0;
                if (frame_ != null)
                {
                    frame_.Dispose();
                    frame_ = null;
                }
                rdFw_ = rdFh_ = rdSw_ = rdSh_ = rdFps_ = rdFpsPrev_ = 0;
                lastLog_ = "「" + (current ? PeerNameById(pid) : pid) + "」未开启或已关闭远程桌面许可";
                PositionImeHosts();
                Invalidate();
            });

            // Treats a transfer as complete when total > 0 and done >= total. Completion removes
            // its paused flag, moves the saved file and may play the done sound; TickSpeed
            // receives the same completion test, so it drops the speed sample.
            node_.Progress += (fid, done, total) => Ui(() =>
            {
                progress_[fid] = total <= 0 ? 0d : (double)done / total;
                TickSpeed(dlSpeeds_, fid, done, done >= total && total > 0);
                if (total > 0 && done >= total)
                {
                    chatPaused_.Remove(fid);
                    MoveSavedChatFile(fid);
                    if (node_.DoneSound) Chime.PlayDone(node_.DoneSoundFile);
                }
                Invalidate();
            });
        }

        /// <summary>
        /// The welcome item is never passed to SaveChat, so it is not written to the log.
        /// </summary>
        private void AddWelcome()
        {
            ChatItem it = new ChatItem();
            it.Name = "系统";
            it.Self = false;
            it.Ts = Crypto.Now();
            it.Text = "欢迎使用 CowoCowo，节点自动互联，无需中心服务器。";
            it.Key = "##broadcast##";
            chats_.Add(it);
        }

        /// <summary>
        /// Rebuilds up to 300 items from the log and restores readers, receivers and received
        /// offset for own messages from SeenLog. It then passes the image files still in use to
        /// PruneImages. It returns true only when records were loaded; any exception returns false,
        /// and items added before the failure stay in chats_.
        /// </summary>
        private bool LoadHistory()
        {
            try
            {
                List<ChatRecord> recs = log_.Load(300);
                for (int i = 0; i < recs.Count; i++)
                {
                    ChatRecord r = recs[i];
                    ChatItem it = new ChatItem();
                    it.From = r.From;
                    it.Name = r.Name;
                    it.Text = r.Text;
                    it.ImgFile = r.ImgFile;
                    it.ImgName = r.ImgName;
                    it.ImgSize = r.ImgSize;
                    it.FileId = r.FileId;
                    it.Mid = r.Mid;
                    it.Ts = r.Ts;
                    it.Self = r.Self;
                    it.Priv = r.Priv;
                    // Records without a key fall back to the broadcast conversation.
                    it.Key = r.Key.Length > 0 ? r.Key : "##broadcast##";
                    // 恢复已读/已收状态
                    if (it.Self && seen_ != null && it.Mid.Length > 0)
                    {
                        SeenState st = seen_.Get(it.Mid);
                        if (st != null)
                        {
                            if (st.Readers != null)
                            {
                                for (int j = 0; j < st.Readers.Count; j++) it.MarkReader(st.Readers[j]);
                            }
                            if (st.RecvBy != null)
                            {
                                for (int j = 0; j < st.RecvBy.Count; j++) it.MarkRecvDone(st.RecvBy[j]);
                            }
                            if (st.RecvOff > it.RecvOff) it.RecvOff = st.RecvOff;
                        }
                    }
                    chats_.Add(it);
                }
                List<string> keep = new List<string>();
                for (int i = 0; i < chats_.Count; i++)
                {
                    if (chats_[i].ImgFile.Length > 0) keep.Add(chats_[i].ImgFile);
                }
                node_.PruneImages(keep);
                return recs.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the fields to a record and appends it. Inline image data in Img is not written,
        /// only the image file reference.
        /// </summary>
        private void SaveChat(ChatItem c)
        {
            ChatRecord r = new ChatRecord();
            r.Key = c.Key;
            r.From = c.From;
            r.Name = c.Name;
            r.Text = c.Text;
            r.ImgFile = c.ImgFile;
            r.ImgName = c.ImgName;
            r.ImgSize = c.ImgSize;
            r.FileId = c.FileId;
            r.Mid = c.Mid;
            r.Ts = c.Ts;
            r.Self = c.Self;
            r.Priv = c.Priv;
            log_.Append(r);
        }

        /// <summary>
        /// If the conversation is being watched, its unread count is cleared and a receipt is sent
        /// at once. Otherwise the receipt is queued, the unread count goes up, and the tray
        /// flashes, plays the optional sound, shows a tip when the window is inactive and updates
        /// its text with the new count.
        /// </summary>
        private void OnIncoming(ChatItem c)
        {
            if (Watching(c.Key))
            {
                unread_.Clear(c.Key);
                SendSeenItem(c);
                return;
            }
            QueueSeen(c);
            int n = unread_.Add(c.Key);
            StartAlert();
            if (node_.MsgSound) Chime.Play(node_.MsgSoundFile);
            // Messages with no text show a placeholder in the tray tip.
            if (!WindowActive()) TrayTip(c.Name, c.Text.Length > 0 ? c.Text : "[图片]");
            UpdateTrayText(n);
        }

        // 未查看的消息先记下，等会话被看到时再回执
        private void QueueSeen(ChatItem c)
        {
            // Our own messages and messages without an id are never queued.
            if (c == null || c.Self || c.Mid == null || c.Mid.Length == 0) return;
            List<string[]> list;
            if (!pendingSeen_.TryGetValue(c.Key, out list))
            {
                list = new List<string[]>();
                pendingSeen_[c.Key] = list;
            }
            // A message id is queued once per conversation, even if the message arrives again.
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i][0] == c.Mid) return;
            }
            list.Add(new string[] { c.Mid, c.From });
        }

        private void SendSeenItem(ChatItem c)
        {
            if (c == null || c.Self || c.Mid == null || c.Mid.Length == 0) return;
            List<string> mids = new List<string>();
            mids.Add(c.Mid);
            node_.SendSeen(c.From, mids);
        }

        /// <summary>
        /// Sends every queued receipt in each watched conversation, grouped so each sender gets one
        /// SendSeen call. For example, {m1,A}, {m2,B}, {m3,A} gives SendSeen(A, [m1, m3]) and
        /// SendSeen(B, [m2]). Keys are removed after the loop because changing the dictionary
        /// during foreach would throw.
        /// </summary>
        private void FlushSeen()
        {
            if (pendingSeen_.Count == 0) return;
            List<string> sent = new List<string>();
            foreach (KeyValuePair<string, List<string[]>> kv in pendingSeen_)
            {
                if (!Watching(kv.Key)) continue;
                Dictionary<string, List<string>> byFrom = new Dictionary<string, List<string>>();
                for (int i = 0; i < kv.Value.Count; i++)
                {
                    string from = kv.Value[i][1];
                    if (!byFrom.ContainsKey(from)) byFrom[from] = new List<string>();
                    byFrom[from].Add(kv.Value[i][0]);
                }
                foreach (KeyValuePair<string, List<string>> g in byFrom)
                {
                    node_.SendSeen(g.Key, g.Value);
                }
                sent.Add(kv.Key);
            }
            for (int i = 0; i < sent.Count; i++) pendingSeen_.Remove(sent[i]);
        }

        /// <summary>
        /// True when the form is visible, not minimized and focused in any of three ways; any error
        /// counts as inactive.
        /// </summary>
        private bool WindowActive()
        {
            try
            {
                return Visible && WindowState != FormWindowState.Minimized && (ActiveForm == this || ContainsFocus || Focused);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A conversation is watched only on tab 0, with a non-empty key equal to the one on
        /// screen, and while the window is active.
        /// </summary>
        private bool Watching(string key)
        {
            return tab_ == 0 && !string.IsNullOrEmpty(key) && key == chatTarget_ && WindowActive();
        }
    }
}
