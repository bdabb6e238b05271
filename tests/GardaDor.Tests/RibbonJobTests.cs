/*
 * Sets a text box, or a check box, as the active form control with an API key stored, then clicks
 * the Access ribbon's buttons. The tests check that an answer replaces the whole text or only its
 * selection, that other controls are left alone, that a custom prompt asks for its instruction,
 * and that the property, program info and settings windows open.
 */
using System.Windows.Forms;
using GardaDor.Forms;
using NetOffice.OfficeApi.Tools;
using SDOpenAI;
using Xunit;

namespace GardaDor.Tests
{
    /// <summary>
    /// The Access ribbon's jobs on a form with a text box and a check box
    /// </summary>
    public class RibbonJobTests
    {
        /// <summary>
        /// xUnit creates these fields anew for each test, so text changes made in one test do not
        /// carry over to another.
        /// </summary>
        private readonly TextBox txtNote = new TextBox { Name = "txtNote", Text = "Das ist ein Tesst" };
        private readonly CheckBox chkDone = new CheckBox { Name = "chkDone" };

        private AccessSession NewSession(out RibbonHost ribbon)
        {
            AccessSession session = new AccessSession();
            session.Settings.OpenAIApiKey = "sk-test";
            session.Access.Screen.ActiveFormControl = txtNote;
            ribbon = new RibbonHost(session.AddIn);
            return session;
        }

        [Fact]
        public void TextActionsRewriteTheTextOrItsSelection()
        {
            using (AccessSession session = NewSession(out RibbonHost ribbon))
            {
                Assert.Equal(6, ribbon.Buttons.Count);
                ribbon.Click("correct_text");
                // With nothing selected, the whole text is sent with the job's prompt in front,
                // and the answer (prompt, text and " (1)") replaces all of it.
                Assert.Equal(OpenAIHelpers.Prompts["correct_text"] + "Das ist ein Tesst (1)", txtNote.Text);

                txtNote.Text = "Das ist ein Tesst";
                // Select(8, 9) marks "ein Tesst", the nine characters after "Das ist ", so only
                // they are sent and replaced.
                txtNote.Select(8, 9);
                ribbon.Click("summarize_text");
                Assert.Equal("Das ist " + OpenAIHelpers.Prompts["summarize_text"] + "ein Tesst (1)", txtNote.Text);

                // the same text before the selection stays
                txtNote.Text = "ein Tesst ist ein Tesst";
                // Start 14 skips "ein Tesst ist ", so the second "ein Tesst" is selected; the
                // check passes only if that second one is replaced and the first stays.
                txtNote.Select(14, 9);
                ribbon.Click("summarize_text");
                Assert.Equal("ein Tesst ist " + OpenAIHelpers.Prompts["summarize_text"] + "ein Tesst (1)", txtNote.Text);

                // a failing request shows its error and closes the wait window
                txtNote.Text = "Frage ||**||";
                txtNote.Select(0, 0);
                // Select(0, 0) clears the selection; clicking must show exactly one message, and
                // the wait form must then go away.
                Assert.Single(AccessSession.Answer(() => ribbon.Click("correct_text")));
                Assert.True(AccessSession.WaitFor(() => AccessSession.OpenForm<ZallaFen.frmWaitForm>() == null));
            }
        }

        [Fact]
        public void TextActionLeavesOtherControlsAlone()
        {
            using (AccessSession session = NewSession(out RibbonHost ribbon))
            {
                // A check box holds no text, so the job must change neither it nor the text box.
                session.Access.Screen.ActiveFormControl = chkDone;
                ribbon.Click("correct_text");
                Assert.False(chkDone.Checked);
                Assert.Equal("Das ist ein Tesst", txtNote.Text);
            }
        }

        [Fact]
        public void CustomPromptAsksForTheInstruction()
        {
            using (AccessSession session = NewSession(out RibbonHost ribbon))
            {
                // The second argument fills the input form that the click opens and presses OK;
                // the answer then joins the typed instruction and the text with a colon.
                AccessSession.Answer(() => ribbon.Click("custom_prompt"), frmInput =>
                {
                    AccessSession.Get<TextBox>(frmInput, "txtInput").Text = "Übersetze ins Englische";
                    AccessSession.Press(frmInput, "btnOK");
                });
                Assert.Equal("Übersetze ins Englische: Das ist ein Tesst (1)", txtNote.Text);
            }
        }

        [Fact]
        public void ControlPropertiesAndProgramInfoOpen()
        {
            using (AccessSession session = NewSession(out RibbonHost ribbon))
            {
                ribbon.Click("control_properties");
                PropertyGrid pgdProperties = AccessSession.Get<PropertyGrid>(AccessSession.OpenForm<frmObjectProperties>(), "pgdProperties");
                // The property grid shows the active control as an Access text box, identified by
                // its name.
                Assert.Equal("txtNote", ((NetOffice.AccessApi.TextBox)pgdProperties.SelectedObject).Name);

                ribbon.Click("program_info");
                // Program info shows the trial licence key, which starts with "DEMO - ".
                Assert.StartsWith("Lizenz: DEMO - ", AccessSession.Get<Label>(AccessSession.OpenForm<frmProgramInfo>(), "lblLicenseKey").Text);
                ribbon.Click("settings");
                Assert.NotNull(AccessSession.OpenForm<frmSettings>());
            }
        }
    }
}
