using System.IO;
using System.Linq;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.InstallerUtils;
using Microsoft.Win32;
using Xunit;

namespace BrilaLix.Tests
{
    public class LibraryTests : TestEnv
    {
        [Fact]
        public void LegacyModeAnswersThroughTheFrontendLibrary()
        {
            IMode mode = new LegacyMode();
            Assert.Equal("HD-Frontend-Native.dll", mode.FrontendDllName());
            // x86 shows the CPU's hypervisor flag; other machines (Arm) show a hypervisor through the kernel, if at all.
            string flags = File.ReadAllText("/proc/cpuinfo").Split('\n').FirstOrDefault(l => l.StartsWith("flags"));
            bool hypervisor = flags != null ? flags.Split(' ').Contains("hypervisor")
                : File.Exists("/sys/hypervisor/type") || Directory.Exists("/proc/device-tree/hypervisor");
            Assert.Equal(hypervisor ? 1 : 0, mode.CheckHyperV());
        }

        [Fact]
        public void DotnetCheckerChainHandsOnUntilOneIsSatisfied()
        {
            string ndp = @"Software\BrilaLix\NDP";
            RegistryKey key = Registry.LocalMachine.CreateSubKey(ndp);
            DotnetCheckerBase chain = new CheckDotnet45Full();
            chain.SetSuccessor(new CheckDotnet35Full());

            Assert.False(chain.CheckDotnetSetup(key));

            RegistryKey v4 = key.CreateSubKey(@"v4\Full");
            v4.SetValue("Install", 1);
            v4.SetValue("Version", "4.8.03761");
            Assert.True(chain.CheckDotnetSetup(key));

            v4.SetValue("Version", "4.0.30319");
            RegistryKey v35 = key.CreateSubKey("v3.5");
            v35.SetValue("Install", 1);
            v35.SetValue("SP", 0);
            Assert.False(chain.CheckDotnetSetup(key));

            v35.SetValue("SP", 1);
            Assert.True(chain.CheckDotnetSetup(key));

            DotnetCheckerBase dotnet4 = new CheckDotnet4Full();
            Assert.True(dotnet4.CheckDotnetSetup(key));
        }
    }
}
