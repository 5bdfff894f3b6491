using System.IO;
using System.ServiceProcess;
using System.Xml;
using BrilaLix.renviNo.Common;
using BrilaLix.renviNo.InstallerUtils;
using Microsoft.Win32;
using Xunit;

namespace BrilaLix.Tests
{
    public class ServicesTests : TestEnv
    {
        private static readonly string Payload = Path.Combine(BinDir, "../../../../BrilaLix.renviNo.Installer/ProgramData");

        private InstallerProperties Install(bool withDriver)
        {
            InstallerProperties props = new InstallerProperties { InstallDir = Dir("install"), DataDir = Dir("R&D data") };
            if (withDriver)
            {
                Write("driver", "install", "BstkDrv.sys");
            }
            Dir("R&D data", "Manager");
            File.Copy(Path.Combine(Payload, "Manager", "BstkGlobal.xml.in"), Path.Combine(Work, "R&D data", "Manager", "BstkGlobal.xml.in"));
            Dir("R&D data", "Android");
            File.Copy(Path.Combine(Payload, "Android", "Android.bstk.in"), Path.Combine(Work, "R&D data", "Android", "Android.bstk.in"));
            return props;
        }

        private static string ImagePath(string name)
        {
            return (string)Registry.LocalMachine.OpenSubKey(ServiceController.ServicesKey + "\\" + name).GetValue("ImagePath");
        }

        [Fact]
        public void InstallServicesRegistersTheDriverAndWritesTheVmFiles()
        {
            InstallerProperties props = Install(true);
            ServiceManager.Install(Strings.BstLogRotatorServiceName, "Log rotator", "/opt/old/HD-LogRotatorService.exe");

            Assert.Equal(0, new BrilalixServices(props).InstallServices());

            Assert.Equal(@"\??\" + Path.Combine(props.InstallDir, "BstkDrv.sys"), ImagePath(Strings.BstHDPlusDrvName));
            Assert.False(ServiceManager.ServiceIsInstalled(Strings.BstLogRotatorServiceName));
            string global = File.ReadAllText(Path.Combine(props.DataDir, "Manager", "BstkGlobal.xml"));
            string bstk = File.ReadAllText(Path.Combine(props.DataDir, "Android", "Android.bstk"));
            Assert.DoesNotContain("@@", global + bstk);
            XmlDocument globalDoc = new XmlDocument();
            globalDoc.LoadXml(global);
            Assert.Equal(props.DataDir + "\\", globalDoc.DocumentElement["Global"]["SystemProperties"].GetAttribute("defaultMachineFolder"));
            Assert.Contains(Path.Combine(props.InstallDir, "HD-Plus-Devices.dll"), bstk);
            Assert.Contains("RAMSize=\"" + Utils.GetAndroidVMMemory(true) + "\"", bstk);

            // Run again: the registered driver and the existing descriptor stay.
            File.WriteAllText(Path.Combine(props.DataDir, "Android", "Android.bstk"), "<kept/>");
            Assert.Equal(0, new BrilalixServices(props).InstallServices());
            Assert.Equal("<kept/>", File.ReadAllText(Path.Combine(props.DataDir, "Android", "Android.bstk")));
            Assert.Single(ServiceController.GetDevices());

            new BrilalixServices(props).UninstallBrilalixServices();
            Assert.False(ServiceManager.ServiceIsInstalled(Strings.BstHDPlusDrvName));
        }

        [Fact]
        public void PartialUpgradeAddsTheUpdateDisk()
        {
            InstallerProperties props = Install(true);
            props.IsPartialUpgrade = true;
            Assert.Equal(0, new BrilalixServices(props).InstallServices());

            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(props.DataDir, "Android", "Android.bstk"));
            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("v", "http://www.innotek.de/VirtualBox-settings");
            Assert.NotNull(doc.SelectSingleNode("//v:HardDisks/v:HardDisk[@location='Update.vdi']", ns));
            Assert.NotNull(doc.SelectSingleNode("//v:StorageController/v:AttachedDevice[@port='5']/v:Image[@uuid='{26872de0-065d-403e-b019-fa04012faa87}']", ns));
        }

        [Fact]
        public void WithoutTheDriverFileOnlyOldServicesAreRemoved()
        {
            InstallerProperties props = Install(false);
            ServiceManager.Install(Strings.GetHDPlusAndroidServiceName("Android"), "Android", "/opt/old/HD-Plus-Service.exe");

            Assert.Equal(0, new BrilalixServices(props).InstallServices());
            Assert.False(ServiceManager.ServiceIsInstalled(Strings.GetHDPlusAndroidServiceName("Android")));
            Assert.Empty(ServiceController.GetDevices());
            Assert.False(File.Exists(Path.Combine(props.DataDir, "Manager", "BstkGlobal.xml")));
        }

        [Fact]
        public void DriverRegisteredFromAnotherFolderIsReplaced()
        {
            InstallerProperties props = Install(true);
            ServiceManager.InstallKernelDriver(Strings.BstHDPlusDrvName, "old", "/opt/old/BstkDrv.sys");
            Assert.Equal(0, new BrilalixServices(props).InstallServices());
            Assert.Equal(@"\??\" + Path.Combine(props.InstallDir, "BstkDrv.sys"), ImagePath(Strings.BstHDPlusDrvName));
        }

        [Fact]
        public void ServiceMarkedForDeletionAsksForReboot()
        {
            Assert.Equal(0, BrilalixServices.CheckForBrilaLixServicesMarkForDeletion());
            ServiceManager.Install(Strings.BstLogRotatorServiceName, "Log rotator", "/opt/HD-LogRotatorService.exe");
            Assert.Equal(0, BrilalixServices.CheckForBrilaLixServicesMarkForDeletion());
            Registry.LocalMachine.OpenSubKey(ServiceController.ServicesKey + "\\" + Strings.BstLogRotatorServiceName, true).SetValue("DeleteFlag", 1);
            Assert.Equal(-30, BrilalixServices.CheckForBrilaLixServicesMarkForDeletion());
        }
    }
}
