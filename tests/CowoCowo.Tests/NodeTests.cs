using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Ls.Tests {
    public class NodeTests {
        [Fact]
        public void TwoNodesLinkChatPrivatelyAndAcknowledge() {
            PeerNode[] p = Util.Pair();
            PeerNode a = p[0], b = p[1];
            try {
                List<string> atB = new List<string>(), atA = new List<string>();
                string seenMid = null, seenBy = null;
                b.Chat += delegate(string from, string name, string text, long ts, bool priv, string to, string img, string imgf, string fn, long fs, string fid, string mid) {
                    lock (atB) atB.Add(from + "|" + text + "|" + priv + "|" + to + "|" + mid);
                };
                a.Chat += delegate(string from, string name, string text, long ts, bool priv, string to, string img, string imgf, string fn, long fs, string fid, string mid) {
                    lock (atA) atA.Add(from + "|" + text + "|" + priv + "|" + to + "|" + mid);
                };
                b.Seen += delegate(string mid, string reader) { seenMid = mid; seenBy = reader; };
                Assert.Equal(2, a.Peers().Count);
                Assert.Equal(a.Id, a.Peers()[0].Id);

                a.SendChat("大家好", string.Empty);
                Assert.Equal(a.Id + "|大家好|False|", atA[0].Substring(0, atA[0].LastIndexOf('|')));
                Assert.True(Util.Wait(delegate { lock (atB) return atB.Count == 1; }, 4000));
                Assert.StartsWith(a.Id + "|大家好|False||", atB[0]);

                b.SendChat("只给甲", a.Id);
                Assert.True(Util.Wait(delegate { lock (atA) return atA.Count == 2; }, 4000));
                Assert.StartsWith(b.Id + "|只给甲|True|" + a.Id + "|", atA[1]);
                string mid2 = atA[1].Substring(atA[1].LastIndexOf('|') + 1);

                a.SendSeen(b.Id, new List<string> { atB[0].Substring(atB[0].LastIndexOf('|') + 1) });
                Assert.True(Util.Wait(delegate { return seenBy == a.Id; }, 4000));
                Assert.Equal(atB[0].Substring(atB[0].LastIndexOf('|') + 1), seenMid);
                Assert.NotEqual(mid2, seenMid);
            } finally { a.Stop(); b.Stop(); }
        }

        [Fact]
        public void TerminalModeListsPeersAndChats() {
            PeerNode a = Util.Started(Util.Cfg("终端对端"));
            NodeConfig c = Util.Cfg("终端");
            string got = null;
            a.Chat += delegate(string from, string name, string text, long ts, bool priv, string to, string img, string imgf, string fn, long fs, string fid, string mid) {
                if (priv) got = text;
            };
            string exe = typeof(Program).Assembly.Location;
            ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + exe + "\" --cli --tcp-port " + c.TcpPort + " --udp-port " + c.UdpPort
                + " --data \"" + c.DataDir + "\" --announce-host 127.0.0.1 --join 127.0.0.1:" + a.TcpPort);
            si.UseShellExecute = false; si.RedirectStandardInput = true; si.RedirectStandardOutput = true;
            si.StandardOutputEncoding = Encoding.UTF8;
            Process pr = Process.Start(si);
            StringBuilder output = new StringBuilder();
            pr.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            pr.BeginOutputReadLine();
            try {
                Stream stdin = pr.StandardInput.BaseStream;
                Action<string> type = delegate(string line) { byte[] b = Encoding.UTF8.GetBytes(line + "\n"); stdin.Write(b, 0, b.Length); stdin.Flush(); };
                Assert.True(Util.Wait(delegate { return a.LinkedCount == 1; }, 15000));
                type("/peers");
                Assert.True(Util.Wait(delegate { lock (output) return output.ToString().Contains(a.Id); }, 5000));
                type("/to " + a.Id + " 终端私聊");
                Assert.True(Util.Wait(delegate { return got == "终端私聊"; }, 5000));
                a.SendChat("回给终端", string.Empty);
                Assert.True(Util.Wait(delegate { lock (output) return output.ToString().Contains("] 回给终端"); }, 5000));
                type("/quit");
                Assert.True(pr.WaitForExit(10000));
                Assert.Equal(0, pr.ExitCode);
                string o = output.ToString();
                Assert.Contains("CowoCowo  ·  终端模式  ·  ", o);
                Assert.Contains("直接输入文本即广播消息。", o);
            } finally {
                if (!pr.HasExited) pr.Kill();
                a.Stop();
            }
        }

        [Fact]
        public void TokenMismatchRefusesLink() {
            NodeConfig ca = Util.Cfg("甲"), cb = Util.Cfg("乙");
            ca.Token = "one"; cb.Token = "two";
            PeerNode a = Util.Started(ca), b = Util.Started(cb);
            try {
                b.ConnectTo("127.0.0.1", a.TcpPort);
                System.Threading.Thread.Sleep(1500);
                Assert.Equal(0, a.LinkedCount);
                Assert.Equal(1, a.Peers().Count);
                Assert.Equal(1, b.Peers().Count);
            } finally { a.Stop(); b.Stop(); }
        }

        [Fact]
        public void DuplicateMidIsDeliveredOnce() {
            PeerNode a = Util.Started(Util.Cfg("甲"));
            int chats = 0;
            a.Chat += delegate(string from, string name, string text, long ts, bool priv, string to, string img, string imgf, string fn, long fs, string fid, string mid) { chats++; };
            TcpClient raw = new TcpClient("127.0.0.1", a.TcpPort);
            try {
                StreamWriter w = new StreamWriter(raw.GetStream(), new UTF8Encoding(false));
                w.NewLine = "\n";
                w.WriteLine("{\"t\":\"hello\",\"id\":\"rawpeer\",\"name\":\"raw\",\"host\":\"127.0.0.1\",\"tcp\":1,\"token\":\"\"}");
                string chat = "{\"t\":\"chat\",\"mid\":\"m-dup\",\"from\":\"rawpeer\",\"name\":\"raw\",\"text\":\"x\",\"to\":\"\"}";
                w.WriteLine(chat); w.WriteLine(chat); w.Flush();
                Assert.True(Util.Wait(delegate { return chats >= 1; }, 4000));
                System.Threading.Thread.Sleep(500);
                Assert.Equal(1, chats);
                Assert.Equal(1, a.LinkedCount);
                raw.Close();
                Assert.True(Util.Wait(delegate { return a.LinkedCount == 0; }, 4000));
            } finally { raw.Close(); a.Stop(); }
        }

        [Fact]
        public void PeerOrderAndIpSetRules() {
            PeerInfo self = new PeerInfo(); self.Id = "S"; self.Name = "z";
            PeerInfo x = new PeerInfo(); x.Id = "B"; x.Name = "同名";
            PeerInfo y = new PeerInfo(); y.Id = "A"; y.Name = "同名";
            PeerInfo z = new PeerInfo(); z.Id = "C"; z.Name = "a";
            List<PeerInfo> l = new List<PeerInfo> { x, z, self, y };
            l.Sort(delegate(PeerInfo p, PeerInfo q) { return PeerNode.ComparePeers(p, q, "S"); });
            Assert.Equal("S,C,A,B", string.Join(",", l.ConvertAll(delegate(PeerInfo p) { return p.Id; }).ToArray()));
            foreach (PeerInfo p in l) {
                Assert.Equal(0, PeerNode.ComparePeers(p, p, "S"));
                foreach (PeerInfo q in l) Assert.Equal(Math.Sign(PeerNode.ComparePeers(p, q, "S")), -Math.Sign(PeerNode.ComparePeers(q, p, "S")));
            }
            Assert.True(PeerNode.SameIps(new List<string> { "1.1.1.1", "2.2.2.2" }, new List<string> { "2.2.2.2", "1.1.1.1" }));
            Assert.False(PeerNode.SameIps(new List<string> { "1.1.1.1", "2.2.2.2" }, new List<string> { "1.1.1.1", "3.3.3.3" }));
            Assert.False(PeerNode.SameIps(new List<string> { "1.1.1.1" }, new List<string> { "1.1.1.1", "1.1.1.1" }));
        }

        [Fact]
        public void DiscoveryUpdatesHostAndAvatarWithoutDroppingLink() {
            PeerNode[] p = Util.Pair();
            PeerNode a = p[0], b = p[1];
            try {
                int changed = 0;
                a.Changed += delegate { changed++; };
                Dictionary<string, object> disc = Json.Obj();
                disc["t"] = "disc"; disc["id"] = b.Id; disc["host"] = "10.99.88.77"; disc["tcp"] = (long)b.TcpPort; disc["token"] = "";
                disc["av"] = "9,0";
                List<object> ips = Json.Arr(); ips.Add("10.99.88.77"); disc["ips"] = ips;
                a.ApplyDiscovery(disc);
                PeerInfo seen = a.Peers().Find(delegate(PeerInfo q) { return q.Id == b.Id; });
                Assert.Equal("10.99.88.77", seen.Host);
                Assert.Equal("9,0", seen.Avatar);
                Assert.True(changed >= 1);
                Assert.Equal(1, a.LinkedCount);
                int before = changed;
                a.ApplyDiscovery(disc);
                Assert.Equal(before, changed);
            } finally { a.Stop(); b.Stop(); }
        }
    }
}
