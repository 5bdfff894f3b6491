using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using BrilaLix.renviNo.Common;

namespace BrilaLix.renviNo.InstallerUtils
{
    /// <summary>
    /// During an upgrade, builds the new data folder's VM files from the new templates and carries
    /// over from the backup data folder what belongs to the user: each VM's user disks (Data.vdi,
    /// SDCard.vdi) and the identity of its descriptor, the machine's uuid and the uuids under which
    /// the user disks are attached (read through the VM-descriptor XML classes).
    /// </summary>
    public class UpgradeWithLatestBstkFileStructure
    {
        private static readonly string[] sUserDisks = { "Data.vdi", "SDCard.vdi" };

        public bool HandleUpgrade(InstallerProperties installerProperties)
        {
            Logger.Info("HandleUpgrade start from {0}", installerProperties.BackupDataDir);
            try
            {
                BrilalixServices services = new BrilalixServices(installerProperties);
                if (!services.InstallVirtualBoxConfig(installerProperties.DataDir))
                {
                    return false;
                }
                string globalFile = Path.Combine(installerProperties.DataDir, "Manager", "BstkGlobal.xml");
                foreach (string vmName in installerProperties.VmList)
                {
                    string oldDir = Path.Combine(installerProperties.BackupDataDir, vmName);
                    string newDir = Path.Combine(installerProperties.DataDir, vmName);
                    Directory.CreateDirectory(newDir);
                    foreach (string disk in sUserDisks)
                    {
                        string oldDisk = Path.Combine(oldDir, disk);
                        if (File.Exists(oldDisk) && !InstallerUtils.FileMoveThenCopy(oldDisk, Path.Combine(newDir, disk), installerProperties))
                        {
                            return false;
                        }
                    }

                    string oldBstk = Path.Combine(oldDir, vmName + ".bstk");
                    string newBstk = Path.Combine(newDir, vmName + ".bstk");
                    if (!File.Exists(oldBstk))
                    {
                        Logger.Info("No descriptor for {0} in the backup", vmName);
                        continue;
                    }
                    VirtualBox oldVm = Read(oldBstk);
                    if (vmName != "Android")
                    {
                        File.Copy(oldBstk, newBstk, true);
                        continue;
                    }
                    if (!services.InstallVmConfig(installerProperties.InstallDir, installerProperties.DataDir))
                    {
                        return false;
                    }
                    Dictionary<string, string> identity = GetIdentity(oldVm, Read(newBstk));
                    Replace(newBstk, identity);
                    Replace(globalFile, identity);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("HandleUpgrade failed: {0}", e.ToString());
                return false;
            }
        }

        private static VirtualBox Read(string path)
        {
            using (StreamReader reader = new StreamReader(path))
            {
                return (VirtualBox)new XmlSerializer(typeof(VirtualBox)).Deserialize(reader);
            }
        }

        /// <summary>
        /// New uuid to old uuid: the machine's, and those of the user disks, matched by the port they are attached to.
        /// </summary>
        private static Dictionary<string, string> GetIdentity(VirtualBox oldVm, VirtualBox newVm)
        {
            Dictionary<string, string> identity = new Dictionary<string, string>();
            identity[newVm.Machine.Uuid] = oldVm.Machine.Uuid;
            Dictionary<string, string> oldImages = new Dictionary<string, string>();
            foreach (AttachedDevice device in Devices(oldVm))
            {
                oldImages[device.Port] = device.Image.Uuid;
            }
            foreach (AttachedDevice device in Devices(newVm))
            {
                string oldUuid;
                bool isUserDisk = device.Image.Uuid == Strings.DataVdiUUID || device.Image.Uuid == Strings.SDCardVdiUUID;
                if (isUserDisk && oldImages.TryGetValue(device.Port, out oldUuid))
                {
                    identity[device.Image.Uuid] = oldUuid;
                }
            }
            return identity;
        }

        private static IEnumerable<AttachedDevice> Devices(VirtualBox vm)
        {
            if (vm.Machine.StorageControllers == null || vm.Machine.StorageControllers.StorageController == null)
            {
                yield break;
            }
            foreach (StorageController controller in vm.Machine.StorageControllers.StorageController)
            {
                foreach (AttachedDevice device in controller.AttachedDevice ?? new List<AttachedDevice>())
                {
                    if (device.Image != null)
                    {
                        yield return device;
                    }
                }
            }
        }

        private static void Replace(string path, Dictionary<string, string> identity)
        {
            string text = File.ReadAllText(path);
            foreach (KeyValuePair<string, string> pair in identity)
            {
                text = text.Replace(pair.Key, pair.Value);
            }
            File.WriteAllText(path, text);
        }
    }
}
