/*
 * Builds a two-column settings dialog in which each row pairs a label with an editor bound to one
 * Setting property. Every AddText or AddCheck call records a save action in _lstSave, so nothing
 * is written until OK runs them all. After that, the hotkeys are unregistered, rebuilt and, while
 * the VBE is active, registered again, and the ribbon is invalidated. Cancel only closes, so edits
 * are dropped. The licence row works separately from OK: it copies a chosen .liz file into the
 * add-in folder and reloads it at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace GardaDor.Forms
{
    /// <summary>
    /// Edits the settings of the ini file and shows the licence
    /// </summary>
    public class frmSettings : XtraForm
    {
        private readonly Setting _settings;
        private readonly TableLayoutPanel pnlSettings;
        /// <summary>
        /// Holds one action per editor row, each reading its control only when run; AddText and
        /// AddCheck fill it in row order.
        /// </summary>
        private readonly List<Action> _lstSave = new List<Action>();
        private readonly Label lblLicense;

        public frmSettings(Setting settings)
        {
            _settings = settings;
            Name = "frmSettings";
            Text = settings.AddInName + " - Einstellungen";
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // The panel has two columns, so AddRow must always add exactly two controls to keep
            // each label on the same row as its editor.
            pnlSettings = new TableLayoutPanel { Name = "pnlSettings", ColumnCount = 2, AutoSize = true, Padding = new Padding(10) };

            AddText("OpenAIApiKey", "OpenAI API Key", settings.OpenAIApiKey, v => settings.OpenAIApiKey = v);
            AddText("OpenAIOrganisation", "Organisation", settings.OpenAIOrganisation, v => settings.OpenAIOrganisation = v);
            AddText("OpenAIDefaultCodeEngine", "Modell für Code", settings.OpenAIDefaultCodeEngine, v => settings.OpenAIDefaultCodeEngine = v);
            AddCheck("OpenAIStreamResults", "Antworten streamen", settings.OpenAIStreamResults, v => settings.OpenAIStreamResults = v);
            AddCheck("OpenAI_UseCodeContext", "Aufgerufene Prozeduren als Kontext senden", settings.OpenAI_UseCodeContext, v => settings.OpenAI_UseCodeContext = v);
            AddCheck("UseCodeAlternatives", "Alternativen anfordern", settings.UseCodeAlternatives, v => settings.UseCodeAlternatives = v);
            AddCheck("DelayedVBALoading", "VBA-Module erst bei Bedarf laden", settings.DelayedVBALoading, v => settings.DelayedVBALoading = v);
            AddCheck("EnableLogging", "Protokoll schreiben", settings.EnableLogging, v => settings.EnableLogging = v);
            AddCheck("ShowUserRibbon", "Menüband anzeigen", settings.ShowUserRibbon, v => settings.ShowUserRibbon = v);
            // The textbox is kept so that the edit button can open whatever path is typed there,
            // even before it is saved.
            TextBox txtLanguageFile = AddText("LanguageFile", "Sprachdatei", settings.LanguageFile, v => settings.LanguageFile = v);
            // Passes the textbox's live text rather than settings.LanguageFile, so a new path that
            // is not yet saved can be edited.
            AddRow(null, FormHelper.NewButton("btnLanguageFile", "Sprachdatei bearbeiten", (s, e) => AddInHelpers.ShowForm("frmLanguageFile", _settings, txtLanguageFile.Text)));
            AddText("Shortcut_OpenAIChat", "Tastenkürzel Chat", settings.Shortcut_OpenAIChat, v => settings.Shortcut_OpenAIChat = v);
            AddText("Shortcut_ExplainCode", "Tastenkürzel Code erklären", settings.Shortcut_ExplainCode, v => settings.Shortcut_ExplainCode = v);
            AddText("Shortcut_CompleteCode", "Tastenkürzel Code vervollständigen", settings.Shortcut_CompleteCode, v => settings.Shortcut_CompleteCode = v);
            AddText("Shortcut_OptimizeCode", "Tastenkürzel Code optimieren", settings.Shortcut_OptimizeCode, v => settings.Shortcut_OptimizeCode = v);
            AddText("Shortcut_AddComments", "Tastenkürzel Kommentare", settings.Shortcut_AddComments, v => settings.Shortcut_AddComments = v);
            AddText("Shortcut_CustomPrompt", "Tastenkürzel eigene Anweisung", settings.Shortcut_CustomPrompt, v => settings.Shortcut_CustomPrompt = v);
            AddText("Shortcut_OpenCodeWindow", "Tastenkürzel Code-Fenster", settings.Shortcut_OpenCodeWindow, v => settings.Shortcut_OpenCodeWindow = v);
            AddText("Shortcut_CopyCode", "Tastenkürzel Code kopieren", settings.Shortcut_CopyCode, v => settings.Shortcut_CopyCode = v);
            AddText("Shortcut_PasteCode", "Tastenkürzel Code ersetzen", settings.Shortcut_PasteCode, v => settings.Shortcut_PasteCode = v);

            lblLicense = new Label { Name = "lblLicense", AutoSize = true };
            AddRow(lblLicense, FormHelper.NewButton("btnLicenseFile", "Lizenzdatei laden", (s, e) => LoadLicenseFile()));
            // Fills the label from the current licence values before the form is shown.
            ShowLicense();
            FlowLayoutPanel pnlButtons = new FlowLayoutPanel { Name = "pnlButtons", AutoSize = true };
            pnlButtons.Controls.Add(FormHelper.NewButton("btnOK", "OK", (s, e) => SaveSettings()));
            pnlButtons.Controls.Add(FormHelper.NewButton("btnCancel", "Abbrechen", (s, e) => Close()));
            AddRow(null, pnlButtons);
            Controls.Add(pnlSettings);
            FormHelper.Prepare(this, settings);
        }

        #region Rows
        private TextBox AddText(string sName, string sLabel, string sValue, Action<string> save)
        {
            TextBox txtX = new TextBox { Name = "txt" + sName, Text = sValue, Width = 300 };
            AddRow(new Label { Name = "lbl" + sName, Text = sLabel, AutoSize = true, Anchor = AnchorStyles.Left }, txtX);
            // Closes over txtX, so the value is read when OK runs, not at the moment the row is
            // built.
            _lstSave.Add(() => save(txtX.Text));
            return txtX;
        }

        private void AddCheck(string sName, string sLabel, bool bValue, Action<bool> save)
        {
            // The checkbox carries its own text, so its row gets an empty left cell.
            CheckBox chkX = new CheckBox { Name = "chk" + sName, Text = sLabel, Checked = bValue, AutoSize = true };
            AddRow(null, chkX);
            _lstSave.Add(() => save(chkX.Checked));
        }

        private void AddRow(Control ctlLeft, Control ctlRight)
        {
            // A null left control becomes an empty label, which keeps every row at two cells.
            pnlSettings.Controls.Add(ctlLeft ?? new Label { AutoSize = true });
            pnlSettings.Controls.Add(ctlRight);
        }
        #endregion

        private void ShowLicense()
        {
            lblLicense.Text = "Lizenz: " + _settings.LicenseCompanyName + " " + _settings.LicenseKey;
        }

        /// <summary>
        /// Copies the chosen licence file into the add-in folder and loads it
        /// </summary>
        private void LoadLicenseFile()
        {
            try
            {
                using (OpenFileDialog dlgOpen = new OpenFileDialog { Filter = "Lizenz (*.liz)|*.liz" })
                {
                    if (dlgOpen.ShowDialog(this) == DialogResult.OK)
                    {
                        // Overwrites any licence file already in the add-in folder.
                        File.Copy(dlgOpen.FileName, _settings.AddInLicensePath, true);
                        // The licensed flag is cleared before LoadLicense reads the copied file,
                        // so the state shown afterwards comes from that reading.
                        _settings.IsLicensed = false;
                        _settings.LoadLicense();
                        // Refreshes the label at once; this does not wait for OK.
                        ShowLicense();
                    }
                }
            }
            catch (Exception error)
            {
                // A failed copy or load is reported, and the dialog stays open.
                _settings.ShowError(error);
            }
        }

        /// <summary>
        /// Writes every value, renews the shortcuts and the ribbon
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                // Runs every save action in row order. If one throws, the rest are skipped and the
                // dialog stays open, but the values saved before it are already written.
                _lstSave.ForEach(save => save());
                // Unregistering happens before RefillHotKeyList, so it works on the hotkeys
                // registered under the old shortcuts.
                AddInHelpers.UnRegisterAllHotkeys(_settings);
                _settings.RefillHotKeyList();
                // Registration is repeated only while IsVBEActive is true.
                if (_settings.IsVBEActive)
                {
                    AddInHelpers.RegisterAllHotkeys(_settings);
                }
                // RibbonUI is null until OnLoadRibbon has run. Invalidate makes Office query the
                // callbacks again, so GetVisible picks up a changed ShowUserRibbon.
                _settings.RibbonUI?.Invalidate();
                Close();
            }
            catch (Exception error)
            {
                _settings.ShowError(error);
            }
        }
    }
}
