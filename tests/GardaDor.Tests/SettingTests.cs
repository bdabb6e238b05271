/*
 * Each test opens its own session, changes settings or files, drives the add-in through its
 * buttons, event handlers or helpers, and reads the result back from forms, the log, ini files or
 * the registry. Completions and VBE loading finish after the triggering call returns, so their
 * results are awaited with WaitFor, which returns false on timeout and is asserted true. Static
 * helpers such as PrepareMessage and the COM registration functions are tested without a session.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GardaDor.Forms;
using Microsoft.Win32;
using VBEditor.Events;
using Xunit;
using ZallaFen;

namespace GardaDor.Tests
{
    /// <summary>
    /// What the jobs rest on: translation, window positions, code context, Windows' events, the
    /// log, the usage log and the add-in's registration
    /// </summary>
    public class SettingTests
    {
        /// <summary>
        /// The same per-user settings file that LicenseTests writes; here it points the session at
        /// a language file.
        /// </summary>
        private static readonly string _iniFile = Path.Combine(AccessSession.AddInFolder, "GardaDor_" + Environment.UserName + ".ini");

        /// <summary>
        /// The answer arrives after the click returns, so this polls until the completion form's
        /// code holds the expected text, then returns the whole text for further checks.
        /// </summary>
        private static string WaitForCode(string sExpected)
        {
            frmCodeCompletion frmCode = AccessSession.OpenForm<frmCodeCompletion>();
            Assert.True(AccessSession.WaitFor(() => frmCode.CodeControl.Text.Contains(sExpected)));
            return frmCode.CodeControl.Text;
        }

        [Fact]
        public void LanguageFileTranslatesPromptCaptionAndControlAndIsEdited()
        {
            string sLanguageFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lng");
            // Three keys: a prompt, a form control's caption keyed by form and control name, and a
            // bar button keyed by its id.
            File.WriteAllText(sLanguageFile, "OpenAI_Prompt_complete=Complete this code:\r\nfrmCodeCompletion_btnCopy=Copy\r\nVBE_BarButton_Explain_Code=Explain code\r\n");
            using (AccessSession session = new AccessSession(true, access => File.WriteAllText(_iniFile, "LanguageFile=" + sLanguageFile)))
            {
                // The translated Explain Code button must be the first control on the add-in's
                // bar.
                Assert.Equal("Explain code", session.Access.VBE.CommandBars[Setting.AddInBarName].Controls.First().Caption);
                session.Settings.OpenAIApiKey = "sk-test";
                session.Select("modOrders", 9, 5, 9, 5);
                session.Click("VBE_BarButton_Complete_Code");
                Assert.StartsWith("Complete this code: Public Function OrderTotal", WaitForCode("' 1"));
                Assert.Equal("Copy", AccessSession.Get<Button>(AccessSession.OpenForm<frmCodeCompletion>(), "btnCopy").Text);

                session.Click("VBE_BarButton_SDOpenAI_Settings");
                AccessSession.Press(AccessSession.OpenForm<frmSettings>(), "btnLanguageFile");
                frmLanguageFile frmLanguage = AccessSession.OpenForm<frmLanguageFile>();
                // Saving the edited lines must update the running settings' translation at once,
                // with no new session.
                AccessSession.Get<TextBox>(frmLanguage, "txtLines").Text = "OpenAI_Prompt_complete=Ergänze:";
                AccessSession.Press(frmLanguage, "btnSave");
                Assert.Equal("Ergänze:", session.Settings.Translate("OpenAI_Prompt_complete", ""));
            }
        }

        [Fact]
        public void WindowPositionIsSavedAndRestored()
        {
            using (AccessSession session = new AccessSession())
            {
                AddInHelpers.ShowForm("frmProgramInfo", session.Settings);
                Form frmInfo = AccessSession.OpenForm<frmProgramInfo>();
                frmInfo.Location = new Point(123, 77);
                frmInfo.Close();
                IniFileHandler winIni = new IniFileHandler();
                winIni.Read(Path.Combine(AccessSession.AddInFolder, "GardaDor_Windows_" + Environment.UserName + ".ini"));
                // The saved value starts with top, then left: Location (123, 77) gives "77:123:".
                // The rest of the value is not checked.
                Assert.StartsWith("77:123:", (string)winIni.GetValue("frmProgramInfo", ""));

                AddInHelpers.ShowForm("frmProgramInfo", session.Settings);
                Assert.Equal(new Point(123, 77), AccessSession.OpenForm<frmProgramInfo>().Location);
            }
        }

        [Fact]
        public void CodeContextHoldsCalledAndMentionedProcedures()
        {
            using (AccessSession session = new AccessSession())
            {
                session.Settings.OpenAIApiKey = "sk-test";
                session.Settings.DelayedVBALoading = true;
                session.Settings.OpenAI_UseCodeContext = true;
                // Logging is turned on so that the context sent with the request can be read back
                // from the log.
                session.Settings.EnableLogging = true;
                // cursor inside ShowTotal, which calls OrderTotal and names FormatAmount in a comment
                session.Select("modOrders", 15, 5, 15, 5);
                session.Click("VBE_BarButton_Complete_Code");
                WaitForCode("' 1");
                string sLog = AccessSession.ReadLog();
                // Takes the text after the last VBACodeCompletionContext marker, up to the next
                // "-----", so only this request's context is checked.
                string sContext = sLog.Substring(sLog.LastIndexOf("VBACodeCompletionContext: ")).Split(new[] { "-----" }, StringSplitOptions.None)[0];
                Assert.Contains("Public Function OrderTotal(", sContext);
                Assert.Contains("Public Function FormatAmount(", sContext);
                // RoundAmount must stay out, so the context holds only the procedures referenced
                // from ShowTotal, not the whole module.
                Assert.DoesNotContain("Public Function RoundAmount(", sContext);
            }
        }

        [Fact]
        public void WindowsEventsDispatchHotkeysAndLoadTheVBE()
        {
            using (AccessSession session = new AccessSession())
            {
                Setting settings = session.Settings;
                settings.Shortcut_OpenCodeWindow = "Control+Shift+W";
                settings.HotKeyManager_OnHotKeyPressed(null, new HotKeyEventArgs(Keys.W, KeyModifiers.Control | KeyModifiers.Shift));
                Assert.NotNull(AccessSession.OpenForm<frmCodeCompletion>());

                // Reporting the VBE window as open must make the settings active, reset the
                // command bar position, and start loading the VBE environment.
                settings.VbeNativeServices_OnVBEWindowStatusChanged(null, new VBEWindowStatusEventArgs(true));
                Assert.True(settings.IsVBEActive);
                Assert.Equal("Position=1|RowIndex=0|Top=0|Left=0", settings.CommandBarPosition);
                Assert.True(AccessSession.WaitFor(() => settings.VBEEnvironment != null && settings.VBEEnvironment.IsLoaded));
                // Six procedures are mapped from the session's modules before any change is made.
                Assert.Equal(6, settings.VBEEnvironment.MappingTable.Rows.Count);

                session.Access.VBE.ActiveVBProject.VBComponents["modTools"].CodeModule.InsertLines(3, "Public Sub ResetTotals()\r\nEnd Sub\r\n");
                // The module-changed event reloads the environment; the wait checks both that
                // loading has finished and that the new procedure is mapped exactly once.
                settings.VbeNativeServices_VBEModuleStatusChanged(null, new VBEModuleStatusEventArgs("modTools"));
                Assert.True(AccessSession.WaitFor(() => settings.VBEEnvironment.IsLoaded && settings.VBEEnvironment.MappingTable.Select("ProcedureName = 'ResetTotals'").Length == 1));

                // a removed module leaves the environment, which is loaded again
                session.Access.VBE.ActiveVBProject.VBComponents.Remove(session.Access.VBE.ActiveVBProject.VBComponents["modTools"]);
                settings.VbeNativeServices_VBEModuleStatusChanged(null, new VBEModuleStatusEventArgs("modTools"));
                Assert.True(AccessSession.WaitFor(() => settings.VBEEnvironment.IsLoaded && settings.VBEEnvironment.MappingTable.Select("ModuleName = 'modTools'").Length == 0));
            }
        }

        [Fact]
        public void FailedUsageLogGoesToLogFileAndRegistry()
        {
            // Gives the usage log a connection that fails within its two-second timeout; the
            // finally block clears the variable again so that other tests are not affected.
            Environment.SetEnvironmentVariable("GARDADOR_USAGELOG_CONNECTION", "Data Source=127.0.0.1,9;Connect Timeout=2;User ID=x;Password=y");
            try
            {
                using (AccessSession session = new AccessSession())
                {
                    // The failure is recorded as the last error in the registry and in the log,
                    // while the session still opens.
                    Assert.Equal("An error occured in WriteLogInfos", Registry.CurrentUser.OpenSubKey(AccessSession.RegistryPath).GetValue("LastError"));
                    Assert.Contains("Error in function:WriteLogInfos", AccessSession.ReadLog());
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("GARDADOR_USAGELOG_CONNECTION", null);
            }
        }

        [Fact]
        public void PrepareMessageDropsRepeatsEmptyLinesQuotesAndColons()
        {
            // From the expected value: the repeated "Hallo Welt" is removed but its period stays,
            // the blank line goes, "Zeile: \"x\"" loses its colon and quotes, and the identical
            // second line is dropped.
            Assert.Equal("Hallo Welt. . Ende." + Environment.NewLine + "Zeile x", AddInHelpers.PrepareMessage("Hallo Welt. Hallo Welt. Ende.\r\n\r\nZeile: \"x\"\r\nZeile: \"x\""));
        }

        [Fact]
        public void ComRegistrationWritesAndRemovesTheAddInEntries()
        {
            // Registration writes LoadBehavior 3 and the friendly name under the add-in's key in
            // the current user's hive; unregistering removes LoadBehavior, and the last check
            // reads that value from a key that must still exist.
            GardaDor.RegisterFunction(typeof(GardaDor));
            RegistryKey key = Registry.CurrentUser.OpenSubKey(AccessSession.RegistryPath);
            Assert.Equal(3, key.GetValue("LoadBehavior"));
            Assert.Equal("GardaDor", key.GetValue("FriendlyName"));
            GardaDor.UnregisterFunction(typeof(GardaDor));
            Assert.Null(Registry.CurrentUser.OpenSubKey(AccessSession.RegistryPath).GetValue("LoadBehavior"));
        }
    }
}
