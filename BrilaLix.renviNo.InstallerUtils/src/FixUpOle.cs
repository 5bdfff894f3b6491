using BrilaLix.renviNo.Common;
using Microsoft.Win32;

namespace BrilaLix.renviNo.InstallerUtils
{
    /// <summary>
    /// Checks that OLE Automation (oleaut32) is registered, which the engine's COM servers need.
    /// </summary>
    public static class FixUpOle
    {
        private const string IDispatchKey = @"Interface\{00020400-0000-0000-C000-000000000046}\ProxyStubClsid32";

        /// <summary>
        /// True when the IDispatch interface has its proxy registered (logPath: the caller passes none).
        /// </summary>
        public static bool FixOle(string logPath)
        {
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(IDispatchKey))
            {
                bool registered = key != null && key.GetValue("") != null;
                Logger.Info("OLE Automation registered: {0}", registered);
                return registered;
            }
        }
    }
}
