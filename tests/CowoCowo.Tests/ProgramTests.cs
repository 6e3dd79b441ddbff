using System;
using Xunit;

namespace Ls.Tests {
    public class ProgramTests {
        [Fact]
        public void HelpPrintsUsageAndNotes() {
            int code;
            string o = Util.Run(out code, "--help");
            Assert.Equal(0, code);
            Assert.StartsWith("用法: CowoCowo.exe [选项]", o);
            Assert.Contains("  --smoke                运行内核双节点自检", o);
            Assert.Contains("同一台机器运行多个实例请用 --name 指定不同名称以便区分。", o);
        }

        [Fact]
        public void VersionPrintsAssemblyVersion() {
            int code;
            string o = Util.Run(out code, "--version");
            Assert.Equal(0, code);
            Assert.Contains("程序集版本 " + typeof(Program).Assembly.GetName().Version, o);
        }

        [Fact]
        public void ListIfacesPrintsHeadingAndTip() {
            int code;
            string o = Util.Run(out code, "--list-ifaces", "--data", Util.TempDir());
            Assert.Equal(0, code);
            Assert.StartsWith("CowoCowo · 可用 IPv4 网卡（组播 / 广播发现端点）", o);
            Assert.Contains(NetIf.Describe(NetIf.Enumerate()), o);
            Assert.Contains("提示: [Wi-Fi] 为无线网卡", o);
        }
    }
}
