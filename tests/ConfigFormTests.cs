/*
 * Drives ConfigForm the way a user would: it opens the form on a parsed per-user file, changes
 * controls found by their key names, clicks Add and Save, and checks the rewritten file, all
 * inside UserSettingsKept so the real file is restored.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using RalraNor;
using Xunit;

namespace Tests
{
    public class ConfigFormTests
    {
        [Fact]
        public void SaveWritesWhatWasEditedInTheWindow()
        {
            using (new UserSettingsKept())
            {
                Directory.CreateDirectory(UserSettingsKept.strUserDirectory);
                File.WriteAllText(UserSettingsKept.strUserFile, "[Service settings]\r\nLogMode=1\r\n", Encoding.Unicode);
                ConfigFileParser parser = new ConfigFileParser();
                Assert.True(parser.ParseUserConfigFile());

                using (ConfigForm form = new ConfigForm(parser, false))
                {
                    form.Show();
                    ((NumericUpDown)form.Controls.Find("LogMode", true)[0]).Value = 3;
                    // The entry box and the Add button are found by names built from the section
                    // title.
                    form.Controls.Find("Custom CDP list entry", true)[0].Text = "http://cdp.local/a.crl";
                    ((Button)form.Controls.Find("Custom CDP list add", true)[0]).PerformClick();
                    ((Button)form.Controls.Find("Save", true)[0]).PerformClick();
                }

                String strText = File.ReadAllText(UserSettingsKept.strUserFile, Encoding.Unicode).Replace("\r\n", "\n");
                Assert.Contains("LogMode=3", strText);
                // With line endings normalized, this checks for the section header, a blank line,
                // then the added entry.
                Assert.Contains("[Custom CDP list]\n\nhttp://cdp.local/a.crl", strText);
            }
        }
    }
}
