/*
 * Lists the machine's IPv4 addresses per interface and tags each with its type, gateway, multicast
 * and virtual hints, so callers can pick one interface for discovery. Enumerate reads
 * NetworkInterface data and switches to a DNS-based Fallback when that API is unsupported or
 * yields nothing. Select and Ranked share the Score weights. SameSubnet and PickReachable use the
 * stored masks to choose which of a peer's advertised addresses lies on a local subnet.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace Ls {
    // 一个本机 IPv4 接口的描述。
    public class NicInfo {
        public string Name = "未知网卡";
        public string Type = "以太网";
        public bool Wireless;
        public IPAddress Address = IPAddress.Any;
        public IPAddress Mask;
        public bool HasGateway;
        public bool Multicast = true;
        public bool Virtual;
        public int Index;

        public string Label { get { return Type + " · " + Name; } }
        public string Short { get { return Wireless ? "Wi-Fi" : Type; } }

        public string Key {
            get { return Address == null ? string.Empty : Address.ToString(); }
        }

        public IPAddress Broadcast { get { return NetIf.BroadcastOf(Address, Mask); } }

        public override string ToString() {
            string m = "[" + Type + "] " + Name + "  " + Address;
            if (Mask != null) m += " / " + Mask;
            if (HasGateway) m += "  · 默认网关";
            if (!Multicast) m += "  · 不支持组播";
            if (Virtual) m += "  · 虚拟网卡";
            return m;
        }
    }

    // 本机网卡枚举与判别：用 .NET 系统接口（不依赖任何系统命令），
    // 只保留真实可路由的 IPv4，过滤回环 / 链路本地 / 不可用接口。
    public static class NetIf {
        public static IPAddress BroadcastOf(IPAddress addr, IPAddress mask) {
            if (addr == null || addr.AddressFamily != AddressFamily.InterNetwork) return IPAddress.Broadcast;
            if (mask == null || mask.AddressFamily != AddressFamily.InterNetwork) return IPAddress.Broadcast;
            byte[] a = addr.GetAddressBytes();
            byte[] mk = mask.GetAddressBytes();
            if (a.Length != 4 || mk.Length != 4) return IPAddress.Broadcast;
            byte[] r = new byte[4];
            // The & 0xFF is needed because ~ widens the byte to int: ~255 is -256, and masking
            // turns it back into 0.
            for (int i = 0; i < 4; i++) r[i] = (byte)(a[i] | (~mk[i] & 0xFF));
            return new IPAddress(r);
        }

        public static bool IsUsable(IPAddress ip) {
            if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork) return false;
            byte[] b = ip.GetAddressBytes();
            if (b.Length != 4) return false;
            if (b[0] == 127) return false;            // 回环
            if (b[0] == 0) return false;              // 0.0.0.0 网络
            if (b[0] == 169 && b[1] == 254) return false; // 链路本地 APIPA
            return true;
        }

        /// <summary>
        /// Returns null for unparsable text and for IPv6 literals alike.
        /// </summary>
        public static IPAddress Parse(string s) {
            IPAddress ip;
            return IPAddress.TryParse(s, out ip) && ip.AddressFamily == AddressFamily.InterNetwork ? ip : null;
        }

        // 同一子网判定：(a & mask) == (b & mask)。任一侧没有掩码则无法判定，返回 false。
        public static bool SameSubnet(IPAddress a, IPAddress b, IPAddress mask) {
            if (a == null || b == null || mask == null) return false;
            if (a.AddressFamily != AddressFamily.InterNetwork ||
                b.AddressFamily != AddressFamily.InterNetwork) return false;
            byte[] x = a.GetAddressBytes();
            byte[] y = b.GetAddressBytes();
            byte[] m = mask.GetAddressBytes();
            for (int i = 0; i < 4; i++) {
                if ((x[i] & m[i]) != (y[i] & m[i])) return false;
            }
            return true;
        }

        // 从远端地址列表中选一个与本机某网卡同网段、可直达的地址。
        public static string PickReachable(List<string> remoteIps, List<NicInfo> local, string fallback) {
            // Remote addresses are tried in the peer's order, and the first one sharing a subnet
            // with any local NIC wins. Local entries without a mask, which includes every Fallback
            // entry, never match, so those setups always get fallback.
            if (remoteIps == null || remoteIps.Count == 0 || local == null) return fallback;
            for (int i = 0; i < remoteIps.Count; i++) {
                IPAddress ip = Parse(remoteIps[i]);
                if (!IsUsable(ip)) continue;
                for (int j = 0; j < local.Count; j++) {
                    NicInfo n = local[j];
                    if (n.Mask == null || n.Address == null || n.Address.Equals(IPAddress.Any)) continue;
                    if (SameSubnet(ip, n.Address, n.Mask)) return ip.ToString();
                }
            }
            return fallback;
        }

        // 决定点对点地址：对方自报 host 优先；缺省则从其 ips 里选一块与本机同网段的。
        public static string ResolvePeerHost(string declared, List<string> remoteIps, List<NicInfo> local, string fallback) {
            // A declared host is returned as given, without parsing or a subnet check; only a null
            // or empty one triggers the search.
            if (!string.IsNullOrEmpty(declared)) return declared;
            return PickReachable(remoteIps, local, fallback);
        }

        // ---- 启发式分类（用接口名称识别 Wi-Fi / 虚拟网卡） ----

        public static bool LooksWireless(string name) {
            // Case-insensitive substring test, so any name containing one of these fragments
            // counts as wireless.
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.ToLowerInvariant();
            return n.IndexOf("wi-fi") >= 0 || n.IndexOf("wifi") >= 0 || n.IndexOf("wlan") >= 0 ||
                   n.IndexOf("wireless") >= 0 || n.IndexOf("无线") >= 0 || n.IndexOf("wlp") >= 0 ||
                   n.IndexOf("wlan") >= 0;
        }

        /// <summary>
        /// Fragments match anywhere in the name, but "lo" is compared exactly, so names merely
        /// containing "lo" are not flagged.
        /// </summary>
        public static bool LooksVirtual(string name) {
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.ToLowerInvariant();
            return n.IndexOf("loopback") >= 0 || n.IndexOf("vmware") >= 0 || n.IndexOf("virtualbox") >= 0 ||
                   n.IndexOf("vethernet") >= 0 || n.IndexOf("docker") >= 0 || n.IndexOf("hyper-v") >= 0 ||
                   n.IndexOf("tap-") >= 0 || n.IndexOf("npcap") >= 0 || n.IndexOf("zerotier") >= 0 ||
                   n.IndexOf("hamachi") >= 0 || n.IndexOf("wsl") >= 0 || n.IndexOf("virtual") >= 0 ||
                   n == "lo";
        }

        // ---- 枚举 ----

        // 优先用 .NET 枚举真实接口。若运行环境不支持（会抛 NotImplementedException），
        // 退回到备用检测，保证程序仍能启动。
        public static List<NicInfo> Enumerate() {
            List<NicInfo> list = new List<NicInfo>();
            bool unsupported = false;
            try {
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                int idx = 0;
                for (int i = 0; i < nics.Length; i++) {
                    NetworkInterface ni = nics[i];
                    try {
                        if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                        // Unknown status is kept alongside Up, so adapters that report no state
                        // still appear.
                        if (ni.OperationalStatus != OperationalStatus.Up &&
                            ni.OperationalStatus != OperationalStatus.Unknown) continue;

                        bool wireless = ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                                        LooksWireless(ni.Name);
                        bool virt = LooksVirtual(ni.Name);
                        string type = wireless ? "Wi-Fi"
                                     : ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? "以太网" : "其他";

                        IPInterfaceProperties ipProps;
                        // NotImplementedException marks the whole API unsupported and breaks out,
                        // and the partial list is then discarded for Fallback; any other failure
                        // skips just this interface.
                        try { ipProps = ni.GetIPProperties(); }
                        catch (NotImplementedException) { unsupported = true; break; }
                        catch { continue; }

                        bool hasGw = false;
                        try {
                            foreach (GatewayIPAddressInformation g in ipProps.GatewayAddresses) {
                                if (IsUsable(g.Address)) { hasGw = true; break; }
                            }
                        } catch { }

                        // One NicInfo is added per usable address, so an interface with two IPv4
                        // addresses appears twice under one Name; idx numbers entries across all
                        // interfaces in enumeration order.
                        foreach (UnicastIPAddressInformation u in ipProps.UnicastAddresses) {
                            if (!IsUsable(u.Address)) continue;
                            IPAddress mask = null;
                            try { mask = u.IPv4Mask; }
                            catch { }
                            // A mask that is not IPv4 becomes null, because BroadcastOf and
                            // SameSubnet work on 4-byte masks.
                            if (mask != null && mask.AddressFamily != AddressFamily.InterNetwork) mask = null;

                            NicInfo n = new NicInfo();
                            n.Name = ni.Name;
                            n.Type = type;
                            n.Wireless = wireless;
                            n.Address = u.Address;
                            n.Mask = mask;
                            n.HasGateway = hasGw;
                            try { n.Multicast = ni.SupportsMulticast; }
                            catch { n.Multicast = true; }
                            n.Virtual = virt;
                            n.Index = idx++;
                            list.Add(n);
                        }
                    }
                    catch { }
                }
            }
            catch {
                unsupported = true;
            }

            if (unsupported) return Fallback();
            if (list.Count == 0) return Fallback();
            return list;
        }

        /// <summary>
        /// Uses the host name's DNS addresses; these entries have no mask and are marked as having
        /// a gateway. If none are usable, one IPAddress.Any placeholder keeps the list non-empty,
        /// but Select and PickReachable skip it, so Select then returns null.
        /// </summary>
        private static List<NicInfo> Fallback() {
            List<NicInfo> list = new List<NicInfo>();
            try {
                IPAddress[] all = Dns.GetHostAddresses(Dns.GetHostName());
                int idx = 0;
                for (int i = 0; i < all.Length; i++) {
                    if (!IsUsable(all[i])) continue;
                    NicInfo n = new NicInfo();
                    n.Name = "自动检测";
                    n.Type = "以太网";
                    n.Wireless = false;
                    n.Address = all[i];
                    n.Mask = null;
                    n.HasGateway = true;
                    n.Index = idx++;
                    list.Add(n);
                }
            }
            catch { }
            if (list.Count == 0) {
                NicInfo n = new NicInfo();
                n.Name = "默认接口";
                n.Type = "以太网";
                n.Address = IPAddress.Any;
                n.Mask = null;
                n.HasGateway = true;
                list.Add(n);
            }
            return list;
        }

        // ---- 选择 ----

        // 评分选择：给定用户偏好确定选哪一块发现网卡。
        // 评分依据：配置匹配 > Wi-Fi 偏好 > 有可路由网关 > 非虚拟 > 无线 > 支持组播 > 有掩码。
        private static int Score(NicInfo n, string iface, bool preferWireless) {
            // Weights are 1000 for a config match, 400 for Wi-Fi when preferred, 60 for a gateway,
            // 30 for non-virtual, 20 for wireless, 10 for multicast and 5 for a mask. Everything
            // except the match totals at most 525, so a match always wins. A wired NIC with all
            // flags scores 60+30+10+5 = 105; on Wi-Fi it scores 125, or 525 with preferWireless.
            int s = 0;
            if (!string.IsNullOrEmpty(iface)) {
                // iface may be an address or a name, and the name also matches as a
                // case-insensitive substring, so "eth" matches "Ethernet 2".
                if (string.Equals(n.Address.ToString(), iface, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(n.Name, iface, StringComparison.OrdinalIgnoreCase) ||
                    n.Name.ToLowerInvariant().IndexOf(iface.ToLowerInvariant()) >= 0) s += 1000;
            }
            if (preferWireless && n.Wireless) s += 400;
            if (n.Wireless) s += 20;
            if (n.HasGateway) s += 60;
            if (!n.Virtual) s += 30;
            if (n.Multicast) s += 10;
            if (n.Mask != null) s += 5;
            return s;
        }

        /// <summary>
        /// Entries with a null or Any address are never chosen; the strict &gt; keeps the earliest
        /// of equally scored entries.
        /// </summary>
        public static NicInfo Select(List<NicInfo> nics, string iface, bool preferWireless) {
            if (nics == null || nics.Count == 0) return null;
            NicInfo best = null;
            int bestScore = int.MinValue;
            for (int i = 0; i < nics.Count; i++) {
                NicInfo n = nics[i];
                if (n.Address == null || n.Address.Equals(IPAddress.Any)) continue;
                int sc = Score(n, iface, preferWireless);
                if (sc > bestScore) { bestScore = sc; best = n; }
            }
            return best;
        }

        // 按同样的评分规则排序全部接口（最佳在前）。
        // 同分按枚举序号，保证顺序稳定可复现。
        public static List<NicInfo> Ranked(List<NicInfo> nics, string iface, bool preferWireless) {
            // Sorts a copy, so the caller's list keeps its order; unlike Select, this keeps
            // entries with an Any address.
            List<NicInfo> order = new List<NicInfo>(nics);
            order.Sort(delegate(NicInfo a, NicInfo b) {
                if (object.ReferenceEquals(a, b)) return 0;
                int sa = Score(a, iface, preferWireless);
                int sb = Score(b, iface, preferWireless);
                if (sa != sb) return sb.CompareTo(sa);   // 分高优先
                // List.Sort is not stable, so this Index tiebreak is what keeps equal scores in
                // enumeration order.
                return a.Index.CompareTo(b.Index);
            });
            return order;
        }

        /// <summary>
        /// Numbers entries from 1 and trims the last newline, so the text carries no trailing blank
        /// line.
        /// </summary>
        public static string Describe(List<NicInfo> nics) {
            if (nics == null || nics.Count == 0) return "（未发现可用 IPv4 网卡）";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < nics.Count; i++) {
                sb.Append("  ").Append(i + 1).Append(". ").Append(nics[i].ToString()).Append('\n');
            }
            return sb.ToString().TrimEnd('\n');
        }
    }
}
