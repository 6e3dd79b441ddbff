/*
 * Holds the node's settings and peer records, and keeps a subset of the settings in prefs.json.
 * NodeConfig supplies defaults. Prefs.Load overlays saved values onto it and Prefs.Save writes the
 * same keys back, and both swallow every I/O or parse error. PeerInfo is a peer as exchanged in
 * JSON: ToJson and From use the same keys, derive the display name through JoinName and pass
 * nicknames through CleanNick.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;

namespace Ls {
    // 本地偏好。

    public class NodeConfig {
        public string Name = string.Empty;
        public string Nick = string.Empty;     // 用户可设的备注
        public int TcpPort = 9001;
        public int UdpPort = 54545;
        public string Group = "239.12.34.56";
        public string Join = string.Empty;
        public string Token = string.Empty;
        public string AnnounceHost = string.Empty;
        public string Iface = string.Empty;
        public bool PreferWireless;
        public bool UseBroadcast = true;
        public string Say = string.Empty;
        public bool Cli;
        public bool NoTray;
        public bool NoSound;
        public bool MsgSound = true;
        public bool DoneSound = true;
        public bool ShowStatusLog = true;       // 公共区域提示行：是否显示 已保存 / 图片已更新 等系统提示
        public string MsgSoundFile = string.Empty;
        public string DoneSoundFile = string.Empty;
        public string ShotHotkey = "Ctrl+Alt+A";
        public string SayPeer = string.Empty;
        public string Drive = string.Empty;
        public string Image = string.Empty;
        public string File = string.Empty;
        public string Viewer = string.Empty;
        public int Width = 980;
        public int Height = 660;
        public string DataDir = "data";
        public string Avatar = string.Empty;
        /// <summary>
        /// Valid values run from -1 to 11; Load maps saved "row", "rowHover" and "rowSel" values
        /// outside 0..11 back to -1.
        /// </summary>
        public int RowBg = -1;      // -1 随主题；否则取 12 种底色之一
        public int RowHoverBg = -1;
        public int RowSelBg = -1;
        public bool AllowRd;
        public bool GetFile = false;
        /// <summary>
        /// Tries the machine name first and the DNS host name second, both trimmed; if both are
        /// blank or throw, it returns the fixed local label.
        /// </summary>
        public static string ComputerName() {
            try {
                string m = Environment.MachineName;
                if (m != null && m.Trim().Length > 0) return m.Trim();
            } catch {
            }
            try {
                string d = System.Net.Dns.GetHostName();
                if (d != null && d.Trim().Length > 0) return d.Trim();
            } catch {
            }
            return "本机";
        }
        /// <summary>
        /// Collapses each run of spaces or control characters, including tab and line breaks, into
        /// one space, drops leading runs, and stops once 24 characters are built. For example, "
        /// Ann\t\n Lee " becomes "Ann Lee": the leading blanks meet an empty builder, so ws stays
        /// false, and the trailing blank is never flushed because no character follows it.
        /// </summary>
        public static string CleanNick(string s) {
            if (s == null) return string.Empty;
            StringBuilder sb = new StringBuilder(s.Length);
            bool ws = false;
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                if (char.IsControl(c) || c == '\n' || c == '\r' || c == '\t') { ws = sb.Length > 0; continue; }
                if (c == ' ') { ws = sb.Length > 0; continue; }
                if (ws) { sb.Append(' '); ws = false; }
                sb.Append(c);
                // The cap is checked after appending, so the inserted separator spaces count
                // toward the 24.
                if (sb.Length >= 24) break;
            }
            return sb.ToString().Trim();
        }
    }

    public static class Prefs {
        /// <summary>
        /// An empty dataDir falls back to the relative "data" folder, which resolves against the
        /// working directory.
        /// </summary>
        private static string PrefsFile(string dataDir) {
            return Path.Combine(string.IsNullOrEmpty(dataDir) ? "data" : dataDir, "prefs.json");
        }

        // 仅补全由命令行/网卡推断未指定的字段，不覆盖用户显式设置。
        public static void Load(NodeConfig cfg, string dataDir, bool ifaceExplicit, bool broadcastExplicit) {
            // Only iface and broadcast respect the explicit flags; every other key present
            // overwrites the current value. A missing file or a null parse leaves cfg untouched,
            // and an exception partway keeps the keys already applied.
            try {
                string path = PrefsFile(dataDir);
                if (!File.Exists(path)) return;
                Dictionary<string, object> d = Json.Parse(File.ReadAllText(path, Encoding.UTF8));
                if (d == null) return;
                if (!ifaceExplicit) {
                    object v = Json.Get(d, "iface");
                    if (v != null) cfg.Iface = Json.S(v);
                }
                if (!broadcastExplicit) {
                    object v = Json.Get(d, "broadcast");
                    if (v != null) cfg.UseBroadcast = Json.B(v);
                }
                object av = Json.Get(d, "avatar");
                if (av != null) cfg.Avatar = Json.S(av);
                object nk = Json.Get(d, "nick");
                if (nk != null) cfg.Nick = NodeConfig.CleanNick(Json.S(nk));
                object bg = Json.Get(d, "bg");
                // The first non-negative value in a "bg" object becomes RowBg without clamping; a
                // "row" key, read next, overrides it when present.
                if (bg != null) { Dictionary<string, object> o = Json.O(bg); if (o != null && o.Count > 0) { foreach (KeyValuePair<string, object> p in o) { int swi = Json.I(p.Value); if (swi >= 0) { cfg.RowBg = swi; break; } } } }
                object row = Json.Get(d, "row"); if (row != null) cfg.RowBg = ClampSwatch(Json.I(row));
                object rh = Json.Get(d, "rowHover"); if (rh != null) cfg.RowHoverBg = ClampSwatch(Json.I(rh));
                object rs = Json.Get(d, "rowSel"); if (rs != null) cfg.RowSelBg = ClampSwatch(Json.I(rs));
                object ar = Json.Get(d, "allowRd"); if (ar != null) cfg.AllowRd = Json.B(ar);
                object sm = Json.Get(d, "msgSound"); if (sm != null) cfg.MsgSound = Json.B(sm);
                object sd = Json.Get(d, "doneSound"); if (sd != null) cfg.DoneSound = Json.B(sd);
                object ss = Json.Get(d, "showStatusLog"); if (ss != null) cfg.ShowStatusLog = Json.B(ss);
                object sf = Json.Get(d, "msgSoundFile"); if (sf != null) cfg.MsgSoundFile = Json.S(sf);
                object sg = Json.Get(d, "doneSoundFile"); if (sg != null) cfg.DoneSoundFile = Json.S(sg);
                object sk = Json.Get(d, "shotHotkey"); if (sk != null) cfg.ShotHotkey = Json.S(sk);
            } catch {
            }
        }

        /// <summary>
        /// Any value outside 0..11 maps to -1, the theme default: 12 gives -1, 3 stays 3.
        /// </summary>
        private static int ClampSwatch(int i) { return i >= 0 && i < 12 ? i : -1; }

        /// <summary>
        /// Writes exactly the keys Load reads, not ports, name or other fields; ints are widened to
        /// long for Json. Every error, including a failed CreateDirectory, is swallowed, so a
        /// failed save is silent.
        /// </summary>
        public static void Save(NodeConfig cfg, string dataDir) {
            try {
                string dir = string.IsNullOrEmpty(dataDir) ? "data" : dataDir;
                Directory.CreateDirectory(dir);
                Dictionary<string, object> d = Json.Obj();
                d["iface"] = cfg.Iface;
                d["broadcast"] = cfg.UseBroadcast;
                d["avatar"] = cfg.Avatar;
                d["nick"] = cfg.Nick;
                d["row"] = (long)cfg.RowBg;
                d["rowHover"] = (long)cfg.RowHoverBg;
                d["rowSel"] = (long)cfg.RowSelBg;
                d["allowRd"] = cfg.AllowRd;
                d["msgSound"] = cfg.MsgSound;
                d["doneSound"] = cfg.DoneSound;
                d["showStatusLog"] = cfg.ShowStatusLog;
                d["msgSoundFile"] = cfg.MsgSoundFile;
                d["doneSoundFile"] = cfg.DoneSoundFile;
                d["shotHotkey"] = cfg.ShotHotkey;
                File.WriteAllText(PrefsFile(dir), Json.Stringify(d), Encoding.UTF8);
            } catch {
            }
        }
    }

    public class PeerInfo {
        public string Id = string.Empty;
        public string Name = string.Empty;
        public string Nick = string.Empty;
        public string Machine = string.Empty;
        public string Host = string.Empty;
        public int Tcp;
        public long Last;
        public List<string> Ips = new List<string>();
        public string Avatar = string.Empty;
        public string AvatarData = string.Empty;
        internal object AvatarImg;
        /// <summary>
        /// Decodes the base64 AvatarData once and caches the Image in AvatarImg. Later calls return
        /// that cache whenever AvatarData is non-empty, even if AvatarData changed since. The
        /// MemoryStream stays open because GDI+ images keep reading from their source stream. Bad
        /// data returns null and nothing is cached, so decoding is retried on each call.
        /// </summary>
        public Image Photo() {
            if (AvatarData == null || AvatarData.Length == 0) return null;
            Image ex = AvatarImg as Image; if (ex != null) return ex;
            try { byte[] raw = Convert.FromBase64String(AvatarData); Image img; MemoryStream ms = new MemoryStream(raw); img = Image.FromStream(ms); AvatarImg = img; return img; } catch { return null; }
        }

        /// <summary>
        /// "name" carries the already-resolved display name; nick, cn and avd are written only when
        /// non-empty, and ints are widened to long.
        /// </summary>
        public Dictionary<string, object> ToJson() {
            Dictionary<string, object> d = Json.Obj();
            d["id"] = Id;
            d["name"] = JoinName(Nick, Machine, Name);
            d["host"] = Host;
            if (Nick.Length > 0) d["nick"] = Nick;
            if (Machine.Length > 0) d["cn"] = Machine;
            d["tcp"] = (long)Tcp;
            d["last"] = Last;
            d["av"] = Avatar;
            if (AvatarData.Length > 0) d["avd"] = AvatarData;
            List<object> a = Json.Arr();
            for (int i = 0; i < Ips.Count; i++) a.Add(Ips[i]);
            d["ips"] = a;
            return d;
        }

        /// <summary>
        /// Name is rebuilt from the cleaned nick and cn, with the sent "name" only as fallback, so
        /// a ToJson/From round trip keeps the display name; the nick is cleaned again because it
        /// comes from the peer.
        /// </summary>
        public static PeerInfo From(Dictionary<string, object> d) {
            if (d == null) return null;
            PeerInfo p = new PeerInfo();
            p.Id = Json.S(Json.Get(d, "id"));
            p.Nick = NodeConfig.CleanNick(Json.S(Json.Get(d, "nick")));
            p.Machine = Json.S(Json.Get(d, "cn"));
            p.Name = JoinName(p.Nick, p.Machine, Json.S(Json.Get(d, "name")));
            p.Host = Json.S(Json.Get(d, "host"));
            p.Tcp = Json.I(Json.Get(d, "tcp"));
            p.Last = Json.L(Json.Get(d, "last"));
            p.Ips = ParseIps(d);
            p.Avatar = Json.S(Json.Get(d, "av"));
            p.AvatarData = Json.S(Json.Get(d, "avd"));
            return p;
        }

        // 显示名：备注优先，其次机器名，最后退回给定名称。
        public static string JoinName(string nick, string machine, string fallback) {
            if (nick != null && nick.Length > 0) return nick;
            if (machine != null && machine.Length > 0) return machine;
            return fallback == null ? string.Empty : fallback;
        }

        /// <summary>
        /// Entries that convert to an empty string are dropped, and a null from Json.A gives an
        /// empty list.
        /// </summary>
        public static List<string> ParseIps(Dictionary<string, object> d) {
            List<string> r = new List<string>();
            List<object> a = Json.A(Json.Get(d, "ips"));
            if (a != null) for (int i = 0; i < a.Count; i++) { string v = Json.S(a[i]); if (v.Length > 0) r.Add(v); }
            return r;
        }
    }
}
