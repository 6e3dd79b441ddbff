using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ls.Tests {
    static class Util {
        public static string TempDir() {
            string d = Path.Combine(Path.GetTempPath(), "ls_test_" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(d);
            return d;
        }

        public static bool Wait(Func<bool> cond, int ms) {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < end) {
                if (cond()) return true;
                System.Threading.Thread.Sleep(40);
            }
            return cond();
        }

        static int port_ = 19300 + (System.Diagnostics.Process.GetCurrentProcess().Id % 50) * 20;

        /// <summary>回环上的测试节点：独立端口与数据目录，发现只走回环口。</summary>
        public static NodeConfig Cfg(string name) {
            NodeConfig c = new NodeConfig();
            c.Name = name;
            c.TcpPort = System.Threading.Interlocked.Increment(ref port_);
            c.UdpPort = c.TcpPort + 36000;
            c.AnnounceHost = "127.0.0.1";
            c.DataDir = TempDir();
            return c;
        }

        public static PeerNode Started(NodeConfig c) {
            PeerNode n = new PeerNode(c);
            Assert.True(n.Start());
            return n;
        }

        /// <summary>两个已互联的节点。</summary>
        public static PeerNode[] Pair() {
            PeerNode a = Started(Cfg("甲")), b = Started(Cfg("乙"));
            b.ConnectTo("127.0.0.1", a.TcpPort);
            Assert.True(Wait(delegate { return a.LinkedCount == 1 && b.LinkedCount == 1; }, 6000));
            return new PeerNode[] { a, b };
        }

        // 运行 Program.Main 并截获标准输出
        public static string Run(out int code, params string[] args) {
            TextWriter old = Console.Out;
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            StringWriter sw = new StringWriter();
            Console.SetOut(sw);
            try { code = Program.Main(args); }
            finally { Console.SetOut(old); }
            return sw.ToString();
        }
    }
}
