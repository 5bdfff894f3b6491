using System;
using System.Diagnostics;
using System.IO;
using BrilaLix.renviNo.Common;

namespace BrilaLix.renviNo.InstallerUtils
{
    /// <summary>
    /// File, folder and process helpers of the installer and the uninstaller.
    /// </summary>
    public static class InstallerUtils
    {
        private const int ERROR_HANDLE_DISK_FULL = 0x27;
        private const int ERROR_DISK_FULL = 0x70;
        private const string GenerateIdFileName = "BstGenerateId.txt";

        /// <summary>
        /// Set when a file move or copy failed because the disk is full.
        /// </summary>
        public static bool sDiskFullFlag;

        /// <summary>
        /// Copies the folder src with all it holds into dst, overwriting files; with deleteSource
        /// set, src is removed afterwards. Returns false when src is missing or a step fails.
        /// </summary>
        public static bool CopyDir(string src, string dst, bool deleteSource)
        {
            Logger.Info("CopyDir {0} -> {1}", src, dst);
            if (!Directory.Exists(src))
            {
                Logger.Info("Source folder {0} does not exist", src);
                return false;
            }
            try
            {
                Utils.CopyRecursive(src, dst);
                if (deleteSource)
                {
                    Directory.Delete(src, true);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Failed to copy {0} to {1}: {2}", src, dst, e.ToString());
                return false;
            }
        }

        public static void DeleteDirectory(string dir)
        {
            try
            {
                Directory.Delete(dir, true);
            }
            catch (Exception e)
            {
                Logger.Error("Failed to delete {0}: {1}", dir, e.Message);
            }
        }

        /// <summary>
        /// Moves the folder src to dst, by copying and deleting where a move is not possible.
        /// </summary>
        public static bool MoveDirectory(string src, string dst)
        {
            Logger.Info("MoveDirectory {0} -> {1}", src, dst);
            try
            {
                Directory.Move(src, dst);
                return true;
            }
            catch (Exception e)
            {
                Logger.Info("Move failed ({0}), copying instead", e.Message);
                return CopyDir(src, dst, true);
            }
        }

        /// <summary>
        /// Moves the file src to dst (replacing dst), copying and deleting where a move is not possible.
        /// A full disk sets sDiskFullFlag.
        /// </summary>
        public static bool FileMoveThenCopy(string src, string dst, InstallerProperties installerProperties)
        {
            Logger.Info("FileMoveThenCopy {0} -> {1}", src, dst);
            try
            {
                if (File.Exists(dst))
                {
                    File.Delete(dst);
                }
                File.Move(src, dst);
                return true;
            }
            catch (Exception e)
            {
                Logger.Info("Move failed ({0}), copying instead", e.Message);
            }
            try
            {
                File.Copy(src, dst, true);
                File.Delete(src);
                return true;
            }
            catch (IOException e)
            {
                int code = e.HResult & 0xFFFF;
                if (code == ERROR_DISK_FULL || code == ERROR_HANDLE_DISK_FULL)
                {
                    sDiskFullFlag = true;
                }
                Logger.Error("Failed to copy {0} to {1}: {2}", src, dst, e.ToString());
            }
            catch (Exception e)
            {
                Logger.Error("Failed to copy {0} to {1}: {2}", src, dst, e.ToString());
            }
            return false;
        }

        /// <summary>
        /// The name of the last folder of path.
        /// </summary>
        public static string GetDir(string path)
        {
            return new DirectoryInfo(path.TrimEnd('\\', '/')).Name;
        }

        /// <summary>
        /// The caCode, pcode and caSelector the Android VM boots with (its boot parameters); empty
        /// for each one that is not there.
        /// </summary>
        public static void GetCaAndPCodesNCaSelector(out string caCode, out string pCode, out string caSelector)
        {
            caCode = pCode = caSelector = "";
            string bootParameters = RegistryManager.Instance.mVmKeys["Android"].BootParameters ?? "";
            foreach (string param in bootParameters.Split(' '))
            {
                string[] pair = param.Split(new char[] { '=' }, 2);
                if (pair.Length != 2)
                {
                    continue;
                }
                if (pair[0] == "caCode")
                {
                    caCode = pair[1];
                }
                else if (pair[0] == "pcode")
                {
                    pCode = pair[1];
                }
                else if (pair[0] == "caSelector")
                {
                    caSelector = pair[1];
                }
            }
        }

        /// <summary>
        /// The generate-id value kept in the id file in the temp folder (which outlives an
        /// uninstall); 0 when there is none.
        /// </summary>
        public static int GetPreviousGenerateIdValue()
        {
            try
            {
                string path = Path.Combine(Path.GetTempPath(), GenerateIdFileName);
                return File.Exists(path) ? int.Parse(File.ReadAllText(path).Trim()) : 0;
            }
            catch (Exception e)
            {
                Logger.Error("Could not read the generate id value: {0}", e.Message);
                return 0;
            }
        }

        public static void SetGenerateIdValue(int value)
        {
            Utils.BackUpToTemp(value.ToString(), GenerateIdFileName);
        }

        public static string GetInstallType(InstallerProperties installerProperties)
        {
            if (installerProperties.IsPartialUpgrade)
            {
                return InstallType.PARTAIL_UPGRADE.ToString();
            }
            return installerProperties.IsUpgradeScenario ? InstallType.UPGRADE.ToString() : InstallType.INSTALL.ToString();
        }

        /// <summary>
        /// Ends the VM engine's COM server process.
        /// </summary>
        public static void KillComServer()
        {
            foreach (Process process in Process.GetProcessesByName("BstkSVC"))
            {
                Logger.Info("Killing {0} ({1})", process.ProcessName, process.Id);
                process.Kill();
            }
        }

        public static int RunCmd(string exe, string args)
        {
            return Utils.RunCmd(exe, args);
        }
    }
}
