/*
 * Holds a set of configuration values, reads and writes them as a UTF-16 INI-style text file, and
 * mirrors the start-at-logon choice in a Windows Run registry key. Most values live in static
 * fields, so all instances share them. Form code sets values through the Assign methods and reads
 * them back through the Get methods. ParseConfigFile strips '#' comments and passes the text to
 * ParseConfigString, which cuts it into bracketed sections; each key=value line is then offered to
 * every known key through ReadLong, ReadBool and ReadString. WriteConfigFile writes the same
 * sections in a fixed order, and the Common, User and Temp wrappers choose the file path and, for
 * Common and User, the registry hive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Linq;

namespace RalraNor
{
    /// <summary>
    /// Most settings are static and shared by every instance, but proxyType and the four public
    /// lists are per-instance fields. Reading a file through one instance therefore changes the
    /// flags every other instance sees, while leaving the other instances' lists and proxy type
    /// alone.
    /// </summary>
    class ConfigFileParser
    {
        /// <summary>
        /// This field and the other on/off fields below hold only 0 or 1, since both the Assign
        /// methods and ReadBool collapse any input to those two values. The Get methods treat any
        /// nonzero value as true.
        /// </summary>
        private static uint uiShowTrayIcon = 1;
        /// <summary>
        /// A level number rather than a flag; parsing accepts 0 through 3 and throws outside that
        /// range.
        /// </summary>
        private static uint uiLogMode = 0;
        private static uint uiIgnoreUnknownRevocationStatus = 0;
        private static uint uiForceCRLDownload = 0;
        private static uint uiUseOnlyCustomCDPs = 0;
        private static uint uiCheckOCSP = 0;
        private static uint uiUnloadPFXAfterUsage = 1;
        private static uint uiAllowServicePrivateKeyAccess = 0;

        /// <summary>
        /// Written to the file as plain numbers and parsed in the range 0 to int.MaxValue. Clear
        /// does not reset these four, so a file that omits a timeout keeps whatever value was in
        /// memory before.
        /// </summary>
        private static uint uiGeneralTimeout = 30000;
        private static uint uiOCSPTimeout = 30000;
        private static uint uiTSPTimeout = 30000;
        private static uint uiCRLTimeout = 30000;

        private static uint uiEnableHttp = 0;
        /// <summary>
        /// Parsing accepts 0 to 65535, but AssignHttpPort applies no range check.
        /// </summary>
        private static uint uiHttpPort = 8080;
        private static uint uiEnableAuth = 0;
        private static String strAuthUsername = "";
        private static String strAuthPassword = "";

        private static String strPipeName = "";
        private static uint uiEnablePipe = 0;

        /// <summary>
        /// Clear never resets the proxy fields, so a file without proxy keys keeps the earlier
        /// values. ProxyPort must parse within 1 to 65535.
        /// </summary>
        private static String strProxyLogin = "";
        private static String strProxyPassword = "";
        private static String strProxyAddress = "";
        private static uint uiProxyPort = 80;
        /// <summary>
        /// Starts at the enum's zero value and is not reset by Clear. Parsing accepts only the
        /// numbers 0 to 3.
        /// </summary>
        private ProxyType proxyType;

        private static String strLogFileName = "BrirariaCryptoSvc.log";
        private static String strOCSPFileName = "";
        private static string strDefaultModule = "";

        private static uint uiMod_Spki_UpdateCrl = 0;
        private static uint uiMod_Spki_LoadAnyProfile = 0;
        private static uint uiMod_Spki_UseAIACDP = 0;
        /// <summary>
        /// Public and replaced by a new list in Clear, so a reference taken before a parse no
        /// longer sees what the parse loads.
        /// </summary>
        public List<String> strMod_Spki_UpdateCrlProfileList = new List<string>(0);

        /// <summary>
        /// Not written to the file. It is filled from the Run registry key by the Parse*ConfigFile
        /// wrappers and written back by the Write*ConfigFile wrappers.
        /// </summary>
        private static bool bLoadAtStartup = false;

        /// <summary>
        /// Each list holds one entry per line of its section, in file order.
        /// </summary>
        public List<String> strExtensionsList = new List<string>(0);
        public List<String> strCustomCDPList = new List<string>(0);
        public List<String> strErrorHandlersList = new List<string>(0);

        /// <summary>
        /// Used as the value name inside the Run key, both when setting and when checking or
        /// deleting the autorun entry.
        /// </summary>
        public const string strRegistryKeyName = "BrirariaCryptoSvc";


        //Установка параметров по умолчанию
        private void Clear()
        {
            // Resets only what ParseConfigFile can read from the main and mod_spki sections.
            // Timeouts, proxy fields, proxyType and bLoadAtStartup keep their current values.
            uiShowTrayIcon = 1;
            uiLogMode = 0;
            uiIgnoreUnknownRevocationStatus = 0;
            uiForceCRLDownload = 0;
            uiUseOnlyCustomCDPs = 0;
            uiCheckOCSP = 0;
            uiAllowServicePrivateKeyAccess = 0;
            strLogFileName = "BrirariaCryptoSvc.log";
            strOCSPFileName = "";
            strPipeName = "";

            // Fresh list objects replace the old ones, so callers holding the previous lists keep
            // the old contents.
            strExtensionsList = new List<String>(0);
            strCustomCDPList = new List<String>(0);
            strErrorHandlersList = new List<String>(0);

            // Clear sets HTTP and the pipe to 1, while the field initializers start both at 0. A
            // file parsed without these keys therefore enables both, whereas a file written before
            // any parse stores 0.
            uiEnableHttp = 1;
            uiHttpPort = 8080;
            uiEnableAuth = 0;
            strAuthUsername = "";
            strAuthPassword = "";
            uiEnablePipe = 1;
            strDefaultModule = "";

            uiMod_Spki_UpdateCrl = 0;
            uiMod_Spki_LoadAnyProfile = 0;
            uiMod_Spki_UseAIACDP = 0;
            uiUnloadPFXAfterUsage = 1;
            strMod_Spki_UpdateCrlProfileList = new List<string>();
        }

        public void AssignProxyAddress(String proxyAddress)
        {
            strProxyAddress = proxyAddress;
        }

        public void AssignProxyLogin(String proxyLogin)
        {
            strProxyLogin = proxyLogin;
        }

        public void AssignProxyPassword(String proxyPassword)
        {
            strProxyPassword = proxyPassword;
        }

        public void AssignProxyPort(uint ProxyPort)
        {
            uiProxyPort = ProxyPort;
        }

        public void AssignProxyType(int ProxyType)
        {
            // The int is cast straight to the enum with no range check, so any number is stored
            // here. Only parsing limits the value to 0 to 3.
            proxyType = (ProxyType) ProxyType;
        }

        public void AssignLogMode(uint LogMode)
        {
            uiLogMode = LogMode;
        }

        public uint GetLogMode()
        {
            return uiLogMode;
        }

        public void AssignLogFileName(String LogFileName)
        {
            strLogFileName = LogFileName;
        }

        public void AssignOCSPFileName(String OCSPFileName)
        {
            strOCSPFileName = OCSPFileName;
        }

        public void AssignGeneralTimeout(decimal generalTimeout)
        {
            // The explicit decimal-to-uint cast drops the fraction, so 1500.9 becomes 1500. A
            // negative value or one above uint.MaxValue throws OverflowException. The same applies
            // to the other three timeouts.
            uiGeneralTimeout = (uint) generalTimeout;
        }

        public void AssignCRLTimeout(decimal CRLTimeout)
        {
            uiCRLTimeout = (uint) CRLTimeout;
        }

        public void AssignOCSPTimeout(decimal OCSPTimeout)
        {
            uiOCSPTimeout = (uint) OCSPTimeout;
        }

        public void AssignTSPTimeout(decimal TSPTimeout)
        {
            uiTSPTimeout = (uint)TSPTimeout;
        }

        public void AssignPipeName(String PipeName)
        {
            strPipeName = PipeName;
        }

        public void AssignDefaultModule(String DefaultModule)
        {
            strDefaultModule = DefaultModule;
        }

        public void AssignIgnoreUnknownRevocationStatus(bool IgnoreUnknownRevocationStatus)
        {
            // Every bool Assign method below follows this pattern, storing true as 1 and false as
            // 0.
            if (IgnoreUnknownRevocationStatus)
            {
                uiIgnoreUnknownRevocationStatus = 1;
                return;
            }

            uiIgnoreUnknownRevocationStatus = 0;
        }

        public void AssignForceCRLDownload(bool ForceCRLDownload)
        {
            if (ForceCRLDownload)
            {
                uiForceCRLDownload = 1;
                return;
            }

            uiForceCRLDownload = 0;
        }

        public void AssignUseOnlyCustomCDPs(bool UseOnlyCustomCDPs)
        {
            if (UseOnlyCustomCDPs)
            {
                uiUseOnlyCustomCDPs = 1;
                return;
            }

            uiUseOnlyCustomCDPs = 0;
        }

        public void AssignUnloadPFXAfterUsage(bool UnloadPFXAfterUsage)
        {
            if (UnloadPFXAfterUsage)
            {
                uiUnloadPFXAfterUsage = 1;
                return;
            }
            uiUnloadPFXAfterUsage = 0;
        }

        public void AssignAllowServicePrivateKeyAccess(bool AllowServicePrivateKeyAccess)
        {
            if (AllowServicePrivateKeyAccess)
            {
                uiAllowServicePrivateKeyAccess = 1;
                return;
            }

            uiAllowServicePrivateKeyAccess = 0;
        }

        public void AssignCheckOCSP(bool CheckOCSP)
        {
            if (CheckOCSP)
            {
                uiCheckOCSP = 1;
                return;
            }

            uiCheckOCSP = 0;
        }

        public void AssignEnableHttp(bool enable)
        {
            if(enable)
            {
                uiEnableHttp = 1;
                return;
            }

            uiEnableHttp = 0;
        }

        public void AssignMod_Spki_UpdateCrl(bool mod_Spki_UpdateCrl)
        {
            if (mod_Spki_UpdateCrl)
            {
                uiMod_Spki_UpdateCrl = 1;
                return;
            }

            uiMod_Spki_UpdateCrl = 0;
        }

        public void AssignMod_Spki_UseAIACDP(bool mod_Spki_UseAIACDP)
        {
            if (mod_Spki_UseAIACDP)
            {
                uiMod_Spki_UseAIACDP = 1;
                return;
            }

            uiMod_Spki_UseAIACDP = 0;
        }

        public void AssignMod_Spki_LoadAnyProfile(bool mod_Spki_LoadAnyProfile)
        {
            if (mod_Spki_LoadAnyProfile)
            {
                uiMod_Spki_LoadAnyProfile = 1;
                return;
            }

            uiMod_Spki_LoadAnyProfile = 0;
        }

        public void AssignEnablePipe(bool enable)
        {
            if (enable)
            {
                uiEnablePipe = 1;
                return;
            }

            uiEnablePipe = 0;
        }

        public void AssignHttpPort(decimal val)
        {
            // The cast truncates like the timeout setters but does not check the 0 to 65535 range.
            // For example, 70000 is stored and written, and the next parse of that file then
            // throws at the HttpPort check.
            uiHttpPort = (uint) val;
        }

        public void AssignEnableAuth(bool enable)
        {
            if (enable)
            {
                uiEnableAuth = 1;
                return;
            }

            uiEnableAuth = 0;
        }

        public void AssignAuthUsername(String val)
        {
            strAuthUsername = val;
        }

        public void AssignAuthPassword(String val)
        {
            strAuthPassword = val;
        }

        public void AssignLoadAtStartup(bool loadAtStartUp)
        {
            // Changes only the in-memory flag; the registry is updated on the next
            // WriteCommonConfigFile or WriteUserConfigFile.
            bLoadAtStartup = loadAtStartUp;
        }

        public bool GetLoadAtStartup()
        {
            return bLoadAtStartup;
        }

        public bool GetIgnoreUnknownRevocationStatus()
        {
            return uiIgnoreUnknownRevocationStatus != 0;
        }

        public bool GetForceCRLDownload()
        {
            return uiForceCRLDownload != 0;
        }

        public bool GetUseOnlyCustomCDPs()
        {
            return uiUseOnlyCustomCDPs != 0;
        }

        public bool GetAllowServicePrivateKeyAccess()
        {
            return uiAllowServicePrivateKeyAccess != 0;
        }

        public bool GetCheckOCSP()
        {
            return uiCheckOCSP != 0;
        }

        public bool GetUnloadPFXAfterUsage()
        {
            return uiUnloadPFXAfterUsage != 0;
        }

        public String GetLogFileName()
        {
            return strLogFileName;
        }

        public String GetOCSPFileName()
        {
            return strOCSPFileName;
        }

        public String GetPipeName()
        {
            return strPipeName;
        }

        public String GetDefaultModule()
        {
            return strDefaultModule;
        }

        public decimal GetGeneralTimeout()
        {
            // The uint is widened to decimal, which holds every uint value exactly.
            return uiGeneralTimeout;
        }
        
        public decimal GetCRLTimeout()
        {
            return uiCRLTimeout;
        }

        public decimal GetOCSPTimeout()
        {
            return uiOCSPTimeout;
        }

        public decimal GetTSPTimeout()
        {
            return uiTSPTimeout;
        }
        
        public void AssignShowTrayIcon(bool ShowTrayIcon)
        {
            if (ShowTrayIcon)
            {
                uiShowTrayIcon = 1;
                return;
            }

            uiShowTrayIcon = 0;
        }

        public bool GetShowTrayIcon()
        {
            return uiShowTrayIcon != 0;
        }

        public void AssignExtensionsList(ListBox.ObjectCollection listBoxItems)
        {
            // The list is emptied first and then refilled. Each foreach item is cast to String, so
            // a non-string item throws InvalidCastException and leaves the list partly filled.
            strExtensionsList.Clear();

            foreach (String sItem in listBoxItems)
            {
                strExtensionsList.Add(sItem);
            }
        }

        public ProxyType GetProxyType()
        {
            return proxyType;
        }
        
        public String GetProxyAddress()
        {
            return strProxyAddress;
        }

        public String GetProxyLogin()
        {
            return strProxyLogin;
        }

        public String GetProxyPassword()
        {
            return strProxyPassword;
        }

        public uint GetProxyPort()
        {
            return uiProxyPort;
        }

        public bool GetEnableHttp()
        {
            return uiEnableHttp != 0;
        }

        public bool GetMod_Spki_UpdateCrl()
        {
            return uiMod_Spki_UpdateCrl != 0;
        }

        public bool GetMod_Spki_LoadAnyProfile()
        {
            return uiMod_Spki_LoadAnyProfile != 0;
        }

        public bool GetMod_Spki_UseAIACDP()
        {
            return uiMod_Spki_UseAIACDP != 0;
        }

        public void AssignModSpkiUpdateCrlProfilesList(CheckedListBox.CheckedItemCollection listBoxItems)
        {
            // Only the checked items are copied, so unchecked profiles drop out of the saved list.
            strMod_Spki_UpdateCrlProfileList.Clear();

            foreach (String sItem in listBoxItems)
            {
                strMod_Spki_UpdateCrlProfileList.Add(sItem);
            }
        }

        public bool GetEnablePipe()
        {
            return uiEnablePipe != 0;
        }

        public decimal GetHttpPort()
        {
            return uiHttpPort;
        }

        public bool GetEnableAuth()
        {
            return uiEnableAuth != 0;
        }

        public String GetAuthUsername()
        {
            return strAuthUsername;
        }

        public String GetAuthPassword()
        {
            return strAuthPassword;
        }

        public void AssignCustomCDPList(ListBox.ObjectCollection listBoxItems)
        {
            // Same replace-then-copy behaviour as AssignExtensionsList.
            strCustomCDPList.Clear();

            foreach (String sItem in listBoxItems)
            {
                strCustomCDPList.Add(sItem);
            }
        }

        public void AssignErrorHandlersList(ListBox.ObjectCollection listBoxItems)
        {
            // Same replace-then-copy behaviour as AssignExtensionsList.
            strErrorHandlersList.Clear();

            foreach (String sItem in listBoxItems)
            {
                strErrorHandlersList.Add(sItem);
            }
        }

        public bool WriteCommonConfigFile()
        {
            // The machine-wide file sits in a fixed subfolder of CommonApplicationData. The
            // directory is created on demand so that the StreamWriter can create the file.
            string strDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/CARMA";
            string strFileName = strDirectory + "/BrirariaCryptoSvcConfig.ini";

            if (!Directory.Exists(strDirectory))
            {
                Directory.CreateDirectory(strDirectory);
            }

            // The machine-wide Run key is updated before the file is written. The bool returned
            // reflects only the file write, and registry exceptions propagate to the caller.
            SetLoadAtStartup(Registry.LocalMachine, bLoadAtStartup);

            return WriteConfigFile(strFileName);
        }

        public bool WriteUserConfigFile()
        {
            // Same as the common variant, but uses the per-user ApplicationData folder and the
            // HKEY_CURRENT_USER Run key.
            string strDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/CARMA";
            string strFileName = strDirectory + "/BrirariaCryptoSvcConfig.ini";

            if (!Directory.Exists(strDirectory))
            {
                Directory.CreateDirectory(strDirectory);
            }

            SetLoadAtStartup(Registry.CurrentUser, bLoadAtStartup);

            return WriteConfigFile(strFileName);
        }

        private void SetLoadAtStartup(RegistryKey rootNode, bool value)
        {
            // Skipped when the service is installed or when ReadLoadAtStartup earlier hit a
            // SecurityException. A read must therefore precede a write for the non-elevated guard
            // to take effect.
            if (!IsService && !NonElevatedUser)
            {
                // Reference comparison works here because Registry.CurrentUser is a single static
                // instance. Any other root, including LocalMachine, gets the common path.
                var path = rootNode == Registry.CurrentUser ? AutoRunRegPathUser : AutoRunRegPathCommon;
                var reg = rootNode.OpenSubKey(path, true);
                // OpenSubKey returns null when the key does not exist, so the key is created.
                // CreateSubKey returns it already writable.
                if (reg == null)
                   reg = rootNode.CreateSubKey(path);

                if (value)
                    reg.SetValue(strRegistryKeyName, Path.Combine(InstallDir, "Service\\BrirariaCryptoSvc3.exe"));
                else
                    if (reg.GetValue(strRegistryKeyName) != null)
                        reg.DeleteValue(strRegistryKeyName);
                reg.Close();
            }
        }

        private bool ReadLoadAtStartup(RegistryKey rootNode)
        {
            // The flag is reset on every read so that a later successful read clears an earlier
            // denial.
            NonElevatedUser = false;
            if (IsService)
                return false;
            try
            {
                var path = rootNode == Registry.CurrentUser ? AutoRunRegPathUser : AutoRunRegPathCommon;
                // The key is opened writable on purpose: for a user who cannot write it, this
                // raises SecurityException and marks NonElevatedUser. The result is true only when
                // both the key and the named value exist.
                using (var reg = rootNode.OpenSubKey(path, true))
                    return (reg != null && reg.GetValue(strRegistryKeyName) != null);
            }
            catch (System.Security.SecurityException)
            {
                NonElevatedUser = true;
                return false;
            }
        }

        public bool WriteTempConfigFile(out String strTempFileName)
        {
            // The result is always the system temp folder plus a fixed name, with any trailing
            // backslash removed so that exactly one separates them.
            strTempFileName = Path.GetTempPath().TrimEnd('\\') + "\\tempCarmaSettings.ini";

            return WriteConfigFile(strTempFileName);
        }

        public bool ParseTempConfigFile(String strTempFileName)
        {
            // Parsed as a non-user file, so a missing or empty temp file throws
            // FileNotFoundException to the caller instead of being recreated.
            return ParseConfigFile(strTempFileName, false);
        }

        public bool WriteConfigFile(String strFilePath)
        {
            StreamWriter sw = null;
            try
            {
                // Overwrites any existing file, and uses UTF-16 because ParseConfigFile reads with
                // Encoding.Unicode. A mismatch here would make every key unreadable.
                sw = new StreamWriter(strFilePath, false, Encoding.Unicode);
                sw.AutoFlush = true;

                // The leading '#' makes the parser drop this banner line. The blank lines written
                // below are also dropped, since the parser keeps only non-empty lines.
                sw.WriteLine("###BrirariaCryptoSvc config file generated by configuration utility###");
                sw.WriteLine("");

                sw.WriteLine("[Service settings]");
                sw.WriteLine("");
                
                sw.WriteLine("LogMode=" + Convert.ToString(uiLogMode));
                sw.WriteLine("LogFile=" + strLogFileName);
                sw.WriteLine("ShowTrayIcon=" + Convert.ToString(uiShowTrayIcon));
                sw.WriteLine("IgnoreUnknownRevocationStatus=" + Convert.ToString(uiIgnoreUnknownRevocationStatus));
                sw.WriteLine("ForceCRLDownload=" + Convert.ToString(uiForceCRLDownload));
                sw.WriteLine("UseOnlyCustomCDPs=" + Convert.ToString(uiUseOnlyCustomCDPs));
                sw.WriteLine("AllowServicePrivateKeyAccess=" + Convert.ToString(uiAllowServicePrivateKeyAccess));
                sw.WriteLine("CheckOCSP=" + Convert.ToString(uiCheckOCSP));
                sw.WriteLine("OCSPFileName=" + strOCSPFileName);
                sw.WriteLine("GeneralTimeout=" + Convert.ToString(uiGeneralTimeout));
                sw.WriteLine("CRLTimeout=" + Convert.ToString(uiCRLTimeout));
                sw.WriteLine("OCSPTimeout=" + Convert.ToString(uiOCSPTimeout));
                sw.WriteLine("TSPTimeout=" + Convert.ToString(uiTSPTimeout));
                sw.WriteLine("UnloadPFXAfterUsage=" + Convert.ToString(uiUnloadPFXAfterUsage));

                // The enum is written as its integer, which is the form ReadLong expects back.
                sw.WriteLine("ProxyType=" + Convert.ToInt32(proxyType));
                sw.WriteLine("ProxyLogin=" + strProxyLogin);
                sw.WriteLine("ProxyPassword=" + strProxyPassword);
                sw.WriteLine("ProxyAddress=" + strProxyAddress);
                sw.WriteLine("ProxyPort=" + uiProxyPort);

                sw.WriteLine("EnableHttp=" + Convert.ToString(uiEnableHttp));
                sw.WriteLine("HttpPort=" + Convert.ToString(uiHttpPort));
                sw.WriteLine("EnableAuth=" + Convert.ToString(uiEnableAuth));
                sw.WriteLine("AuthUsername=" + strAuthUsername);
                sw.WriteLine("AuthPassword=" + strAuthPassword);

                sw.WriteLine("EnablePipe=" + Convert.ToString(uiEnablePipe));
                sw.WriteLine("PipeName=" + strPipeName);

                sw.WriteLine("DefaultModule=" + strDefaultModule);

                sw.WriteLine("");
                sw.WriteLine("[mod_spki settings]");
                sw.WriteLine("");

                sw.WriteLine("UpdateCrl="+Convert.ToString(uiMod_Spki_UpdateCrl));
                sw.WriteLine("LoadAnyProfile=" + Convert.ToString(uiMod_Spki_LoadAnyProfile));
                sw.WriteLine("UseAIACDP=" + Convert.ToString(uiMod_Spki_UseAIACDP));

                sw.WriteLine("");
                sw.WriteLine("[mod_spki Update Crl Enabled Profiles]");
                sw.WriteLine("");
                // One profile per line. An entry containing '#', ';', '[' or ']' does not read
                // back the same, because the parser cuts at '#', deletes ';' and splits sections
                // on the brackets.
                foreach (String strProfile in strMod_Spki_UpdateCrlProfileList)
                {
                    sw.WriteLine(strProfile);
                }

                sw.WriteLine("");
                sw.WriteLine("[Dll extensions]");
                sw.WriteLine("");
                foreach (String strExt in strExtensionsList)
                {
                    sw.WriteLine(strExt);
                }

                sw.WriteLine("");
                sw.WriteLine("[Custom CDP list]");
                sw.WriteLine("");
                foreach (String strCDP in strCustomCDPList)
                {
                    sw.WriteLine(strCDP);
                }

                sw.WriteLine("");
                sw.WriteLine("[Custom error handlers]");
                sw.WriteLine("");
                foreach (String strHandler in strErrorHandlersList)
                {
                    sw.WriteLine(strHandler);
                }
                
                sw.Close();

                return true;
            }
            catch (Exception e)
            {
                // Any I/O failure is reported in a message box and turned into false. The writer
                // is closed if it was opened, so a partly written file may remain.
                MessageBox.Show("Не удалось создать файл настроек! Сообщение об ошибке:\r\n" + e.Message);

                if (sw != null)
                {
                    sw.Close();
                }
                return false;
            }
        }

        public bool ParseUserConfigFile()
        {
            // When the folder does not exist yet, the current in-memory values are written as the
            // initial file and returned without reading the registry.
            string strDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/CARMA";
            string strFileName = strDirectory + "/BrirariaCryptoSvcConfig.ini";


            if (!Directory.Exists(strDirectory))
            {
                Directory.CreateDirectory(strDirectory);
                return WriteConfigFile(strFileName);
            }

            // The Run key is read before parsing, which also refreshes NonElevatedUser. A missing
            // or empty file then gets a fresh copy through ParseConfigFile's user-file branch.
            bLoadAtStartup = ReadLoadAtStartup(Registry.CurrentUser);

            return ParseConfigFile(strFileName, true);
        }

        public bool ParseCommonConfigFile()
        {
            string strDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/CARMA";
            string strFileName = strDirectory + "/BrirariaCryptoSvcConfig.ini";

            // Creates the folder and writes the current values when the folder is missing. A
            // missing file inside an existing folder makes ParseConfigFile throw
            // FileNotFoundException out of this method.
            if (!Directory.Exists(strDirectory))
            {
                Directory.CreateDirectory(strDirectory);
                return WriteConfigFile(strFileName);
            }

            bLoadAtStartup = ReadLoadAtStartup(Registry.LocalMachine);

            return ParseConfigFile(strFileName, false);
        }

        private static void ReadLong(String[] pair, string name, int minVal, int maxVal, ref uint res)
        {
            // Key names are compared after trimming and upper-casing, so "httpport " matches
            // "HttpPort". Lines for other keys leave res untouched.
            if (pair[0].Trim().ToUpper() == name.ToUpper())
            {
                // Convert.ToUInt32 throws on a negative or non-numeric value. res is assigned
                // before the range test, so the field already holds an out-of-range number when
                // the exception below is thrown.
                res = Convert.ToUInt32(pair[1].TrimStart(' ', '\r', '\n'));

                if (res < minVal || res > maxVal)
                {
                    // int.MaxValue marks a range with no real upper bound and selects the shorter
                    // message. The comparison is done in long, so a value above int.MaxValue, such
                    // as 3000000000, is still rejected.
                    if (maxVal == int.MaxValue)
                        throw new Exception("Параметр " + name + " должен быть больше или равен " + minVal);

                    throw new Exception("Параметр " + name + " должен находиться в пределах от " + minVal + " до " + maxVal + " (включительно)");
                }
            }
        }

        private static void ReadBool(String[] pair, string name, ref uint res)
        {
            if (pair[0].Trim().ToUpper() == name.ToUpper())
            {
                // Any positive integer counts as on. For example, ShowTrayIcon=5 stores 1,
                // ShowTrayIcon=-1 throws, and a non-number throws from Convert.ToInt32.
                int iTempValue = Convert.ToInt32(pair[1].TrimStart(' ', '\r', '\n'));

                if (iTempValue < 0)
                {
                    throw new Exception("Значение параметра " + name + " должно быть больше или равно 0");
                }

                if (iTempValue == 0)
                {
                    res = 0;
                }
                else
                {
                    res = 1;
                }
            }
        }

        private static void ReadString(String[] pair, string name, ref String res)
        {
             if (pair[0].Trim().ToUpper() == name.ToUpper())
             {
                // Only leading spaces and line breaks are removed, so trailing text is kept as is.
                // "PipeName=" yields an empty string.
                res = pair[1].TrimStart(' ', '\r', '\n');
             }
        }


        public bool ParseConfigFile(String strFilePath, bool bIsUserFile)
        {
            StreamReader sr = null;
            try
            {
                // The reader must use UTF-16 to match WriteConfigFile.
                sr = new StreamReader(strFilePath, Encoding.Unicode);

                // An empty file is treated like a missing one by throwing FileNotFoundException,
                // which the catch below handles.
                if (sr.EndOfStream == true)
                {
                    sr.Close();
                    throw new FileNotFoundException("Файл настроек пуст!");
                }
            }
            catch (FileNotFoundException e)
            {
                // Machine-wide and temp files rethrow, so the caller must handle a missing or
                // empty file.
                if (bIsUserFile == false)
                {
                    throw e;
                }

                // A missing or empty user file is recreated from the current in-memory values,
                // without calling Clear first.
                return WriteUserConfigFile();
            }

            catch (Exception e)
            {
                MessageBox.Show("Не удалось открыть файл настроек! Сообщение об ошибке:\r\n" + e.Message);

                if (sr != null)
                {
                    sr.Close();
                }
                return false;
            }

            try
            {
                // Clear runs only after the file opened successfully. If a later key is invalid,
                // the fields hold defaults plus the keys read before the failure.
                Clear();


                String strBuff = sr.ReadLine();
                String strParams = "";


                while (strBuff != null)
                {
                    if (strBuff.IndexOfAny(new Char[] { '#' }) == -1)
                    { 
                        // Lines without '#' are kept untrimmed. A line break is added only after
                        // non-empty text, so blank lines vanish.
                        strParams += strBuff;
                         if (strBuff != "")
                         {
                             strParams += "\r\n";
                         }

                    }
                    else
                    {
                        String strTrimmed = strBuff.Trim();
                        // "LogMode=2 # verbose" trims and cuts to "LogMode=2 ", and a line that is
                        // only a comment yields "". Any '#' ends the line, so a value such as a
                        // password cannot contain one.
                        String strBeforeComment = strTrimmed.Substring(0, strTrimmed.IndexOf('#'));
                        strParams += strBeforeComment;
                        if (strBeforeComment != "")
                        {
                            strParams += "\r\n";
                        }
                    }

                    strBuff = sr.ReadLine();
                }

                sr.Close();

                String strMainParams = "";
                String strExtensions = "";
                String strCustomCDPs = "";
                String strErrorHandlers = "";
                String strMod_Spki_Settings = "";
                String strMod_Spki_UpdateCrlProfiles = "";

                ParseConfigString(strParams,
                    out strMainParams,
                    out strExtensions,
                    out strCustomCDPs,
                    out strErrorHandlers,
                    out strMod_Spki_Settings,
                    out strMod_Spki_UpdateCrlProfiles);

                // Lines are split on '\r' alone, since ParseConfigString has already removed every
                // '\n'.
                foreach (String sVal in strMainParams.Split(new Char[] { '\r' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (sVal.IndexOf('=') != -1)
                    {
                        String[] arrPair = sVal.Split('=');

                        // A line with more than one '=' is skipped whole. A value containing '='
                        // is therefore never read, and the field keeps its previous value.
                        if (arrPair.Length > 2)
                        {
                            continue;
                        }

                        // Each line is offered to every known key, and only the matching call
                        // changes its field. When a key appears twice, the later line wins.
                        ReadLong(arrPair, "LogMode", 0, 3, ref uiLogMode);

                        ReadString(arrPair, "LogFile", ref strLogFileName);

                        ReadBool(arrPair, "ShowTrayIcon", ref uiShowTrayIcon);

                        ReadBool(arrPair, "IgnoreUnknownRevocationStatus", ref uiIgnoreUnknownRevocationStatus);

                        ReadBool(arrPair, "ForceCRLDownload", ref uiForceCRLDownload);

                        ReadBool(arrPair, "UseOnlyCustomCDPs", ref uiUseOnlyCustomCDPs);

                        ReadBool(arrPair, "AllowServicePrivateKeyAccess", ref uiAllowServicePrivateKeyAccess);

                        ReadBool(arrPair, "EnableHttp", ref uiEnableHttp);

                        ReadLong(arrPair, "HttpPort", 0, 65535, ref uiHttpPort);

                        ReadBool(arrPair, "EnableAuth", ref uiEnableAuth);

                        ReadString(arrPair, "AuthUsername", ref strAuthUsername);

                        ReadString(arrPair, "AuthPassword", ref strAuthPassword);

                        ReadBool(arrPair, "EnablePipe", ref uiEnablePipe);

                        ReadString(arrPair, "PipeName", ref strPipeName);

                        ReadBool(arrPair, "CheckOCSP", ref uiCheckOCSP);

                        ReadString(arrPair, "OCSPFileName", ref strOCSPFileName);

                        ReadString(arrPair, "LogFile", ref strLogFileName);

                        ReadString(arrPair, "ProxyLogin", ref strProxyLogin);

                        ReadString(arrPair, "ProxyPassword", ref strProxyPassword);

                        ReadString(arrPair, "ProxyAddress", ref strProxyAddress);

                        ReadLong(arrPair, "ProxyPort", 1, 65535, ref uiProxyPort);

                        // Starts from the current proxyType, so only the ProxyType line changes it.
                        uint uiProxyType=(uint)proxyType;
                        ReadLong(arrPair, "ProxyType", 0, 3, ref uiProxyType);
                        proxyType = (ProxyType)uiProxyType;

                        ReadLong(arrPair, "OCSPTimeout", 0, int.MaxValue, ref uiOCSPTimeout);

                        ReadLong(arrPair, "TSPTimeout", 0, int.MaxValue, ref uiTSPTimeout);

                        ReadLong(arrPair, "GeneralTimeout", 0, int.MaxValue, ref uiGeneralTimeout);

                        ReadLong(arrPair, "CRLTimeout", 0, int.MaxValue, ref uiCRLTimeout);

                        ReadBool(arrPair, "UnloadPFXAfterUsage", ref uiUnloadPFXAfterUsage);

                        ReadString(arrPair, "DefaultModule", ref strDefaultModule);
                    }
                }

                // Clear replaced these lists with empty ones, so each list ends up holding exactly
                // the section's lines, in order.
                foreach (String strExt in strExtensions.Split(new Char[] { '\r' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    strExtensionsList.Add(strExt);
                }

                foreach (String strCDP in strCustomCDPs.Split(new Char[] { '\r' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    strCustomCDPList.Add(strCDP);
                }

                foreach (String strHandler in strErrorHandlers.Split(new Char[] { '\r' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    strErrorHandlersList.Add(strHandler);
                }

                // Only three keys are recognised in the mod_spki section; any other key line is
                // ignored.
                foreach (String sVal in strMod_Spki_Settings.Split(new Char[] { '\r' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (sVal.IndexOf('=') != -1)
                    {
                        String[] arrPair = sVal.Split('=');

                        if (arrPair.Length > 2)
                        {
                            continue;
                        }

                        ReadBool(arrPair, "UpdateCrl", ref uiMod_Spki_UpdateCrl);

                        ReadBool(arrPair, "LoadAnyProfile", ref uiMod_Spki_LoadAnyProfile);

                        ReadBool(arrPair, "UseAIACDP", ref uiMod_Spki_UseAIACDP);
                    }
                }

                foreach (String strProfile in strMod_Spki_UpdateCrlProfiles.Split(new Char[] { '\r' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    strMod_Spki_UpdateCrlProfileList.Add(strProfile);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Не удалось прочитать файл настроек! Сообщение об ошибке: " + e.Message);

                sr.Close();
                return false;
            }

            sr.Close();
            return true;
        }

        private void ParseConfigString(String strConfigString, out String strOutMainSettings, out String strOutExtensionsList, out String strOutCustomCDPList, out String strOutErrorHandlersList, out String strMod_SpkiSettings, out String strMod_SpkiUpdateCrlProfiles)
        {
            // Sections missing from the text stay as empty strings, which the caller splits into
            // no entries.
            strOutMainSettings = "";
            strOutExtensionsList = "";
            strOutCustomCDPList = "";
            strOutErrorHandlersList = "";
            strMod_SpkiSettings = "";
            strMod_SpkiUpdateCrlProfiles = "";

            String[] splitChars = { "[", "]" };

            // ';' and '\n' are removed everywhere, then the text is split on both brackets.
            // "[Service settings]\r\nLogMode=0\r\n" becomes the pieces "Service settings" and
            // "\rLogMode=0". Each header is followed by its body piece.
            String[] arrSublines = strConfigString.Replace(";", "").Replace("\n", "").Trim().Split(splitChars, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < arrSublines.Length; i++)
            {
                // The last piece has no body after it. This happens when the final section is
                // empty, because Trim removed its trailing '\r'.
                if (i + 1 >= arrSublines.Length)
                {
                    continue;
                }

                // Header matching is exact and case-sensitive, unlike key matching. A header such
                // as "[service settings]" is ignored, and its body is not loaded.
                if (arrSublines[i].Equals("Service settings"))
                {
                    strOutMainSettings = arrSublines[i + 1];
                }

                if (arrSublines[i].Equals("Dll extensions"))
                {
                    strOutExtensionsList = arrSublines[i + 1];
                }

                if (arrSublines[i].Equals("Custom CDP list"))
                {
                    strOutCustomCDPList = arrSublines[i + 1];
                }

                if (arrSublines[i].Equals("Custom error handlers"))
                {
                    strOutErrorHandlersList = arrSublines[i + 1];
                }

                if (arrSublines[i].Equals("mod_spki settings"))
                {
                    strMod_SpkiSettings = arrSublines[i + 1];
                }

                if (arrSublines[i].Equals("mod_spki Update Crl Enabled Profiles"))
                {
                    strMod_SpkiUpdateCrlProfiles = arrSublines[i + 1];
                }
            }
        }

        private static string GetInstallDir()
        {
            string installedPath = string.Empty;
            // Reads the 32-bit registry view explicitly, whatever the bitness of the running
            // process.
            using (var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (var key = localKey.OpenSubKey(@"Software\BRIRARIA\CARMA\", false))
                {
                    if (key != null)
                        installedPath = (string)key.GetValue("InstallPath");
                }
            }
            return installedPath;
        }

        private static bool InstalledAsService()
        {
            // The service is found by exact, case-sensitive name in the list from
            // ServiceController.GetServices.
            return ServiceController.GetServices().Any(s => s.ServiceName == "BRIRARIA_Cryptographic_Service");
        }

        public static List<String> GetModulesList()
        {
            var res = new List<String>();

            var instPath = InstallDir;

            if (!String.IsNullOrEmpty(instPath))
            {
                // InstallDir is concatenated without a separator, so InstallPath must end with a
                // backslash. Only bare file names such as "x.dll" are returned, not full paths.
                res = new List<string>(from files in Directory.GetFiles(instPath + "Service\\modules", "*.dll")
                                       select Path.GetFileName(files));
            }

            return res;
        }

        public static string GetAutoRunRegPath(bool currentUser)
        {
            // On 64-bit Windows the machine-wide path goes through WOW6432Node, which is the
            // 32-bit view's Run key, while the user path never does. For example, false gives
            // "SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run".
            return @"SOFTWARE\"+(Environment.Is64BitOperatingSystem && !currentUser ? @"WOW6432Node\" : "")+@"Microsoft\Windows\CurrentVersion\Run";
        }

        /// <summary>
        /// These are computed once, when the class is first used. A later install or removal of the
        /// service is not seen until the process restarts.
        /// </summary>
        public static string InstallDir = GetInstallDir();
        public static bool IsService = InstalledAsService();

        public static string AutoRunRegPathCommon = GetAutoRunRegPath(false);
        public static string AutoRunRegPathUser = GetAutoRunRegPath(true);

        /// <summary>
        /// Set only by ReadLoadAtStartup. When true, SetLoadAtStartup leaves the registry alone.
        /// </summary>
        public static bool NonElevatedUser = false;
    }
}
