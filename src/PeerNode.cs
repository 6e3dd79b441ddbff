using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Ls {
    /// <summary>
    /// 网络节点：UDP 组播(+定向广播)发现，TCP 直连（每行一个 JSON，见 Link），
    /// 握手交换节点信息，邻居表 gossip 收敛；聊天按 mid 去重投递。
    /// 所有线程均为后台线程；事件可能在任意线程触发。
    /// </summary>
    public partial class PeerNode {
        readonly NodeConfig cfg_;
        readonly string id_;
        readonly object sync_ = new object();
        readonly List<Link> links_ = new List<Link>();                 // 全部存活连接（含未握手）
        readonly Dictionary<string, PeerInfo> peers_ = new Dictionary<string, PeerInfo>();
        readonly Dictionary<string, Link> linkOf_ = new Dictionary<string, Link>();
        readonly Dictionary<string, bool> seenMid_ = new Dictionary<string, bool>();
        readonly Queue<string> midOrder_ = new Queue<string>();
        readonly Dictionary<string, long> dialed_ = new Dictionary<string, long>();
        List<NicInfo> nics_;
        string avatarData_ = string.Empty;
        Image photo_;
        TcpListener listener_;
        Socket udp_;
        volatile bool running_;

        public event LogHandler Log;
        public event MsgHandler Message;
        public event ChatHandler Chat;
        public event SeenHandler Seen;
        public event Notify Changed;

        public PeerNode(NodeConfig cfg) {
            cfg_ = cfg;
            Directory.CreateDirectory(cfg.DataDir);
            string idFile = Path.Combine(cfg.DataDir, "node.id");
            string id = string.Empty;
            try { if (File.Exists(idFile)) id = File.ReadAllText(idFile, Encoding.UTF8).Trim(); } catch { }
            if (id.Length == 0) {
                id = Guid.NewGuid().ToString("N").Substring(0, 16);
                try { File.WriteAllText(idFile, id); } catch { }
            }
            id_ = id;
            try { string av = Path.Combine(cfg.DataDir, "avatar.jpg"); if (File.Exists(av)) avatarData_ = Crypto.B64(File.ReadAllBytes(av)); } catch { }
            nics_ = NetIf.Enumerate();
            InitStores();
        }

        // ---------------- 身份与设置 ----------------
        public NodeConfig Config { get { return cfg_; } }
        public string Id { get { return id_; } }
        public string Nick { get { return cfg_.Nick; } }
        public string MachineName { get { return NodeConfig.ComputerName(); } }
        public string Name {
            get {
                if (cfg_.Nick.Length > 0) return cfg_.Nick;
                if (cfg_.Name.Length > 0) return cfg_.Name;
                return NodeConfig.ComputerName();
            }
        }
        public int TcpPort { get { return cfg_.TcpPort; } }
        public string Host {
            get {
                if (cfg_.AnnounceHost.Length > 0) return cfg_.AnnounceHost;
                NicInfo n = Nic();
                return n == null ? "127.0.0.1" : n.Key;
            }
        }
        public string Avatar { get { return cfg_.Avatar; } }
        public Image Photo() {
            if (!PaintHelpers.SpecIsImg(cfg_.Avatar) || avatarData_.Length == 0) return null;
            lock (sync_) {
                if (photo_ == null) try { photo_ = Image.FromStream(new MemoryStream(Crypto.UnB64(avatarData_))); } catch { }
                return photo_;
            }
        }
        public bool MsgSound { get { return !cfg_.NoSound && cfg_.MsgSound; } }
        public bool DoneSound { get { return !cfg_.NoSound && cfg_.DoneSound; } }
        public string MsgSoundFile { get { return cfg_.MsgSoundFile; } }
        public string DoneSoundFile { get { return cfg_.DoneSoundFile; } }
        public bool ShowStatusLog { get { return cfg_.ShowStatusLog; } }
        public string ShotHotkey { get { return cfg_.ShotHotkey; } }
        public int RowBg { get { return cfg_.RowBg; } }
        public int RowHoverBg { get { return cfg_.RowHoverBg; } }
        public int RowSelBg { get { return cfg_.RowSelBg; } }
        public bool BroadcastOn { get { return cfg_.UseBroadcast; } }

        void SavePrefs() { Prefs.Save(cfg_, cfg_.DataDir); }

        public void SetNick(string nick) {
            cfg_.Nick = NodeConfig.CleanNick(nick);
            SavePrefs();
            PushInfo();
        }

        public void SetAvatar(string spec) {
            cfg_.Avatar = spec == null ? string.Empty : spec;
            SavePrefs();
            PushInfo();
        }

        public void SetAvatarImage(byte[] data) {
            byte[] thumb;
            try { using (Image src = Image.FromStream(new MemoryStream(data))) thumb = PaintHelpers.MakeAvatarBytes(src); } catch { return; }
            lock (sync_) { avatarData_ = Crypto.B64(thumb); photo_ = null; }
            try { File.WriteAllBytes(Path.Combine(cfg_.DataDir, "avatar.jpg"), thumb); } catch { }
            SetAvatar("img," + PaintHelpers.SpecShape(cfg_.Avatar));
        }

        public void SetRowBg(int which, int swatch) {
            if (which == 0) cfg_.RowBg = swatch;
            else if (which == 1) cfg_.RowHoverBg = swatch;
            else cfg_.RowSelBg = swatch;
            SavePrefs();
        }

        public void SetShotHotkey(string combo) { cfg_.ShotHotkey = combo; SavePrefs(); }

        // ---------------- 网卡 ----------------
        public List<NicInfo> Nics { get { return nics_; } }
        NicInfo Nic() { return NetIf.Select(nics_, cfg_.Iface, cfg_.PreferWireless); }
        public string CurrentIfaceKey { get { NicInfo n = Nic(); return n == null ? string.Empty : n.Key; } }
        public string NetworkLabel { get { NicInfo n = Nic(); return n == null ? "未知网卡" : n.Label; } }
        public bool Wireless { get { NicInfo n = Nic(); return n != null && n.Wireless; } }

        public bool SetInterface(string key) {
            nics_ = NetIf.Enumerate();
            if (!string.IsNullOrEmpty(key)) {
                bool found = false;
                for (int i = 0; i < nics_.Count; i++) if (nics_[i].Key == key) found = true;
                if (!found) return false;
            }
            cfg_.Iface = key == null ? string.Empty : key;
            SavePrefs();
            RestartUdp();
            Emit("直连地址随网卡切换更新: " + Host);
            PushInfo();
            return true;
        }

        public Dictionary<string, object> Info() {
            Dictionary<string, object> d = Json.Obj();
            d["name"] = Name;
            d["peers"] = (long)LinkedCount;
            d["files"] = (long)Files.List().Count;
            d["nic"] = NetworkLabel;
            d["wireless"] = Wireless;
            d["broadcast"] = BroadcastOn;
            d["nics"] = (long)nics_.Count;
            return d;
        }

        // ---------------- 节点表 ----------------
        PeerInfo SelfInfo() {
            PeerInfo p = new PeerInfo();
            p.Id = id_; p.Name = Name; p.Nick = cfg_.Nick; p.Machine = MachineName;
            p.Host = Host; p.Tcp = cfg_.TcpPort; p.Last = Crypto.Now(); p.Avatar = cfg_.Avatar;
            for (int i = 0; i < nics_.Count; i++) p.Ips.Add(nics_[i].Key);
            lock (sync_) { p.AvatarData = PaintHelpers.SpecIsImg(cfg_.Avatar) ? avatarData_ : string.Empty; p.AvatarImg = photo_; }
            return p;
        }

        public List<PeerInfo> Peers() {
            List<PeerInfo> l = new List<PeerInfo>();
            l.Add(SelfInfo());
            lock (sync_) foreach (KeyValuePair<string, PeerInfo> kv in peers_) l.Add(kv.Value);
            string self = id_;
            l.Sort(delegate(PeerInfo x, PeerInfo y) { return ComparePeers(x, y, self); });
            return l;
        }

        /// <summary>本机置顶，其次按名称，同名按 Id；全序（List.Sort 要求 Compare(x,x)==0）。</summary>
        public static int ComparePeers(PeerInfo x, PeerInfo y, string selfId) {
            if (object.ReferenceEquals(x, y)) return 0;
            bool xs = x.Id == selfId, ys = y.Id == selfId;
            if (xs != ys) return xs ? -1 : 1;
            int c = string.CompareOrdinal(x.Name, y.Name);
            return c != 0 ? c : string.CompareOrdinal(x.Id, y.Id);
        }

        public static bool SameIps(List<string> a, List<string> b) {
            if (a == null || b == null) return a == b;
            if (a.Count != b.Count) return false;
            List<string> x = new List<string>(a), y = new List<string>(b);
            x.Sort(string.CompareOrdinal); y.Sort(string.CompareOrdinal);
            for (int i = 0; i < x.Count; i++) if (x[i] != y[i]) return false;
            return true;
        }

        public int LinkedCount {
            get { lock (sync_) { int n = 0; foreach (KeyValuePair<string, Link> kv in linkOf_) if (kv.Value.Alive) n++; return n; } }
        }

        public int LiveLinkCount {
            get { lock (sync_) { int n = 0; for (int i = 0; i < links_.Count; i++) if (links_[i].Alive) n++; return n; } }
        }

        // ---------------- 启停 ----------------
        public bool Start() {
            try {
                listener_ = new TcpListener(IPAddress.Any, cfg_.TcpPort);
                listener_.Start();
            } catch (Exception ex) {
                Emit("TCP 端口 " + cfg_.TcpPort + " 监听失败: " + ex.Message);
                listener_ = null;
                return false;
            }
            running_ = true;
            Spawn(AcceptLoop);
            RestartUdp();
            Spawn(TimerLoop);
            Emit("节点已启动 · " + Name + (BroadcastOn ? " · 组播+广播" : " · 组播"));
            if (cfg_.Join.Length > 0) Join();
            return true;
        }

        public void Stop() {
            running_ = false;
            try { if (listener_ != null) listener_.Stop(); } catch { }
            CloseUdp();
            List<Link> all;
            lock (sync_) all = new List<Link>(links_);
            for (int i = 0; i < all.Count; i++) all[i].Close();
        }

        static void Spawn(ThreadStart f) {
            Thread t = new Thread(f);
            t.IsBackground = true;
            t.Start();
        }

        void Emit(string s) { LogHandler h = Log; if (h != null) h(s); }
        void FireChanged() { Notify h = Changed; if (h != null) h(); }

        void TimerLoop() {
            int tick = 0;
            while (running_) {
                Thread.Sleep(1000);
                if (!running_) break;
                tick++;
                if (tick % 3 == 1) Announce();
                if (tick % 5 == 0) { Gossip(null); Periodic(); }
                if (tick % 5 == 0 && cfg_.Join.Length > 0 && LinkedCount == 0) Join();
            }
        }

        void Join() {
            string h = cfg_.Join; int port = 9001;
            int c = h.LastIndexOf(':');
            if (c > 0) { int.TryParse(h.Substring(c + 1), out port); h = h.Substring(0, c); }
            ConnectTo(h, port);
        }

        // ---------------- TCP 直连 ----------------
        void AcceptLoop() {
            TcpListener l = listener_;
            while (running_) {
                TcpClient c;
                try { c = l.AcceptTcpClient(); } catch { if (!running_) break; Thread.Sleep(100); continue; }
                Attach(c, false);
            }
        }

        public void ConnectTo(string host, int port) {
            if (string.IsNullOrEmpty(host) || port <= 0) return;
            lock (sync_) {
                foreach (KeyValuePair<string, PeerInfo> kv in peers_)
                    if (kv.Value.Host == host && kv.Value.Tcp == port && linkOf_[kv.Key].Alive) return;
                string k = host + ":" + port;
                long last;
                if (dialed_.TryGetValue(k, out last) && Crypto.Now() - last < 10000) return;
                dialed_[k] = Crypto.Now();
            }
            Spawn(delegate {
                TcpClient c = new TcpClient();
                try {
                    IAsyncResult ar = c.BeginConnect(host, port, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(4000)) throw new TimeoutException("超时");
                    c.EndConnect(ar);
                } catch (Exception ex) {
                    try { c.Close(); } catch { }
                    Emit("连接 " + host + ":" + port + " 失败: " + ex.Message);
                    return;
                }
                Attach(c, true);
            });
        }

        void Attach(TcpClient c, bool outgoing) {
            Link l;
            try { c.NoDelay = true; l = new Link(c, outgoing); } catch { try { c.Close(); } catch { } return; }
            lock (sync_) links_.Add(l);
            Dictionary<string, object> hello = SelfInfo().ToJson();
            hello["t"] = "hello";
            hello["token"] = cfg_.Token;
            AddHello(hello);
            l.HelloSent = true;
            l.Send(Json.Stringify(hello));
            Spawn(delegate { ReadLoop(l); });
        }

        void ReadLoop(Link l) {
            try {
                string line;
                while (running_ && l.Alive && (line = l.Reader.ReadLine()) != null) {
                    if (line.Length == 0) continue;
                    Dictionary<string, object> m = null;
                    try { m = Json.Parse(line); } catch { }
                    if (m != null) try { Handle(l, m); } catch (Exception ex) { Emit(ex.Message); }
                }
            } catch { }
            Dropped(l);
        }

        void Dropped(Link l) {
            l.Close();
            PeerInfo gone = null;
            lock (sync_) {
                links_.Remove(l);
                Link cur;
                if (l.PeerId.Length > 0 && linkOf_.TryGetValue(l.PeerId, out cur) && cur == l) {
                    gone = peers_[l.PeerId];
                    peers_.Remove(l.PeerId);
                    linkOf_.Remove(l.PeerId);
                }
            }
            if (gone == null) return;
            PeerGone(gone.Id);
            Emit("节点离线: " + gone.Name);
            FireChanged();
        }

        /// <summary>握手：口令一致才互联；同一对节点的两条连接只留一条（Id 小者发起的那条）。</summary>
        void OnHello(Link l, Dictionary<string, object> m) {
            PeerInfo p = PeerInfo.From(m);
            if (Json.S(Json.Get(m, "token")) != cfg_.Token || p.Id.Length == 0 || p.Id == id_) { l.Close(); return; }
            p.Host = NetIf.ResolvePeerHost(p.Host, p.Ips, nics_, Remote(l));
            p.Last = Crypto.Now();
            Link drop = null;
            bool fresh;
            lock (sync_) {
                Link old;
                fresh = !linkOf_.TryGetValue(p.Id, out old) || !old.Alive;
                if (!fresh && old != l) {
                    bool keepNew = l.Outgoing == (string.CompareOrdinal(id_, p.Id) < 0) && old.Outgoing != l.Outgoing;
                    if (!keepNew) { drop = l; }
                    else { drop = old; }
                }
                if (drop != l) {
                    l.PeerId = p.Id;
                    linkOf_[p.Id] = l;
                    peers_[p.Id] = p;
                }
            }
            if (drop != null) drop.Close();
            if (drop == l) return;
            OnHelloExtra(l, p, m);
            if (fresh) Emit("发现节点: " + p.Name);
            FireChanged();
            Gossip(l);
        }

        static string Remote(Link l) {
            try { return ((IPEndPoint)l.Client.Client.RemoteEndPoint).Address.ToString(); } catch { return string.Empty; }
        }

        // ---------------- 收发 ----------------
        Link LinkTo(string peerId) {
            lock (sync_) { Link l; return linkOf_.TryGetValue(peerId, out l) && l.Alive ? l : null; }
        }

        bool SendTo(string peerId, Dictionary<string, object> m) {
            Link l = LinkTo(peerId);
            if (l == null) return false;
            l.Send(Json.Stringify(m));
            return l.Alive;
        }

        void Broadcast(Dictionary<string, object> m) {
            string line = Json.Stringify(m);
            List<Link> all;
            lock (sync_) all = new List<Link>(linkOf_.Values);
            for (int i = 0; i < all.Count; i++) if (all[i].Alive) all[i].Send(line);
        }

        bool FirstSight(string mid) {
            lock (sync_) {
                if (seenMid_.ContainsKey(mid)) return false;
                seenMid_[mid] = true;
                midOrder_.Enqueue(mid);
                if (midOrder_.Count > 4096) seenMid_.Remove(midOrder_.Dequeue());
                return true;
            }
        }

        void Handle(Link l, Dictionary<string, object> m) {
            string t = Json.S(Json.Get(m, "t"));
            if (t == "hello") { OnHello(l, m); return; }
            if (l.PeerId.Length == 0) return;
            string mid = Json.S(Json.Get(m, "mid"));
            if (mid.Length > 0 && !FirstSight(mid)) return;
            MsgHandler mh = Message;
            if (mh != null) mh(m);
            if (t == "chat") OnChat(l.PeerId, m);
            else if (t == "seen") {
                List<object> mids = Json.A(Json.Get(m, "mids"));
                SeenHandler sh = Seen;
                if (mids != null && sh != null) for (int i = 0; i < mids.Count; i++) sh(Json.S(mids[i]), l.PeerId);
            } else if (t == "info") OnInfo(l.PeerId, m);
            else if (t == "peers") OnPeers(m);
            else HandleMore(l, t, m);
        }

        // ---------------- 节点信息推送 / gossip ----------------
        void PushInfo() {
            Dictionary<string, object> d = SelfInfo().ToJson();
            d["t"] = "info";
            Broadcast(d);
        }

        void OnInfo(string from, Dictionary<string, object> m) {
            PeerInfo p = PeerInfo.From(m);
            lock (sync_) {
                PeerInfo old;
                if (!peers_.TryGetValue(from, out old)) return;
                p.Id = from;
                p.Host = NetIf.ResolvePeerHost(p.Host, p.Ips, nics_, old.Host);
                p.Last = Crypto.Now();
                peers_[from] = p;
            }
            FireChanged();
        }

        void Gossip(Link only) {
            Dictionary<string, object> d = Json.Obj();
            d["t"] = "peers";
            List<object> a = Json.Arr();
            lock (sync_) foreach (KeyValuePair<string, PeerInfo> kv in peers_) a.Add(kv.Value.ToJson());
            d["list"] = a;
            if (only != null) only.Send(Json.Stringify(d)); else Broadcast(d);
        }

        /// <summary>gossip：邻居的邻居若尚未直连，就按其宣告地址直连（限速）。</summary>
        void OnPeers(Dictionary<string, object> m) {
            List<object> a = Json.A(Json.Get(m, "list"));
            if (a == null) return;
            for (int i = 0; i < a.Count; i++) {
                PeerInfo p = PeerInfo.From(Json.O(a[i]));
                if (p == null || p.Id.Length == 0 || p.Id == id_) continue;
                bool known;
                lock (sync_) known = peers_.ContainsKey(p.Id);
                if (!known) ConnectTo(NetIf.ResolvePeerHost(p.Host, p.Ips, nics_, string.Empty), p.Tcp);
            }
        }

        // ---------------- 发现 ----------------
        bool LoopbackOnly {
            get { IPAddress a; return IPAddress.TryParse(cfg_.AnnounceHost, out a) && IPAddress.IsLoopback(a); }
        }

        /// <summary>组播所用网卡：--announce-host 为回环时只用回环口，否则自动 = 全部网卡，指定则只用那一块。</summary>
        List<IPAddress> DiscIfaces() {
            List<IPAddress> r = new List<IPAddress>();
            if (LoopbackOnly) { r.Add(IPAddress.Loopback); return r; }
            for (int i = 0; i < nics_.Count; i++)
                if (cfg_.Iface.Length == 0 || nics_[i] == Nic()) r.Add(nics_[i].Address);
            return r;
        }

        void RestartUdp() {
            if (!running_) return;
            CloseUdp();
            try {
                Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                s.EnableBroadcast = true;
                s.Bind(new IPEndPoint(IPAddress.Any, cfg_.UdpPort));
                IPAddress group = IPAddress.Parse(cfg_.Group);
                List<IPAddress> ifs = DiscIfaces();
                for (int i = 0; i < ifs.Count; i++)
                    s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(group, ifs[i]));
                s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
                udp_ = s;
                Spawn(delegate { UdpLoop(s); });
                Announce();
            } catch (Exception ex) {
                CloseUdp();
                Emit("UDP 组播初始化失败（将仅靠 --join / 手动连接）: " + ex.Message);
            }
        }

        void CloseUdp() {
            Socket s = udp_;
            udp_ = null;
            if (s != null) try { s.Close(); } catch { }
        }

        void Announce() {
            Socket s = udp_;
            if (s == null) return;
            PeerInfo me = SelfInfo();
            Dictionary<string, object> d = me.ToJson();
            d["t"] = "disc";
            d["token"] = cfg_.Token;
            d["wireless"] = Wireless;
            byte[] raw = Encoding.UTF8.GetBytes(Json.Stringify(d));
            IPAddress group = IPAddress.Parse(cfg_.Group);
            List<IPAddress> ifs = DiscIfaces();
            for (int i = 0; i < ifs.Count; i++) {
                try {
                    s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, ifs[i].GetAddressBytes());
                    s.SendTo(raw, new IPEndPoint(group, cfg_.UdpPort));
                } catch { }
            }
            if (!BroadcastOn || LoopbackOnly) return;
            for (int i = 0; i < nics_.Count; i++) {
                if (cfg_.Iface.Length > 0 && nics_[i] != Nic()) continue;
                try { s.SendTo(raw, new IPEndPoint(nics_[i].Broadcast, cfg_.UdpPort)); } catch { }
            }
        }

        void UdpLoop(Socket s) {
            byte[] buf = new byte[65536];
            while (running_ && udp_ == s) {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try { n = s.ReceiveFrom(buf, ref from); } catch { if (udp_ != s) break; Thread.Sleep(200); continue; }
                Dictionary<string, object> d = null;
                try { d = Json.Parse(Encoding.UTF8.GetString(buf, 0, n)); } catch { }
                if (d == null || Json.S(Json.Get(d, "t")) != "disc") continue;
                if (Json.Get(d, "host") == null || Json.S(Json.Get(d, "host")).Length == 0) d["host"] = ((IPEndPoint)from).Address.ToString();
                try { ApplyDiscovery(d); } catch { }
            }
        }

        /// <summary>处理一条 "disc" 公告：未知节点则直连；已知节点更新宣告地址 / 头像（变化即触发 Changed）。</summary>
        public void ApplyDiscovery(Dictionary<string, object> disc) {
            string id = Json.S(Json.Get(disc, "id"));
            if (id.Length == 0 || id == id_ || Json.S(Json.Get(disc, "token")) != cfg_.Token) return;
            List<string> ips = PeerInfo.ParseIps(disc);
            string host = NetIf.ResolvePeerHost(Json.S(Json.Get(disc, "host")), ips, nics_, string.Empty);
            int tcp = Json.I(Json.Get(disc, "tcp"));
            bool linked, moved = false, changed = false;
            string name = string.Empty;
            lock (sync_) {
                PeerInfo p;
                linked = peers_.TryGetValue(id, out p) && linkOf_[id].Alive;
                if (linked) {
                    name = p.Name;
                    if (host.Length > 0 && host != p.Host) { p.Host = host; moved = true; }
                    if (!SameIps(ips, p.Ips)) p.Ips = ips;
                    object av = Json.Get(disc, "av");
                    if (av != null && Json.S(av) != p.Avatar) {
                        p.Avatar = Json.S(av);
                        if (Json.Get(disc, "avd") != null) { p.AvatarData = Json.S(Json.Get(disc, "avd")); p.AvatarImg = null; }
                        changed = true;
                    }
                    if (tcp > 0) p.Tcp = tcp;
                    p.Last = Crypto.Now();
                }
            }
            if (!linked) { ConnectTo(host, tcp); return; }
            if (moved) Emit("节点地址更新: " + name + " → " + host);
            if (moved || changed) FireChanged();
        }

        // ---------------- 聊天 ----------------
        static string NewMid() { return Guid.NewGuid().ToString("N"); }

        Dictionary<string, object> ChatMsg(string text, string to) {
            Dictionary<string, object> m = Json.Obj();
            m["t"] = "chat";
            m["mid"] = NewMid();
            m["from"] = id_;
            m["name"] = Name;
            m["text"] = text == null ? string.Empty : text;
            m["ts"] = Crypto.Now();
            m["to"] = to == null ? string.Empty : to;
            return m;
        }

        /// <summary>发出一条聊天类消息并本地回显 Chat（to 为空 = 广播）。</summary>
        void Post(Dictionary<string, object> m) {
            string to = Json.S(Json.Get(m, "to"));
            FirstSight(Json.S(Json.Get(m, "mid")));
            RaiseChat(id_, m);      // 先回显：发送方先知道自己的 fid，对端的回执才对得上
            if (to.Length == 0) Broadcast(m); else SendTo(to, m);
        }

        public void SendChat(string text, string to) { Post(ChatMsg(text, to)); }

        void RaiseChat(string from, Dictionary<string, object> m) {
            ChatHandler h = Chat;
            if (h == null) return;
            string to = Json.S(Json.Get(m, "to"));
            h(from, Json.S(Json.Get(m, "name")), Json.S(Json.Get(m, "text")), Json.L(Json.Get(m, "ts")), to.Length > 0, to,
                Json.S(Json.Get(m, "img")), Json.S(Json.Get(m, "imgf")), Json.S(Json.Get(m, "fnm")), Json.L(Json.Get(m, "fsz")),
                Json.S(Json.Get(m, "fid")), Json.S(Json.Get(m, "mid")));
        }

        void OnChat(string from, Dictionary<string, object> m) {
            string to = Json.S(Json.Get(m, "to"));
            if (to.Length > 0 && to != id_) return;
            OnChatExtra(from, m);
            RaiseChat(from, m);
        }

        public void SendSeen(string peerId, List<string> mids) {
            if (mids == null || mids.Count == 0) return;
            Dictionary<string, object> m = Json.Obj();
            m["t"] = "seen";
            List<object> a = Json.Arr();
            for (int i = 0; i < mids.Count; i++) a.Add(mids[i]);
            m["mids"] = a;
            SendTo(peerId, m);
        }

        // ---------------- 其余部分（文件 / 共享 / 远程桌面）挂接点 ----------------
        void AddHello(Dictionary<string, object> hello) { FilesHello(hello); hello["shares"] = ShareList()["list"]; }
        void OnHelloExtra(Link l, PeerInfo p, Dictionary<string, object> m) { FilesOnHello(p, m); OnShareList(p.Id, Json.A(Json.Get(m, "shares"))); }
        void OnChatExtra(string from, Dictionary<string, object> m) { FilesOnChat(from, m); }
        void HandleMore(Link l, string t, Dictionary<string, object> m) { FilesHandle(l.PeerId, t, m); SharesHandle(l.PeerId, t, m); RdHandle(l.PeerId, t, m); }
        void PeerGone(string id) { DownloadsOf(id); SharesGone(id); }
        void Periodic() { CheckDownloads(); SharesPeriodic(); }
    }
}
