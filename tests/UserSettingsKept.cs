/*
 * Snapshots the per-user INI file, the autostart Run value and the static InstallDir in its field
 * initializers at construction, and Dispose writes each one back, so a test wraps its changes in a
 * using block.
 */
using System;
using System.IO;
using Microsoft.Win32;
using RalraNor;

namespace Tests
{
    /// <summary>
    /// Keeps the per-user settings file, its autostart value and ConfigFileParser.InstallDir as
    /// they were before a test, and puts them back when disposed.
    /// </summary>
    sealed class UserSettingsKept : IDisposable
    {
        public static readonly String strUserDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/CARMA";
        public static readonly String strUserFile = strUserDirectory + "/BrirariaCryptoSvcConfig.ini";

        /// <summary>
        /// On restore, three cases are told apart: the file existed, the directory existed without
        /// the file, or neither existed.
        /// </summary>
        private readonly bool bDirectoryExisted = Directory.Exists(strUserDirectory);
        /// <summary>
        /// Raw bytes, so the restored file matches the original exactly, encoding included.
        /// </summary>
        private readonly byte[] arrFile = File.Exists(strUserFile) ? File.ReadAllBytes(strUserFile) : null;
        private readonly object savedRunValue = RunValue();
        private readonly String strInstallDir = ConfigFileParser.InstallDir;

        public static object RunValue()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ConfigFileParser.AutoRunRegPathUser))
            {
                // Returns null when either the key or the value is missing.
                return key == null ? null : key.GetValue(ConfigFileParser.strRegistryKeyName);
            }
        }

        public void Dispose()
        {
            ConfigFileParser.InstallDir = strInstallDir;

            if (arrFile != null)
            {
                File.WriteAllBytes(strUserFile, arrFile);
            }
            else if (bDirectoryExisted)
            {
                File.Delete(strUserFile);
            }
            else if (Directory.Exists(strUserDirectory))
            {
                // The directory did not exist before the test, so it is removed with everything
                // the test put in it.
                Directory.Delete(strUserDirectory, true);
            }

            // Opened writable; DeleteValue with false does not throw when the value is already
            // absent.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ConfigFileParser.AutoRunRegPathUser, true))
            {
                if (savedRunValue != null)
                {
                    key.SetValue(ConfigFileParser.strRegistryKeyName, savedRunValue);
                }
                else if (key != null)
                {
                    key.DeleteValue(ConfigFileParser.strRegistryKeyName, false);
                }
            }
        }
    }
}
