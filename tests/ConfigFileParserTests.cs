/*
 * Exercises ConfigFileParser through real files: a full write-then-read round trip via a temp
 * file, the reading rules for a hand-written INI, the modal message on an invalid value, how empty
 * and missing files are handled, the autostart Run value, and the module list built from an
 * install folder. Because the parser keeps its values in static fields, tests run one at a time.
 * Several tests reset values on purpose or wrap themselves in UserSettingsKept so the real user
 * file, Run value and InstallDir survive.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using RalraNor;
using Xunit;

// ConfigFileParser keeps its values in static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ConfigFileParserTests
    {
        /// <summary>
        /// Writes the text to a fresh, uniquely named temp file in UTF-16, the encoding the tests
        /// also use to read the parser's output, and returns its path; the file is left in place
        /// afterwards.
        /// </summary>
        private static String WriteIni(String strText)
        {
            String strFileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
            File.WriteAllText(strFileName, strText, Encoding.Unicode);
            return strFileName;
        }

        /// <summary>
        /// Sets each setting to a non-default value, writes it, then reads it back with a second
        /// parser and checks every value and list.
        /// </summary>
        [Fact]
        public void EverySettingComesBackThroughTheTempFile()
        {
            ConfigFileParser parser = new ConfigFileParser();
            parser.AssignShowTrayIcon(false);
            parser.AssignLogMode(2);
            parser.AssignLogFileName("svc.log");
            parser.AssignIgnoreUnknownRevocationStatus(true);
            parser.AssignForceCRLDownload(true);
            parser.AssignUseOnlyCustomCDPs(true);
            parser.AssignAllowServicePrivateKeyAccess(true);
            parser.AssignCheckOCSP(true);
            parser.AssignOCSPFileName("ocsp.txt");
            parser.AssignGeneralTimeout(1000);
            parser.AssignCRLTimeout(2000);
            parser.AssignOCSPTimeout(3000);
            parser.AssignTSPTimeout(4000);
            parser.AssignUnloadPFXAfterUsage(false);
            // Passed as an integer: 2 is Socks4, which the read-back checks.
            parser.AssignProxyType(2);
            parser.AssignProxyLogin("login");
            parser.AssignProxyPassword("password");
            parser.AssignProxyAddress("proxy.local");
            parser.AssignProxyPort(3128);
            parser.AssignEnableHttp(false);
            parser.AssignHttpPort(8443);
            parser.AssignEnableAuth(true);
            parser.AssignAuthUsername("user");
            parser.AssignAuthPassword("secret");
            parser.AssignEnablePipe(false);
            parser.AssignPipeName("pipe");
            parser.AssignDefaultModule("mod_a.dll");
            parser.AssignMod_Spki_UpdateCrl(true);
            parser.AssignMod_Spki_LoadAnyProfile(true);
            parser.AssignMod_Spki_UseAIACDP(true);

            // One ListBox is reused for three lists; the later assertions expect each Assign call
            // to keep its own entries, so the CDP list still holds the URL after item 0 becomes
            // handler.dll.
            ListBox listBox = new ListBox();
            listBox.Items.AddRange(new object[] { "ext_a.dll", "ext_b.dll" });
            parser.AssignExtensionsList(listBox.Items);
            listBox.Items.Clear();
            listBox.Items.Add("http://cdp.local/a.crl");
            parser.AssignCustomCDPList(listBox.Items);
            listBox.Items[0] = "handler.dll";
            parser.AssignErrorHandlersList(listBox.Items);
            CheckedListBox checkedListBox = new CheckedListBox();
            checkedListBox.Items.Add("profile_a", true);
            checkedListBox.Items.Add("profile_b", false);
            checkedListBox.Items.Add("profile_c", true);
            // Only profile_a and profile_c are checked, so profile_b is expected to be missing
            // after the read.
            parser.AssignModSpkiUpdateCrlProfilesList(checkedListBox.CheckedItems);

            String strTempFileName;
            // The out parameter gives the temp file's path that the reader parses below.
            Assert.True(parser.WriteTempConfigFile(out strTempFileName));

            // Parsing does not reset these, so only the file can bring them back.
            parser.AssignGeneralTimeout(1);
            parser.AssignCRLTimeout(1);
            parser.AssignOCSPTimeout(1);
            parser.AssignTSPTimeout(1);
            parser.AssignProxyLogin("");
            parser.AssignProxyPassword("");
            parser.AssignProxyAddress("");
            parser.AssignProxyPort(1);

            // A second instance, but it shares the static values with parser, which is why the
            // reset values above must be overwritten by the file.
            ConfigFileParser reader = new ConfigFileParser();
            Assert.True(reader.ParseTempConfigFile(strTempFileName));

            Assert.False(reader.GetShowTrayIcon());
            Assert.Equal(2u, reader.GetLogMode());
            Assert.Equal("svc.log", reader.GetLogFileName());
            Assert.True(reader.GetIgnoreUnknownRevocationStatus());
            Assert.True(reader.GetForceCRLDownload());
            Assert.True(reader.GetUseOnlyCustomCDPs());
            Assert.True(reader.GetAllowServicePrivateKeyAccess());
            Assert.True(reader.GetCheckOCSP());
            Assert.Equal("ocsp.txt", reader.GetOCSPFileName());
            // The four timeouts come back as decimals and are compared in one array assertion.
            Assert.Equal(new decimal[] { 1000, 2000, 3000, 4000 },
                new[] { reader.GetGeneralTimeout(), reader.GetCRLTimeout(), reader.GetOCSPTimeout(), reader.GetTSPTimeout() });
            Assert.False(reader.GetUnloadPFXAfterUsage());
            Assert.Equal(ProxyType.Socks4, reader.GetProxyType());
            Assert.Equal("login", reader.GetProxyLogin());
            Assert.Equal("password", reader.GetProxyPassword());
            Assert.Equal("proxy.local", reader.GetProxyAddress());
            Assert.Equal(3128u, reader.GetProxyPort());
            Assert.False(reader.GetEnableHttp());
            Assert.Equal(8443m, reader.GetHttpPort());
            Assert.True(reader.GetEnableAuth());
            Assert.Equal("user", reader.GetAuthUsername());
            Assert.Equal("secret", reader.GetAuthPassword());
            Assert.False(reader.GetEnablePipe());
            Assert.Equal("pipe", reader.GetPipeName());
            Assert.Equal("mod_a.dll", reader.GetDefaultModule());
            Assert.True(reader.GetMod_Spki_UpdateCrl());
            Assert.True(reader.GetMod_Spki_LoadAnyProfile());
            Assert.True(reader.GetMod_Spki_UseAIACDP());
            Assert.Equal(new[] { "ext_a.dll", "ext_b.dll" }, reader.strExtensionsList);
            Assert.Equal(new[] { "http://cdp.local/a.crl" }, reader.strCustomCDPList);
            Assert.Equal(new[] { "handler.dll" }, reader.strErrorHandlersList);
            Assert.Equal(new[] { "profile_a", "profile_c" }, reader.strMod_Spki_UpdateCrlProfileList);
        }

        /// <summary>
        /// Covers one reading rule per line: a leading comment, a blank line, an indented
        /// lower-case key with a trailing # comment, a key repeated in another case, a value
        /// containing '=', and a list section with a comment and one entry.
        /// </summary>
        [Fact]
        public void HandWrittenFileFollowsTheReadingRules()
        {
            String strFileName = WriteIni(
                "# written by hand\r\n" +
                "[Service settings]\r\n" +
                "\r\n" +
                "  logmode = 1 # trailing comment\r\n" +
                "PipeName=first\r\n" +
                "PIPENAME=second\r\n" +
                "AuthPassword=a=b\r\n" +
                "\r\n" +
                "[Dll extensions]\r\n" +
                "# none but one\r\n" +
                "ext.dll\r\n");

            ConfigFileParser parser = new ConfigFileParser();
            // Set to a non-empty value first, so the empty expected result shows the a=b line
            // replaced it.
            parser.AssignAuthPassword("before");

            Assert.True(parser.ParseConfigFile(strFileName, false));
            Assert.Equal(1u, parser.GetLogMode());
            // Keys match regardless of case and the later line wins, so PIPENAME=second overrides
            // first.
            Assert.Equal("second", parser.GetPipeName());
            // The expected result for a value with a second '=' is empty, not "a=b".
            Assert.Equal("", parser.GetAuthPassword());
            // The # line inside the list section is skipped, and only ext.dll is kept.
            Assert.Equal(new[] { "ext.dll" }, parser.strExtensionsList);
        }

        [Fact]
        public void InvalidValueShowsTheMessageAndFails()
        {
            // LogMode=7 is outside 0..3; the parser is expected to show a modal message and return
            // false.
            String strFileName = WriteIni("[Service settings]\r\nLogMode=7\r\n");
            bool bMessageShown = false;

            // A Windows Forms timer ticks only through a running message loop, here the one the
            // modal message runs, so each tick closes whatever forms are open and lets
            // ParseConfigFile return.
            Timer timer = new Timer { Interval = 300 };
            timer.Tick += (sender, e) =>
            {
                // ToList copies the collection first, because closing a form removes it from
                // Application.OpenForms during the loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Any open form found counts as the message having appeared.
                    bMessageShown = true;
                    form.Close();
                }
            };
            timer.Start();
            bool bParsed = new ConfigFileParser().ParseConfigFile(strFileName, false);
            timer.Stop();

            Assert.False(bParsed);
            Assert.True(bMessageShown);
        }

        [Fact]
        public void EmptyUserFileIsWrittenAndOtherMissingFilesThrow()
        {
            ConfigFileParser parser = new ConfigFileParser();

            using (new UserSettingsKept())
            {
                // An existing but empty user file is enough: parsing it succeeds and rewrites it
                // with the settings section header.
                Directory.CreateDirectory(UserSettingsKept.strUserDirectory);
                File.WriteAllText(UserSettingsKept.strUserFile, "");

                Assert.True(parser.ParseUserConfigFile());
                Assert.Contains("[Service settings]", File.ReadAllText(UserSettingsKept.strUserFile, Encoding.Unicode));
            }

            // Outside the user path, an empty file throws FileNotFoundException, and so does a
            // temp path that was never created.
            Assert.Throws<FileNotFoundException>(() => parser.ParseConfigFile(WriteIni(""), false));
            Assert.Throws<FileNotFoundException>(() => parser.ParseTempConfigFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini")));
        }

        [Fact]
        public void AutostartIsKeptInTheUserRunKey()
        {
            using (new UserSettingsKept())
            {
                // InstallDir is static; UserSettingsKept puts the earlier value back on dispose.
                ConfigFileParser.InstallDir = "/opt/carma/";
                ConfigFileParser parser = new ConfigFileParser();

                parser.AssignLoadAtStartup(true);
                Assert.True(parser.WriteUserConfigFile());
                // Path.Combine joins the folder and the fixed relative name as they stand,
                // backslash included.
                Assert.Equal(Path.Combine("/opt/carma/", "Service\\BrirariaCryptoSvc3.exe"), UserSettingsKept.RunValue());

                parser.AssignLoadAtStartup(false);
                // Parsing the user file through a new instance turns parser's value back to true,
                // because the values are static and the saved settings hold true.
                Assert.True(new ConfigFileParser().ParseUserConfigFile());
                Assert.True(parser.GetLoadAtStartup());

                parser.AssignLoadAtStartup(false);
                Assert.True(parser.WriteUserConfigFile());
                // Null means the value is gone from the Run key.
                Assert.Null(UserSettingsKept.RunValue());
            }
        }

        [Fact]
        public void ModulesListHoldsTheBareDllNames()
        {
            // A trailing slash is added because the test builds the paths below by plain
            // concatenation.
            String strInstallDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + "/";
            Directory.CreateDirectory(strInstallDir + "Service/modules");
            // readme.txt is there to show that non-dll files are left out.
            foreach (String strFile in new[] { "mod_a.dll", "mod_b.dll", "readme.txt" })
            {
                File.WriteAllText(strInstallDir + "Service/modules/" + strFile, "");
            }

            using (new UserSettingsKept())
            {
                ConfigFileParser.InstallDir = strInstallDir;
                // Sorted because the directory listing order is not fixed.
                Assert.Equal(new[] { "mod_a.dll", "mod_b.dll" }, ConfigFileParser.GetModulesList().OrderBy(s => s));
            }

            // Deleted after the using block, once InstallDir is back to its earlier value.
            Directory.Delete(strInstallDir, true);
        }
    }
}
