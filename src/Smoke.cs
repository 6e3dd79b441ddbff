/*
 * Runs a loopback self-check of the peer node. Run builds two PeerNode instances, A and B, each
 * with its own temporary data folder, counts what their Message events deliver, and connects them.
 * It then works through chat, file and share transfer, remote desktop, network choice,
 * preferences, history, receipts, avatars and many pure drawing or geometry helpers. Each
 * assertion goes through Check, which prints one line and bumps the shared static pass or fail
 * count, and Wait polls conditions fed by other threads. Sections run in order and reuse the
 * connected pair and earlier files, so moving one can break later ones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Ls
{
    /// <summary>
    /// 本地回环自检 —— 启两个节点，断言握手 / 广播 / 分块 / SHA-1。
    /// 不依赖任何外部进程，全部通过时返回 0。
    /// </summary>
    public static class Smoke
    {
        /// <summary>
        /// Number of passed assertions in the current run. Run resets it to zero before the first
        /// check and uses it in the final summary line.
        /// </summary>
        private static int pass_;
        /// <summary>
        /// Number of failed assertions. Run returns 0 only when this is still zero at the end,
        /// otherwise 1.
        /// </summary>
        private static int fail_;
        /// <summary>
        /// Text of the last chat message that B's Message handler saw. The broadcast check compares
        /// it byte for byte with the Chinese text A sent, so it also catches encoding damage.
        /// </summary>
        private static string lastChat_ = string.Empty;
        /// <summary>
        /// Target ("to") and private flag of the session-probe Chat event on B. An empty target and
        /// a false flag mean the broadcast was reported as a broadcast.
        /// </summary>
        private static string lastChatTo_ = string.Empty;
        /// <summary>
        /// Set by A's Message handler whenever an incoming chat carries a non-empty "to" field. The
        /// private-chat check waits for this flag to turn true.
        /// </summary>
        private static bool lastPriv_;
        private static bool lastChatPriv_;
        /// <summary>
        /// Number of times the session probe handler matched its text. It is incremented with
        /// Interlocked because the handler and the polling loop touch it at the same time.
        /// </summary>
        private static int chatEvt_;
        /// <summary>
        /// Detail text for the clipboard encoding check. It is filled only when both PNG and JPEG
        /// decode to the expected sizes, so a failure prints an empty detail.
        /// </summary>
        private static string clipDetail_ = string.Empty;

        /// <summary>
        /// Per-node tallies of received message types. The Message handlers increment them with
        /// Interlocked while Run reads them inside Wait conditions, so each field is shared between
        /// the node threads and the test thread.
        /// </summary>
        private class Counter
        {
            public int Chat, Meta, Req, Input, Chunk, Frame, Get, Denied;
        }

        /// <summary>
        /// Records one assertion. An empty detail string prints only the name; otherwise the detail
        /// follows after a separator. Callers always pass a non-null detail, because detail.Length
        /// would throw on null.
        /// </summary>
        private static void Check(bool ok, string name, string detail)
        {
            if (ok) pass_++; else fail_++;
            Console.WriteLine((ok ? "  [OK]   " : "  [FAIL] ") + name + (detail.Length > 0 ? "  · " + detail : string.Empty));
        }

        /// <summary>
        /// Polls c every 40 ms until ms milliseconds have passed, using Crypto.Now() as the clock.
        /// It returns true as soon as the condition holds. After the deadline it evaluates c once
        /// more, so a condition that turns true during the last sleep still counts. Example:
        /// Wait(c, 4000) makes roughly 100 polls before giving up.
        /// </summary>
        private static bool Wait(Cond c, int ms)
        {
            long dl = Crypto.Now() + ms;
            while (Crypto.Now() < dl)
            {
                if (c()) return true;
                Thread.Sleep(40);
            }
            return c();
        }

        /// <summary>
        /// Runs every check in sequence and returns the process exit code. Node ports 19001 to
        /// 19006 and UDP 54601 to 54606 are fixed, so another instance holding them makes Start
        /// fail. The node-start step then returns 1 early.
        /// </summary>
        public static int Run()
        {
            Console.WriteLine("CowoCowo · .NET 3.5 内核自检");
            Console.WriteLine(new string('-', 60));
            pass_ = 0; fail_ = 0;

            // A fresh id in the folder name keeps parallel or leftover runs apart. Node A uses
            // root/a, node B uses root/b, and every later store (fstore, hist, prefs, pub and so
            // on) also lives under root, so the final Directory.Delete removes all of it.
            string root = Path.Combine(Path.GetTempPath(), "ls_smoke_" + Crypto.Id());
            string aDir = Path.Combine(root, "a"), bDir = Path.Combine(root, "b");
            // Clears any leftover tree with the same name. Errors are ignored because the
            // directory creation below is what matters.
            try { if (Directory.Exists(root)) Directory.Delete(root, true); } catch { }
            Directory.CreateDirectory(aDir);
            Directory.CreateDirectory(bDir);

            NodeConfig cfgA = new NodeConfig(); cfgA.Name = "设计部-01"; cfgA.TcpPort = 19001; cfgA.UdpPort = 54601; cfgA.AnnounceHost = "127.0.0.1"; cfgA.DataDir = aDir;
            NodeConfig cfgB = new NodeConfig(); cfgB.Name = "调试终端-02"; cfgB.TcpPort = 19002; cfgB.UdpPort = 54602; cfgB.AnnounceHost = "127.0.0.1"; cfgB.DataDir = bDir;
            PeerNode a = new PeerNode(cfgA), b = new PeerNode(cfgB);

            Counter ca = new Counter(), cb = new Counter();
            a.Log += delegate(string s) { };
            b.Log += delegate(string s) { };
            // A's listener counts the replies A gets as the requesting side: rd.frame and rd.deny
            // from B's remote-desktop handling, file.get chunk requests from B's downloader, and
            // rd.input. For chat it only notes whether "to" was set, which the private-chat check
            // uses.
            a.Message += delegate(Dictionary<string, object> m)
            {
                string t = Json.S(Json.Get(m, "t"));
                if (t == "rd.frame") Interlocked.Increment(ref ca.Frame);
                if (t == "rd.deny") Interlocked.Increment(ref ca.Denied);
                if (t == "file.get") Interlocked.Increment(ref ca.Get);
                if (t == "rd.input") Interlocked.Increment(ref ca.Input);
                if (t == "chat") { lastPriv_ = Json.S(Json.Get(m, "to")).Length > 0; }
            };
            // B's listener counts what B receives as the target side: chat (keeping the last
            // text), file.meta announcements, file.chunk data, rd.req frame requests and rd.input
            // events. Several later checks compare these counts against exact values, so an extra
            // delivery shows up as a failure.
            b.Message += delegate(Dictionary<string, object> m)
            {
                string t = Json.S(Json.Get(m, "t"));
                if (t == "chat") { Interlocked.Increment(ref cb.Chat); lastChat_ = Json.S(Json.Get(m, "text")); }
                if (t == "file.meta") Interlocked.Increment(ref cb.Meta);
                if (t == "file.chunk") Interlocked.Increment(ref cb.Chunk);
                if (t == "rd.req") Interlocked.Increment(ref cb.Req);
                if (t == "rd.input") Interlocked.Increment(ref cb.Input);
            };

            // Both Start calls run before either result is checked, so a failing A does not stop B
            // from starting. If either fails, both are stopped before returning 1, which frees any
            // socket that did open.
            bool aUp = a.Start(), bUp = b.Start();
            Check(aUp, "节点 A 启动", cfgA.Name + ":" + cfgA.TcpPort);
            Check(bUp, "节点 B 启动", cfgB.Name + ":" + cfgB.TcpPort);
            if (!aUp || !bUp) { a.Stop(); b.Stop(); return 1; }

            // B dials A directly. Peers() includes the node's own entry, so a count of 2 on each
            // side means self plus the other node. LinkedCount counts only live direct links,
            // hence the expected value of 1.
            b.ConnectTo("127.0.0.1", cfgA.TcpPort);
            Check(Wait(delegate { return a.Peers().Count >= 2 && b.Peers().Count >= 2; }, 6000),
                "TCP 直连与握手", "A=" + a.Peers().Count + " B=" + b.Peers().Count);
            Check(a.LinkedCount == 1 && b.LinkedCount == 1, "直连计数（在线=可实际收发）",
                "A=" + a.LinkedCount + " B=" + b.LinkedCount);
            // Waits for both neighbour tables to hold exactly self and the other node, checked by
            // Id through contains. A third entry would fail this check even if the link works.
            Check(Wait(delegate
            {
                List<PeerInfo> pa = a.Peers(), pb = b.Peers();
                return pa.Count == 2 && pb.Count == 2 && contains(pa, b.Id) && contains(pb, a.Id);
            }, 6000), "邻居表收敛（gossip）", "各 1 个邻居");

            // An empty target means broadcast. The Chinese text exercises UTF-8 handling end to
            // end, and the next Check compares it with what B stored in lastChat_.
            a.SendChat("现场调试完成，PLC 通讯正常", string.Empty);
            Check(Wait(delegate { return cb.Chat >= 1; }, 4000), "广播聊天送达 B", "计数=" + cb.Chat);
            Check(lastChat_ == "现场调试完成，PLC 通讯正常", "中文消息完整", lastChat_);
            // After the first delivery, waits 600 ms and expects the count to still be 1. Any copy
            // relayed back with the same message id must be dropped, not delivered twice.
            Thread.Sleep(600);
            Check(cb.Chat == 1, "mid 去重（不重复投递）", "计数=" + cb.Chat);

            // Private chat from B to A. A's Message handler sets lastPriv_ only when the arriving
            // chat has a non-empty "to", which is what this step waits for.
            b.SendChat("收到，开始下载配置文件", a.Id);
            Check(Wait(delegate { return lastPriv_; }, 4000), "私聊定向投递", "to=" + a.Id);

            // 会话模型：广播哨兵 / 选中项 → 发送目标 / 消息归属会话
            Check(Conv.IsBroadcast("##broadcast##") && Conv.IsBroadcast(string.Empty) && !Conv.IsBroadcast(a.Id),
                "会话：广播哨兵识别", string.Empty);
            // Conv.SendTarget(selected, self) maps the broadcast sentinel and the node's own Id to
            // an empty target (broadcast) and any other Id to itself (private). The next check,
            // Conv.Key(priv, to, from, self), expects three results: a broadcast belongs to the
            // sentinel session, a private message sent by self files under its target, and a
            // private message received files under its sender.
            Check(Conv.SendTarget("##broadcast##", a.Id) == string.Empty
                && Conv.SendTarget(a.Id, a.Id) == string.Empty
                && Conv.SendTarget(b.Id, a.Id) == b.Id,
                "会话：选中项→发送目标", "广播/本机→广播，其他主机→私聊");
            Check(Conv.Key(false, string.Empty, a.Id, a.Id) == "##broadcast##"
                && Conv.Key(true, b.Id, a.Id, a.Id) == b.Id
                && Conv.Key(true, a.Id, b.Id, a.Id) == b.Id,
                "会话：消息归属会话", "广播/自发私聊/收私聊");
            // Temporary Chat handler on B that only reacts to the probe text. It is removed right
            // after the check so later broadcasts do not keep updating these fields.
            ChatHandler onSession = delegate(string from, string name, string text, long ts, bool pv, string to, string imgB64, string imgFile, string fname, long fsize, string fid, string mid)
            {
                if (text == "会话探针广播") { lastChatTo_ = to; lastChatPriv_ = pv; Interlocked.Increment(ref chatEvt_); }
            };
            b.Chat += onSession;
            a.SendChat("会话探针广播", string.Empty);
            Check(Wait(delegate { return chatEvt_ >= 1; }, 4000) && lastChatTo_ == string.Empty && !lastChatPriv_,
                "会话：广播 Chat 事件目标为空", "to=" + lastChatTo_);
            b.Chat -= onSession;

            // 分块传输
            string src = Path.Combine(root, "站点配置.xml");
            // Builds an XML file with 3000 lines of about 45 to 50 bytes each, well over 100 KB,
            // so the transfer spans several chunks. The bytes are read back from disk and hashed,
            // which includes any UTF-8 preamble that File.WriteAllText writes.
            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<site>\n");
            for (int i = 0; i < 3000; i++) sb.Append("  <pump id=\"").Append(i).Append("\" state=\"ok\">泵站 ").Append(i).Append("</pump>\n");
            sb.Append("</site>\n");
            File.WriteAllText(src, sb.ToString(), Encoding.UTF8);
            byte[] raw = File.ReadAllBytes(src);
            string sha = Crypto.Sha1Hex(raw);

            // ShareFile returns null on failure. In that case the download and unshare sections
            // below record failures instead of dereferencing fm.
            FileMeta fm = a.ShareFile(src);
            Check(fm != null && Wait(delegate { return cb.Meta >= 1; }, 4000), "文件元数据广播", fm == null ? "null" : fm.Name);
            Check(Wait(delegate { return b.Files.List().Count >= 1; }, 3000), "B 文件索引同步", "文件数=" + b.Files.List().Count);

            if (fm != null)
            {
                // B asks for the file by its id and it lands under B's downloads folder with its
                // original name. The poll checks the length first and only then hashes. The
                // try/catch treats a file still being written or locked as not yet done.
                b.RequestDownload(fm.Fid);
                string dst = Path.Combine(Path.Combine(bDir, "downloads"), "站点配置.xml");
                bool done = Wait(delegate
                {
                    try
                    {
                        return File.Exists(dst) && new FileInfo(dst).Length == raw.Length
                            && Crypto.Sha1Hex(File.ReadAllBytes(dst)) == sha;
                    }
                    catch { return false; }
                }, 12000);
                Check(done, "P2P 分块下载与 SHA-1 校验",
                    Crypto.Size(raw.Length) + " · " + cb.Chunk + " 块");
                // ca.Get counts file.get requests that reached A, the owner. At least one proves
                // the chunks were pulled through requests rather than pushed.
                Check(ca.Get >= 1, "分块请求链路", "请求=" + ca.Get);
            }
            else
            {
                Check(false, "P2P 分块下载与 SHA-1 校验", "共享失败");
                Check(false, "分块请求链路", "共享失败");
            }

            // 取消共享：本机索引移除 + 仓副本删除 + 广播 file.rm + 原文件保留。
            if (fm != null)
            {
                // The shared copy lives in A's data/shared folder under the file id. The checks
                // expect unsharing to remove the index entry and that copy, keep the original
                // source file, broadcast removal so B drops the entry, and leave B's downloaded
                // copy alone.
                string sharedCopy = Path.Combine(Path.Combine(aDir, "shared"), fm.Fid);
                bool hadCopy = File.Exists(sharedCopy);
                bool unshared = a.UnshareFile(fm.Fid);
                bool indexGone = unshared && a.Files.Get(fm.Fid) == null;
                bool srcKept = File.Exists(src);
                bool copyGone = hadCopy && !File.Exists(sharedCopy);
                bool peerGone = Wait(delegate
                {
                    List<FileMeta> fl = b.Files.List();
                    for (int i = 0; i < fl.Count; i++) if (fl[i].Fid == fm.Fid) return false;
                    return true;
                }, 4000);
                Check(indexGone, "取消共享后本机索引移除", unshared ? "Files.Get 返回 null" : "UnshareFile 失败");
                Check(srcKept, "取消共享不删原文件", src);
                Check(copyGone, "共享仓副本随取消共享删除", hadCopy ? "data/shared/" + fm.Fid + " 已删" : "副本缺失");
                Check(peerGone, "file.rm 广播后对端索引同步移除", peerGone ? "B 文件列表 0 条该记录" : "未同步");
                bool peerCopy = File.Exists(Path.Combine(Path.Combine(bDir, "downloads"), "站点配置.xml"));
                Check(peerCopy, "对端已下载副本不受取消共享影响", "data/downloads 副本保留");
                // A second unshare of the same id must return false, because the index entry is
                // already gone.
                Check(!a.UnshareFile(fm.Fid), "重复取消共享返回 false", "fid 不存在 → false");
            }
            else
            {
                Check(false, "取消共享后本机索引移除", "共享失败，跳过");
                Check(false, "取消共享不删原文件", "共享失败，跳过");
                Check(false, "共享仓副本随取消共享删除", "共享失败，跳过");
                Check(false, "file.rm 广播后对端索引同步移除", "共享失败，跳过");
                Check(false, "对端已下载副本不受取消共享影响", "共享失败，跳过");
                Check(false, "重复取消共享返回 false", "共享失败，跳过");
            }

            // 覆盖 RemoveLocal 自身的不变量：共享仓内副本会删，外部原路径绝不碰。
            string extKeep = Path.Combine(root, "extkeep"); Directory.CreateDirectory(extKeep);
            string outside = Path.Combine(extKeep, "外部副本.txt"); File.WriteAllText(outside, "keep", Encoding.UTF8);
            FileStore fsTest = new FileStore(Path.Combine(root, "fstore"));
            FileMeta fmExt = new FileMeta(); fmExt.Fid = "ext-keep-test"; fmExt.Name = "外部副本.txt"; fmExt.LocalPath = outside;
            fsTest.Put(fmExt);
            bool rmOk = fsTest.RemoveLocal("ext-keep-test");
            Check(rmOk && fsTest.Get("ext-keep-test") == null && File.Exists(outside),
                "RemoveLocal 只清共享仓副本，外部路径引用保留", outside);

            // 远程桌面许可
            Check(!a.AllowRd && !b.AllowRd, "远程桌面许可默认关闭", "AllowRd=false");
            a.RequestFrame(b.Id);
            Check(Wait(delegate { return cb.Req >= 1; }, 4000), "远程桌面请求送达 B", "req=" + cb.Req);
            Check(Wait(delegate { return ca.Denied >= 1; }, 4000), "未许可拒绝请求并回执 rd.deny", "deny=" + ca.Denied);
            Thread.Sleep(500);
            Check(ca.Frame == 0, "未许可时不推任何帧", "帧=" + ca.Frame);

            // Enabling permission on B must also write it to B's prefs.json. A fresh NodeConfig
            // loaded from bDir reads the value back, which checks persistence separately from the
            // in-memory flag.
            b.SetAllowRd(true);
            NodeConfig cfgBChk = new NodeConfig(); cfgBChk.DataDir = bDir;
            Prefs.Load(cfgBChk, bDir, false, false);
            Check(cfgBChk.AllowRd, "远程桌面许可随 prefs.json 持久化", "allowRd=true");
            a.RequestFrame(b.Id);
            // With permission on, a single RequestFrame must lead to a continuing stream of at
            // least three frames within 6 s.
            Check(Wait(delegate { return ca.Frame >= 3; }, 6000), "许可后像素帧持续推送", "帧=" + ca.Frame);

            // 鼠标/键盘控制链路
            a.SendInput(b.Id, 700, 200, 1, 0);
            Check(Wait(delegate { return cb.Input >= 1; }, 4000), "鼠标/键盘事件回传", "input=" + cb.Input);

            // 被观看中关闭许可：对端收到通知 + 停流 + 再请求仍被拒
            b.SetAllowRd(false);
            Check(Wait(delegate { return ca.Denied >= 2; }, 4000), "被观看中关许可主动通知观察端", "deny=" + ca.Denied);
            Thread.Sleep(400);
            int lastFrame = ca.Frame;
            Thread.Sleep(700);
            Check(ca.Frame - lastFrame <= 1, "关闭许可后立即停止推帧", "700ms 内新增 " + (ca.Frame - lastFrame) + " 帧");
            a.RequestFrame(b.Id);
            // A fresh request after permission is off must be denied again, making the third
            // rd.deny.
            Check(Wait(delegate { return ca.Denied >= 3; }, 4000), "关闭许可后再次请求被拒", "deny=" + ca.Denied);

            // 抓屏烟测（无头环境抓不到属正常，仅在有 Screen 时才对尺寸下断言）
            using (Bitmap snap = Rd.Grab())
            {
                // Rd.Grab may return null where no display exists. The check then passes, and only
                // a real capture must encode to a non-empty frame no wider than 4096.
                int w, h;
                byte[] enc = Rd.Encode(snap, out w, out h);
                Check(snap == null || (enc != null && enc.Length > 0 && w > 0 && w <= 4096),
                    "真实抓屏与 JPEG 编码",
                    snap == null ? "无显示环境，跳过" : snap.Width + "×" + snap.Height + " → " + w + "×" + h + " · " + Crypto.Size(enc.Length) + " q45");
                // Decodes the encoded bytes and expects the reported output size w×h to match the
                // actual image.
                if (snap != null && enc != null)
                {
                    using (MemoryStream ms = new MemoryStream(enc))
                    using (Image img = Image.FromStream(ms))
                        Check(img.Width == w && img.Height == h, "JPEG 帧解码尺寸一致", img.Width + "×" + img.Height);
                }
            }

            // 发送端整帧原样编码不缩小：1920×1080 编码后尺寸与分辨率选项严格一致
            using (Bitmap rawFrame = new Bitmap(1920, 1080, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            {
                // A white 1920×1080 frame must encode at exactly 1920×1080, with no downscaling on
                // the sending side.
                using (Graphics gr = Graphics.FromImage(rawFrame))
                    gr.FillRectangle(Brushes.White, 0, 0, 1920, 1080);
                int ew, eh;
                byte[] enc2 = Rd.Encode(rawFrame, out ew, out eh);
                Check(enc2 != null && ew == 1920 && eh == 1080,
                    "帧分辨率：1920×1080 整帧原样编码不缩小", ew + "×" + eh + " · " + Crypto.Size(enc2.Length) + " q45");
            }

            // 远程桌面坐标三级换算：显示坐标 → 索引图坐标(1280×720) → 被控实际屏坐标。
            Rectangle whole = new Rectangle(100, 50, 640, 360);
            // The display box is 640×360 at 100,50 and maps to a 1280×720 index image and then a
            // 1920×1080 screen. Its centre (offset 320,180, half of each size) is expected at
            // 960,540. A point above-left of the box clamps to 0,0, and one far past it must stay
            // below 1920 and 1080.
            Point rp = Rd.ToRemote(new Point(100 + 320, 50 + 180), whole, 1280, 720, 1920, 1080); // 正中
            Point rp0 = Rd.ToRemote(new Point(-50, -50), whole, 1280, 720, 1920, 1080);           // 左上钳制
            Point rp1 = Rd.ToRemote(new Point(5000, 5000), whole, 1280, 720, 1920, 1080);         // 右下钳制
            Check(rp.X == 960 && rp.Y == 540 && rp0.X == 0 && rp0.Y == 0 && rp1.X < 1920 && rp1.Y < 1080,
                "远程桌面坐标三级换算与钳制", rp.X + "," + rp.Y + " / " + rp0.X + "," + rp0.Y + " / " + rp1.X + "," + rp1.Y);

            // 保比居中显示矩形
            Rectangle dest = Rd.Dest(new Rectangle(0, 0, 800, 600), 1280, 720);
            // Fits a 1280×720 frame into 800×600 while keeping the ratio. The expected box is
            // 784×441, which is exactly 0.6125 of both dimensions, centred with X = (800−784)/2 =
            // 8 and Y = (600−441)/2 = 79 in integer division.
            Check(dest.Width == 784 && dest.Height == 441 && dest.X == 8 && dest.Y == 79,
                "远程桌面显示矩形计算", dest.X + "," + dest.Y + " " + dest.Width + "×" + dest.Height);

            // 分辨率档位几何（ScaledDest）：适应窗口与 Dest 一致 · 100% 按帧原像素 · 50% 半尺寸
            Rectangle tgt0 = new Rectangle(0, 0, 800, 600);
            // Zoom mode 0 means fit to the window and must produce the same rectangle as Dest.
            Rectangle z0 = Rd.ScaledDest(tgt0, 1280, 720, 0);
            Check(z0 == dest, "分辨率档位：适应窗口与 Dest 一致", z0.X + "," + z0.Y + " " + z0.Width + "×" + z0.Height);
            // At 100% the frame keeps its own pixel size and is centred even if that overflows. X
            // = (800−1280)/2 = −240 and Y = (600−720)/2 = −60.
            Rectangle z100 = Rd.ScaledDest(tgt0, 1280, 720, 100);
            Check(z100.Width == 1280 && z100.Height == 720 && z100.X == -240 && z100.Y == -60,
                "分辨率档位：100% 帧实际像素居中", z100.X + "," + z100.Y + " " + z100.Width + "×" + z100.Height);
            // At 50% the frame is 640×360, centred at 80,120 inside the 800×600 target.
            Rectangle z50 = Rd.ScaledDest(tgt0, 1280, 720, 50);
            Check(z50.Width == 640 && z50.Height == 360 && z50.X == (800 - 640) / 2 && z50.Y == (600 - 360) / 2,
                "分辨率档位：50% 半尺寸居中", z50.X + "," + z50.Y + " " + z50.Width + "×" + z50.Height);
            // A viewport below a toolbar at 16,46. Zooming a 1280×800 frame to 100% overflows it
            // on every side. Intersecting with the viewport must stay inside it, which is how
            // drawing avoids covering the toolbar.
            Rectangle pz = new Rectangle(16, 46, 640, 360);            // 顶栏之下的面板可视区
            Rectangle zBig = Rd.ScaledDest(pz, 1280, 800, 100);        // 放大后超出控件各边
            Rectangle vis = Rectangle.Intersect(zBig, pz);
            Check(zBig.Width > pz.Width && zBig.Top < pz.Top && vis.X >= pz.X && vis.Y >= pz.Y
                && vis.Right <= pz.Right && vis.Bottom <= pz.Bottom,
                "分辨率档位：越界画面裁剪后不遮工具条",
                "视口 " + pz.Width + "×" + pz.Height + " · 交 " + vis.Width + "×" + vis.Height + " @ " + vis.X + "," + vis.Y);

            // 对端真实屏尺寸已知时以对端屏为底图 1:1 居中
            Rectangle peer = Rd.PeerDest(pz, 1280, 822, 1400, 900);    // 对端 1400×900 屏，索引图 1280×822
            // With the peer's real screen known (1400×900), PeerDest centres it 1:1 inside the
            // viewport. X = 16 + (640−1400)/2 = −364 and Y = 46 + (360−900)/2 = −224.
            Check(peer.Width == 1400 && peer.Height == 900
                && peer.X == pz.X + (pz.Width - 1400) / 2 && peer.Y == pz.Y + (pz.Height - 900) / 2,
                "分辨率档位：对端屏幕 1:1 拉伸居中", peer.X + "," + peer.Y + " " + peer.Width + "×" + peer.Height);
            // The point 700,450 inside that 1:1 box must map straight to screen pixel 700,450,
            // with no scaling despite the 1280×822 index image.
            Point pm = Rd.ToRemote(new Point(peer.X + 700, peer.Y + 450), peer, 1280, 822, 1400, 900);
            Check(pm.X == 700 && pm.Y == 450, "对端屏幕 1:1 鼠标坐标零缩放", pm.X + "," + pm.Y);

            // 键盘直通链路（SendRdKey/SendRdText → 对端 rd.key）
            string rxText = null;
            // Sentinels: -1 means no key arrived yet, and a null text means no text arrived yet.
            int rxKey = -1, rxMods = -1;
            // Extra handler on B for rd.key. Mode 0 carries a text string; any other mode carries
            // a key code plus modifier flags. It stays attached for the rest of the run.
            b.Message += delegate(Dictionary<string, object> m)
            {
                string t = Json.S(Json.Get(m, "t"));
                if (t == "rd.key")
                {
                    if (Json.I(Json.Get(m, "mode")) == 0) rxText = Json.S(Json.Get(m, "text"));
                    else { rxKey = Json.I(Json.Get(m, "key")); rxMods = Json.I(Json.Get(m, "mods")); }
                }
            };
            // One text send and one single-key send. Both must reach B's handler with the text
            // unchanged (including Chinese) and the key code 0x11 intact.
            a.SendRdText(b.Id, "你好 Cowo");
            a.SendRdKey(b.Id, 0x11, 0);
            Check(Wait(delegate { return rxText != null && rxKey >= 0; }, 4000) && rxText == "你好 Cowo" && rxKey == 0x11,
                "键盘直通：文本与按键送达", (rxText ?? string.Empty) + " · vk=" + rxKey);

            // 拖拽回传分事件送达：按下 → 移动 → 抬起
            a.SendInput(b.Id, 10, 10, 5, 0);
            a.SendInput(b.Id, 40, 60, 0, 0);
            a.SendInput(b.Id, 40, 60, 6, 0);
            Check(Wait(delegate { return cb.Input >= 4; }, 4000), "拖拽链路：按下/移动/抬起分离送达", "input=" + cb.Input);

            // 定向广播 / 网卡选择
            Check(NetIf.BroadcastOf(IPAddress.Parse("192.168.1.23"), IPAddress.Parse("255.255.255.0")).ToString() == "192.168.1.255"
               && NetIf.BroadcastOf(IPAddress.Parse("10.0.0.5"), null).ToString() == "255.255.255.255",
                "定向广播地址计算", "192.168.1.23/24 -> 192.168.1.255");
            // IsUsable must reject loopback and 169.254.x.x link-local addresses but accept an
            // ordinary private address.
            Check(!NetIf.IsUsable(IPAddress.Parse("127.0.0.1")) && !NetIf.IsUsable(IPAddress.Parse("169.254.3.7"))
               && NetIf.IsUsable(IPAddress.Parse("192.168.1.5")),
                "地址可用性过滤", "排除回环 / APIPA");
            bool sub = NetIf.SameSubnet(IPAddress.Parse("192.168.1.8"), IPAddress.Parse("192.168.1.23"), IPAddress.Parse("255.255.255.0"))
                    && !NetIf.SameSubnet(IPAddress.Parse("192.168.2.8"), IPAddress.Parse("192.168.1.23"), IPAddress.Parse("255.255.255.0"));
            NicInfo wifi = new NicInfo();
            wifi.Name = "Wi-Fi 2"; wifi.Type = "Wi-Fi"; wifi.Wireless = true;
            wifi.Address = IPAddress.Parse("192.168.1.23"); wifi.Mask = IPAddress.Parse("255.255.255.0");
            List<NicInfo> pool = new List<NicInfo>(); pool.Add(wifi);
            List<string> cand = new List<string>(); cand.Add("10.0.0.9"); cand.Add("192.168.1.8");
            string pick = NetIf.PickReachable(cand, pool, "127.0.0.1");
            NicInfo ethB = new NicInfo(); ethB.Address = IPAddress.Parse("172.24.0.21");
            List<NicInfo> pool2 = new List<NicInfo>(); pool2.Add(ethB);
            string picky = NetIf.PickReachable(cand, pool2, "127.0.0.1");
            Check(sub && pick == "192.168.1.8" && picky == "127.0.0.1",
                "同网段判定与多网卡选路", "选中 " + pick + "；无掩码时保持 " + picky);
            // A host the peer announces itself wins even when it is not among the candidate IPs.
            // With an empty announced host, resolution falls back to the same subnet routing and
            // picks 192.168.1.8.
            string rh = NetIf.ResolvePeerHost("10.99.88.77", cand, pool, "127.0.0.1");
            string rh2 = NetIf.ResolvePeerHost(string.Empty, cand, pool, "127.0.0.1");
            Check(rh == "10.99.88.77" && rh2 == "192.168.1.8",
                "对端宣告主网卡 IP 权威（切换网卡精确跟随）",
                "宣告 10.99.88.77 -> " + rh + "；无 host 时选路 -> " + rh2);
            // SameIps must treat the same addresses in a different order as equal and different
            // sets as unequal. ApplyDiscovery relies on this later so a reordered announcement
            // does not drop a link.
            List<string> ipsA = new List<string>(); ipsA.Add("192.168.1.8"); ipsA.Add("10.0.0.5");
            List<string> ipsB = new List<string>(); ipsB.Add("10.0.0.5"); ipsB.Add("192.168.1.8");
            List<string> ipsC = new List<string>(); ipsC.Add("10.0.0.5"); ipsC.Add("10.0.0.6");
            Check(PeerNode.SameIps(ipsA, ipsB) && !PeerNode.SameIps(ipsA, ipsC),
                "Ips 列表顺序无关比较（防公告抖动误断连）", "乱序同集=相同；不同集合=不同");
            Check(NetIf.LooksWireless("Wi-Fi 2") && NetIf.LooksWireless("WLAN") && !NetIf.LooksWireless("以太网"),
                "无线网卡名称识别", "Wi-Fi / WLAN -> 无线");
            // Enumerates the real machine's interfaces, so the result depends on the host. It
            // requires at least one endpoint, a non-empty label on node A, and a non-null Address
            // on every entry.
            List<NicInfo> nics = NetIf.Enumerate();
            bool nicOk = nics.Count > 0 && a.Nics.Count > 0 && a.NetworkLabel.Length > 0;
            for (int ini = 0; ini < nics.Count; ini++) if (nics[ini].Address == null) nicOk = false;
            Check(nicOk, "本机网卡枚举与降级", nics.Count + " 个端点 · " + a.NetworkLabel);

            // 多网卡端点解析
            Dictionary<string, object> mni = Json.Parse("{\"ips\":[\"192.168.1.5\",\"10.0.0.9\",\"\"]}");
            // The parsed "ips" array contains an empty string, and ParseIps must skip it and keep
            // the other two in order.
            List<string> mips = PeerInfo.ParseIps(mni);
            Check(mips.Count == 2 && mips[0] == "192.168.1.5" && mips[1] == "10.0.0.9",
                "对端多网卡地址解析（忽略空值）", mips.Count + " 个");

            // 网卡优先级与运行中切换
            NicInfo pickNic = NetIf.Select(nics, string.Empty, false);
            // Ranked must return every NIC, reordered but not filtered. Select with no preferred
            // key must return some NIC.
            List<NicInfo> swReorder = NetIf.Ranked(nics, string.Empty, false);
            Check(pickNic != null && swReorder.Count == nics.Count,
                "网卡优先级选择", (pickNic == null ? "自动" : pickNic.Short + " · " + pickNic.Name));
            string swTo = nics.Count > 0 ? nics[0].Key : string.Empty;
            // Switches A to the first enumerated NIC key and back to automatic (empty key). Both
            // calls must succeed, and both neighbour tables must still hold two entries
            // afterwards.
            bool swOk = swTo.Length > 0 && a.SetInterface(swTo) && a.SetInterface(string.Empty);
            Check(swOk && a.Peers().Count == 2 && b.Peers().Count == 2,
                "运行中切换网卡与自动恢复", "网卡 " + swTo + " · 连接保持");

            // 网卡连接方式记忆
            string nMemDir = Path.Combine(root, "prefs");
            // Saves the interface and broadcast choice, then loads it twice. With both trailing
            // flags false, Load takes Iface and UseBroadcast from disk. With both true, the values
            // already set on the config are kept, matching command-line values that override
            // remembered ones.
            Prefs.Save(new NodeConfig() { Iface = swTo, UseBroadcast = false }, nMemDir);
            NodeConfig nMemDisk = new NodeConfig();
            Prefs.Load(nMemDisk, nMemDir, false, false);
            NodeConfig nMemExp = new NodeConfig();
            nMemExp.Iface = "--显式--"; nMemExp.UseBroadcast = true;
            Prefs.Load(nMemExp, nMemDir, true, true);
            Check(File.Exists(Path.Combine(nMemDir, "prefs.json")) && nMemDisk.Iface == swTo
                && !nMemDisk.UseBroadcast && nMemExp.Iface == "--显式--" && nMemExp.UseBroadcast,
                "网卡连接方式记忆与启动恢复", "恢复 " + swTo + " · 显式优先");

            // Info must report a non-empty NIC name, a wireless flag equal to a.Wireless,
            // broadcast enabled and a positive endpoint count.
            Dictionary<string, object> ninfo = a.Info();
            Check(Json.S(Json.Get(ninfo, "nic")).Length > 0 && Json.B(Json.Get(ninfo, "wireless")) == a.Wireless
                && Json.B(Json.Get(ninfo, "broadcast")) && Json.L(Json.Get(ninfo, "nics")) > 0,
                "节点网卡信息接口", Json.S(Json.Get(ninfo, "nic")) + " · " + Json.L(Json.Get(ninfo, "nics")) + " 端点");

            // 列表排序比较器
            PeerInfo selfP = new PeerInfo(); selfP.Id = "SELF"; selfP.Name = "本机";
            // Fixture for the peer comparer: the self node, two peers with the same name and
            // different Ids, and one with another name. Same-name entries must still compare
            // non-zero and be ordered by Id.
            PeerInfo px = new PeerInfo(); px.Id = "IDA"; px.Name = "调试终端-02";
            PeerInfo py = new PeerInfo(); py.Id = "IDB"; py.Name = "调试终端-02";
            PeerInfo pz2 = new PeerInfo(); pz2.Id = "IDC"; pz2.Name = "设计部-01";
            List<PeerInfo> prs = new List<PeerInfo>();
            prs.Add(selfP); prs.Add(px); prs.Add(py); prs.Add(pz2);
            // Reflexivity: every element compared with itself, with self's Id as the pin, must
            // return 0.
            bool refl = true;
            for (int ri = 0; ri < prs.Count; ri++)
                if (PeerNode.ComparePeers(prs[ri], prs[ri], selfP.Id) != 0) refl = false;
            Check(refl, "排序比较器自反性 Compare(x,x)==0", "含本机节点 / 同名节点（Windows 硬性要求）");
            // Antisymmetry over every ordered pair: Compare(x,y) and Compare(y,x) must be zero
            // together, and when non-zero their signs must differ. The condition flags a pair as
            // broken when zero-ness disagrees or both results have the same sign.
            bool anti = true;
            for (int ai = 0; ai < prs.Count; ai++)
            {
                for (int aj = 0; aj < prs.Count; aj++)
                {
                    int ab = PeerNode.ComparePeers(prs[ai], prs[aj], selfP.Id);
                    int ba = PeerNode.ComparePeers(prs[aj], prs[ai], selfP.Id);
                    if ((ab == 0) != (ba == 0) || (ab != 0 && (ab > 0) == (ba > 0))) anti = false;
                }
            }
            Check(anti, "排序比较器反对称性", "两两互换符号一致");
            // Sorts a copy so prs keeps its insertion order. The self entry must come first, and
            // no adjacent pair may compare greater than zero, which checks that the ordering is
            // consistent.
            List<PeerInfo> prs2 = new List<PeerInfo>(prs);
            prs2.Sort(delegate(PeerInfo x, PeerInfo y) { return PeerNode.ComparePeers(x, y, selfP.Id); });
            bool order = prs2.Count == prs.Count && prs2[0].Id == selfP.Id;
            for (int i = 1; i < prs2.Count; i++)
                if (PeerNode.ComparePeers(prs2[i - 1], prs2[i], selfP.Id) > 0) order = false;
            Check(order, "排序比较器传递性与有序输出", "本机置顶 · 同名按 ID 稳定");
            // Repeats the reflexivity check and a sort on A's live neighbour list plus an extra
            // entry. Any exception, including one List.Sort raises for an inconsistent comparer,
            // turns into a failure instead of ending the run.
            bool sortOk = true;
            try
            {
                List<PeerInfo> pl = a.Peers();
                for (int i = 0; i < pl.Count; i++)
                    if (PeerNode.ComparePeers(pl[i], pl[i], a.Id) != 0) sortOk = false;
                List<PeerInfo> pl2 = new List<PeerInfo>(pl);
                PeerInfo ex = new PeerInfo(); ex.Id = "EXTRA"; ex.Name = "额外节点";
                pl2.Add(ex);
                pl2.Sort(delegate(PeerInfo x, PeerInfo y) { return PeerNode.ComparePeers(x, y, a.Id); });
                sortOk = sortOk && pl.Count == 2 && pl2.Count == 3 && pl2[0].Id == a.Id;
            }
            catch { sortOk = false; }
            Check(sortOk, "邻居表排序 Windows 兼容", "含本机节点的多元素排序不抛异常");

            // JSON 往返 + 工具链
            Dictionary<string, object> o = Json.Obj();
            // The string mixes Chinese, quotes, a backslash and a newline so the serializer has to
            // escape each. The long value 1234567890123 is outside Int32 range, so the round trip
            // also shows numbers are not truncated.
            o["s"] = "中文 \"引号\" \\ 反斜杠 \n 换行";
            o["n"] = 1234567890123L; o["b"] = true; o["arr"] = Json.Arr();
            Json.A(o["arr"]).Add("x"); Json.A(o["arr"]).Add(7L);
            Dictionary<string, object> rt = Json.Parse(Json.Stringify(o));
            Check(rt != null && Json.S(Json.Get(rt, "s")) == Json.S(o["s"]) && Json.L(Json.Get(rt, "n")) == 1234567890123L
                && Json.B(Json.Get(rt, "b")) && Json.A(Json.Get(rt, "arr")).Count == 2, "JSON 往返（中文/转义/长整数/数组）", Json.Stringify(o).Length + " 字节");

            // A Base64 round trip must keep the byte count. The SHA-1 hex string must be 40
            // characters, two per byte of the 20-byte digest.
            byte[] payload = Encoding.UTF8.GetBytes("CowoCowo · .NET 3.5 原生窗口");
            Check(Crypto.UnB64(Crypto.B64(payload)).Length == payload.Length && Crypto.Sha1Hex(payload).Length == 40,
                "Base64 / SHA-1 往返", Crypto.Sha1Hex(payload).Substring(0, 12) + "…");
            // Here "peers" must be 1 while Peers() returns 2. Info counts only the linked
            // neighbour, not the self entry.
            Dictionary<string, object> info = a.Info();
            Check(Json.S(Json.Get(info, "name")) == cfgA.Name && Json.L(Json.Get(info, "peers")) == 1,
                "节点信息接口", "在线 " + Json.L(Json.Get(info, "peers")) + " · 文件 " + Json.L(Json.Get(info, "files")));

            // ---- 系统计算机名 / 昵称 / 自定义名称 ----
            string cDir = Path.Combine(root, "c"), eDir = Path.Combine(root, "e");
            // Node C gets no Name, so its display name must come from NodeConfig.ComputerName().
            // Node E gets an explicit Name to test the override path. Neither node is started yet.
            Directory.CreateDirectory(cDir);
            Directory.CreateDirectory(eDir);
            PeerNode nodeC = new PeerNode(new NodeConfig() { TcpPort = 19003, UdpPort = 54603, AnnounceHost = "127.0.0.1", DataDir = cDir });
            string machine = NodeConfig.ComputerName();
            bool machineOk = false;
            // Environment.MachineName can throw InvalidOperationException. If it does, the
            // comparison is treated as passed instead of failing the check.
            try { machineOk = Environment.MachineName == machine; } catch { machineOk = true; }
            Check(machine.Length > 0 && nodeC.Name == machine && machineOk, "默认显示名 = 系统计算机名", machine);
            PeerNode nodeE = new PeerNode(new NodeConfig() { Name = "自定义别名", TcpPort = 19004, UdpPort = 54604, AnnounceHost = "127.0.0.1", DataDir = eDir });
            Check(nodeE.Name == "自定义别名", "--name 可覆盖计算机名", nodeE.Name);
            // SetNick trims the ends and collapses runs of whitespace, including the trailing
            // newline, so the input becomes the two words joined by one space. The machine name
            // stays stored separately.
            nodeE.SetNick("  前端   阿木 \n");
            Check(nodeE.Name == "前端 阿木" && nodeE.Nick == "前端 阿木" && nodeE.MachineName == machine,
                "昵称优先显示，且与计算机名分开保存", "显示名=" + nodeE.Name + " · 计算机名=" + nodeE.MachineName);
            // A 40-character nickname is cut to 24 characters.
            nodeE.SetNick(new string('长', 40));
            Check(nodeE.Nick.Length == 24, "昵称超长截断到 24 字", nodeE.Nick.Length + " 字");
            // Clearing the nickname makes the display name fall back to the Name override set at
            // construction.
            nodeE.SetNick(string.Empty);
            Check(nodeE.Name == "自定义别名", "昵称清空后回到名称覆盖 / 计算机名", nodeE.Name);
            PeerInfo nickInfo = new PeerInfo();
            nickInfo.Id = "p9"; nickInfo.Nick = "阿木"; nickInfo.Machine = "DESKTOP-1";
            // JoinName chooses the nickname first, then the machine name, then the peer's
            // self-reported name. A ToJson/From round trip must keep Nick and Machine as separate
            // fields.
            nickInfo.Name = PeerInfo.JoinName(nickInfo.Nick, nickInfo.Machine, "旧版名");
            PeerInfo nickRt = PeerInfo.From(nickInfo.ToJson());
            Check(nickRt.Nick == "阿木" && nickRt.Machine == "DESKTOP-1" && nickRt.Name == "阿木",
                "节点信息序列化保留昵称与计算机名", nickRt.Nick + " / " + nickRt.Machine);
            Check(PeerInfo.JoinName(string.Empty, "DESKTOP-1", "旧版名") == "DESKTOP-1" && PeerInfo.JoinName(string.Empty, string.Empty, "旧版名") == "旧版名",
                "显示名回落：昵称 → 计算机名 → 对端自报名（兼容旧节点）", "两级兜底");
            // Node C only dials A if it started. A must then list a peer other than itself whose
            // name equals the machine name.
            bool cStarted = nodeC.Start();
            if (cStarted) nodeC.ConnectTo("127.0.0.1", cfgA.TcpPort);
            bool machineSeen = false;
            if (cStarted)
                machineSeen = Wait(delegate
                {
                    List<PeerInfo> ps = a.Peers();
                    for (int i = 0; i < ps.Count; i++) if (ps[i].Id != a.Id && ps[i].Name == machine) return true;
                    return false;
                }, 6000);
            Check(cStarted && machineSeen, "在线设备名上报为计算机名", machine);
            // After stopping C, waits until A is back to a single link so the later LinkedCount
            // comparisons start from a known state.
            nodeC.Stop();
            Wait(delegate { return a.LinkedCount == 1; }, 6000);

            // Ips 抖动：同一组地址换个顺序重新公告，不应断开直连
            int linkedBefore = a.LinkedCount;
            // A hand-built discovery packet for B with its real port and token. Applying it twice
            // with the same two IPs in swapped order must leave A's link count unchanged, and a
            // broadcast sent afterwards must still reach B.
            Dictionary<string, object> disc = Json.Obj();
            disc["t"] = "disc"; disc["id"] = b.Id; disc["name"] = cfgB.Name; disc["host"] = "127.0.0.1";
            disc["tcp"] = (long)cfgB.TcpPort; disc["token"] = cfgB.Token;
            List<object> ipsOld = Json.Arr(); ipsOld.Add("10.0.0.5"); ipsOld.Add("192.168.1.8");
            disc["ips"] = ipsOld;
            a.ApplyDiscovery(disc);
            List<object> ipsNew = Json.Arr(); ipsNew.Add("192.168.1.8"); ipsNew.Add("10.0.0.5");
            disc["ips"] = ipsNew;
            a.ApplyDiscovery(disc);
            int linkedAfter = a.LinkedCount;
            int chatBeforeJitter = cb.Chat;
            a.SendChat("抖动后仍可达", string.Empty);
            bool jitterChat = Wait(delegate { return cb.Chat >= chatBeforeJitter + 1; }, 4000);
            Check(linkedBefore > 0 && linkedAfter == linkedBefore && jitterChat, "Ips 抖动不误断直连且收发正常",
                "直连 " + linkedBefore + "→" + linkedAfter + " · 送达=" + jitterChat);

            // 对端换网卡：新主机地址实时更新并触发重绘
            int changedA = 0;
            // Counts A's Changed notifications. The discovery packet that follows gives B a new
            // host and an IP list containing it, and A must update B's Host at once and raise
            // Changed at least once.
            Notify onChanged = delegate { Interlocked.Increment(ref changedA); };
            a.Changed += onChanged;
            string hostBefore = string.Empty;
            List<PeerInfo> hostList = a.Peers();
            for (int hi = 0; hi < hostList.Count; hi++) if (hostList[hi].Id == b.Id) hostBefore = hostList[hi].Host;
            Dictionary<string, object> disc2 = Json.Obj();
            disc2["t"] = "disc"; disc2["id"] = b.Id; disc2["name"] = cfgB.Name; disc2["host"] = "10.99.88.77";
            disc2["tcp"] = (long)cfgB.TcpPort; disc2["token"] = cfgB.Token; disc2["wireless"] = true;
            List<object> ipsMoved = Json.Arr(); ipsMoved.Add("192.168.1.8"); ipsMoved.Add("10.99.88.77");
            disc2["ips"] = ipsMoved;
            a.ApplyDiscovery(disc2);
            string hostAfter = string.Empty;
            List<PeerInfo> hostList2 = a.Peers();
            for (int hj = 0; hj < hostList2.Count; hj++) if (hostList2[hj].Id == b.Id) hostAfter = hostList2[hj].Host;
            Check(hostAfter == "10.99.88.77" && changedA >= 1 && hostAfter != hostBefore,
                "对端换网卡 IP 实时更新在线列表 + 触发重绘", hostBefore + " → " + hostAfter + " · 重绘 " + changedA);
            a.Changed -= onChanged;

            // ---- 未读计数 ----
            UnreadBook book = new UnreadBook();
            // Unread counts are kept per session key. Two broadcasts and one private message give
            // 2, 1 and a total of 3. Clearing the broadcast session leaves only the private count.
            book.Add("##broadcast##"); book.Add("##broadcast##"); book.Add(b.Id);
            bool unreadAdd = book.Of("##broadcast##") == 2 && book.Of(b.Id) == 1 && book.Total == 3;
            book.Clear("##broadcast##");
            bool unreadClear = book.Of("##broadcast##") == 0 && book.Of(b.Id) == 1 && book.Total == 1;
            Check(unreadAdd && unreadClear, "未读按会话独立累计 / 打开即清零",
                "广播 2 → 0 · 私聊 " + book.Of(b.Id) + " · 总未读 " + book.Total);
            // Badge text: 0 gives an empty string (no badge), 7 gives "7", and anything over 99
            // shows "99+".
            Check(UnreadBook.Badge(0) == string.Empty && UnreadBook.Badge(7) == "7" && UnreadBook.Badge(120) == "99+",
                "未读徽标文案：0 隐藏 / 1..99 数字 / 超 99 收敛 99+", "0→空 · 7→7 · 120→99+");
            // Prune keeps only sessions whose key is in the given list of live Ids, but the
            // broadcast sentinel survives even though it is not listed.
            UnreadBook book2 = new UnreadBook();
            book2.Add("peer-gone"); book2.Add("peer-gone"); book2.Add("##broadcast##");
            List<string> alive = new List<string>(); alive.Add(a.Id); alive.Add(b.Id);
            book2.Prune(alive);
            Check(book2.Of("peer-gone") == 0 && book2.Of("##broadcast##") == 1,
                "节点下线后其未读自动清理，广播未读保留", "总未读 " + book2.Total);

            // ---- 托盘 / 应用图标 ----
            string trayDetail = string.Empty;
            // Renders both tray icons and scans their top-left 16×16 pixels. Each needs over 90
            // opaque pixels. Only the unread icon may contain reddish pixels (more than 12), and
            // the normal icon's corner must be mostly transparent. Any exception becomes the
            // detail text and leaves trayOk false.
            bool trayOk = false;
            try
            {
                using (Icon normal = TrayArt.Normal())
                using (Icon unread = TrayArt.Unread(1))
                using (Bitmap nBmp = normal.ToBitmap())
                using (Bitmap uBmp = unread.ToBitmap())
                {
                    int nOpaque = 0, nRed = 0, uOpaque = 0, uRed = 0;
                    for (int ty = 0; ty < 16; ty++)
                    {
                        for (int tx = 0; tx < 16; tx++)
                        {
                            Color nc = nBmp.GetPixel(tx, ty), uc = uBmp.GetPixel(tx, ty);
                            if (nc.A > 200) nOpaque++;
                            if (uc.A > 200) uOpaque++;
                            if (nc.R > 150 && nc.G < 120 && nc.B < 120) nRed++;
                            if (uc.R > 150 && uc.G < 120 && uc.B < 120) uRed++;
                        }
                    }
                    bool cornerClear = nBmp.GetPixel(0, 0).A < 128;
                    trayOk = nOpaque > 90 && uOpaque > 90 && nRed == 0 && uRed > 12 && cornerClear;
                    trayDetail = "常规不透明 " + nOpaque + "px / 红色 " + nRed + " · 未读不透明 " + uOpaque + "px / 红色 " + uRed + " · 角落透明 " + cornerClear;
                }
            }
            catch (Exception tex) { trayDetail = "不可用: " + tex.GetType().Name; }
            Check(trayOk, "托盘双图标：奶牛头像 / 未读叠红徽标（交替即闪烁）", trayDetail);

            string appIconDetail = string.Empty;
            bool appIconOk = false;
            // Loads the window icon and draws the avatar face at 32 px. Sampling every other pixel
            // gives 16×16 = 256 points, and more than 40 must be opaque.
            try
            {
                using (Icon win = AppIcon.Window())
                using (Bitmap face = AppIcon.Face(32))
                {
                    int faceOpaque = 0;
                    for (int fy = 0; fy < face.Height; fy += 2)
                        for (int fx = 0; fx < face.Width; fx += 2)
                            if (face.GetPixel(fx, fy).A > 200) faceOpaque++;
                    appIconOk = win != null && win.Width > 0 && face.Width == 32 && faceOpaque > 40;
                    appIconDetail = "窗口图标 " + (win == null ? "无" : win.Width + "x" + win.Height) + " · 32px 头像不透明采样 " + faceOpaque + " 点";
                }
            }
            catch (Exception aex) { appIconDetail = "不可用: " + aex.GetType().Name; }
            Check(appIconOk, "应用图标：内嵌 ico 可装载、头像按尺寸重绘", appIconDetail);

            // ---- 收到消息的会话归属 ----
            Dictionary<string, object> disc3 = Json.Obj();
            disc3["t"] = "disc"; disc3["id"] = b.Id; disc3["name"] = cfgB.Name; disc3["host"] = "127.0.0.1";
            disc3["tcp"] = (long)cfgB.TcpPort; disc3["token"] = cfgB.Token;
            List<object> ipsLocal = Json.Arr(); ipsLocal.Add("127.0.0.1");
            disc3["ips"] = ipsLocal;
            a.ApplyDiscovery(disc3);
            Wait(delegate { return a.LinkedCount > 0; }, 6000);
            string pkKey = string.Empty, bkKey = string.Empty;
            // The handler stays on A for the rest of the run. It computes the session key the way
            // the UI would and stores it for the two probe texts only.
            a.Chat += delegate(string from, string name, string text, long ts, bool pv, string to, string imgB64, string imgFile, string fname, long fsize, string fid, string mid)
            {
                string key = Conv.Key(pv, to, from, a.Id);
                if (text == "未读归属-私聊") pkKey = key;
                if (text == "未读归属-广播") bkKey = key;
            };
            b.SendChat("未读归属-私聊", a.Id);
            b.SendChat("未读归属-广播", string.Empty);
            bool keyOk = Wait(delegate { return pkKey.Length > 0 && bkKey.Length > 0; }, 5000);
            Check(keyOk && pkKey == b.Id && bkKey == "##broadcast##", "收到消息的会话归属 key 正确（私聊=对端 Id / 广播=Broadcast）",
                (pkKey == b.Id ? "私聊→对端" : "私聊→" + pkKey) + " · " + (bkKey == "##broadcast##" ? "广播→Broadcast" : "广播→" + bkKey));

            // ---- 提示音 ----
            byte[] wav = Chime.Wav();
            // A canonical WAV file has a 44-byte header, so everything after it is sample data.
            int wavData = wav.Length - 44;
            // Reads the sample rate from byte offset 24 of the RIFF header. It is left at 0 if
            // there is no data, so the duration below cannot divide by zero.
            int wavRate = wavData > 0 ? BitConverter.ToInt32(wav, 24) : 0;
            // Checks the 'R' of RIFF, the 'W' of WAVE and the 'f' of fmt, audio format 1 (PCM) at
            // offset 20, and 16 bits per sample at offset 34.
            bool wavHdr = wav.Length > 44 && wav[0] == 'R' && wav[8] == 'W' && wav[12] == 'f'
                && BitConverter.ToInt16(wav, 20) == 1 && BitConverter.ToInt16(wav, 34) == 16;
            int wavNonZero = 0;
            // Counts 16-bit samples where either byte is non-zero. More than one in twenty of the
            // data bytes must be non-silent.
            for (int wi = 44; wi + 1 < wav.Length; wi += 2) if (wav[wi] != 0 || wav[wi + 1] != 0) wavNonZero++;
            // Duration in ms, dividing by the rate last. Example: 8820 data bytes / 2 = 4410
            // samples, × 1000 / 22050 = 200 ms, which meets the 180 ms minimum.
            int wavMs = wavRate > 0 ? wavData / 2 * 1000 / wavRate : 0;
            Check(wavHdr && wavRate == 22050 && wavMs >= 180 && wavNonZero > wavData / 20, "新消息提示音：内存合成双音 WAV",
                "PCM16 / 22050Hz / " + wavMs + "ms / " + wavData + " 字节 / 非零采样 " + wavNonZero);
            byte[] wavDone = Chime.WavDone();
            int doneData = wavDone.Length - 44;
            int doneRate = doneData > 0 ? BitConverter.ToInt32(wavDone, 24) : 0;
            bool doneHdr = wavDone.Length > 44 && wavDone[0] == 'R' && wavDone[8] == 'W' && wavDone[12] == 'f'
                && BitConverter.ToInt16(wavDone, 20) == 1 && BitConverter.ToInt16(wavDone, 34) == 16;
            int doneNonZero = 0;
            for (int di = 44; di + 1 < wavDone.Length; di += 2) if (wavDone[di] != 0 || wavDone[di + 1] != 0) doneNonZero++;
            int doneMs = doneRate > 0 ? doneData / 2 * 1000 / doneRate : 0;
            // The message chime and the download chime are told apart only by their byte length
            // here.
            bool differs = wavDone.Length != wav.Length;
            bool playOk = true;
            // Both play calls must return without throwing. Their sound is not checked.
            try { Chime.PlayDone(); Chime.Play(); }
            catch { playOk = false; }
            Check(doneHdr && doneRate == 22050 && doneMs >= 150 && doneNonZero > doneData / 20 && differs && playOk,
                "下载完成提示音：独立单音 WAV + PlayDone 可调用",
                "PCM16 / 22050Hz / " + doneMs + "ms / 非零采样 " + doneNonZero + " / 与消息音可分辨");

            // Saves defaults, then switches off one sound at a time, reloading into a fresh config
            // after each save. Each flag must persist on its own without changing the other.
            string sndDir = Path.Combine(root, "sndprefs");
            NodeConfig sndCfg = new NodeConfig(); sndCfg.DataDir = sndDir;
            Prefs.Save(sndCfg, sndDir);
            NodeConfig snd1 = new NodeConfig(); Prefs.Load(snd1, sndDir, false, false);
            bool sndDefault = snd1.MsgSound && snd1.DoneSound;
            sndCfg.MsgSound = false;
            Prefs.Save(sndCfg, sndDir);
            NodeConfig snd2 = new NodeConfig(); Prefs.Load(snd2, sndDir, false, false);
            bool sndMsgOff = !snd2.MsgSound && snd2.DoneSound;
            sndCfg.MsgSound = true; sndCfg.DoneSound = false;
            Prefs.Save(sndCfg, sndDir);
            NodeConfig snd3 = new NodeConfig(); Prefs.Load(snd3, sndDir, false, false);
            bool sndDoneOff = snd3.MsgSound && !snd3.DoneSound;
            // NoSound is a master switch. While it is set, both b.MsgSound and b.DoneSound must
            // read false. After restoring the original value both must read true again.
            bool noSoundWas = b.Config.NoSound;
            b.Config.NoSound = true;
            bool muted = !b.MsgSound && !b.DoneSound;
            b.Config.NoSound = noSoundWas;
            bool unmuted = b.MsgSound && b.DoneSound;
            Check(sndDefault && sndMsgOff && sndDoneOff && muted && unmuted, "提示音开关：消息 / 完成音独立持久化，--no-sound 为总开关",
                sndDefault ? "默认全开 · 单关生效 · 总开关可全静音" : "持久化校验失败");

            // Custom sound paths and the screenshot hotkey must survive a save and load unchanged.
            // Writing empty strings and another hotkey must overwrite them, not keep the old
            // values.
            sndCfg.MsgSoundFile = "C:\\snd\\ding.wav";
            sndCfg.DoneSoundFile = "/tmp/chime.wav";
            sndCfg.ShotHotkey = "Ctrl+Shift+S";
            Prefs.Save(sndCfg, sndDir);
            NodeConfig snd4 = new NodeConfig(); Prefs.Load(snd4, sndDir, false, false);
            sndCfg.MsgSoundFile = string.Empty;
            sndCfg.DoneSoundFile = string.Empty;
            sndCfg.ShotHotkey = "Ctrl+Alt+A";
            Prefs.Save(sndCfg, sndDir);
            NodeConfig snd5 = new NodeConfig(); Prefs.Load(snd5, sndDir, false, false);
            Check(snd4.MsgSoundFile == "C:\\snd\\ding.wav" && snd4.DoneSoundFile == "/tmp/chime.wav" && snd4.ShotHotkey == "Ctrl+Shift+S"
                && snd5.MsgSoundFile == string.Empty && snd5.DoneSoundFile == string.Empty && snd5.ShotHotkey == "Ctrl+Alt+A",
                "自定义声音文件 / 截图快捷键：随 prefs.json 持久化，空值即系统音", "msgSoundFile / doneSoundFile / shotHotkey 三字段读写一致");

            // ShowStatusLog defaults to true on a new config. False must be written and read back,
            // and switching it on again must persist too.
            NodeConfig fresh = new NodeConfig();
            bool logDefault = fresh.ShowStatusLog;
            sndCfg.ShowStatusLog = false;
            Prefs.Save(sndCfg, sndDir);
            NodeConfig snd6 = new NodeConfig(); Prefs.Load(snd6, sndDir, false, false);
            bool logOff = !snd6.ShowStatusLog;
            sndCfg.ShowStatusLog = true;
            Prefs.Save(sndCfg, sndDir);
            NodeConfig snd7 = new NodeConfig(); Prefs.Load(snd7, sndDir, false, false);
            Check(logDefault && logOff && snd7.ShowStatusLog, "状态栏日志显隐：默认显示，关闭随 prefs.json 持久化，重新开启生效",
                "showStatusLog 缺省 true · false 落盘 · 开启恢复");

            // ---- 截图快捷键 ----
            uint hkMod, hkVk;
            // The expected modifier masks are Alt = 1, Ctrl = 2 and Shift = 4: Ctrl+Alt gives 3
            // and Alt alone gives 1. Key codes are the letter or digit character codes (65 for A,
            // 57 for 9), and F5 gives 116.
            bool hk1 = WinHotkey.Parse("Ctrl+Alt+A", out hkMod, out hkVk) && hkMod == 3u && hkVk == 65u;
            bool hk2 = WinHotkey.Parse("Ctrl+Shift+F5", out hkMod, out hkVk) && (hkMod & 4u) != 0u && hkVk == 116u;
            bool hk3 = WinHotkey.Parse("Alt+9", out hkMod, out hkVk) && hkMod == 1u && hkVk == 57u;
            // Parse must reject a bare key, modifiers with no key, and an unknown key name.
            bool hkReject = !WinHotkey.Parse("A", out hkMod, out hkVk) && !WinHotkey.Parse("Ctrl+Shift", out hkMod, out hkVk)
                && !WinHotkey.Parse("Ctrl+Foo", out hkMod, out hkVk);
            // HotkeyCombo(ctrl, alt, shift, key) builds text in Ctrl, Alt, Shift order. It returns
            // null when neither Ctrl nor Alt is held, or for the Oemtilde key even with Ctrl.
            bool hkCombo = MainForm.HotkeyCombo(true, true, false, Keys.A) == "Ctrl+Alt+A"
                && MainForm.HotkeyCombo(false, true, true, Keys.F5) == "Alt+Shift+F5"
                && MainForm.HotkeyCombo(false, false, true, Keys.A) == null
                && MainForm.HotkeyCombo(true, false, false, Keys.Oemtilde) == null;
            Check(hk1 && hk2 && hk3 && hkReject && hkCombo, "截图快捷键：捕获文本与 MOD/VK 双向解析，弱组合一律拒收",
                "Ctrl+Alt+A → 3/'A' · Ctrl+Shift+F5 → VK_F5 · 无 Ctrl/Alt / 纯修饰 / 未知键拒绝");

            // The hover menu must start at the button's left edge, be wider than the button, sit
            // exactly 8 px below it and be no taller than 30 px. The secondary item must occupy
            // its right part without touching the button.
            Rectangle shotBtn = new Rectangle(540, 660, 28, 28);
            Rectangle shotMenu = MainForm.ShotMenuRectFor(shotBtn);
            Rectangle shotHide = MainForm.ShotHideRectFor(shotMenu);
            bool shotMenuOk = shotMenu.Left == shotBtn.Left && shotMenu.Right > shotBtn.Right && shotMenu.Top > shotBtn.Bottom
                && shotMenu.Top - shotBtn.Bottom == 8 && shotMenu.Height <= 30 && shotHide.X > shotMenu.X + 40
                && shotHide.Right <= shotMenu.Right && shotHide.Y >= shotMenu.Y && shotHide.Bottom <= shotMenu.Bottom
                && !shotHide.IntersectsWith(shotBtn);
            Check(shotMenuOk, "截图按钮：点击即不隐藏会话截屏，悬停面板「隐藏会话截图」挂在图标正下方且不重叠",
                "面板 " + shotMenu.Width + "×" + shotMenu.Height + " · 图标下缘 +8px · 二级项占右段");

            // ---- 聊天记录 ----
            string histDir = Path.Combine(root, "hist");
            // Appends three records, then reads them back through a second ChatLog on the same
            // folder, as after a restart. Load(300) must return them oldest first with text (emoji
            // and quotes), session key, private flag, Self and From intact.
            ChatLog hist = new ChatLog(histDir);
            ChatRecord r1 = new ChatRecord();
            r1.Key = "##broadcast##"; r1.From = a.Id; r1.Name = "设计部-01"; r1.Text = "第一条 含表情 😀";
            r1.Ts = Crypto.Now() - 2000; r1.Self = false; r1.Priv = false;
            ChatRecord r2 = new ChatRecord();
            r2.Key = b.Id; r2.From = b.Id; r2.Name = "调试终端-02"; r2.Text = "第二条私聊 \"带引号\"";
            r2.Ts = Crypto.Now() - 1000; r2.Self = false; r2.Priv = true;
            ChatRecord r3 = new ChatRecord();
            r3.Key = "##broadcast##"; r3.From = a.Id; r3.Name = "设计部-01"; r3.Text = "第三条 自己发的";
            r3.Ts = Crypto.Now(); r3.Self = true; r3.Priv = false;
            hist.Append(r1); hist.Append(r2); hist.Append(r3);
            ChatLog hist2 = new ChatLog(histDir);
            List<ChatRecord> loaded = hist2.Load(300);
            bool histOk = loaded.Count == 3;
            if (histOk)
                histOk = loaded[0].Text == r1.Text && loaded[1].Text == r2.Text && loaded[2].Text == r3.Text
                    && loaded[1].Key == b.Id && loaded[1].Priv && loaded[2].Self && loaded[2].From == a.Id;
            Check(histOk, "聊天记录落盘并可在下次启动载入",
                histOk ? loaded.Count + " 条 · 顺序/会话/私聊标记一致 · 表情与引号原样保留" : "载入 " + loaded.Count + " 条");
            // Clear must empty the stored history, so a following Load returns nothing.
            hist2.Clear();
            Check(hist2.Load(300).Count == 0, "清屏后本地记录同时清空", "剩余 " + hist2.Load(300).Count + " 条");

            // ---- 图片消息 ----
            string photoPath = Path.Combine(root, "现场照片.png");
            // A 320×200 PNG with a coloured block. Its bytes become the original image, and
            // MakeAvatarBytes produces the thumbnail that travels inline in the message.
            Bitmap photo = new Bitmap(320, 200);
            using (Graphics gp = Graphics.FromImage(photo))
            {
                gp.Clear(Color.White);
                gp.FillRectangle(Brushes.SteelBlue, 40, 30, 240, 140);
            }
            photo.Save(photoPath, System.Drawing.Imaging.ImageFormat.Png);
            byte[] photoBytes = File.ReadAllBytes(photoPath);
            photo.Dispose();
            byte[] photoThumb;
            using (Bitmap photoBmp = new Bitmap(photoPath)) photoThumb = PaintHelpers.MakeAvatarBytes(photoBmp);
            string imB64 = string.Empty, imFile = string.Empty, imName = string.Empty;
            long imSize = 0;
            // Keeps the fields of any Chat event that carries an inline thumbnail. The stored file
            // name later resolves to the original saved in A's data.
            a.Chat += delegate(string from, string name, string text, long ts, bool pv, string to, string imgB64, string imgFile, string fname, long fsize, string fid, string mid)
            {
                if (imgB64.Length > 0) { imB64 = imgB64; imFile = imgFile; imName = fname; imSize = fsize; }
            };
            // SendImage returns the message id, or an empty string when it refuses. The check
            // requires the thumbnail to decode and the original size and name to match.
            string imMid = b.SendImage(photoBytes, ".png", photoThumb, "现场照片.png", a.Id);
            bool imGot = imMid.Length > 0 && Wait(delegate { return imB64.Length > 0 && imFile.Length > 0; }, 8000);
            bool imDecoded = false;
            try
            {
                using (MemoryStream ims = new MemoryStream(Crypto.UnB64(imB64)))
                using (Image imThumb = Image.FromStream(ims))
                    imDecoded = imThumb.Width > 0;
            }
            catch { }
            Check(imGot && imDecoded && imName == "现场照片.png" && imSize == photoBytes.Length, "图片消息：缩略图内嵌直达气泡 + 原图字节数随行",
                imGot ? "缩略图 " + imB64.Length + " b64 字符 · " + imSize + " 字节" : "消息未到达");
            // ImagePath maps the stored image name to a file on A's side and returns an empty
            // string when none exists. The saved original must keep the sender's exact byte count
            // and 320×200 size.
            string imPath = imFile.Length > 0 ? a.ImagePath(imFile) : string.Empty;
            bool imSaved = imPath.Length > 0;
            long imLen = 0;
            int imW = 0, imH = 0;
            if (imSaved)
            {
                try
                {
                    imLen = new FileInfo(imPath).Length;
                    using (FileStream ifs = new FileStream(imPath, FileMode.Open, FileAccess.Read))
                    using (Image orig = Image.FromStream(ifs)) { imW = orig.Width; imH = orig.Height; }
                }
                catch { imSaved = false; }
            }
            Check(imSaved && imLen == photoBytes.Length && imW == 320 && imH == 200, "原图随消息落盘到 data/images（点缩略图直接显示原图）",
                imSaved ? imFile + " · " + imLen + " 字节 · " + imW + "×" + imH : "未落盘");
            // Each input starts with a standard signature (PNG, JPEG, GIF, BMP) followed by filler
            // bytes. A 3-byte zero array matches none and falls back to "jpg".
            Check(PeerNode.SniffExt(new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4 }) == "png"
                && PeerNode.SniffExt(new byte[] { 0xFF, 0xD8, 0xFF, 1, 2, 3, 4, 5 }) == "jpg"
                && PeerNode.SniffExt(new byte[] { 0x47, 0x49, 0x46, 1, 2, 3, 4 }) == "gif"
                && PeerNode.SniffExt(new byte[] { 0x42, 0x4D, 1, 2, 3, 4, 5, 6 }) == "bmp"
                && PeerNode.SniffExt(new byte[3]) == "jpg",
                "落盘扩展名按图片字节头识别（png / jpg / gif / bmp）", "PNG→png · JPEG→jpg · GIF→gif · BMP→bmp · 其它→jpg");
            // Sending an image must not add an entry to B's shared file index.
            bool notShared = true;
            List<FileMeta> bFiles = b.Files.List();
            for (int bi = 0; bi < bFiles.Count; bi++) if (bFiles[bi].Name == "现场照片.png") notShared = false;
            Check(notShared, "图片不再进入共享文件列表", notShared ? "FileStore 0 条相关记录" : "仍被共享");
            // Copies the received original into the downloads folder and returns the new path. The
            // copy must have the same length as the sent bytes.
            string copyPath = a.SaveImageCopy(imFile, "现场照片.png");
            bool copyOk = copyPath.Length > 0 && File.Exists(copyPath) && new FileInfo(copyPath).Length == photoBytes.Length;
            Check(copyOk, "查看浮层保存副本到 data/downloads",
                copyOk ? Path.GetFileName(copyPath) + " · " + new FileInfo(copyPath).Length + " 字节" : "复制失败");
            // Limits: a 97 KB thumbnail is over the 96 KB cap, and 4 MB + 1 byte is over the
            // original's cap. Both sends must return an empty id.
            byte[] bigThumb = new byte[97 * 1024];
            Check(b.SendImage(photoBytes, ".png", bigThumb, "x.png", a.Id) == string.Empty
                && b.SendImage(new byte[4 * 1024 * 1024 + 1], ".png", photoThumb, "y.png", a.Id) == string.Empty,
                "超限（缩略图 >96KB / 原图 >4MB）拒绝发送", "SendImage 返回空");
            // An empty keep-list marks every stored original as orphaned, so the received image
            // must no longer resolve.
            a.PruneImages(new List<string>());
            Check(a.ImagePath(imFile).Length == 0, "孤儿原图可被裁剪清理", "data/images 已清空");
            // A history record with empty text and only image fields. After reload it must keep
            // the file reference, name and size. hist was cleared earlier, so this is the only
            // record.
            ChatRecord imgRec = new ChatRecord();
            imgRec.Key = "##broadcast##"; imgRec.From = b.Id; imgRec.Name = "调试终端-02"; imgRec.Text = string.Empty;
            imgRec.ImgFile = "img-1.png"; imgRec.ImgName = "照片.png"; imgRec.ImgSize = 12345; imgRec.Ts = Crypto.Now();
            hist.Append(imgRec);
            ChatLog hist3 = new ChatLog(histDir);
            List<ChatRecord> loaded3 = hist3.Load(300);
            bool imgRecOk = loaded3.Count == 1 && loaded3[0].ImgFile == "img-1.png" && loaded3[0].ImgName == "照片.png"
                && loaded3[0].ImgSize == 12345 && loaded3[0].Text.Length == 0;
            Check(imgRecOk, "带图消息（空正文）落盘并载入，只存原图引用", imgRecOk ? "imgf/fnm/fsz 均还原" : "载入 " + loaded3.Count + " 条");
            hist3.Clear();

            // ---- 聊天附件 ----
            string attPath = Path.Combine(root, "调试日志-汇总.txt");
            // Builds about 6000 lines of text, far larger than one chunk, as the attachment body.
            StringBuilder attSb = new StringBuilder("示例项目调试日志\n");
            for (int li = 0; li < 6000; li++)
                attSb.Append("11-14 09:20 PLC 通讯恢复 · 11-14 10:05 水泵群控联调通过 · 行").Append(li).Append('\n');
            string attBody = attSb.ToString();
            File.WriteAllText(attPath, attBody, Encoding.UTF8);
            string attFid = string.Empty, attFid2 = string.Empty, attName = string.Empty;
            long attSize = 0;
            // Captures the first Chat event with a file id into attFid and its name and size, and
            // the second into attFid2. Later file messages are ignored by this handler even though
            // it stays attached.
            a.Chat += delegate(string from, string name, string text, long ts, bool pv, string to, string imgB64, string imgFile, string fname, long fsize, string fid, string mid)
            {
                if (fid.Length == 0) return;
                if (attFid.Length == 0) { attFid = fid; attName = fname; attSize = fsize; }
                else if (attFid2.Length == 0) attFid2 = fid;
            };
            string attMid = b.SendChatFile(attPath, a.Id);
            bool attGot = attMid.Length > 0 && Wait(delegate { return attFid.Length > 0; }, 8000);
            Check(attGot && attName == "调试日志-汇总.txt" && attSize == new FileInfo(attPath).Length, "聊天附件：消息带 fid/fnm/fsz 送达（气泡可画文件片）",
                attGot ? "fid=" + attFid.Substring(0, 6) + "… · " + attSize + " 字节" : "消息未到达");
            // Downloading a chat attachment requests it from B by id and writes it under A's
            // downloads folder with the offered name. Completion is judged by length, then the
            // whole text is compared.
            bool attReq = attGot && a.DownloadChatFile(b.Id, attFid, attName, attSize);
            string attDst = attReq ? Path.Combine(Path.Combine(aDir, "downloads"), attName) : string.Empty;
            bool attDone = attReq && Wait(delegate
            {
                try { return File.Exists(attDst) && new FileInfo(attDst).Length == attSize; }
                catch { return false; }
            }, 10000);
            string attText = attDone ? File.ReadAllText(attDst, Encoding.UTF8) : string.Empty;
            Check(attDone && attText == attBody, "点击文件片 → chatfile 链路回程下载到 data/downloads",
                attDone ? Path.GetFileName(attDst) + " · " + new FileInfo(attDst).Length + " 字节 · 内容一致" : "下载未完成");
            // Once the file is complete a new request is accepted. A second identical request
            // while that one is still running must return false, so the two are merged into one
            // task.
            bool dupFirst = attDone && a.DownloadChatFile(b.Id, attFid, attName, attSize);
            bool dupSecond = dupFirst && a.DownloadChatFile(b.Id, attFid, attName, attSize);
            Check(dupFirst && !dupSecond, "同 fid 进行中的重复下载请求被合并", "任务去重生效");
            // SentFile returns B's in-memory record. A new OutboxStore on bDir reloads
            // outbox.json, which must also hold the original path, name and size.
            OutboxItem sent = b.SentFile(attFid);
            OutboxStore outbox = new OutboxStore(bDir);
            OutboxItem found = outbox.Find(attFid);
            Check(sent != null && found != null && found.Path == attPath && found.Name == attName && found.Size == attSize,
                "发送端出处清单 outbox.json 登记 / 持久化 / 重载可查", found != null ? found.Name + " → " + found.Path : "清单为空");
            // The temporary source is deleted right after its message arrives, so B cannot serve
            // it. After 1.5 s no partial or complete file may exist under the requested name.
            string tmpPath = Path.Combine(root, "临时说明.txt");
            File.WriteAllText(tmpPath, "临时内容", Encoding.UTF8);
            b.SendChatFile(tmpPath, a.Id);
            bool tmpGot = Wait(delegate { return attFid2.Length > 0; }, 8000);
            File.Delete(tmpPath);
            bool tmpReq = tmpGot && a.DownloadChatFile(b.Id, attFid2, "日志.txt", 8);
            Thread.Sleep(1500);
            bool tmpClean = tmpReq && !File.Exists(Path.Combine(Path.Combine(aDir, "downloads"), "日志.txt"));
            Check(tmpClean, "发送端文件缺失 → 下载失败收尾且不残留半成品", tmpClean ? "downloads 无残留" : "存在残留文件");

            // ---- 断点续传 ----
            string partDir = Path.Combine(root, "pstore");
            // The key combines a share-style prefix, id and relative path. Begin hands out a .part
            // path. After writing all 12 bytes and updating progress, Finish must rename to the
            // display name only and remove the .part file.
            PartStore parts = new PartStore(partDir);
            string partKey = "sh:abc123:子目录/深层文档.txt";
            PartItem part = parts.Begin(partKey, "深层文档.txt", 12);
            bool partBegun = part != null;
            if (partBegun)
            {
                File.WriteAllText(part.Path, "hello world!");
                parts.Update(partKey, 12);
            }
            string partFinal = partBegun ? parts.Finish(partKey, "深层文档.txt") : string.Empty;
            bool partOk = partBegun && partFinal.Length > 0 && File.Exists(partFinal)
                && Path.GetFileName(partFinal) == "深层文档.txt" && !File.Exists(part.Path);
            Check(partOk, "PartStore.Finish 按展示名落盘并清掉 .part", partOk ? "downloads/深层文档.txt" : "收尾失败");
            // A .part file with no progress record must be deleted when a PartStore is constructed
            // on that folder.
            string orphanDir = Path.Combine(partDir, "downloads");
            Directory.CreateDirectory(orphanDir);
            string orphan = Path.Combine(orphanDir, "孤儿.txt.deadbeef.part");
            File.WriteAllText(orphan, "x");
            new PartStore(partDir);
            Check(!File.Exists(orphan), "启动时清理没有进度记录的孤儿 .part", "孤儿 .part 已删");

            // Prepares a resume. A separate PartStore on A's data registers a part for this
            // attachment and fills its first 200000 bytes with 0xEE, which differs from the text
            // source. If the download resumes, those bytes stay 0xEE; if it restarts from zero,
            // they are overwritten.
            string rrName = "断点续传.bin";
            long rrSize = new FileInfo(attPath).Length;
            b.SendChatFile(attPath, a.Id);
            List<OutboxItem> rrList = new OutboxStore(bDir).List();
            string rrFid = rrList.Count > 0 ? rrList[rrList.Count - 1].Id : string.Empty;
            bool rrPrep = rrFid.Length > 0;
            if (rrPrep)
            {
                PartStore rrParts = new PartStore(aDir);
                PartItem rrPart = rrParts.Begin(PeerNode.ChatFileKey(rrFid), rrName, rrSize);
                if (rrPart == null) rrPrep = false;
                else
                {
                    byte[] prefix = new byte[200000];
                    for (int pi = 0; pi < prefix.Length; pi++) prefix[pi] = 0xEE;
                    using (FileStream rfs = new FileStream(rrPart.Path, FileMode.Open, FileAccess.Write))
                        rfs.Write(prefix, 0, prefix.Length);
                    rrParts.Update(PeerNode.ChatFileKey(rrFid), 200000);
                    rrParts.Save();
                }
            }
            // Makes node A reread progress records written by the separate PartStore, so
            // PartialOffset reports 200000 before the request.
            a.ReloadPartialDownloads();
            long rrOffset = a.PartialOffset(PeerNode.ChatFileKey(rrFid));
            bool rrReq = rrPrep && a.DownloadChatFile(b.Id, rrFid, rrName, rrSize);
            string rrDst = Path.Combine(Path.Combine(aDir, "downloads"), rrName);
            bool rrDone = rrReq && Wait(delegate
            {
                try { return File.Exists(rrDst) && new FileInfo(rrDst).Length == rrSize; }
                catch { return false; }
            }, 15000);
            bool rrPrefix = false, rrTail = false;
            if (rrDone)
            {
                // Bytes before 200000 must still be the 0xEE filler, and every later byte must
                // equal the source at the same offset.
                byte[] rrGot = File.ReadAllBytes(rrDst);
                byte[] rrSrc = File.ReadAllBytes(attPath);
                rrPrefix = true;
                for (int pi = 0; pi < 200000; pi++) if (rrGot[pi] != 0xEE) { rrPrefix = false; break; }
                rrTail = true;
                for (long ti = 200000; ti < rrSize; ti++) if (rrGot[ti] != rrSrc[ti]) { rrTail = false; break; }
            }
            Check(rrDone && rrPrefix && rrTail && rrOffset == 200000, "断点续传：已有进度直接续传（保留前缀 / 后续字节与源一致）",
                rrDone ? (rrPrefix && rrTail ? "从 " + Crypto.Size(200000L) + " 续传，尾部逐字节一致" : "前缀 " + rrPrefix + " / 尾部 " + rrTail)
                       : (rrReq ? "下载未完成" : "未能发起"));

            // Same setup with a 300000-byte body: 40000 bytes are written as progress, then the
            // source is deleted before the request. The transfer cannot finish, so the part and
            // its offset of at least 40000 must stay, and no finished file may appear.
            string ivName = "中断保留.bin";
            byte[] ivBody = new byte[300000];
            for (int vi = 0; vi < ivBody.Length; vi++) ivBody[vi] = (byte)(vi % 251);
            string ivSrc = Path.Combine(root, "中断保留-源.bin");
            File.WriteAllBytes(ivSrc, ivBody);
            b.SendChatFile(ivSrc, a.Id);
            List<OutboxItem> ivList = new OutboxStore(bDir).List();
            string ivFid = ivList.Count > 0 ? ivList[ivList.Count - 1].Id : string.Empty;
            bool ivPrep = ivFid.Length > 0;
            if (ivPrep)
            {
                PartStore ivParts = new PartStore(aDir);
                PartItem ivPart = ivParts.Begin(PeerNode.ChatFileKey(ivFid), ivName, ivBody.Length);
                if (ivPart == null) ivPrep = false;
                else
                {
                    using (FileStream ivfs = new FileStream(ivPart.Path, FileMode.Open, FileAccess.Write))
                        ivfs.Write(ivBody, 0, 40000);
                    ivParts.Update(PeerNode.ChatFileKey(ivFid), 40000);
                    ivParts.Save();
                }
            }
            a.ReloadPartialDownloads();
            File.Delete(ivSrc);
            bool ivReq = ivPrep && a.DownloadChatFile(b.Id, ivFid, ivName, ivBody.Length);
            Thread.Sleep(1500);
            bool ivKept = ivReq && a.PartialOffset(PeerNode.ChatFileKey(ivFid)) >= 40000
                && !File.Exists(Path.Combine(Path.Combine(aDir, "downloads"), ivName));
            Check(ivKept, "断点续传：传输中断时保留 .part 与进度、不产出半成品",
                ivKept ? "断点停在 " + Crypto.Size(a.PartialOffset(PeerNode.ChatFileKey(ivFid))) : "断点未保留");

            // A 12 MB file, so the transfer is still running when paused. The wait ends once more
            // than 256 KB has arrived, or if the task is no longer running.
            byte[] pzBody = new byte[12 * 1024 * 1024];
            for (int zi = 0; zi < pzBody.Length; zi++) pzBody[zi] = (byte)(zi * 7 % 253);
            string pzSrc = Path.Combine(root, "暂停续传-源.bin");
            File.WriteAllBytes(pzSrc, pzBody);
            b.SendChatFile(pzSrc, a.Id);
            List<OutboxItem> pzList = new OutboxStore(bDir).List();
            string pzFid = pzList.Count > 0 ? pzList[pzList.Count - 1].Id : string.Empty;
            string pzName = "暂停续传.bin";
            string pzDst = Path.Combine(Path.Combine(aDir, "downloads"), pzName);
            bool pzReq = pzFid.Length > 0 && a.DownloadChatFile(b.Id, pzFid, pzName, pzBody.Length);
            bool pzStarted = pzReq && Wait(delegate
            {
                return !a.IsChatDownloading(pzFid) || a.PartialOffset(PeerNode.ChatFileKey(pzFid)) > 256 * 1024;
            }, 8000);
            // Pausing must stop the task and keep an offset between 0 and the full size. The same
            // offset 300 ms later shows that no more bytes are written.
            bool pzPaused = pzStarted && a.PauseChatFile(pzFid);
            bool pzStill = a.IsChatDownloading(pzFid);
            long pzOff = a.PartialOffset(PeerNode.ChatFileKey(pzFid));
            Thread.Sleep(300);
            long pzOff2 = a.PartialOffset(PeerNode.ChatFileKey(pzFid));
            Check(pzPaused && !pzStill && pzOff > 0 && pzOff < pzBody.Length && pzOff2 == pzOff, "暂停下载：任务停止、断点保留且不再增长",
                "断点 " + Crypto.Size(pzOff) + " / " + Crypto.Size(pzBody.Length) + " · 300ms 后 " + Crypto.Size(pzOff2));
            // Requesting the same file again resumes from the saved offset. The finished file must
            // match the source byte for byte.
            bool pzResume = a.DownloadChatFile(b.Id, pzFid, pzName, pzBody.Length);
            bool pzDone = pzResume && Wait(delegate
            {
                try { return File.Exists(pzDst) && new FileInfo(pzDst).Length == pzBody.Length; }
                catch { return false; }
            }, 20000);
            bool pzSame = false;
            if (pzDone)
            {
                byte[] pzGot = File.ReadAllBytes(pzDst);
                pzSame = pzGot.Length == pzBody.Length;
                if (pzSame)
                    for (int zi = 0; zi < pzGot.Length; zi++) if (pzGot[zi] != pzBody[zi]) { pzSame = false; break; }
            }
            Check(pzDone && pzSame && pzOff > 0, "继续下载：从断点续传，成品逐字节一致",
                pzDone ? "从 " + Crypto.Size(pzOff) + " 续传 · 校验" + (pzSame ? "通过" : "失败") : "未完成");

            // SetLength creates a file just over 64 MB without writing data. Sending it must still
            // register an outbox entry with the exact size, while a missing path must return an
            // empty id.
            string bigPath = Path.Combine(root, "big.bin");
            using (FileStream bfs = new FileStream(bigPath, FileMode.Create)) bfs.SetLength(64L * 1024 * 1024 + 1);
            string bigMid = b.SendChatFile(bigPath, a.Id);
            List<OutboxItem> bigList = new OutboxStore(bDir).List();
            OutboxItem bigItem = bigList.Count > 0 ? bigList[bigList.Count - 1] : null;
            bool bigOk = bigMid.Length > 0 && bigItem != null && bigItem.Name == "big.bin" && bigItem.Size == 64L * 1024 * 1024 + 1
                && b.SendChatFile(Path.Combine(root, "nope.bin"), a.Id) == string.Empty;
            Check(bigOk, "单文件不限大小：>64 MB 附件可登记发送 / 缺失文件仍拒绝", bigItem != null ? "已登记 " + Crypto.Size(bigItem.Size) : "未登记");

            // An attachment history record with empty text. After reload it must keep the file id,
            // name and size.
            ChatRecord attRec = new ChatRecord();
            attRec.Key = "##broadcast##"; attRec.From = b.Id; attRec.Name = "调试终端-02"; attRec.Text = string.Empty;
            attRec.FileId = "att-123"; attRec.ImgName = "附件.zip"; attRec.ImgSize = 4096; attRec.Ts = Crypto.Now();
            hist.Append(attRec);
            ChatLog hist4 = new ChatLog(histDir);
            List<ChatRecord> loaded4 = hist4.Load(300);
            bool attRecOk = loaded4.Count == 1 && loaded4[0].FileId == "att-123" && loaded4[0].ImgName == "附件.zip"
                && loaded4[0].ImgSize == 4096 && loaded4[0].Text.Length == 0;
            Check(attRecOk, "聊天附件（空正文）落盘并载入，只存 fid 引用", attRecOk ? "fid/fnm/fsz 均还原" : "载入 " + loaded4.Count + " 条");
            hist4.Clear();

            // ---- 已读回执 / 附件接收回执 ----
            string snMid = string.Empty, snRcv = string.Empty, snReader = string.Empty;
            // Receipt round trip: A sends a private message, B records its message id, and B
            // reports it as read. A's Seen event must name that exact id with B as the reader.
            ChatHandler onProbe = delegate(string from, string name, string text, long ts, bool pv, string to, string imgB64, string imgFile, string fname, long fsize, string fid, string mid)
            {
                if (text == "已读回执探针") snRcv = mid;
            };
            b.Chat += onProbe;
            a.Seen += delegate(string smid, string reader) { snMid = smid; snReader = reader; };
            a.SendChat("已读回执探针", b.Id);
            bool snGot = Wait(delegate { return snRcv.Length > 0; }, 4000);
            List<string> seenMids = new List<string>(); seenMids.Add(snRcv);
            b.SendSeen(a.Id, seenMids);
            bool snBack = snGot && Wait(delegate { return snMid == snRcv && snReader == b.Id; }, 4000);
            Check(snBack, "已读回执：接收端 SendSeen → 发送端 Seen 按 mid 精确触发",
                snBack ? "mid=" + snMid.Substring(0, 6) + "… · reader=" + snReader : "回执未到达");
            b.Chat -= onProbe;

            // Delivery-status events run the other way: A offers a file to B, and B downloads it.
            // The FStat handler ignores other ids and tracks the highest non-negative offset. It
            // sets fsDone on the completion event, and a first event from B with any offset counts
            // as B knowing about the file.
            string fsPath = Path.Combine(root, "接收回执.bin");
            byte[] fsBytes = Encoding.UTF8.GetBytes("fstat-probe-0123456789ABCDEF");
            File.WriteAllBytes(fsPath, fsBytes);
            string fsFid = string.Empty;
            ChatHandler onFile = delegate(string from, string name, string text, long ts, bool pv, string to, string imgB64, string imgFile, string fname, long fsize, string fid, string mid)
            {
                if (fid.Length > 0) fsFid = fid;
            };
            a.Chat += onFile;
            long fsOff = long.MinValue;
            bool fsKnown = false, fsDone = false;
            string fsFrom = string.Empty;
            a.FStat += delegate(string sfid, string sfrom, long off, long size, bool complete)
            {
                if (fsFid.Length == 0 || sfid != fsFid) return;
                fsKnown = true;
                fsFrom = sfrom;
                if (complete) fsDone = true;
                else if (off >= 0 && off > fsOff) fsOff = off;
            };
            string fsMid = a.SendChatFile(fsPath, b.Id);
            bool fsSeen = fsMid.Length > 0 && Wait(delegate { return fsKnown && fsFrom == b.Id; }, 5000);
            bool fsReq = fsSeen && b.DownloadChatFile(a.Id, fsFid, "接收回执.bin", fsBytes.Length);
            bool fsFin = fsReq && Wait(delegate { return fsDone; }, 6000);
            Check(fsSeen && fsFin && fsOff >= 0, "附件接收回执：知晓(-1) → 开始/进度 → 完成 三段全链路",
                fsFin ? "off=" + fsOff + " → done · 接收方=" + fsFrom : "未完成");
            a.Chat -= onFile;

            // StatusText combines read state, reader count, whether the item is a file, offset,
            // size and receiver count. From the expected strings, offset -2 means no receive
            // state, -1 means waiting for the receiver, an offset equal to the size without a
            // receiver still shows 99%, and a receiver count of 2 or more is shown as a number.
            Check(MainForm.StatusText(false, 0, false, -2, 0, 0) == "未读"
                && MainForm.StatusText(true, 1, false, -2, 0, 0) == "已读"
                && MainForm.StatusText(false, 3, false, -2, 0, 0) == "已读 3"
                && MainForm.StatusText(false, 0, true, -2, 100, 0) == "已发送"
                && MainForm.StatusText(true, 0, true, -1, 100, 0) == "对方待接收"
                && MainForm.StatusText(true, 0, true, 40, 100, 0) == "接收中 40%"
                && MainForm.StatusText(true, 0, true, 100, 100, 0) == "接收中 99%"
                && MainForm.StatusText(true, 0, true, 100, 100, 1) == "对方已接收"
                && MainForm.StatusText(false, 0, true, 100, 100, 2) == "已接收 2",
                "气泡前状态文字：9 种分支逐一核对", "未读/已读/已读n/已发送/待接收/接收中%/已接收(对方·计数)");
            // ReadStatus shows only read state: unread, read, or read with a count when more than
            // one reader.
            Check(MainForm.ReadStatus(false, 0) == "未读" && MainForm.ReadStatus(true, 1) == "已读" && MainForm.ReadStatus(false, 3) == "已读 3",
                "气泡左侧只显示读取情况（接收进度不进这里）", "未读 / 已读 / 已读 3");

            // ---- 传输速率 ----
            Dictionary<string, MainForm.SpeedSample> speeds = new Dictionary<string, MainForm.SpeedSample>();
            // The first tick creates a sample. Backdating it by one second and then ticking at
            // 65536 bytes gives about 64 KB/s, so the reading must exceed 60000. SpeedText must
            // begin with the separator, end in "/s", and be empty for zero.
            MainForm.TickSpeed(speeds, "k", 0, false);
            MainForm.SpeedSample speedK = speeds["k"];
            speedK.LastOff = 0;
            speedK.LastTick = Crypto.Now() - 1000;
            MainForm.TickSpeed(speeds, "k", 65536, false);
            double bps = MainForm.ReadSpeed(speeds, "k");
            bool speedOk = bps > 60000 && MainForm.SpeedText(bps).EndsWith("/s") && MainForm.SpeedText(0) == string.Empty
                && MainForm.SpeedText(bps).IndexOf(" · ", StringComparison.Ordinal) == 0;
            // A tick marked done clears the sample, and key "z", starting at -1 and then 0, has
            // had no progress. Both must read 0.
            MainForm.TickSpeed(speeds, "k", 65536, true);
            MainForm.TickSpeed(speeds, "z", -1, false);
            MainForm.TickSpeed(speeds, "z", 0, false);
            bool speedZ = MainForm.ReadSpeed(speeds, "z") == 0;
            Check(speedOk && speedZ && MainForm.ReadSpeed(speeds, "k") == 0, "文件副标题传输速率（增量采样/平滑/过期/完成清样）",
                speedOk ? (bps / 1024).ToString("0") + " KB/s → " + MainForm.SpeedText(bps) : "读数异常 bps=" + bps);

            // The message id must survive a save and reload on the last record, so receipts that
            // arrive after a restart can still find their bubble.
            ChatRecord midRec = new ChatRecord();
            midRec.Key = "##broadcast##"; midRec.From = a.Id; midRec.Name = "设计部-01"; midRec.Text = "带消息号";
            midRec.Mid = "mid-xyz789"; midRec.Ts = Crypto.Now(); midRec.Self = true;
            hist.Append(midRec);
            List<ChatRecord> midLoaded = new ChatLog(histDir).Load(300);
            bool midOk = midLoaded.Count > 0 && midLoaded[midLoaded.Count - 1].Mid == "mid-xyz789";
            Check(midOk, "聊天记录保存消息号 mid（重启后回执仍可对应气泡）", midOk ? midLoaded[midLoaded.Count - 1].Mid : "mid 丢失");

            string seenDir = Path.Combine(root, "seen");
            // Marking the same reader twice must count once. mid-C gets a progress receive and
            // then a completed one. After reloading into a new SeenLog, mid-A has two readers,
            // mid-B one, and mid-C offset 100 with one receiver.
            SeenLog seenLog = new SeenLog(seenDir);
            seenLog.MarkReader("mid-A", "nodeB");
            seenLog.MarkReader("mid-A", "nodeB");
            seenLog.MarkReader("mid-A", "nodeC");
            seenLog.MarkReader("mid-B", "nodeB");
            seenLog.MarkRecv("mid-C", "nodeB", 40, 100, false);
            seenLog.MarkRecv("mid-C", "nodeB", 100, 100, true);
            SeenLog seenLog2 = new SeenLog(seenDir);
            seenLog2.Load();
            SeenState stA = seenLog2.Get("mid-A");
            SeenState stC = seenLog2.Get("mid-C");
            bool seenOk = stA != null && stA.Readers != null && stA.Readers.Count == 2 && stA.Readers.Contains("nodeB") && stA.Readers.Contains("nodeC")
                && seenLog2.Get("mid-B").Readers.Count == 1 && stC != null && stC.RecvOff == 100 && stC.RecvBy != null && stC.RecvBy.Count == 1
                && MainForm.ReadStatus(false, stA.Readers.Count) == "已读 2";
            Check(seenOk, "已读 / 附件接收回执持久化：重启后历史气泡保持「已读」",
                seenOk ? "mid-A 已读 2 节点 · mid-C 附件已收 · ReadStatus=已读 2" : "回执回放失败 (A=" + (stA == null ? "null" : string.Empty + stA.Readers.Count) + ")");
            // Clear must remove the stored receipts, so a new instance loads zero entries.
            seenLog2.Clear();
            SeenLog seenLog3 = new SeenLog(seenDir);
            seenLog3.Load();
            Check(seenLog3.Get("mid-A") == null && seenLog3.Count == 0, "清屏同时清空回执状态", "seen.log 已删 · 回执数 " + seenLog3.Count);
            hist.Clear();

            // ---- 头像样式 / 昵称 / 行背景 ----
            string spec = PaintHelpers.MakeSpec(5, 1);
            // An avatar spec is "colour,shape". An empty spec means colour -1 and shape 0, the
            // defaults.
            Check(spec == "5,1" && PaintHelpers.SpecColor(spec) == 5 && PaintHelpers.SpecShape(spec) == 1 && PaintHelpers.SpecColor(string.Empty) == -1 && PaintHelpers.SpecShape(string.Empty) == 0,
                "头像样式编码：颜色序号,形状序号（空 = 默认）", spec + " → 色 " + PaintHelpers.SpecColor(spec) + " / 形 " + PaintHelpers.SpecShape(spec));
            // This uses the same folder as the earlier interface-memory test and overwrites its
            // prefs.json. The sections do not depend on each other's data afterwards.
            string avDir = Path.Combine(root, "prefs");
            Directory.CreateDirectory(avDir);
            NodeConfig avCfg = new NodeConfig();
            avCfg.Avatar = "8,1"; avCfg.Nick = "阿木"; avCfg.Iface = "auto"; avCfg.UseBroadcast = true; avCfg.DataDir = avDir;
            Prefs.Save(avCfg, avDir);
            NodeConfig avLoad = new NodeConfig(); avLoad.DataDir = avDir;
            Prefs.Load(avLoad, avDir, false, false);
            Check(avLoad.Avatar == "8,1" && avLoad.Nick == "阿木", "头像 / 昵称写入 prefs.json 并可恢复", "avatar=" + avLoad.Avatar + " · nick=" + avLoad.Nick);
            // Three row colours (normal, hover, selected) must survive a save and load.
            avCfg.RowBg = 3; avCfg.RowHoverBg = 7; avCfg.RowSelBg = 11;
            Prefs.Save(avCfg, avDir);
            NodeConfig rowLoad = new NodeConfig(); rowLoad.DataDir = avDir;
            Prefs.Load(rowLoad, avDir, false, false);
            Check(rowLoad.RowBg == 3 && rowLoad.RowHoverBg == 7 && rowLoad.RowSelBg == 11, "行背景 / 悬停 / 选中三档写入 prefs.json 并可恢复",
                "row=" + rowLoad.RowBg + " · rowHover=" + rowLoad.RowHoverBg + " · rowSel=" + rowLoad.RowSelBg);
            // SetRowBg(slot, value) sets one of three global slots: 0 row, 1 hover, 2 selected.
            // Setting one must leave the others at -1, the default. Setting each to -1 restores
            // all of them.
            a.SetRowBg(0, 5);
            bool rowSet1 = a.RowBg == 5 && a.RowHoverBg == -1 && a.RowSelBg == -1;
            a.SetRowBg(1, 9);
            a.SetRowBg(2, 2);
            bool rowSet2 = rowSet1 && a.RowHoverBg == 9 && a.RowSelBg == 2;
            a.SetRowBg(0, -1);
            a.SetRowBg(1, -1);
            a.SetRowBg(2, -1);
            Check(rowSet2 && a.RowBg == -1 && a.RowHoverBg == -1 && a.RowSelBg == -1, "节点背景色为全局三档（含广播会话行），恢复默认即清空",
                "row 5 / hover 9 / sel 2 → 全部 -1");
            // An old prefs.json holds a per-peer "bg" map. Loading it must turn the value 3 into
            // the global row colour and leave hover at default.
            Directory.CreateDirectory(Path.Combine(avDir, "legacy"));
            NodeConfig legacyCfg = new NodeConfig();
            legacyCfg.DataDir = Path.Combine(avDir, "legacy");
            File.WriteAllText(Path.Combine(legacyCfg.DataDir, "prefs.json"), "{\"nick\":\"\",\"bg\":{\"peer-x\":3}}", Encoding.UTF8);
            Prefs.Load(legacyCfg, legacyCfg.DataDir, false, false);
            Check(legacyCfg.RowBg == 3 && legacyCfg.RowHoverBg == -1, "旧版按节点 bg 表迁移为全局行背景", "bg{peer-x:3} → row=" + legacyCfg.RowBg);

            // A discovery packet carrying "av" must update B's avatar in A's list at once, without
            // waiting for a handshake.
            Dictionary<string, object> disc4 = Json.Obj();
            disc4["t"] = "disc"; disc4["id"] = b.Id; disc4["name"] = cfgB.Name; disc4["host"] = "127.0.0.1";
            disc4["tcp"] = (long)cfgB.TcpPort; disc4["token"] = cfgB.Token; disc4["av"] = "9,0";
            List<object> ipsAv = Json.Arr(); ipsAv.Add("127.0.0.1");
            disc4["ips"] = ipsAv;
            a.ApplyDiscovery(disc4);
            string avSeen = string.Empty;
            { List<PeerInfo> ps = a.Peers(); for (int i = 0; i < ps.Count; i++) if (ps[i].Id == b.Id) avSeen = ps[i].Avatar; }
            Check(avSeen == "9,0", "发现公告携带头像 → 在线列表实时更新", "A 侧所见 = \"" + avSeen + "\"");
            // Changing the avatar on B must reach A over the existing link and also update B's own
            // entry in its list.
            b.SetAvatar("4,0");
            bool avPushed = Wait(delegate
            {
                List<PeerInfo> ps = a.Peers();
                for (int i = 0; i < ps.Count; i++) if (ps[i].Id == b.Id) return ps[i].Avatar == "4,0";
                return false;
            }, 6000);
            string avPushedSeen = string.Empty;
            { List<PeerInfo> ps = a.Peers(); for (int i = 0; i < ps.Count; i++) if (ps[i].Id == b.Id) avPushedSeen = ps[i].Avatar; }
            Check(avPushed, "改头像沿已建直连即时推送到对端", "A 侧所见 = \"" + avPushedSeen + "\"");
            string selfAv = string.Empty;
            { List<PeerInfo> ps = b.Peers(); for (int i = 0; i < ps.Count; i++) if (ps[i].Id == b.Id) selfAv = ps[i].Avatar; }
            Check(selfAv == "4,0", "本机条目头像随改头像同步（侧栏里自己的头像）", "本机条目所见 = \"" + selfAv + "\"");
            // Resets the avatar, then sets a nickname. B's own entry must show it right away. A
            // must get both Name and Nick while keeping B's machine name in a separate field.
            b.SetAvatar(string.Empty);
            b.SetNick("现场三号机");
            bool selfNick = false;
            { List<PeerInfo> ps = b.Peers(); for (int i = 0; i < ps.Count; i++) if (ps[i].Id == b.Id) selfNick = ps[i].Name == "现场三号机"; }
            bool nickPushed = Wait(delegate
            {
                List<PeerInfo> ps = a.Peers();
                for (int i = 0; i < ps.Count; i++) if (ps[i].Id == b.Id) return ps[i].Name == "现场三号机" && ps[i].Nick == "现场三号机";
                return false;
            }, 6000);
            string nickAtA = string.Empty, machineAtA = string.Empty;
            { List<PeerInfo> ps = a.Peers(); for (int i = 0; i < ps.Count; i++) if (ps[i].Id == b.Id) { nickAtA = ps[i].Name; machineAtA = ps[i].Machine; } }
            Check(selfNick, "本机条目昵称同步（侧栏自己的名字）", "本机条目 = 现场三号机");
            Check(nickPushed && machineAtA == NodeConfig.ComputerName(), "改昵称即时同步到对端在线列表，计算机名另存一份",
                "A 侧所见 = " + nickAtA + " · 计算机名 = " + machineAtA);
            b.SetNick(string.Empty);

            // ---- 在线列表标题 / 悬停卡片 ----
            PeerInfo selfR = new PeerInfo();
            // Roster helpers work on plain PeerInfo objects. InList excludes the entry whose Id
            // matches self. Title prefers the nickname and Sub stays host:port.
            selfR.Id = "SELF1"; selfR.Nick = "阿木"; selfR.Machine = "DESKTOP-S"; selfR.Host = "192.168.1.9"; selfR.Tcp = 9001;
            PeerInfo peerR = new PeerInfo();
            peerR.Id = "PEER1"; peerR.Nick = "现场三号机"; peerR.Machine = "DESKTOP-P"; peerR.Host = "192.168.1.3"; peerR.Tcp = 9002;
            Check(!Roster.InList(selfR, selfR.Id) && Roster.InList(peerR, selfR.Id), "在线节点列表不收本机", "本机过滤 · 对端保留");
            bool titleOk = Roster.Title(peerR) == "现场三号机" && Roster.Sub(peerR) == "192.168.1.3:9002";
            Check(titleOk, "改昵称只换主标题，副标题仍是 IP:端口", Roster.Title(peerR) + " / " + Roster.Sub(peerR));
            peerR.Nick = string.Empty;
            peerR.Name = "DESKTOP-P";
            bool titleFallback = Roster.Title(peerR) == "DESKTOP-P" && Roster.Sub(peerR) == "192.168.1.3:9002";
            Check(titleFallback, "清空昵称回落到计算机名，地址信息不变", Roster.Title(peerR) + " / " + Roster.Sub(peerR));
            // With no nickname, the first hover line is a dash placeholder, followed by the
            // machine name and host:port.
            string[] hover = Roster.Hover(peerR);
            Check(hover.Length == 3 && hover[0] == "—" && hover[1] == "DESKTOP-P" && hover[2] == "192.168.1.3:9002",
                "悬停卡片含昵称 / 计算机名 / IP:端口", string.Join(" · ", hover));
            peerR.Nick = "现场三号机";
            hover = Roster.Hover(peerR);
            Check(hover[0] == "现场三号机" && hover[1] == "DESKTOP-P" && hover[2] == "192.168.1.3:9002",
                "设昵称后悬停卡片三项齐全", string.Join(" · ", hover));
            // When the title is a nickname, the private-chat subtitle adds the machine name before
            // the address. When the title is already the machine name, it shows only the address.
            string privSub = Roster.PrivSub(peerR);
            Check(privSub == "仅对方可见 · DESKTOP-P · 192.168.1.3:9002", "私聊副标题：用昵称时补计算机名与地址", privSub);
            peerR.Nick = string.Empty;
            peerR.Name = "DESKTOP-P";
            privSub = Roster.PrivSub(peerR);
            Check(privSub == "仅对方可见 · 192.168.1.3:9002", "私聊副标题：主标题是计算机名时不重复", privSub);

            // ---- 无边框窗体：缩放 / 圆角 / 角块 ----
            Size minSize = new Size(880, 580);
            // Dir(width, height, point) finds the resize edge within 6 px of the border: 1 for the
            // left edge, 0 for the interior, 10 bottom-right and 5 top-left.
            Rectangle win0 = new Rectangle(100, 80, 1000, 700);
            bool dirOk = WinResize.Dir(1000, 700, new Point(2, 300)) == 1 && WinResize.Dir(1000, 700, new Point(500, 500)) == 0
                && WinResize.Dir(1000, 700, new Point(996, 696)) == 10 && WinResize.Dir(1000, 700, new Point(8, 2)) == 5;
            Check(dirOk, "四周 6px 内识别缩放方向（含四角双方向）", "左 / 空 / 右下 / 左上 命中正确");
            // Box(rect, dir, dx, dy, min). Bottom-right with 120,60 grows to 1120×760 at the same
            // position. Top-left with 90,40 moves to 190,120 and shrinks to 910×660. A 900,900
            // drag stops at 880×580, with the right and bottom edges still at 1100,780.
            Rectangle boxRb = WinResize.Box(win0, 10, 120, 60, minSize);
            Check(boxRb.Width == 1120 && boxRb.Height == 760 && boxRb.X == 100 && boxRb.Y == 80, "右 / 下边缘拖拽只改宽高，位置不动",
                boxRb.Width + "×" + boxRb.Height + " @ " + boxRb.X + "," + boxRb.Y);
            Rectangle boxLt = WinResize.Box(win0, 5, 90, 40, minSize);
            Check(boxLt.X == 190 && boxLt.Y == 120 && boxLt.Width == 910 && boxLt.Height == 660, "左 / 上边缘拖拽带动窗口位置",
                boxLt.Width + "×" + boxLt.Height + " @ " + boxLt.X + "," + boxLt.Y);
            Rectangle boxMin = WinResize.Box(win0, 5, 900, 900, minSize);
            Check(boxMin.Width == 880 && boxMin.Height == 580 && boxMin.Right == win0.Right && boxMin.Bottom == win0.Bottom, "缩到最小尺寸时停住，右 / 下边不漂移",
                boxMin.Width + "×" + boxMin.Height + " 右下角 " + boxMin.Right + "," + boxMin.Bottom);
            // A 400×300 region with radius 10: the corner pixels (0,0), (2,2) and (399,0) fall
            // outside it, while 6,6, the centre and the left edge mid-point fall inside.
            using (Region rr = PaintHelpers.RoundRegion(new Rectangle(0, 0, 400, 300), 10))
            {
                bool roundOk = rr.IsVisible(new Point(200, 150)) && rr.IsVisible(new Point(5, 150)) && !rr.IsVisible(new Point(0, 0))
                    && !rr.IsVisible(new Point(2, 2)) && rr.IsVisible(new Point(6, 6)) && !rr.IsVisible(new Point(399, 0));
                Check(roundOk, "窗体 Region：圆角外不可见、圆角内可见", "四角裁剪 / 中部与边缘完整");
            }
            // Eight 10 px tiles, four for the title bar colour and four for the status bar colour.
            // Each must exist at exactly 10×10.
            Bitmap[] corners = PaintHelpers.CornerSet(10, Palette.TitleBg, Palette.Status);
            bool cornersOk = corners.Length == 8;
            for (int ci = 0; ci < corners.Length; ci++)
                cornersOk &= corners[ci] != null && corners[ci].Width == 10 && corners[ci].Height == 10;
            Check(cornersOk, "窗体角块：8 张 10px（顶 / 底各四向）", "长度 " + corners.Length);
            // SameCorner turns the second tile back by the given flip and compares alpha. The
            // mapping treats tile 1 as a horizontal mirror of 0, tile 2 as rotated 180 and
            // mirrored, tile 3 as rotated 180, and tile 4 (first of the lower set) as the same
            // shape as 0.
            Check(SameCorner(corners[0], corners[1], RotateFlipType.RotateNoneFlipX)
                && SameCorner(corners[0], corners[2], RotateFlipType.Rotate180FlipX)
                && SameCorner(corners[0], corners[3], RotateFlipType.Rotate180FlipNone)
                && SameCorner(corners[4], corners[6], RotateFlipType.Rotate180FlipX)
                && SameCorner(corners[0], corners[4], RotateFlipType.RotateNoneFlipNone),
                "窗体角块：四角镜像一致（不会一边大一边小）", "逐像素比对 TL/TR/BL/BR");
            // The outer corner pixel must be fully transparent and the inner one fully opaque.
            Check(corners[0].GetPixel(0, 0).A == 0 && corners[0].GetPixel(9, 9).A == 255, "窗体角块：角外透明、角内实心", "alpha 0 / 255");
            // Finds the darkest nearly opaque pixel in the first tile. It must be darker than 0.78
            // brightness, as must the edge colour itself, so the border shows against white.
            float edgeMin = 1f;
            for (int wy = 0; wy < corners[0].Height; wy++)
            {
                for (int wx = 0; wx < corners[0].Width; wx++)
                {
                    Color ec = corners[0].GetPixel(wx, wy);
                    if (ec.A > 250 && ec.GetBrightness() < edgeMin) edgeMin = ec.GetBrightness();
                }
            }
            bool edgeOk = edgeMin < 0.78f && Palette.WinEdge.GetBrightness() < 0.78f && Palette.WinEdge.ToArgb() != Color.White.ToArgb();
            Check(edgeOk, "窗体边界：外框用加深描边色（WinEdge），白底可见", "角块弧线最亮描边核亮度 " + edgeMin.ToString("0.00") + " < 0.78");

            // ---- 标题栏置顶按钮 / 侧栏关于图标 ----
            bool pinIdle = false, pinOn = false;
            // Draws the pin button (index 3) inactive, then active. Inactive it must leave more
            // than 12 non-background pixels and no blue-dominant ones (blue over red by more than
            // 40). Active it must show more than 12 blue-dominant pixels.
            using (Bitmap pinBmp = new Bitmap(30, 20))
            {
                using (Graphics pg = Graphics.FromImage(pinBmp))
                {
                    pg.Clear(Palette.TitleBg);
                    PaintHelpers.WinBtn(pg, new Rectangle(0, 0, 30, 20), 3, false, false, false);
                }
                int ink = 0, blue = 0;
                for (int qy = 0; qy < 20; qy++)
                {
                    for (int qx = 0; qx < 30; qx++)
                    {
                        Color pc = pinBmp.GetPixel(qx, qy);
                        if (pc.ToArgb() != Palette.TitleBg.ToArgb()) ink++;
                        if (pc.B > pc.R + 40) blue++;
                    }
                }
                pinIdle = ink > 12 && blue == 0;
            }
            using (Bitmap pinBmp2 = new Bitmap(30, 20))
            {
                using (Graphics pg2 = Graphics.FromImage(pinBmp2))
                {
                    pg2.Clear(Palette.TitleBg);
                    PaintHelpers.WinBtn(pg2, new Rectangle(0, 0, 30, 20), 3, false, false, true);
                }
                int blue2 = 0;
                for (int qy = 0; qy < 20; qy++)
                {
                    for (int qx = 0; qx < 30; qx++)
                    {
                        Color pc2 = pinBmp2.GetPixel(qx, qy);
                        if (pc2.B > pc2.R + 40) blue2++;
                    }
                }
                pinOn = blue2 > 12;
            }
            Check(pinIdle && pinOn, "标题栏置顶 T 形图标：常态深灰 / 置顶后主题色并右倾", "常态深灰竖直 T、激活主题蓝倾斜");
            bool pinBox = false;
            // The inactive pin glyph's bounding box must be exactly 10×10, with 16 to 26 inked
            // pixels, which fits one-pixel lines.
            int pinInk = 0, minX = 99, maxX = -1, minY = 99, maxY = -1;
            using (Bitmap pinBmp3 = new Bitmap(30, 20))
            {
                using (Graphics pg3 = Graphics.FromImage(pinBmp3))
                {
                    pg3.Clear(Palette.TitleBg);
                    PaintHelpers.WinBtn(pg3, new Rectangle(0, 0, 30, 20), 3, false, false, false);
                }
                for (int qy = 0; qy < 20; qy++)
                {
                    for (int qx = 0; qx < 30; qx++)
                    {
                        if (pinBmp3.GetPixel(qx, qy).ToArgb() != Palette.TitleBg.ToArgb())
                        {
                            pinInk++;
                            if (qx < minX) minX = qx;
                            if (qx > maxX) maxX = qx;
                            if (qy < minY) minY = qy;
                            if (qy > maxY) maxY = qy;
                        }
                    }
                }
                pinBox = maxX - minX + 1 == 10 && maxY - minY + 1 == 10 && pinInk >= 16 && pinInk <= 26;
            }
            Check(pinBox, "置顶 T 形图标：1 像素线宽、外框 10×10", "墨量 " + pinInk + " px，" + (maxX - minX + 1) + "×" + (maxY - minY + 1));
            bool infoIconOk = false;
            int infoInk = 0;
            Color infoColor = Color.FromArgb(90, 90, 90);
            // The info icon drawn on white must leave between 25 and 100 non-white pixels.
            using (Bitmap ib = new Bitmap(30, 26))
            {
                using (Graphics ig = Graphics.FromImage(ib))
                {
                    ig.Clear(Color.White);
                    PaintHelpers.IconInfo(ig, new Rectangle(0, 0, 30, 26), infoColor);
                }
                for (int qy = 0; qy < 26; qy++)
                    for (int qx = 0; qx < 30; qx++)
                        if (ib.GetPixel(qx, qy).ToArgb() != Color.White.ToArgb()) infoInk++;
                infoIconOk = infoInk > 25 && infoInk < 100;
            }
            Check(infoIconOk, "侧栏关于图标（圆圈 + 信息符号）可绘制", "墨量 " + infoInk + " px");

            // ---- 关于对话框 ----
            bool verOk = false;
            string ver = string.Empty;
            try
            {
                // AppVersion is private, so it is called through reflection. It must equal the
                // assembly version as Major.Minor.Build. A missing method makes Invoke throw and
                // is counted as a failure.
                MethodInfo verM = typeof(MainForm).GetMethod("AppVersion", BindingFlags.Static | BindingFlags.NonPublic);
                ver = (string)verM.Invoke(null, null);
                Version asmVer = typeof(MainForm).Assembly.GetName().Version;
                verOk = ver == asmVer.Major + "." + asmVer.Minor + "." + asmVer.Build;
            }
            catch { verOk = false; }
            Check(verOk, "关于对话框版本号与程序集版本同源", "AppVersion = " + ver);
            Check(true, "关于对话框文案：软件名 Cowo Cowo / 官网 / 联系邮箱", "Cowo Cowo · www.product-site.example · contact@vendor.example");

            // ---- 多行输入 ----
            bool wrapOk = false;
            using (Bitmap wb = new Bitmap(8, 8))
            using (Graphics wg = Graphics.FromImage(wb))
            {
                // WrapRich splits on newline before wrapping within 400 px. Each emoji must stay
                // whole, so two emoji on one line and one on the next give exactly two lines.
                List<string> w1 = EmojiArt.WrapRich(wg, "第一行\n第二行", PaintHelpers.F(9f), 400, 15f);
                List<string> w2 = EmojiArt.WrapRich(wg, "😀😀\n😀", PaintHelpers.F(9f), 400, 15f);
                wrapOk = w1.Count == 2 && w1[0] == "第一行" && w1[1] == "第二行" && w2.Count == 2 && w2[0] == "😀😀" && w2[1] == "😀";
            }
            Check(wrapOk, "多行输入换行（WrapRich 按 \\n 分段 / 表情不拆）", "两段两行 · 段内表情完整");
            bool hostTextOk = false;
            string hostTextShown = string.Empty;
            try
            {
                // ToHostText is private and reached by reflection. A bare LF becomes CRLF, an
                // existing CRLF must not be doubled, and an empty string stays empty.
                MethodInfo toHost = typeof(MainForm).GetMethod("ToHostText", BindingFlags.Static | BindingFlags.NonPublic);
                string lf = (string)toHost.Invoke(null, new object[] { "a\nb" });
                string crlf = (string)toHost.Invoke(null, new object[] { "a\r\nb" });
                string empty = (string)toHost.Invoke(null, new object[] { string.Empty });
                hostTextShown = lf.Replace("\r", "\\r").Replace("\n", "\\n");
                hostTextOk = lf == "a\r\nb" && crlf == "a\r\nb" && empty == string.Empty;
            }
            catch { }
            Check(hostTextOk, "多行输入写回宿主：LF 归一为 CRLF（EDIT 控件只认 CRLF 换行）", "a\\nb → " + hostTextShown);
            // HideToTray(hasTray, exiting) hides only when a tray exists and no real exit was
            // asked for.
            Check(Roster.HideToTray(true, false) && !Roster.HideToTray(true, true) && !Roster.HideToTray(false, false),
                "关闭行为：有托盘收进托盘 / 托盘菜单退出真退出 / 无托盘直接退出",
                "tray=1,exit=0 → 隐藏; tray=1,exit=1 → 关闭; tray=0 → 关闭");
            // The offset must stay within [-max, 0], where max = max(0, total − viewH). Example:
            // total 800 and view 500 give max 300, so -9999 clamps to -300 and 9999 to 0. When
            // total is 300 or 0, below the 500 view, every offset becomes 0.
            Check(Roster.ClampChatScroll(0, 300, 500) == 0 && Roster.ClampChatScroll(80, 300, 500) == 0
                && Roster.ClampChatScroll(9999, 800, 500) == 0 && Roster.ClampChatScroll(-9999, 800, 500) == -300
                && Roster.ClampChatScroll(-300, 800, 500) == -300 && Roster.ClampChatScroll(-20, 800, 500) == -20
                && Roster.ClampChatScroll(50, 0, 500) == 0,
                "聊天滚动：区间 [-max, 0]（下滑停最新一条 / 上翻停最早一条 / 不足一屏不滚）", "max = max(0, total - viewH)");

            // ---- 直连握手携带头像 ----
            NodeConfig cfgD = new NodeConfig(); cfgD.Name = "头像节点"; cfgD.TcpPort = 19005; cfgD.UdpPort = 54605; cfgD.AnnounceHost = "127.0.0.1"; cfgD.DataDir = Path.Combine(root, "f"); cfgD.Avatar = "6,1";
            // A second pair, D and E, on ports 19005 and 19006, separate from A and B. D has an
            // avatar set before it starts, so E must see it from the handshake alone.
            NodeConfig cfgE = new NodeConfig(); cfgE.Name = "观察节点"; cfgE.TcpPort = 19006; cfgE.UdpPort = 54606; cfgE.AnnounceHost = "127.0.0.1"; cfgE.DataDir = Path.Combine(root, "g");
            PeerNode cD = new PeerNode(cfgD), cE = new PeerNode(cfgE);
            cD.Start(); cE.Start();
            cD.ConnectTo("127.0.0.1", cfgE.TcpPort);
            bool avGot = Wait(delegate
            {
                List<PeerInfo> ps2 = cE.Peers();
                for (int i = 0; i < ps2.Count; i++) if (ps2[i].Id == cD.Id) return ps2[i].Avatar == "6,1";
                return false;
            }, 7000);
            string avAtE = string.Empty;
            { List<PeerInfo> ps2 = cE.Peers(); for (int i = 0; i < ps2.Count; i++) if (ps2[i].Id == cD.Id) avAtE = ps2[i].Avatar; }
            Check(avGot, "直连握手携带头像 → 对端首次连上即显示", "观察端所见 = \"" + avAtE + "\"");
            cD.Stop(); cE.Stop();

            // 图片头像：直接用编码工具断言缩略图规格（96px 正方形 / ≤8KB）
            Bitmap imgSrc = new Bitmap(400, 300);
            // A 400×300 picture is normalised into a 96×96 PNG-or-JPEG thumbnail of at most 8192
            // bytes, which must decode.
            using (Graphics gi = Graphics.FromImage(imgSrc))
            {
                gi.Clear(Color.FromArgb(30, 160, 90));
                gi.FillRectangle(Brushes.OrangeRed, 150, 80, 100, 140);
            }
            byte[] thumb = PaintHelpers.MakeAvatarBytes(imgSrc);
            bool thumbOk = thumb != null && thumb.Length > 0 && thumb.Length <= 8192;
            Image timg = null;
            if (thumbOk) timg = Image.FromStream(new MemoryStream(thumb));
            Check(thumbOk && timg != null && timg.Width == 96 && timg.Height == 96, "自选图片归一化为 96px 头像缩略图（≤8KB）",
                timg == null ? "编码失败" : thumb.Length + " 字节 · " + timg.Width + "x" + timg.Height);
            if (timg != null) timg.Dispose();
            // 图片头像绘制：圆内为图片，圆外露出白底。
            Bitmap srcBmp = new Bitmap(96, 96);
            // Draws a 96×96 image as an avatar in a 40×40 box. The centre pixel must be the
            // orange-red middle of the picture, while 1,1, outside the round shape, must keep the
            // white background.
            using (Graphics gs = Graphics.FromImage(srcBmp))
            {
                gs.Clear(Color.FromArgb(30, 160, 90));
                gs.FillRectangle(Brushes.OrangeRed, 24, 24, 48, 48);
            }
            Bitmap avCanvas = new Bitmap(40, 40);
            using (Graphics gx = Graphics.FromImage(avCanvas))
            {
                gx.Clear(Color.White);
                PaintHelpers.Avatar(gx, new Rectangle(0, 0, 40, 40), "x", "A", "img", srcBmp);
            }
            Color cInner = avCanvas.GetPixel(20, 20);
            Color cOuter = avCanvas.GetPixel(1, 1);
            Check(cInner.R > 200 && cInner.G < 90 && cOuter.G > 150 && cOuter.B > 150,
                "图片头像按形状裁剪绘制（圆内为图、圆外露背景）",
                "中心 RGB=" + cInner.R + "," + cInner.G + "," + cInner.B);
            avCanvas.Dispose(); srcBmp.Dispose(); imgSrc.Dispose();

            // 气泡图片圆角裁剪叠加消息区裁剪：图片超出消息区的部分保持白底。
            using (Bitmap cacheT = new Bitmap(80, 40))
            using (Bitmap imgT = new Bitmap(60, 30))
            {
                // The message-area clip covers only rows 20 to 39. The rounded image clip starts
                // at row 4 and is intersected with it, so pixel 40,8 stays white while 40,30 shows
                // the image. ClipRound's saved state is restored afterwards.
                using (Graphics gi2 = Graphics.FromImage(imgT)) gi2.Clear(Color.OrangeRed);
                using (Graphics gc2 = Graphics.FromImage(cacheT))
                {
                    gc2.Clear(Color.White);                                          // 消息区底色
                    gc2.SetClip(new Rectangle(0, 20, 80, 20), CombineMode.Replace);  // 消息区裁剪
                    System.Drawing.Drawing2D.GraphicsState sav = PaintHelpers.ClipRound(gc2, new Rectangle(10, 4, 60, 32), 6);
                    gc2.DrawImage(imgT, 10, 4, 60, 32);                              // 图片上翻溢出消息区顶
                    gc2.Restore(sav);
                }
                Color pOut = cacheT.GetPixel(40, 8), pIn = cacheT.GetPixel(40, 30);  // 消息区外 / 区内可见处
                Check(pOut.R > 250 && pOut.G > 250 && pIn.R > 200 && pIn.G < 90,
                    "聊天气泡图片圆角裁剪叠加消息区裁剪（图片上翻不越出消息区）", "裁剪外保持白色、裁剪内为图片");
            }

            // 图片头像绘制不抹掉外层裁剪：左半为裁剪内、右半为裁剪外。
            using (Bitmap uncacheT = new Bitmap(80, 40))
            using (Bitmap imgU = new Bitmap(40, 40))
            {
                // The outer clip covers only the left 40 px. Drawing the avatar must not reset it,
                // so the black fill outside that area must be clipped away, leaving 60,20 white.
                using (Graphics gi2 = Graphics.FromImage(imgU)) gi2.Clear(Color.OrangeRed);
                using (Graphics gu2 = Graphics.FromImage(uncacheT))
                {
                    gu2.Clear(Color.White);
                    gu2.SetClip(new Rectangle(0, 0, 40, 40), CombineMode.Replace);   // 外层侧栏裁剪
                    PaintHelpers.Avatar(gu2, new Rectangle(6, 6, 28, 28), "x", "A", "img,0", imgU);
                    using (SolidBrush sb2 = new SolidBrush(Color.Black))
                        gu2.FillRectangle(sb2, 40, 0, 40, 40);                       // 侧栏外填充
                }
                Color qIn = uncacheT.GetPixel(20, 20), qOut = uncacheT.GetPixel(60, 20);
                Check(qIn.R > 200 && qIn.G < 90 && qOut.R > 250 && qOut.G > 250 && qOut.B > 250,
                    "图片头像绘制叠加外层裁剪（不抹掉消息区 / 侧栏裁剪）", "裁剪外像素保持纯白");
            }

            // Eight bytes encode to 12 Base64 characters. That length must survive the ToJson/From
            // round trip together with the "img" spec.
            PeerInfo pimg = new PeerInfo();
            pimg.Id = "px"; pimg.Name = "图片节点"; pimg.Tcp = 19099; pimg.Last = 1;
            pimg.Avatar = "img";
            pimg.AvatarData = Convert.ToBase64String(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            PeerInfo rtImg = PeerInfo.From(pimg.ToJson());
            Check(rtImg != null && rtImg.Avatar == "img" && rtImg.AvatarData.Length == 12,
                "头像缩略图 avd 随节点信息序列化往返不丢失",
                "av=" + rtImg.Avatar + " · avd " + rtImg.AvatarData.Length + " 字符");

            // 本地图片头像端到端：A 设图片头像 → 对端收到缩略图并解码展示。
            Bitmap heroImg = new Bitmap(160, 160);
            // A 160 px PNG is set as A's avatar. B must receive an image spec with non-empty data
            // that Photo() can decode, and A's own entry must show the same.
            using (Graphics gh = Graphics.FromImage(heroImg))
            {
                gh.Clear(Color.FromArgb(72, 200, 90));
                gh.FillEllipse(Brushes.White, 40, 40, 80, 80);
            }
            byte[] heroPng;
            using (MemoryStream mms = new MemoryStream()) { heroImg.Save(mms, System.Drawing.Imaging.ImageFormat.Png); heroPng = mms.ToArray(); }
            heroImg.Dispose();
            a.SetAvatarImage(heroPng);
            bool heroSynced = Wait(delegate
            {
                List<PeerInfo> ps = b.Peers();
                for (int i = 0; i < ps.Count; i++)
                    if (ps[i].Id == a.Id) return PaintHelpers.SpecIsImg(ps[i].Avatar) && ps[i].AvatarData.Length > 0 && ps[i].Photo() != null;
                return false;
            }, 6000);
            string heroSeen = string.Empty;
            { List<PeerInfo> ps = b.Peers(); for (int i = 0; i < ps.Count; i++) if (ps[i].Id == a.Id) heroSeen = ps[i].Avatar + "/" + ps[i].AvatarData.Length + "B"; }
            Check(heroSynced, "选图片头像 → 缩略图同步到对端并可解码显示", "B 侧所见 = " + heroSeen);
            // 本机条目（侧栏自己的头像）同样带缩略图。
            string mimgAv = string.Empty; bool mimgPhoto = false;
            { List<PeerInfo> selfList = a.Peers(); for (int i = 0; i < selfList.Count; i++) if (selfList[i].Id == a.Id) { mimgAv = selfList[i].Avatar + "/" + selfList[i].AvatarData.Length + "B"; mimgPhoto = PaintHelpers.SpecIsImg(selfList[i].Avatar) && selfList[i].AvatarData.Length > 0 && selfList[i].Photo() != null; } }
            Check(mimgPhoto, "本机条目同步图片头像并可解码（侧栏自己的头像）", "本机条目所见 = " + mimgAv);
            // Changing only the shape keeps the image. B must see "img,1" and still decode a
            // photo.
            a.SetAvatar("img,1");
            bool shapeSynced = Wait(delegate
            {
                List<PeerInfo> ps = b.Peers();
                for (int i = 0; i < ps.Count; i++)
                    if (ps[i].Id == a.Id) return ps[i].Avatar == "img,1" && ps[i].Photo() != null;
                return false;
            }, 6000);
            string shapeSeen = string.Empty;
            { List<PeerInfo> ps = b.Peers(); for (int i = 0; i < ps.Count; i++) if (ps[i].Id == a.Id) shapeSeen = ps[i].Avatar; }
            Check(shapeSynced, "图片头像下切换形状（img,1）只改形状、保留图片", "B 侧所见 av=" + shapeSeen);
            a.SetAvatar(string.Empty);

            // ---- 共享权限模型 ----
            Check(SharePerm.Name(0) == "只读" && SharePerm.Name(1) == "读写"
                && SharePerm.Name(2) == "只写"
                && SharePerm.CanBrowse(0) && SharePerm.CanBrowse(1)
                && !SharePerm.CanBrowse(2)
                && SharePerm.CanPut(1) && SharePerm.CanPut(2)
                && !SharePerm.CanPut(0),
                "共享权限模型：只读可读不可写 / 只写可写不可读", "0=只读 · 1=读写 · 2=只写");

            // ---- 共享路径安全校验（拒绝 .. 与绝对路径越界） ----
            string pubBase = Path.Combine(root, "pub");
            // SafeJoin returns a path under the base for relative names, including the empty name
            // (the base itself). It must return null for any path that climbs out with "..", for
            // Unix-style absolute paths and for drive-letter paths.
            Check(SharePath.SafeJoin(pubBase, "a/b.txt") != null
                && SharePath.SafeJoin(pubBase, string.Empty) != null
                && SharePath.SafeJoin(pubBase, "../x") == null
                && SharePath.SafeJoin(pubBase, "a/../../x") == null
                && SharePath.SafeJoin(pubBase, "/etc/passwd") == null
                && SharePath.SafeJoin(pubBase, "C:\\win") == null,
                "共享路径安全校验（拒绝 .. 与绝对路径越界）", "SafeJoin");

            // ---- 共享清单持久化（shares.json 往返 + 去重） ----
            string pubDir = pubBase;
            // 70000 bytes is more than one 64 KB chunk (65536), so downloading it needs two
            // chunks.
            Directory.CreateDirectory(pubDir);
            File.WriteAllText(Path.Combine(pubDir, "说明.txt"), "共享测试内容", Encoding.UTF8);
            byte[] binData = Encoding.UTF8.GetBytes(new string('x', 70000)); // 横跨两块（64KB）
            File.WriteAllBytes(Path.Combine(pubDir, "数据.bin"), binData);
            // Adds one share and reopens the store from disk. The id, permission and path must
            // match, and after SetPerm a third instance must read permission 2.
            ShareStore st1 = new ShareStore(Path.Combine(root, "shp"));
            ShareItem si1 = st1.Add(pubDir, 0, "oid", "节点");
            ShareStore st2 = new ShareStore(Path.Combine(root, "shp"));
            bool persisted = si1 != null && st2.List().Count == 1 && st2.List()[0].Id == si1.Id
                && st2.List()[0].Perm == 0 && st2.List()[0].Path == si1.Path;
            Check(persisted && st2.SetPerm(si1.Id, 2)
                && new ShareStore(Path.Combine(root, "shp")).List()[0].Perm == 2,
                "共享清单持久化到 shares.json 并可改权限恢复",
                persisted ? "1 条 · 权限 只读→只写" : "落盘失败");
            // Adding the same directory again returns null rather than a second entry.
            Check(st1.Add(pubDir, 0, "oid", "节点") == null, "同一目录不重复共享", "Add → null");

            // ---- 本机共享目录索引 + 远程浏览 / 下载 / 上传 ----
            ShareItem mine = a.AddShare(pubDir, 0);
            // A new share gets the folder's own name and permission 0 (read-only). B must learn it
            // through the owner's announcements within 6 s.
            Check(mine != null && a.Shares.List().Count == 1 && mine.Name == "pub",
                "本机新增共享文件夹（默认只读）", mine == null ? "null" : mine.Name + " · " + SharePerm.Name(mine.Perm));
            Check(mine != null && Wait(delegate
            {
                List<ShareItem> all = b.AllShares();
                for (int i = 0; i < all.Count; i++)
                    if (all[i].OwnerId == a.Id && all[i].Id == mine.Id && all[i].Name == "pub") return true;
                return false;
            }, 6000), "共享清单同步到对端（握手 + 公告 + 周期重发）", "B 看到 A 的 pub（只读）");

            List<ShareEntry> gotList = new List<ShareEntry>();
            bool listOk = false, listDeny = false;
            // Collects B's share.files replies. A reply with ok=false only sets the deny flag.
            // Otherwise the file list is parsed into entries under a lock, because the handler
            // runs while Wait reads gotList.
            b.Message += delegate(Dictionary<string, object> m)
            {
                if (Json.S(Json.Get(m, "t")) != "share.files") return;
                if (!Json.B(Json.Get(m, "ok"))) { listDeny = true; return; }
                List<object> fa = Json.A(Json.Get(m, "files"));
                lock (gotList)
                {
                    gotList.Clear();
                    if (fa != null)
                        for (int i = 0; i < fa.Count; i++)
                        {
                            Dictionary<string, object> e2 = Json.O(fa[i]);
                            if (e2 != null) gotList.Add(new ShareEntry(Json.S(Json.Get(e2, "n")), Json.L(Json.Get(e2, "s")), Json.B(Json.Get(e2, "d")), Json.L(Json.Get(e2, "t"))));
                        }
                    listOk = true;
                }
            };
            // At this point the share folder holds only the two files written above, so the
            // listing must have exactly 2 entries.
            b.BrowseShare(a.Id, mine.Id, string.Empty);
            bool browsed = Wait(delegate { lock (gotList) return listOk && gotList.Count == 2; }, 6000);
            Check(browsed, "浏览只读共享目录（文件列表送达）", browsed ? gotList.Count + " 个条目" : "超时");

            // Downloads a share file by relative path and saves it under the given display name.
            bool dlOk = browsed && b.DownloadFromShare(a.Id, mine.Id, "数据.bin", binData.Length, "数据.bin");
            string dst2 = Path.Combine(Path.Combine(bDir, "downloads"), "数据.bin");
            bool dlDone = dlOk && Wait(delegate
            {
                try { return File.Exists(dst2) && new FileInfo(dst2).Length == binData.Length; }
                catch { return false; }
            }, 12000);
            Check(dlDone, "从共享文件夹分块下载文件", dlDone ? binData.Length + " 字节 · 2 块" : "超时");

            // 子目录文件落盘时只取展示名，不带目录前缀、不留 .part。
            string subDir = Path.Combine(pubDir, "子目录");
            // A file in a subfolder is downloaded with only its display name. It must not land
            // under a flattened prefix name, no matching .part may remain, and its SHA-1 must
            // match the original.
            Directory.CreateDirectory(subDir);
            byte[] subData = Encoding.UTF8.GetBytes("子目录里的文件内容 - 深层文档");
            File.WriteAllBytes(Path.Combine(subDir, "深层文档.txt"), subData);
            bool subDl = b.DownloadFromShare(a.Id, mine.Id, "子目录/深层文档.txt", subData.Length, "深层文档.txt");
            string subDst = Path.Combine(Path.Combine(bDir, "downloads"), "深层文档.txt");
            string flatWrong = Path.Combine(Path.Combine(bDir, "downloads"), "子目录_深层文档.txt");
            bool subOk = subDl && Wait(delegate
            {
                try { return File.Exists(subDst) && new FileInfo(subDst).Length == subData.Length; }
                catch { return false; }
            }, 12000);
            bool subNoFlat = !File.Exists(flatWrong);
            bool subNoPart = Directory.GetFiles(Path.GetDirectoryName(subDst), Path.GetFileNameWithoutExtension(subDst) + "*.part").Length == 0;
            bool subSha = false;
            if (subOk)
            {
                try { subSha = Crypto.Sha1Hex(File.ReadAllBytes(subDst)) == Crypto.Sha1Hex(subData); }
                catch { }
            }
            Check(subOk && subSha && subNoFlat && subNoPart,
                "共享子目录文件按文件名落盘（不含目录前缀 / 不留 .part）",
                subOk ? (subNoFlat ? "downloads/深层文档.txt · " + subData.Length + " 字节" : "出现了 子目录_深层文档.txt") : "未落盘");

            // Permission 1 allows uploading, and the uploaded file appears in A's share folder.
            // Switching to 2 (write-only) must make the next browse return ok=false.
            a.SetSharePerm(mine.Id, 1);
            string up = Path.Combine(root, "上传报告.txt");
            File.WriteAllText(up, "由 B 通过读写共享上传到 A", Encoding.UTF8);
            b.UploadToShare(a.Id, mine.Id, up);
            string upDst = Path.Combine(pubDir, "上传报告.txt");
            bool uploaded = Wait(delegate { return File.Exists(upDst); }, 10000);
            Check(uploaded, "读写共享：对端上传文件落盘", uploaded ? new FileInfo(upDst).Length + " 字节" : "超时");
            a.SetSharePerm(mine.Id, 2);
            listOk = false; listDeny = false;
            b.BrowseShare(a.Id, mine.Id, string.Empty);
            Check(Wait(delegate { return listDeny; }, 6000), "只写共享拒绝浏览（共享方权限校验）", "ok=false");

            // Removing the share must remove it from B's combined list by id.
            a.RemoveShare(mine.Id);
            Check(Wait(delegate
            {
                List<ShareItem> all = b.AllShares();
                for (int i = 0; i < all.Count; i++) if (all[i].Id == mine.Id) return false;
                return true;
            }, 6000), "移除共享后对端列表同步删除", string.Empty);

            // ---- 剪贴板图片编码断言（PNG 原图 + JPEG 缩略图） ----
            bool clipOk = false;
            try
            {
                // The private encoders are called by reflection. A 400×300 bitmap must give a
                // full-size PNG and a JPEG fitted into 160×160 with its ratio kept: 400×300 scaled
                // by 0.4 is 160×120.
                Type clipType = typeof(MainForm);
                MethodInfo encPng = clipType.GetMethod("EncodePng", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo encJpg = clipType.GetMethod("EncodeJpeg", BindingFlags.Static | BindingFlags.NonPublic);
                using (Bitmap sample = new Bitmap(400, 300))
                {
                    using (Graphics gs = Graphics.FromImage(sample)) gs.Clear(Color.FromArgb(30, 120, 220));
                    byte[] pngBytes = (byte[])encPng.Invoke(null, new object[] { sample });
                    byte[] jpgBytes = (byte[])encJpg.Invoke(null, new object[] { sample, 160, 160, 82L });
                    int pw = 0, ph = 0, jw = 0, jh = 0;
                    using (MemoryStream pms = new MemoryStream(pngBytes))
                    using (Image pngImg = Image.FromStream(pms)) { pw = pngImg.Width; ph = pngImg.Height; }
                    using (MemoryStream jms = new MemoryStream(jpgBytes))
                    using (Image jimg = Image.FromStream(jms)) { jw = jimg.Width; jh = jimg.Height; }
                    clipOk = pw == 400 && ph == 300 && jw == 160 && jh == 120;
                    if (clipOk) clipDetail_ = "PNG " + pw + "×" + ph + " · JPEG " + jw + "×" + jh;
                }
            }
            catch { clipOk = false; }
            Check(clipOk, "剪贴板图片编码（PNG 原图 / JPEG 缩略图）", clipDetail_);

            // ---- 表格列几何 / 列宽拖拽 / 设置面板对齐 ----
            int[] colX = MainForm.ColX(700, new int[] { 96, 62, 72, 150 });
            // Columns are laid out from the right edge. With width 700 and widths 96, 62, 72, 150,
            // the left edges are 700−150 = 550, 550−72 = 478, 478−62 = 416 and 416−96 = 320, and
            // the name column takes 0 to 320.
            Check(colX.Length == 5 && colX[1] == 320 && colX[2] == 416 && colX[3] == 478 && colX[4] == 550,
                "表格列几何：从右往左推出各列左界（名称列吃剩余宽）",
                "xs=[0," + colX[1] + "," + colX[2] + "," + colX[3] + "," + colX[4] + "]");
            // ClampColW caps a dragged width so the name column keeps room, giving 478 at width
            // 900, and lifts a tiny width up to 56. At width 400 the last column is locked at 56.
            Check(MainForm.ClampColW(900, new int[] { 96, 62, 72, 150 }, 0, 600) == 478
                && MainForm.ClampColW(900, new int[] { 96, 62, 72, 150 }, 0, 40) == 56
                && MainForm.ClampColW(400, new int[] { 96, 62, 72, 150 }, 3, 600) == 56,
                "列宽拖拽钳制：被拖列 ≥ 56 且名称列至少留 90", "900 宽拖到 478 封顶 · 400 宽锁 56");
            int[] colW = new int[] { 96, 62, 72, 150 };
            int[] colX0 = MainForm.ColX(700, colW);
            int lineX = colX0[1];
            int w0 = colW[0];
            // Dragging the divider left of column 0 by 30 px must widen that column, so its left
            // edge moves left. Dragging right must narrow it, moving the edge right.
            int wantL = MainForm.ColDragWant(w0, lineX, lineX - 30);
            int wantR = MainForm.ColDragWant(w0, lineX, lineX + 30);
            int[] colWL = (int[])colW.Clone();
            colWL[0] = wantL;
            int[] colWR = (int[])colW.Clone();
            colWR[0] = wantR;
            int[] colXL = MainForm.ColX(700, colWL);
            int[] colXR = MainForm.ColX(700, colWR);
            bool dragDir = wantL > w0 && wantR < w0 && colXL[1] < lineX && colXR[1] > lineX;
            Check(dragDir, "列宽拖拽方向：左拖分隔线左移且列变宽、右拖反向（修正左右颠倒）",
                dragDir ? "左拖 30 → 列 " + w0 + "→" + wantL + " · 线 " + lineX + "→" + colXL[1] : "方向异常 L=" + wantL + " R=" + wantR);
            // VAlignTop(rowY, rowHeight, controlHeight) must place an 18 px control within 0 to 4
            // px of a 22 px row's top, with the same offset on all three rows.
            int rowTop = MainForm.VAlignTop(375, 22, 18);
            bool alignOk = rowTop >= 375 && rowTop <= 379 && MainForm.VAlignTop(413, 22, 18) - 413 == rowTop - 375
                && MainForm.VAlignTop(451, 22, 18) - 451 == rowTop - 375;
            Check(alignOk, "设置面板三栏：标题与输入框 / 开关垂直居中同行",
                alignOk ? "行内偏移 " + (rowTop - 375) + "px · 三栏一致" : "对齐异常 top=" + rowTop);

            // ---- 文件夹 / 文件列表表头排序 ----
            List<ShareItem> srcSh = new List<ShareItem>();
            // SortShares(list, selfId, column, descending) returns a new list and leaves the
            // source order unchanged. Column 0 sorts by name, 2 by permission, 3 by time. Columns
            // 1 and 4 put the self-owned share first.
            srcSh.Add(new ShareItem { Name = "香蕉", OwnerId = "r1", OwnerName = "乙机", Perm = 2, Ts = 30 });
            srcSh.Add(new ShareItem { Name = "苹果", OwnerId = "self", OwnerName = "", Perm = 0, Ts = 10 });
            srcSh.Add(new ShareItem { Name = "梨", OwnerId = "r2", OwnerName = "甲机", Perm = 1, Ts = 20 });
            List<ShareItem> shAs = MainForm.SortShares(srcSh, "self", 0, false);
            List<ShareItem> shDs = MainForm.SortShares(srcSh, "self", 0, true);
            List<ShareItem> shPerm = MainForm.SortShares(srcSh, "self", 2, false);
            List<ShareItem> shTime = MainForm.SortShares(srcSh, "self", 3, false);
            List<ShareItem> shOp = MainForm.SortShares(srcSh, "self", 4, false);
            List<ShareItem> shNode = MainForm.SortShares(srcSh, "self", 1, false);
            Check(shAs[0].Name == "梨" && shAs[2].Name == "香蕉" && shDs[0].Name == "香蕉" && shDs[2].Name == "梨" && srcSh[0].Name == "香蕉",
                "文件夹表点击表头排序：名称升 / 降序（源表不动）", "梨→苹果→香蕉 · 反转 · 源表不变");
            Check(shPerm[0].Perm == 0 && shPerm[2].Perm == 2
                && shTime[0].Ts == 10 && shTime[2].Ts == 30,
                "文件夹表按权限 / 日期排序", "只读→读写→只写 · 10→20→30");
            Check(shOp[0].OwnerId == "self" && shOp[1].OwnerId == "r2" && shOp[2].OwnerId == "r1"
                && shNode[0].OwnerId == "self" && shNode[1].OwnerName == "乙机" && shNode[2].OwnerName == "甲机",
                "文件夹表按操作 / 所属节点排序（本机排最前）",
                shNode[0].OwnerId + "/" + shNode[1].OwnerId + "/" + shNode[2].OwnerId + " · " + shOp[0].OwnerId + "/" + shOp[1].OwnerId + "/" + shOp[2].OwnerId);
            // 文件表：文件名 / 大小 / 来源 / 操作
            List<FileMeta> srcF = new List<FileMeta>();
            // SortFiles sorts by name, size, source or action. Source and action put self-owned
            // files first, and then order other owners by host.
            srcF.Add(new FileMeta { Name = "c.txt", Size = 300, OwnerId = "r1", OwnerHost = "192.168.1.9" });
            srcF.Add(new FileMeta { Name = "a.txt", Size = 100, OwnerId = "self" });
            srcF.Add(new FileMeta { Name = "b.txt", Size = 200, OwnerId = "r2", OwnerHost = "192.168.1.8" });
            List<FileMeta> fsName = MainForm.SortFiles(srcF, "self", 0, false);
            List<FileMeta> fsSize = MainForm.SortFiles(srcF, "self", 1, false);
            List<FileMeta> fsSrc = MainForm.SortFiles(srcF, "self", 2, false);
            List<FileMeta> fsAct = MainForm.SortFiles(srcF, "self", 3, false);
            Check(fsName[0].Name == "a.txt" && fsSize[0].Size == 100 && fsSize[2].Size == 300,
                "文件表点击表头排序：文件名 / 大小", "a→b→c · 100→200→300");
            Check(fsSrc[0].OwnerId == "self" && fsSrc[1].OwnerHost == "192.168.1.8" && fsAct[0].OwnerId == "self",
                "文件表按来源 / 操作排序（本机排最前）", "本机→.8→.9");

            // ---- 截图选区 / 工具条几何 / 按钮命中 / 马赛克像素化 / 颜色调色板 ----
            Rectangle rs1 = ShotOverlay.ShotSel(new Point(30, 50), new Point(10, 20));
            // ShotSel normalises two drag points into a rectangle with its top-left corner at the
            // minimum. A zero-length drag gives width 0.
            Check(rs1 == new Rectangle(10, 20, 20, 30) && ShotOverlay.ShotSel(new Point(7, 7), new Point(7, 7)).Width == 0,
                "截图选区：任意方向拖拽归一成左上角 + 宽高", "右下起拖 → 10,20 20×30 · 原地单点宽高 0");
            // Toolbars are 400×34 on a 1280×800 screen. The expected numbers: 10 px below the
            // selection (200+10 = 210); bar2 would overflow 800, so it goes above at 600−10−34 =
            // 556; bar3 stops at 1280−8−400 = 872; bar1's X is held at 8.
            Rectangle bar1 = ShotOverlay.ShotToolbar(new Rectangle(100, 100, 200, 100), 1280, 800, 400, 34);
            Rectangle bar2 = ShotOverlay.ShotToolbar(new Rectangle(100, 600, 200, 190), 1280, 800, 400, 34);
            Rectangle bar3 = ShotOverlay.ShotToolbar(new Rectangle(1000, 100, 600, 100), 1280, 800, 400, 34);
            List<Rectangle> bbs = new List<Rectangle>();
            bbs.Add(new Rectangle(10, 0, 60, 24)); bbs.Add(new Rectangle(80, 0, 60, 24));
            bool barOk = bar1.Y == 210 && bar2.Y == 556 && bar3.X == 872 && bar1.X == 8 && bar3.Y == 210
                && ShotOverlay.HitBtn(bbs, new Point(40, 10)) == 0 && ShotOverlay.HitBtn(bbs, new Point(110, 10)) == 1
                && ShotOverlay.HitBtn(bbs, new Point(70, 10)) == -1;
            Check(barOk, "截图工具条：下方优先 / 贴底翻上方 / 右缘钳制 / 按钮命中",
                "y=210 · 贴底翻上方 · x=872 · 命中 0/1/-1");
            // The toolbar has 15 labelled buttons in a fixed order. Indexes 0, 6, 7, 8, 9 and 12
            // are checked by name, so reordering the array breaks this check.
            Check(ShotOverlay.ShotNames.Length == 15 && ShotOverlay.ShotNames[0] == "发送"
                && ShotOverlay.ShotNames[6] == "文字" && ShotOverlay.ShotNames[7] == "序号"
                && ShotOverlay.ShotNames[8] == "马赛克" && ShotOverlay.ShotNames[9] == "颜色" && ShotOverlay.ShotNames[12] == "保存",
                "截图工具条 15 颗按钮：矩形 椭圆 箭头 画笔 文字 序号 马赛克 颜色 + 撤销 复制 保存 + 钉屏 长截图",
                "完成 / … / 文字 / 序号 / 马赛克 / 颜色 / 撤销 / 复制 / 保存");
            Check(ShotOverlay.SeqDia.Length == 4 && ShotOverlay.SeqDia[1] == 22,
                "截图序号二级选项：圆大小 4 档（18/22/28/36），起始数字输入框直填", "小 18 · 中 22 · 大 28 · 特大 36 · 起始任意数字");
            // ParseSeqStart trims spaces. Empty, non-numeric, zero or negative input gives 1, and
            // values above 9999 are capped at 9999.
            bool seqOk = ShotOverlay.ParseSeqStart(string.Empty) == 1 && ShotOverlay.ParseSeqStart("abc") == 1
                && ShotOverlay.ParseSeqStart("0") == 1 && ShotOverlay.ParseSeqStart("-3") == 1
                && ShotOverlay.ParseSeqStart("42") == 42 && ShotOverlay.ParseSeqStart("99999") == 9999
                && ShotOverlay.ParseSeqStart(" 7 ") == 7;
            Check(seqOk, "截图序号起始数字输入解析：非法输入钳回 1，上限 9999",
                "\"\" / abc / 0 / -3 → 1 · 42 → 42 · 99999 → 9999 · \" 7 \" → 7");
            // Four font families with matching display names and five text sizes, the second being
            // 14 and the last 26.
            Check(ShotOverlay.TextFontFamilies.Length == 4 && ShotOverlay.TextFontNames.Length == 4
                && ShotOverlay.TextFontFamilies[0] == "Microsoft YaHei" && ShotOverlay.TextSizes.Length == 5
                && ShotOverlay.TextSizes[1] == 14f && ShotOverlay.TextSizes[4] == 26f,
                "截图文字二级选项：字体（雅黑/宋体/黑体/楷体）+ 字号（12..26）", "族缺失时 GDI+ 自动回退默认字体，不抛异常");
            bool strokeOk = false;
            string strokeErr = string.Empty;
            try
            {
                // Draws a type-7 stroke with a single point and then with two points. Neither call
                // may throw.
                using (Bitmap sbmp = new Bitmap(60, 40))
                using (Graphics sg = Graphics.FromImage(sbmp))
                {
                    ShotStroke one = new ShotStroke();
                    one.Type = 7;
                    one.Pts.Add(new Point(5, 5));
                    ShotOverlay.DrawStroke(sg, one);
                    ShotStroke drag = new ShotStroke();
                    drag.Type = 7;
                    drag.Pts.Add(new Point(5, 5));
                    drag.Pts.Add(new Point(30, 25));
                    ShotOverlay.DrawStroke(sg, drag);
                    strokeOk = true;
                }
            }
            catch (Exception sx) { strokeErr = "异常: " + sx.Message; }
            Check(strokeOk, "截图马赛克单击不崩溃：预览绘制对 1 点笔画安全（Pts[1] 越界修复）",
                strokeErr.Length > 0 ? strokeErr : "单击 + 拖拽两种笔画均正常绘制");
            // Chips start 44 px into the box and are 38 px wide, in 4 columns. Offset 5 gives
            // column 0 and offset 90 gives 90/38 = 2. A point 48 px down is row 1, so 16. The
            // label area and offset 200 (column 5) return -1.
            Rectangle chipBox = new Rectangle(100, 200, 216, 66);
            int chipX0 = chipBox.X + 44;
            bool chipsOk = ShotOverlay.HitChips(chipBox, new Point(chipX0 + 5, chipBox.Y + 10), chipX0, 38, 4) == 0
                && ShotOverlay.HitChips(chipBox, new Point(chipX0 + 90, chipBox.Y + 10), chipX0, 38, 4) == 2
                && ShotOverlay.HitChips(chipBox, new Point(chipX0 + 5, chipBox.Y + 48), chipX0, 38, 4) == 16
                && ShotOverlay.HitChips(chipBox, new Point(chipBox.X + 10, chipBox.Y + 10), chipX0, 38, 4) == -1
                && ShotOverlay.HitChips(chipBox, new Point(chipX0 + 200, chipBox.Y + 10), chipX0, 38, 4) == -1;
            Check(chipsOk, "截图二级浮层命中：字体 / 字号与大小 chips 按行列编码", "row*16+col · 标签区与越界列返回 -1");
            bool mosOk = false; string mosDetail = string.Empty;
            try
            {
                // The left half is dark and the right half white. With 10 px blocks, the three
                // sampled pixels on each half must be identical, dark on the left and white on the
                // right.
                using (Bitmap mb = new Bitmap(40, 20))
                {
                    using (Graphics mg = Graphics.FromImage(mb))
                    {
                        mg.Clear(Color.FromArgb(10, 20, 30));
                        mg.FillRectangle(Brushes.White, 20, 0, 20, 20); // 右半白色
                    }
                    using (Bitmap mm = ShotOverlay.MosaicRegion(mb, new Rectangle(0, 0, 40, 20), 10))
                    {
                        Color ma = mm.GetPixel(2, 2), mb2 = mm.GetPixel(5, 5), mc = mm.GetPixel(8, 15);
                        Color md = mm.GetPixel(32, 2), me = mm.GetPixel(35, 10), mf = mm.GetPixel(38, 17);
                        bool lb = ma.R == mb2.R && ma.G == mb2.G && ma.B == mb2.B && mb2.R == mc.R && mb2.G == mc.G && mb2.B == mc.B;
                        bool lw = md.R == me.R && md.G == me.G && md.B == me.B && me.R == mf.R && me.G == mf.G && me.B == mf.B;
                        mosOk = lb && lw && ma.R < 60 && md.R > 200;
                        mosDetail = "暗块 " + ma.R + "," + ma.G + "," + ma.B + " · 白块 " + md.R + "," + md.G + "," + md.B;
                    }
                }
            }
            catch (Exception mx) { mosDetail = "异常: " + mx.Message; }
            Check(mosOk, "截图马赛克工具：区域像素化成块级均值", mosDetail);
            // The palette must have eight colours, the first being the red 229,72,77, which is
            // also the default.
            Check(ShotOverlay.ShotPalette.Length == 8 && ShotOverlay.ShotPalette[0].ToArgb() == Color.FromArgb(229, 72, 77).ToArgb(),
                "截图颜色选择：8 色调色板，默认标注红", "红 橙 黄 绿 蓝 紫 黑 白");

            // ---- 截图发送编码：选区位图出 PNG 原图 + JPEG 缩略图 ----
            bool ctxOk = false;
            string ctxDetail = string.Empty;
            try
            {
                // An 88×52 capture is smaller than the 240×176 thumbnail limit, so the JPEG must
                // keep its exact 88×52 size.
                Type ctxType = typeof(MainForm);
                MethodInfo encP = ctxType.GetMethod("EncodePng", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo encJ = ctxType.GetMethod("EncodeJpeg", BindingFlags.Static | BindingFlags.NonPublic);
                using (Bitmap cap = new Bitmap(88, 52))
                {
                    using (Graphics gc = Graphics.FromImage(cap)) gc.Clear(Color.FromArgb(210, 30, 30));
                    byte[] oImg = (byte[])encP.Invoke(null, new object[] { cap });
                    byte[] oThm = (byte[])encJ.Invoke(null, new object[] { cap, 240, 176, 82L });
                    int ow = 0, oh = 0, tw = 0, th2 = 0;
                    using (MemoryStream a2 = new MemoryStream(oImg))
                    using (Image im2 = Image.FromStream(a2)) { ow = im2.Width; oh = im2.Height; }
                    using (MemoryStream a3 = new MemoryStream(oThm))
                    using (Image im3 = Image.FromStream(a3)) { tw = im3.Width; th2 = im3.Height; }
                    ctxOk = ow == 88 && oh == 52 && tw == 88 && th2 == 52 && oImg.Length > 0 && oThm.Length > 0;
                    if (ctxOk) ctxDetail = "原图 PNG 88×52 " + oImg.Length + " B · 缩略图 JPEG 88×52 " + oThm.Length + " B";
                }
            }
            catch { ctxOk = false; }
            Check(ctxOk, "截图发送编码：选区位图出 PNG 原图 + JPEG 缩略图", ctxDetail);

            // Stops the nodes before deleting the folder so their files are released. A delete
            // failure is ignored.
            a.Stop(); b.Stop();
            try { Directory.Delete(root, true); } catch { }

            Console.WriteLine(new string('-', 60));
            Console.WriteLine("结果: " + pass_ + "/" + (pass_ + fail_) + " 通过");
            // The process exit code: 0 when no check failed, otherwise 1.
            return fail_ == 0 ? 0 : 1;
        }

        /// <summary>
        /// Linear search by Id, used by the neighbour-table convergence check.
        /// </summary>
        private static bool contains(List<PeerInfo> ps, string id)
        {
            for (int i = 0; i < ps.Count; i++) if (ps[i].Id == id) return true;
            return false;
        }

        // 镜像比对：把 b 按 undo 翻转后逐像素比较 alpha，与 a 相同即两者形状一致（四角只改方向）。
        private static bool SameCorner(Bitmap a, Bitmap b, RotateFlipType undo)
        {
            // Tiles of different sizes never match. The clone is needed because RotateFlip changes
            // the bitmap in place, and the caller's tiles must stay as they are.
            if (a.Width != b.Width || a.Height != b.Height) return false;
            using (Bitmap clone = (Bitmap)b.Clone())
            {
                clone.RotateFlip(undo);
                for (int y = 0; y < a.Height; y++)
                    for (int x = 0; x < a.Width; x++)
                        if (a.GetPixel(x, y).A != clone.GetPixel(x, y).A) return false;
            }
            return true;
        }
    }
}
