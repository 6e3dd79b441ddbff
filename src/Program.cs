using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace Ls {
    /// <summary>入口：解析命令行到 NodeConfig，合并 prefs.json，再按模式启动。</summary>
    public static class Program {
        static readonly string[] Usage = {
            "用法: CowoCowo.exe [选项]",
            "  --name <名称>          本机显示名称（默认 系统计算机名）",
            "  --nick <昵称>          本机昵称：在线节点里优先显示，留空则显示计算机名",
            "  --tcp-port <端口>      P2P 直连端口（默认 9001）",
            "  --udp-port <端口>      UDP 组播发现端口（默认 54545）",
            "  --join <IP:端口>       跨网段时连接到相邻节点",
            "  --token <口令>         同一口令的节点才能互联",
            "  --announce-host <IP>   指定对外宣告的 IP",
            "  --iface <名称/IP>      指定发现用网卡（Wi-Fi 名称或 IP，默认自动）",
            "  --prefer-wireless      多网卡时优先无线网卡",
            "  --no-broadcast         关闭定向广播补充（仅用组播）",
            "  --list-ifaces          列出本机网卡与无线标识后退出",
            "  --data <目录>          运行时数据目录（默认 data）",
            "  --width / --height     窗口尺寸（默认 980 × 660）",
            "  --say <文本>           启动后自动广播一条消息（脚本化 / 演示）",
            "  --say-peer <文本>      启动后自动给第一个在线节点发一条私聊（演示）",
            "  --image <路径>         启动后自动广播一张本地图片（演示 / 脚本化）",
            "  --viewer <路径>        启动后打开图片查看浮层（演示 / 截图）",
            "  --file <路径>          启动后自动发送一个本地聊天文件（演示 / 脚本化）",
            "  --getfile              启动后自动下载最近收到的聊天附件（演示）",
            "  --cli                  终端模式（无图形环境）",
            "  --no-tray              不创建系统托盘图标",
            "  --no-sound             关闭新消息提示音",
            "  --collapsed            启动时左侧栏收起为头像条",
            "  --version              显示版本号后退出",
            "  --smoke                运行内核双节点自检",
            "  --help                 显示本帮助",
            "",
            "防火墙需放行：54545/udp、9001/tcp（或自定义端口），Wi-Fi 需设为「专用网络」。",
            "同一局域网内直接运行即可自动发现；不同网段用 --join 串联。",
            "无线网卡自动识别并在所有活动网卡上并行发现；AP 客户端隔离会阻断组播/广播，",
            "此时请关闭 AP 隔离，或用 --join 手动串联。漫游、DHCP 换 IP 会自动重连。",
            "左侧会话列表首项「广播」= 广播模式；点击其他在线主机即与其单独私聊。",
            "不加 --nick 时，本机与在线设备一律显示各自的系统计算机名；",
            "设了昵称则列表里优先显示昵称（昵称保存在 data/prefs.json，可随时在头像面板改）；",
            "同一台机器运行多个实例请用 --name 指定不同名称以便区分。"
        };

        // 带参数的选项；其余 "--xxx" 视为开关
        static readonly string[] Valued = { "--name", "--nick", "--tcp-port", "--udp-port", "--join", "--token",
            "--announce-host", "--iface", "--data", "--width", "--height", "--say", "--say-peer", "--image",
            "--viewer", "--file", "--drive" };

        [STAThread]
        public static int Main(string[] args) {
            try { if (Console.OutputEncoding.CodePage != 65001) Console.OutputEncoding = new UTF8Encoding(false); } catch { }
            Dictionary<string, string> opt = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++) {
                string a = args[i];
                if (Array.IndexOf(Valued, a) >= 0) opt[a] = i + 1 < args.Length ? args[++i] : string.Empty;
                else opt[a] = string.Empty;
            }
            if (opt.ContainsKey("--help") || opt.ContainsKey("-h") || opt.ContainsKey("/?")) {
                for (int i = 0; i < Usage.Length; i++) Console.WriteLine(Usage[i]);
                return 0;
            }
            if (opt.ContainsKey("--version")) {
                Version v = typeof(Program).Assembly.GetName().Version;
                Console.WriteLine("CowoCowo  ·  .NET Framework 3.5 / C# 3.0 原生窗口");
                Console.WriteLine("程序集版本 " + v + "  ·  发行文件 CowoCowo-v" + MainForm.AppVersion());
                return 0;
            }
            NodeConfig cfg = new NodeConfig();
            string s;
            if (opt.TryGetValue("--name", out s)) cfg.Name = s;
            if (opt.TryGetValue("--tcp-port", out s)) cfg.TcpPort = int.Parse(s);
            if (opt.TryGetValue("--udp-port", out s)) cfg.UdpPort = int.Parse(s);
            if (opt.TryGetValue("--join", out s)) cfg.Join = s;
            if (opt.TryGetValue("--token", out s)) cfg.Token = s;
            if (opt.TryGetValue("--announce-host", out s)) cfg.AnnounceHost = s;
            if (opt.TryGetValue("--iface", out s)) cfg.Iface = s;
            if (opt.TryGetValue("--data", out s)) cfg.DataDir = s;
            if (opt.TryGetValue("--width", out s)) cfg.Width = int.Parse(s);
            if (opt.TryGetValue("--height", out s)) cfg.Height = int.Parse(s);
            if (opt.TryGetValue("--say", out s)) cfg.Say = s;
            if (opt.TryGetValue("--say-peer", out s)) cfg.SayPeer = s;
            if (opt.TryGetValue("--image", out s)) cfg.Image = s;
            if (opt.TryGetValue("--viewer", out s)) cfg.Viewer = s;
            if (opt.TryGetValue("--file", out s)) cfg.File = s;
            if (opt.TryGetValue("--drive", out s)) cfg.Drive = s;
            cfg.PreferWireless = opt.ContainsKey("--prefer-wireless");
            if (opt.ContainsKey("--no-broadcast")) cfg.UseBroadcast = false;
            cfg.GetFile = opt.ContainsKey("--getfile");
            cfg.Cli = opt.ContainsKey("--cli");
            cfg.NoTray = opt.ContainsKey("--no-tray");
            cfg.NoSound = opt.ContainsKey("--no-sound");
            Prefs.Load(cfg, cfg.DataDir, opt.ContainsKey("--iface"), opt.ContainsKey("--no-broadcast"));
            if (opt.TryGetValue("--nick", out s)) {
                cfg.Nick = NodeConfig.CleanNick(s);
                NodeConfig saved = new NodeConfig();
                Prefs.Load(saved, cfg.DataDir, false, false);
                saved.Nick = cfg.Nick;
                Prefs.Save(saved, cfg.DataDir);
            }

            if (opt.ContainsKey("--list-ifaces")) {
                List<NicInfo> nics = NetIf.Enumerate();
                Console.WriteLine("CowoCowo · 可用 IPv4 网卡（组播 / 广播发现端点）");
                Console.WriteLine(NetIf.Describe(nics));
                NicInfo best = NetIf.Select(nics, cfg.Iface, cfg.PreferWireless);
                if (best != null) Console.WriteLine("主网卡: " + best);
                Console.WriteLine("提示: [Wi-Fi] 为无线网卡；AP 开启客户端隔离时请关闭隔离或用 --join。");
                return 0;
            }
            if (opt.ContainsKey("--smoke")) return Smoke.Run();
            if (cfg.Cli) {
                try { if (Console.InputEncoding.CodePage != 65001) Console.InputEncoding = new UTF8Encoding(false); } catch { }
                return RunCli(cfg, Console.In);
            }
            return RunWindow(cfg, opt.ContainsKey("--collapsed"));
        }

        /// <summary>窗口模式：启动节点，打开主窗口，把启动选项交给窗口。</summary>
        static int RunWindow(NodeConfig cfg, bool collapsed) {
            PeerNode node = new PeerNode(cfg);
            if (!node.Start()) {
                Console.WriteLine("节点启动失败：TCP 端口 " + cfg.TcpPort + " 可能被占用。");
                return 1;
            }
            MainForm form;
            try {
                Application.EnableVisualStyles();
                form = Window(node, collapsed);
            } catch (Exception ex) {
                node.Stop();
                Console.WriteLine("图形界面启动失败： " + ex.Message);
                Console.WriteLine("无图形环境时可加 --cli 使用终端模式。");
                return 1;
            }
            Application.Run(form);
            node.Stop();
            return 0;
        }

        /// <summary>建主窗口并交给它启动选项。</summary>
        internal static MainForm Window(PeerNode node, bool collapsed) {
            NodeConfig cfg = node.Config;
            MainForm form = new MainForm(node);
            if (cfg.Say.Length > 0) form.SayLater(cfg.Say, 3000);
            if (cfg.SayPeer.Length > 0) form.SayPeerLater(cfg.SayPeer, 3000);
            if (cfg.Image.Length > 0) form.ImageLater(cfg.Image, 3000);
            if (cfg.Viewer.Length > 0) form.ViewerLater(cfg.Viewer, 500);
            if (cfg.File.Length > 0) form.FileLater(cfg.File, 1000);
            if (cfg.GetFile) form.GetFileLater(1000);
            if (cfg.Drive.Length > 0) form.Drive(cfg.Drive);
            if (collapsed) form.SetSideCollapsed(true);
            return form;
        }

        /// <summary>终端模式：无窗口运行节点，按行读取命令。</summary>
        internal static int RunCli(NodeConfig cfg, System.IO.TextReader input) {
            PeerNode node = new PeerNode(cfg);
            node.Log += delegate(string s) { Console.WriteLine(s); };
            Dictionary<string, string[]> got = new Dictionary<string, string[]>();   // 收到的聊天附件：fid → 发送方, 文件名, 大小
            node.Chat += delegate(string from, string name, string text, long ts, bool priv, string to, string imgB64, string imgFile, string fname, long fsize, string fid, string mid) {
                if (from == node.Id) return;
                string body = text;
                if (fid.Length > 0) {
                    lock (got) got[fid] = new string[] { from, fname, fsize.ToString() };
                    body = "[文件 " + fname + " · " + Crypto.Size(fsize) + " · " + fid + "]";
                } else if (imgFile.Length > 0) body = "[图片 " + fname + " · " + Crypto.Size(fsize) + "]";
                Console.WriteLine("[" + name + "] " + body + (priv ? " (私聊)" : string.Empty));
            };
            node.Progress += delegate(string key, long done, long total) {
                if (done < total) return;
                FileMeta f = node.Files.Get(key);
                string[] g;
                lock (got) if (key.StartsWith("cf:") && got.TryGetValue(key.Substring(3), out g)) key = g[1];
                Console.WriteLine("  [下载] " + (f != null ? f.Name : key) + " · " + Crypto.Size(total));
            };
            node.Frame += delegate(string from, byte[] jpeg, int fw, int fh, int sw, int sh) {
                Console.WriteLine("  [桌面帧] " + fw + "×" + fh + " · " + Crypto.Size(jpeg.Length));
            };
            if (!node.Start()) {
                Console.WriteLine("节点启动失败：TCP 端口 " + cfg.TcpPort + " 可能被占用。");
                return 1;
            }
            Console.WriteLine("CowoCowo  ·  终端模式  ·  " + node.Name + (node.BroadcastOn ? " · 组播+广播" : " · 组播"));
            Console.WriteLine("命令: /peers  /files  /put <路径>  /get <序号>  /getfile <fid>  /to <ID> <文本>  /rd <ID>  /quit");
            Console.WriteLine("直接输入文本即广播消息。");
            if (cfg.Say.Length > 0 || cfg.File.Length > 0) {
                // --say / --file：等到有直连后广播一次
                System.Threading.ThreadPool.QueueUserWorkItem(delegate {
                    for (int i = 0; i < 40 && node.LiveLinkCount == 0; i++) System.Threading.Thread.Sleep(400);
                    if (cfg.Say.Length > 0) node.SendChat(cfg.Say, string.Empty);
                    if (cfg.File.Length > 0) node.SendChatFile(cfg.File, string.Empty);
                });
            }
            string line;
            while ((line = input.ReadLine()) != null) {
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line == "/quit") break;
                if (line == "/peers") {
                    List<PeerInfo> ps = node.Peers();
                    for (int i = 0; i < ps.Count; i++)
                        Console.WriteLine("  " + ps[i].Id + "  " + ps[i].Name + "  " + ps[i].Host + ":" + ps[i].Tcp + (ps[i].Id == node.Id ? "  [本机]" : string.Empty));
                } else if (line == "/files") {
                    List<FileMeta> fs = node.Files.List();
                    if (fs.Count == 0) Console.WriteLine("  （暂无共享文件）");
                    for (int i = 0; i < fs.Count; i++)
                        Console.WriteLine("  " + (i + 1) + ". " + fs[i].Name + "  " + Crypto.Size(fs[i].Size) + (fs[i].OwnerId == node.Id ? "  [本机]" : string.Empty));
                } else if (line.StartsWith("/put ")) {
                    FileMeta m = node.ShareFile(line.Substring(5).Trim().Trim('"'));
                    if (m != null) Console.WriteLine("  已共享: " + m.Name);
                } else if (line.StartsWith("/get ")) {
                    List<FileMeta> fs = node.Files.List();
                    int n;
                    if (int.TryParse(line.Substring(5).Trim(), out n) && n >= 1 && n <= fs.Count) node.RequestDownload(fs[n - 1].Fid);
                } else if (line.StartsWith("/getfile ")) {
                    string fid = line.Substring(9).Trim();
                    string[] g;
                    bool known;
                    lock (got) known = got.TryGetValue(fid, out g);
                    if (!known) Console.WriteLine("  未找到该附件（fid 不存在）");
                    else if (node.DownloadChatFile(g[0], fid, g[1], long.Parse(g[2]))) Console.WriteLine("  开始下载聊天文件: " + g[1]);
                    else Console.WriteLine("  已在下载中或无法下载");
                } else if (line.StartsWith("/rd ")) {
                    node.RequestFrame(line.Substring(4).Trim());
                    Console.WriteLine("  已请求远程桌面: " + line.Substring(4).Trim());
                } else if (line.StartsWith("/to ")) {
                    string rest = line.Substring(4).Trim();
                    int sp = rest.IndexOf(' ');
                    if (sp > 0) node.SendChat(rest.Substring(sp + 1).Trim(), rest.Substring(0, sp));
                } else node.SendChat(line, string.Empty);
            }
            node.Stop();
            return 0;
        }
    }
}
