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
