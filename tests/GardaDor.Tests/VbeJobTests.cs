/*
 * Drives the add-in's VBE toolbar and context-menu jobs through an AccessSession the way a user
 * would. Each test opens a session with an API key and a cursor in modOrders, clicks a button by
 * its tag, then finds the form that opened. It then waits until the chat conversation or the code
 * window holds the expected text. Code actions are followed from the prompt through to the module
 * text after Replace. Settings are checked by reading the per-user ini file back.
 */
using System.Linq;
using System.Windows.Forms;
using GardaDor.Forms;
using SDOpenAI;
using Xunit;
using ZallaFen.VBE;

namespace GardaDor.Tests
{
    /// <summary>
    /// The VBE toolbar's jobs, clicked as a user clicks them
    /// </summary>
    public class VbeJobTests
    {
        private static AccessSession NewSession()
        {
            AccessSession session = new AccessSession();
            session.Settings.OpenAIApiKey = "sk-test";
            // cursor inside OrderTotal
            session.Select("modOrders", 9, 5, 9, 5);
            return session;
        }

        /// <summary>
        /// Polls the opened code window until its text holds the marker; the window text is passed
        /// as the assertion message, so a timeout shows what did arrive.
        /// </summary>
        private static frmCodeCompletion WaitForCode(string sExpected)
        {
            frmCodeCompletion frmCode = AccessSession.OpenForm<frmCodeCompletion>();
            Assert.True(AccessSession.WaitFor(() => frmCode.CodeControl.Text.Contains(sExpected)), frmCode.CodeControl.Text);
            return frmCode;
        }

        [Fact]
        public void ExplainSendsTheProcedureToTheChat()
        {
            using (AccessSession session = NewSession())
            {
                session.Click("VBE_BarButton_Explain_Code");
                frmOpenAI frmChat = AccessSession.OpenForm<frmOpenAI>();
                // Three conversation entries mean the reply is in: entry 1 must hold the explain
                // prompt and entry 2 the answer, which has to include the procedure.
                Assert.True(AccessSession.WaitFor(() => frmChat.Client.Conversation.Count == 3));
                Assert.StartsWith("Erkläre mir den folgenden Code: ", frmChat.Client.Conversation[1].Value);
                Assert.Contains("Public Function OrderTotal", frmChat.Client.Conversation[2].Value);
                frmChat.Close();

                // the whole procedure on the module's first line, and the last one, a property with lines above it
                NetOffice.VBIDEApi.VBComponent component = session.Access.VBE.ActiveVBProject.VBComponents.Add(NetOffice.VBIDEApi.Enums.vbext_ComponentType.vbext_ct_StdModule);
                component.Name = "modGreeting";
                component.CodeModule.AddFromString("Public Sub Greet()\r\n    MsgBox \"Hallo\"\r\nEnd Sub ' Greet\r\n\r\n' Farewell\r\nPublic Property Get Bye() As String\r\n    Bye = \"Tschuess\"\r\nEnd Property ' Bye");
                string[] procedures = { "Public Sub Greet()\r\n    MsgBox \"Hallo\"\r\nEnd Sub ' Greet", "Public Property Get Bye() As String\r\n    Bye = \"Tschuess\"\r\nEnd Property ' Bye" };
                foreach (int iLine in new[] { 2, 7 })
                {
                    session.Select("modGreeting", iLine, 5, iLine, 5);
                    session.Click("VBE_BarButton_Explain_Code");
                    frmChat = AccessSession.OpenForm<frmOpenAI>();
                    Assert.True(AccessSession.WaitFor(() => frmChat.Client.Conversation.Count == 3));
                    // iLine / 7 picks the expected text: 2 / 7 = 0 gives Greet and 7 / 7 = 1 gives
                    // Bye. The prompt must end with the procedure fenced as vba, with the comment
                    // after its End line kept and the comment line above Bye left out.
                    Assert.EndsWith("```vba" + System.Environment.NewLine + procedures[iLine / 7] + "```", frmChat.Client.Conversation[1].Value);
                    frmChat.Close();
                }
            }
        }

        [Fact]
        public void ChatTakesTheSelectionAsPromptAndAnswers()
        {
            using (AccessSession session = NewSession())
            {
                session.Select("modOrders", 9, 5, 9, 36);
                session.Click("VBE_BarButton_SDOpenAI_Chat");
                frmOpenAI frmChat = AccessSession.OpenForm<frmOpenAI>();
                Control txtPrompt = AccessSession.Get<Control>(frmChat, "txtPrompt");
                Assert.Equal("dblNet = dblPrice * lngQuantity", txtPrompt.Text);
                AccessSession.Press(frmChat, "btnSend");
                Assert.True(AccessSession.WaitFor(() => frmChat.Client.Conversation.Count == 3));
                // The answer must contain the prompt followed by the marker comment ' 1 on the
                // next line.
                Assert.Contains("dblNet = dblPrice * lngQuantity\n' 1", frmChat.Client.Conversation[2].Value);
            }
        }

        [Theory]
        [InlineData("VBE_BarButton_Complete_Code", "Vervollständige den folgenden VBA Code")]
        [InlineData("VBE_ContextMenu_BarButton_Optimize_Code", "Optimiere den folgenden VBA Code")]
        [InlineData("VBE_BarButton_AddComments", "Füge dem folgenden VBA Code")]
        public void CodeActionsStreamTheAnswerIntoTheCodeWindow(string sTag, string sPrompt)
        {
            using (AccessSession session = NewSession())
            {
                session.Click(sTag);
                // The ' 1 marker shows that the answer has reached the window; the text must begin
                // with the job's own prompt and reach the End Function of the procedure.
                frmCodeCompletion frmCode = WaitForCode("' 1");
                Assert.StartsWith(sPrompt, frmCode.CodeControl.Text);
                Assert.Contains("End Function", frmCode.CodeControl.Text);
            }
        }

        [Fact]
        public void CompleteWithAlternativesSwitchesCopiesAndReplaces()
        {
            using (AccessSession session = NewSession())
            {
                // With streaming off and alternatives on, the switch button only matters once
                // alternatives exist, which is why the test waits for it to become visible.
                session.Settings.OpenAIStreamResults = false;
                session.Settings.UseCodeAlternatives = true;
                session.Click("VBE_BarButton_Complete_Code");
                frmCodeCompletion frmCode = WaitForCode("' 1");
                Button btnSwitch = AccessSession.Get<Button>(frmCode, "btnSwitch");
                Assert.True(AccessSession.WaitFor(() => btnSwitch.Visible));
                btnSwitch.PerformClick();
                // Switching must replace the shown answer with the second alternative, marked ' 2.
                WaitForCode("' 2");

                AccessSession.Press(frmCode, "btnCopy");
                Assert.Equal(frmCode.CodeControl.Text, Clipboard.GetText());

                // Replace with nothing selected swaps the whole procedure under the cursor.
                frmCode.CodeControl.Text = "Public Function OrderTotal() As Double\r\n    OrderTotal = 1\r\nEnd Function";
                AccessSession.Press(frmCode, "btnReplace");
                string[] lines = session.ModuleCode("modOrders").Split(new[] { "\r\n" }, System.StringSplitOptions.None);
                Assert.Equal(new[] { "' Gross total of an order line", "", "Public Function OrderTotal() As Double", "    OrderTotal = 1", "End Function", "" }, lines.Skip(5).Take(6));
                Assert.Contains("Public Sub ShowTotal()", lines);
                // The following ShowTotal procedure must survive the swap, and the code window
                // must close once the code is written back.
                Assert.Null(AccessSession.OpenForm<frmCodeCompletion>());
            }
        }

        [Fact]
        public void CustomPromptAsksAndReplacesOnlyTheSelection()
        {
            using (AccessSession session = NewSession())
            {
                session.Select("modOrders", 9, 5, 10, 55);
                AccessSession.Answer(() => session.Click("VBE_BarButton_Custom_Prompt"), frmInput =>
                {
                    AccessSession.Get<Control>(frmInput, "txtInput").Text = "Vereinfache";
                    AccessSession.Press(frmInput, "btnOK");
                });
                frmCodeCompletion frmCode = WaitForCode("' 1");
                // The custom prompt is the typed text, a colon and the selected code.
                Assert.StartsWith("Vereinfache: dblNet = dblPrice", frmCode.CodeControl.Text);

                frmCode.CodeControl.Text = "    OrderTotal = 0";
                AddInHelpers.ReplaceCode(frmCode, session.Settings);
                string[] lines = session.ModuleCode("modOrders").Split(new[] { "\r\n" }, System.StringSplitOptions.None);
                Assert.Equal(new[] { "    Dim dblNet As Double", "", "    OrderTotal = 0", "", "End Function" }, lines.Skip(7).Take(5));

                // a selection that ends at column 1 of line 10 holds lines 8 and 9 only
                session.Select("modOrders", 8, 1, 10, 1);
                AccessSession.Answer(() => session.Click("VBE_BarButton_Custom_Prompt"), frmInput =>
                {
                    AccessSession.Get<Control>(frmInput, "txtInput").Text = "Fasse zusammen";
                    AccessSession.Press(frmInput, "btnOK");
                });
                frmCode = WaitForCode("' 1");
                frmCode.CodeControl.Text = "    Dim dblNet As Currency";
                AddInHelpers.ReplaceCode(frmCode, session.Settings);
                lines = session.ModuleCode("modOrders").Split(new[] { "\r\n" }, System.StringSplitOptions.None);
                Assert.Equal(new[] { "", "    Dim dblNet As Currency", "", "    OrderTotal = 0", "", "End Function" }, lines.Skip(7).Take(6));
            }
        }

        [Fact]
        public void ModuleInspectorShowsTheProcedures()
        {
            using (AccessSession session = NewSession())
            {
                // clsCustomer holds a Property Get and a Property Let for CustomerName, so both
                // procedures share one name.
                session.Select("clsCustomer", 1, 1, 1, 1);
                session.Click("VBE_BarButton_VBAModule_Inspector");
                PropertyGrid pgdProperties = AccessSession.Descendants(AccessSession.OpenForm<frmObjectProperties>()).OfType<PropertyGrid>().First();
                VBECodeModule module = (VBECodeModule)pgdProperties.SelectedObject;
                Assert.Equal(new[] { "CustomerName", "CustomerName" }, module.Procedures.Select(p => p.ProcName));
                Assert.Equal(ZallaFen.MemberType.mt_PropertyLetter, module.Procedures[1].MemberType);
                // The Let is the second procedure; its code must end with a line break, and its
                // signature must hold exactly the one parameter sName.
                Assert.Equal("Public Property Let CustomerName(ByVal sName As String)\r\n    mName = sName\r\nEnd Property\r\n", module.Procedures[1].ProcCode);
                Assert.Equal("sName", module.Procedures[1].Signature.Parameters.Single().Name);
            }
        }

        [Fact]
        public void OpenCodeWindowAndSettingsSaveTheValues()
        {
            using (AccessSession session = NewSession())
            {
                session.Click("VBE_BarButton_Open_CodeWindow");
                frmCodeCompletion frmCode = AccessSession.OpenForm<frmCodeCompletion>();
                // Opening the code window by itself must leave its progress bar hidden.
                Assert.False(AccessSession.Descendants(frmCode).OfType<ProgressBar>().Single().Visible);

                int iInvalidated = 0;
                // Counts ribbon invalidations, so the test can prove that saving the settings
                // refreshes the ribbon exactly once.
                new NetOffice.OfficeApi.Tools.RibbonHost(session.AddIn).Invalidated += (s, e) => iInvalidated++;
                session.Click("VBE_BarButton_SDOpenAI_Settings");
                frmSettings frmSetting = AccessSession.OpenForm<frmSettings>();
                AccessSession.Get<Control>(frmSetting, "txtOpenAIApiKey").Text = "sk-neu";
                // Shortcut text is parsed into the hot-key list, which must end up with one entry
                // tied to the Complete Code button.
                AccessSession.Get<Control>(frmSetting, "txtShortcut_CompleteCode").Text = "Control+Shift+K";
                AccessSession.Get<CheckBox>(frmSetting, "chkUseCodeAlternatives").Checked = true;
                AccessSession.Press(frmSetting, "btnOK");

                ZallaFen.IniFileHandler ini = new ZallaFen.IniFileHandler();
                // Settings are stored in a per-user ini file in the add-in folder, named after the
                // Windows user name; booleans are written as True.
                ini.Read(System.IO.Path.Combine(AccessSession.AddInFolder, "GardaDor_" + System.Environment.UserName + ".ini"));
                Assert.Equal("sk-neu", ini.GetValue("OpenAIApiKey", ""));
                Assert.Equal("True", ini.GetValue("UseCodeAlternatives", ""));
                Assert.Equal("VBE_BarButton_Complete_Code", session.Settings.HotKeyList.Single().ButtonTag);
                Assert.Equal(1, iInvalidated);
            }
        }

        [Fact]
        public void ImportVBAClassesAddsModulesAndTheScriptingReference()
        {
            using (AccessSession session = NewSession())
            {
                session.Click("VBE_BarButton_Import_VBA_Classes");
                Assert.StartsWith("Option Compare Database", session.ModuleCode("modSDJson"));
                string sClass = session.ModuleCode("clsSDOpenAI");
                Assert.Equal(NetOffice.VBIDEApi.Enums.vbext_ComponentType.vbext_ct_ClassModule, session.Access.VBE.ActiveVBProject.VBComponents["clsSDOpenAI"].Type);
                Assert.StartsWith("'****", sClass);
                // The build line of the header is padded to 76 characters before its closing
                // asterisk, so the boxed header is 77 characters wide and carries today's short
                // date.
                Assert.Contains(("'* GardaDor (Standard Edition) built " + System.DateTime.Today.ToShortDateString()).PadRight(76) + "*\r\n", sClass);
                Assert.Contains("Function AskOpenAI", session.ModuleCode("modSDOpenAI"));
                // The Scripting reference must be added to the project along with the modules.
                Assert.Contains(session.Access.VBE.ActiveVBProject.References, r => r.Name == "Scripting");
            }
        }
    }
}
