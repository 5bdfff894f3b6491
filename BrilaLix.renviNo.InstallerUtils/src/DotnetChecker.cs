/*
 * Checks the .NET Framework setup registry key for a usable runtime through a chain of checkers.
 * Each checker looks at its own subkey under the key it is given; if its runtime is absent, it
 * passes the same key to the successor set with SetSuccessor. The chain returns true as soon as
 * one checker is satisfied, and false when a checker with no successor fails. Callers link
 * instances in the order they should be tried and call CheckDotnetSetup on the first one.
 */
using System;
using Microsoft.Win32;
using BrilaLix.renviNo.Common;

namespace BrilaLix.renviNo.InstallerUtils
{
    public abstract class DotnetCheckerBase
    {
        /// <summary>
        /// Stays null until SetSuccessor is called; a null successor ends the chain.
        /// </summary>
        protected DotnetCheckerBase mSuccessor;
        public void SetSuccessor(DotnetCheckerBase successor)
        {
            mSuccessor = successor;
        }

        /// <summary>
        /// Every implementation calls OpenSubKey on dotnetNDPKey, so the key must be open and not
        /// null.
        /// </summary>
        public abstract bool CheckDotnetSetup(RegistryKey dotnetNDPKey);
    }

    public class CheckDotnet35Full : DotnetCheckerBase
    {
        public override bool CheckDotnetSetup(RegistryKey dotnetNDPKey)
        {
            Logger.Info("Checking for dotnet 3.5 installation");

            RegistryKey dotnetInstallKey = dotnetNDPKey.OpenSubKey("v3.5");
            if (dotnetInstallKey == null)
            {
                Logger.Error("Machine does not have dot net 3.5 installed");
                if (mSuccessor != null)
                {
                    return mSuccessor.CheckDotnetSetup(dotnetNDPKey);
                }
                return false;
            }
            // A missing Install or SP value reads as 0, so it fails the test below. Passing needs
            // Install equal to 1 and a nonzero SP.
            int dotnetInstallStatus = (int)dotnetInstallKey.GetValue("Install", 0);
            int dotnetVersionClientProfile = (int)dotnetInstallKey.GetValue("SP", 0);
            dotnetInstallKey.Close();
            if (dotnetInstallStatus == 1 && dotnetVersionClientProfile != 0)
            {
                Logger.Info("Machine has dot net 3.5 installed");
                return true;
            }
            Logger.Error("Machine does not have dot net 3.5 installed or dot net 3.5 sp greater than 0");
            if (mSuccessor != null)
            {
                return mSuccessor.CheckDotnetSetup(dotnetNDPKey);
            }
            return false;
        }
    }

    public class CheckDotnet45Full : DotnetCheckerBase
    {
        public override bool CheckDotnetSetup(RegistryKey dotnetNDPKey)
        {
            Logger.Info("Checking for dotnet 4.5 installation");

            // Opens the same v4\Full subkey as CheckDotnet4Full but also reads Version. For
            // example, 4.5.50709 passes with Major 4 and Minor 5, while 4.0.30319 fails on Minor 0
            // and moves on to the successor.
            RegistryKey dotnetInstallKey = dotnetNDPKey.OpenSubKey(@"v4\Full");
            if (dotnetInstallKey == null)
            {
                Logger.Error("Machine does not have dot net 4.5 installed");
                if (mSuccessor != null)
                {
                    return mSuccessor.CheckDotnetSetup(dotnetNDPKey);
                }
                return false;
            }
            int dotnetInstallStatus = (int)dotnetInstallKey.GetValue("Install", 0);
            string dotnetVersion = (string)dotnetInstallKey.GetValue("Version");
            dotnetInstallKey.Close();
            Version version = new Version(dotnetVersion);

            if (dotnetInstallStatus == 1 && version.Major >= 4 && version.Minor >= 5)
            {
                Logger.Info("Machine has dot net 4.5 installed");
                return true;
            }
            else
            {
                Logger.Error("Machine does not have dot net 4.5 installed");
                if (mSuccessor != null)
                {
                    return mSuccessor.CheckDotnetSetup(dotnetNDPKey);
                }
                return false;
            }
        }
    }

    public class CheckDotnet4Full : DotnetCheckerBase
    {
        public override bool CheckDotnetSetup(RegistryKey dotnetNDPKey)
        {
            Logger.Info("Checking for dotnet 4 full installation");

            RegistryKey dotnetInstallKey = dotnetNDPKey.OpenSubKey(@"v4\Full");
            if (dotnetInstallKey == null)
            {
                Logger.Error("Machine does not have dot net 4 full installed");
                if (mSuccessor != null)
                {
                    return mSuccessor.CheckDotnetSetup(dotnetNDPKey);
                }
                return false;
            }
            // Only Install is read here, not Version, so any v4\Full entry with Install equal to 1
            // passes.
            int dotnetInstallStatus = (int)dotnetInstallKey.GetValue("Install");
            dotnetInstallKey.Close();

            if (dotnetInstallStatus == 1)
            {
                Logger.Info("Machine has dot net 4 full is installed");
                return true;
            }
            else
            {
                Logger.Error("Machine does not have dot net 4 full installed");
                if (mSuccessor != null)
                {
                    return mSuccessor.CheckDotnetSetup(dotnetNDPKey);
                }
                return false;
            }
        }
    }

}
