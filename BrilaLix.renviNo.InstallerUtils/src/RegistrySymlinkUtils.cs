using System;
using System.Runtime.InteropServices;
using BrilaLix.renviNo.Common;
using Microsoft.Win32;

namespace BrilaLix.renviNo.InstallerUtils
{
    /// <summary>
    /// On 64-bit Windows, makes the 32-bit view of the product's key (Software\WOW6432Node\...) a
    /// registry link to the 64-bit key, so 32-bit and 64-bit programs read the same settings.
    /// </summary>
    public static class RegistrySymlinkUtils
    {
        private const uint REG_OPTION_CREATE_LINK = 0x2;
        private const uint KEY_ALL_ACCESS = 0xF003F;
        private const uint KEY_WOW64_64KEY = 0x100;
        private const uint REG_LINK = 6;
        private static readonly UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegCreateKeyEx(UIntPtr hKey, string subKey, uint reserved, string cls, uint options,
            uint desired, IntPtr security, out UIntPtr result, out uint disposition);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegSetValueEx(UIntPtr hKey, string name, uint reserved, uint type, byte[] data, uint size);

        [DllImport("advapi32.dll")]
        private static extern int RegCloseKey(UIntPtr hKey);

        public static void SymlinkCreator()
        {
            if (!Environment.Is64BitOperatingSystem)
            {
                Logger.Info("32-bit system, no registry link needed");
                return;
            }
            string baseKey = RegistryManager.Instance.BaseKeyPath;
            string linkPath = baseKey.Replace(@"Software\", @"Software\WOW6432Node\");
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(linkPath, false);
                UIntPtr link;
                uint disposition;
                int error = RegCreateKeyEx(HKEY_LOCAL_MACHINE, linkPath, 0, null, REG_OPTION_CREATE_LINK,
                    KEY_ALL_ACCESS | KEY_WOW64_64KEY, IntPtr.Zero, out link, out disposition);
                if (error != 0)
                {
                    throw new Exception("RegCreateKeyEx failed with " + error);
                }
                byte[] target = System.Text.Encoding.Unicode.GetBytes(@"\Registry\Machine\" + baseKey);
                error = RegSetValueEx(link, "SymbolicLinkValue", 0, REG_LINK, target, (uint)target.Length);
                RegCloseKey(link);
                if (error != 0)
                {
                    throw new Exception("RegSetValueEx failed with " + error);
                }
                Logger.Info("Linked HKLM\\{0} to HKLM\\{1}", linkPath, baseKey);
            }
            catch (DllNotFoundException e)
            {
                Logger.Error("This registry has no links, not linking {0}: {1}", linkPath, e.Message);
            }
        }
    }
}
