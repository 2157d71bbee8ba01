/*
 * Builds the settings window row by row in a two-column table and fills each control from the
 * ConfigFileParser getters as it is created. On Save, it copies every control's value back through
 * the matching Assign call and then asks the parser to write one file. The parser is the only
 * shared state: the constructor reads it once and each Save writes it, so edits stay in the
 * controls until then. The bool passed in picks both the window title and which write method Save
 * calls. Controls are named after their INI keys, so Controls.Find can reach them by key.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace RalraNor
{
    /// <summary>
    /// The configuration window, laid out in code: one row a setting, labelled with its INI key.
    /// Each control takes its value from the parser on opening. The save button puts every value
    /// back and writes the user or the machine-wide file, as chosen at the start.
    /// </summary>
    class ConfigForm : Form
    {
        /// <summary>
        /// Source of the initial values and target of Save; the constructor reads its getters at
        /// once, so the caller loads it before creating the form.
        /// </summary>
        private readonly ConfigFileParser configParser;
        /// <summary>
        /// Fixed at construction: true selects the machine-wide title and WriteCommonConfigFile,
        /// false the per-user title and WriteUserConfigFile.
        /// </summary>
        private readonly bool bCommonFile;
        /// <summary>
        /// Two columns, label then control; because AddRow always adds that pair in sequence, each
        /// setting fills exactly one row as the table grows.
        /// </summary>
        private readonly TableLayoutPanel tablePanel = new TableLayoutPanel();

        /// <summary>
        /// Kept as fields only so SaveClick can read them back; each is assigned once in the
        /// constructor from the value AddRow or AddListEditor returns.
        /// </summary>
        private readonly CheckBox checkShowTrayIcon, checkIgnoreUnknownRevocationStatus, checkForceCRLDownload,
            checkUseOnlyCustomCDPs, checkAllowServicePrivateKeyAccess, checkCheckOCSP, checkUnloadPFXAfterUsage,
            checkEnableHttp, checkEnableAuth, checkEnablePipe, checkUpdateCrl, checkLoadAnyProfile, checkUseAIACDP,
            checkLoadAtStartup;
        private readonly NumericUpDown numLogMode, numGeneralTimeout, numCRLTimeout, numOCSPTimeout, numTSPTimeout,
            numHttpPort, numProxyPort;
        private readonly TextBox textLogFile, textOCSPFileName, textPipeName, textAuthUsername, textAuthPassword,
            textProxyAddress, textProxyLogin, textProxyPassword;
        private readonly ComboBox comboProxyType, comboDefaultModule;
        /// <summary>
        /// The plain lists save all their items, while listUpdateCrlProfiles saves only its checked
        /// items.
        /// </summary>
        private readonly ListBox listExtensions, listCustomCDPs, listErrorHandlers;
        private readonly CheckedListBox listUpdateCrlProfiles;

        public ConfigForm(ConfigFileParser parser, bool bCommon)
        {
            configParser = parser;
            bCommonFile = bCommon;

            Text = bCommonFile ? "Настройки сервиса (для всех пользователей)" : "Настройки сервиса (для текущего пользователя)";
            Width = 760;
            Height = 760;

            tablePanel.Dock = DockStyle.Fill;
            tablePanel.AutoScroll = true;
            tablePanel.ColumnCount = 2;

            Button buttonSave = new Button { Name = "Save", Text = "Сохранить", Dock = DockStyle.Bottom };
            buttonSave.Click += SaveClick;

            // Windows Forms docks the last-added control first, so adding the Fill panel before
            // the bottom button lets the button take its strip and the panel the rest.
            Controls.Add(tablePanel);
            Controls.Add(buttonSave);

            checkLoadAtStartup = AddRow("LoadAtStartup", new CheckBox { Checked = configParser.GetLoadAtStartup() });
            checkShowTrayIcon = AddRow("ShowTrayIcon", new CheckBox { Checked = configParser.GetShowTrayIcon() });
            // Object initializers run in order, so Maximum is set before Value; a NumericUpDown
            // throws on a Value outside Minimum..Maximum, so a LogMode above 3 from the parser
            // makes this line throw.
            numLogMode = AddRow("LogMode", new NumericUpDown { Maximum = 3, Value = configParser.GetLogMode() });
            textLogFile = AddRow("LogFile", new TextBox { Width = 300, Text = configParser.GetLogFileName() });
            checkIgnoreUnknownRevocationStatus = AddRow("IgnoreUnknownRevocationStatus", new CheckBox { Checked = configParser.GetIgnoreUnknownRevocationStatus() });
            checkForceCRLDownload = AddRow("ForceCRLDownload", new CheckBox { Checked = configParser.GetForceCRLDownload() });
            checkUseOnlyCustomCDPs = AddRow("UseOnlyCustomCDPs", new CheckBox { Checked = configParser.GetUseOnlyCustomCDPs() });
            checkAllowServicePrivateKeyAccess = AddRow("AllowServicePrivateKeyAccess", new CheckBox { Checked = configParser.GetAllowServicePrivateKeyAccess() });
            checkCheckOCSP = AddRow("CheckOCSP", new CheckBox { Checked = configParser.GetCheckOCSP() });
            textOCSPFileName = AddRow("OCSPFileName", new TextBox { Width = 300, Text = configParser.GetOCSPFileName() });
            // The default Maximum of a NumericUpDown is 100, so without int.MaxValue a timeout of
            // 1000 would throw; DecimalPlaces stays 0, so values are whole numbers.
            numGeneralTimeout = AddRow("GeneralTimeout", new NumericUpDown { Maximum = int.MaxValue, Width = 120, Value = configParser.GetGeneralTimeout() });
            numCRLTimeout = AddRow("CRLTimeout", new NumericUpDown { Maximum = int.MaxValue, Width = 120, Value = configParser.GetCRLTimeout() });
            numOCSPTimeout = AddRow("OCSPTimeout", new NumericUpDown { Maximum = int.MaxValue, Width = 120, Value = configParser.GetOCSPTimeout() });
            numTSPTimeout = AddRow("TSPTimeout", new NumericUpDown { Maximum = int.MaxValue, Width = 120, Value = configParser.GetTSPTimeout() });
            checkUnloadPFXAfterUsage = AddRow("UnloadPFXAfterUsage", new CheckBox { Checked = configParser.GetUnloadPFXAfterUsage() });

            comboProxyType = AddRow("ProxyType", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
            // Enum.GetNames returns names in value order, None to Socks5, so an item's index
            // equals its ProxyType integer: index 2 is Socks4, and SaveClick hands that index
            // straight back.
            comboProxyType.Items.AddRange(Enum.GetNames(typeof(ProxyType)));
            comboProxyType.SelectedIndex = (int)configParser.GetProxyType();
            textProxyLogin = AddRow("ProxyLogin", new TextBox { Width = 300, Text = configParser.GetProxyLogin() });
            textProxyPassword = AddRow("ProxyPassword", new TextBox { Width = 300, Text = configParser.GetProxyPassword() });
            textProxyAddress = AddRow("ProxyAddress", new TextBox { Width = 300, Text = configParser.GetProxyAddress() });
            // Minimum 1 means a stored port of 0 makes this line throw, while HttpPort keeps the
            // default Minimum of 0.
            numProxyPort = AddRow("ProxyPort", new NumericUpDown { Minimum = 1, Maximum = 65535, Value = configParser.GetProxyPort() });

            checkEnableHttp = AddRow("EnableHttp", new CheckBox { Checked = configParser.GetEnableHttp() });
            numHttpPort = AddRow("HttpPort", new NumericUpDown { Maximum = 65535, Value = configParser.GetHttpPort() });
            checkEnableAuth = AddRow("EnableAuth", new CheckBox { Checked = configParser.GetEnableAuth() });
            textAuthUsername = AddRow("AuthUsername", new TextBox { Width = 300, Text = configParser.GetAuthUsername() });
            textAuthPassword = AddRow("AuthPassword", new TextBox { Width = 300, Text = configParser.GetAuthPassword() });
            checkEnablePipe = AddRow("EnablePipe", new CheckBox { Checked = configParser.GetEnablePipe() });
            textPipeName = AddRow("PipeName", new TextBox { Width = 300, Text = configParser.GetPipeName() });

            // A module name that is not in the list of installed modules can be typed.
            comboDefaultModule = AddRow("DefaultModule", new ComboBox { Width = 300 });
            // Static call: the choices come from the installed modules, not from the loaded file.
            comboDefaultModule.Items.AddRange(ConfigFileParser.GetModulesList().ToArray());
            // Set after the items so a stored name shows even when it is absent from the list.
            comboDefaultModule.Text = configParser.GetDefaultModule();

            checkUpdateCrl = AddRow("UpdateCrl", new CheckBox { Checked = configParser.GetMod_Spki_UpdateCrl() });
            checkLoadAnyProfile = AddRow("LoadAnyProfile", new CheckBox { Checked = configParser.GetMod_Spki_LoadAnyProfile() });
            checkUseAIACDP = AddRow("UseAIACDP", new CheckBox { Checked = configParser.GetMod_Spki_UseAIACDP() });

            // These four lists are read straight from the parser's public list fields; the section
            // title becomes the list's Name and prefixes the names of its entry box and buttons.
            listUpdateCrlProfiles = AddListEditor("mod_spki Update Crl Enabled Profiles", new CheckedListBox(), configParser.strMod_Spki_UpdateCrlProfileList);
            listExtensions = AddListEditor("Dll extensions", new ListBox(), configParser.strExtensionsList);
            listCustomCDPs = AddListEditor("Custom CDP list", new ListBox(), configParser.strCustomCDPList);
            listErrorHandlers = AddListEditor("Custom error handlers", new ListBox(), configParser.strErrorHandlersList);
        }

        /// <summary>
        /// Adds a row: the INI key as the label, then the control, which is named after the key.
        /// </summary>
        private T AddRow<T>(String strKey, T control) where T : Control
        {
            // Naming the control after its key is what lets Controls.Find("LogMode", true) reach
            // it.
            control.Name = strKey;
            // The label goes in first so it lands in column 0 and the control in column 1 of the
            // same row.
            tablePanel.Controls.Add(new Label { Text = strKey, AutoSize = true, Anchor = AnchorStyles.Left });
            tablePanel.Controls.Add(control);
            return control;
        }

        /// <summary>
        /// Adds a list section with a text box and buttons that add the typed entry and remove the
        /// selected one. Entries of a CheckedListBox, loaded or added, come checked. An empty entry
        /// is not added.
        /// </summary>
        private T AddListEditor<T>(String strSection, T listBox, List<String> strItemsList) where T : ListBox
        {
            // Names derived from the section, such as "Custom CDP list entry" and "Custom CDP list
            // add", keep each editor's controls apart from the other three.
            TextBox textEntry = new TextBox { Name = strSection + " entry", Width = 300 };
            Button buttonAdd = new Button { Name = strSection + " add", Text = "Добавить", AutoSize = true };
            Button buttonRemove = new Button { Name = strSection + " remove", Text = "Удалить", AutoSize = true };

            // Shared by loading and by the Add button so both paths treat a CheckedListBox alike;
            // Items.Add returns the new index, which SetItemChecked needs.
            Action<String> addEntry = strEntry =>
            {
                int iIndex = listBox.Items.Add(strEntry);
                // Checked on entry because Save keeps only the CheckedItems of the profiles list,
                // so an unchecked item would be dropped on the next save.
                if (listBox is CheckedListBox)
                {
                    (listBox as CheckedListBox).SetItemChecked(iIndex, true);
                }
            };

            // An empty source list gives an empty editor; duplicates are loaded as they are.
            foreach (String strItem in strItemsList)
            {
                addEntry(strItem);
            }

            buttonAdd.Click += (sender, e) =>
            {
                // Only the empty string is refused: a space-only entry or a duplicate is still
                // added.
                if (textEntry.Text != "")
                {
                    addEntry(textEntry.Text);
                    textEntry.Text = "";
                }
            };

            buttonRemove.Click += (sender, e) =>
            {
                // SelectedIndex is -1 when nothing is selected, and RemoveAt(-1) would throw, so
                // the click then does nothing.
                if (listBox.SelectedIndex != -1)
                {
                    listBox.Items.RemoveAt(listBox.SelectedIndex);
                }
            };

            listBox.Width = 460;
            listBox.Height = 80;

            FlowLayoutPanel panel = new FlowLayoutPanel { AutoSize = true };
            panel.Controls.AddRange(new Control[] { listBox, textEntry, buttonAdd, buttonRemove });
            // The flow break after the list puts the entry box and both buttons on the line below
            // it.
            panel.SetFlowBreak(listBox, true);

            // AddRow names the panel "[section]"; the list gets the bare section name afterwards,
            // so the two names stay distinct.
            AddRow("[" + strSection + "]", panel);
            listBox.Name = strSection;
            return listBox;
        }

        /// <summary>
        /// Pushes every control value into the parser and then writes; if the write fails, the
        /// parser still holds the edited values.
        /// </summary>
        private void SaveClick(object sender, EventArgs e)
        {
            configParser.AssignLoadAtStartup(checkLoadAtStartup.Checked);
            configParser.AssignShowTrayIcon(checkShowTrayIcon.Checked);
            // The decimal is cast to uint; with DecimalPlaces 0 and Minimum 0 it is a whole number
            // from 0 to 3.
            configParser.AssignLogMode((uint)numLogMode.Value);
            configParser.AssignLogFileName(textLogFile.Text);
            configParser.AssignIgnoreUnknownRevocationStatus(checkIgnoreUnknownRevocationStatus.Checked);
            configParser.AssignForceCRLDownload(checkForceCRLDownload.Checked);
            configParser.AssignUseOnlyCustomCDPs(checkUseOnlyCustomCDPs.Checked);
            configParser.AssignAllowServicePrivateKeyAccess(checkAllowServicePrivateKeyAccess.Checked);
            configParser.AssignCheckOCSP(checkCheckOCSP.Checked);
            configParser.AssignOCSPFileName(textOCSPFileName.Text);
            // Timeouts and HttpPort are passed as decimal, while LogMode and ProxyPort are cast to
            // uint.
            configParser.AssignGeneralTimeout(numGeneralTimeout.Value);
            configParser.AssignCRLTimeout(numCRLTimeout.Value);
            configParser.AssignOCSPTimeout(numOCSPTimeout.Value);
            configParser.AssignTSPTimeout(numTSPTimeout.Value);
            configParser.AssignUnloadPFXAfterUsage(checkUnloadPFXAfterUsage.Checked);

            // Passes the index, not the name; this works because the items were added in enum
            // order, and DropDownList style prevents free text.
            configParser.AssignProxyType(comboProxyType.SelectedIndex);
            configParser.AssignProxyLogin(textProxyLogin.Text);
            configParser.AssignProxyPassword(textProxyPassword.Text);
            configParser.AssignProxyAddress(textProxyAddress.Text);
            configParser.AssignProxyPort((uint)numProxyPort.Value);

            configParser.AssignEnableHttp(checkEnableHttp.Checked);
            configParser.AssignHttpPort(numHttpPort.Value);
            configParser.AssignEnableAuth(checkEnableAuth.Checked);
            configParser.AssignAuthUsername(textAuthUsername.Text);
            configParser.AssignAuthPassword(textAuthPassword.Text);
            configParser.AssignEnablePipe(checkEnablePipe.Checked);
            configParser.AssignPipeName(textPipeName.Text);
            configParser.AssignDefaultModule(comboDefaultModule.Text);

            configParser.AssignMod_Spki_UpdateCrl(checkUpdateCrl.Checked);
            configParser.AssignMod_Spki_LoadAnyProfile(checkLoadAnyProfile.Checked);
            configParser.AssignMod_Spki_UseAIACDP(checkUseAIACDP.Checked);

            // CheckedItems, not Items: with a and c checked and b unchecked, only a and c are
            // saved.
            configParser.AssignModSpkiUpdateCrlProfilesList(listUpdateCrlProfiles.CheckedItems);
            configParser.AssignExtensionsList(listExtensions.Items);
            configParser.AssignCustomCDPList(listCustomCDPs.Items);
            configParser.AssignErrorHandlersList(listErrorHandlers.Items);

            // bCommonFile picks the file; both writers report success as a bool.
            bool bSaved = bCommonFile ? configParser.WriteCommonConfigFile() : configParser.WriteUserConfigFile();

            // On failure the parser has shown its message, and the window stays open.
            if (bSaved)
            {
                Close();
            }
        }
    }
}
