using System;
using Xunit;

namespace Ls.Tests {
    public class SmokeTests {
        [Fact]
        public void SelfTestPassesEveryCheck() {
            int code;
            string o = Util.Run(out code, "--smoke");
            string failed = string.Empty;
            foreach (string line in o.Split('\n')) if (line.Contains("[FAIL]")) failed += line + "\n";
            Assert.True(code == 0, failed.Length > 0 ? failed : o);
        }
    }
}
