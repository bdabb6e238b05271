/*
 * Shows generated code in a Scintilla editor set up for VBA. The user can copy it, hand it to
 * AddInHelpers.ReplaceCode, or cycle through the main answer and its alternatives. Setting
 * CurrentTask resets that cycle to the first answer. SetProgressbarVisible and
 * SetSwitchCodeButtonVisible may be called from any thread, because both move themselves onto the
 * UI thread before touching a control. The marquee bar is docked at the bottom, the buttons at the
 * top, and the editor fills the rest.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ScintillaHelpers;
using ScintillaNET;
using SDOpenAI;

namespace GardaDor.Forms
{
    /// <summary>
    /// Shows the code that OpenAI answered: copy it, replace the selection it belongs to, switch to
    /// an alternative answer
    /// </summary>
    public class frmCodeCompletion : Form
    {
        private readonly Setting _settings;
        private readonly ProgressBar prgWait;
        private readonly Button btnSwitch;
        /// <summary>
        /// Index into the list that SwitchCode builds: 0 is the main answer, and 1 and up are the
        /// alternatives.
        /// </summary>
        private OpenAIBackgroundTask _currentTask;
        private int _iAnswerIndex = 0;

        public frmCodeCompletion(Setting settings)
        {
            _settings = settings;
            Name = "frmCodeCompletion";
            Text = settings.AddInName + " - Code";
            Size = new Size(700, 500);
            CodeControl = new Scintilla { Name = "codeControl", Dock = DockStyle.Fill };
            ScintillaHelper.Prepare(CodeControl, "vba", true);
            prgWait = new ProgressBar { Name = "prgWait", Style = ProgressBarStyle.Marquee, Dock = DockStyle.Bottom, Height = 12 };
            btnSwitch = FormHelper.NewButton("btnSwitch", "Alternative", (s, e) => SwitchCode());
            btnSwitch.Visible = false;
            FlowLayoutPanel pnlButtons = new FlowLayoutPanel { Name = "pnlButtons", Dock = DockStyle.Top, AutoSize = true };
            pnlButtons.Controls.Add(FormHelper.NewButton("btnCopy", "Kopieren", (s, e) => CopyCode()));
            pnlButtons.Controls.Add(FormHelper.NewButton("btnReplace", "Ersetzen", (s, e) => AddInHelpers.ReplaceCode(this, _settings)));
            pnlButtons.Controls.Add(btnSwitch);
            pnlButtons.Controls.Add(FormHelper.NewButton("btnClose", "Schließen", (s, e) => Close()));
            // Adding the Fill control first puts it at index 0, which WinForms docks last, so the
            // top panel and the bottom bar keep their space before the editor takes what remains.
            Controls.Add(CodeControl);
            Controls.Add(pnlButtons);
            Controls.Add(prgWait);
            FormHelper.Prepare(this, settings);
        }

        public Scintilla CodeControl { get; private set; }

        /// <summary>The task the code belongs to; a new one starts again at its first answer</summary>
        public OpenAIBackgroundTask CurrentTask
        {
            get { return _currentTask; }
            set
            {
                _currentTask = value;
                _iAnswerIndex = 0;
            }
        }

        public void SetProgressbarVisible(bool bVisible)
        {
            // When called from a background thread, it re-posts itself with BeginInvoke and
            // returns without waiting for the UI.
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)(() => SetProgressbarVisible(bVisible)));
                return;
            }
            prgWait.Visible = bVisible;
        }

        /// <summary>The switch button shows only when the task has alternative answers</summary>
        public void SetSwitchCodeButtonVisible()
        {
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)SetSwitchCodeButtonVisible);
                return;
            }
            // Hidden when no task is set or when the task has no alternatives.
            btnSwitch.Visible = CurrentTask != null && CurrentTask.AlternativeAnswers.Count > 0;
        }

        public void CopyCode()
        {
            // An empty editor leaves the clipboard as it was; Clipboard.SetText throws on an empty
            // string.
            if (!string.IsNullOrEmpty(CodeControl.Text))
            {
                Clipboard.SetText(CodeControl.Text);
            }
        }

        /// <summary>Shows the next of the answer and its alternatives</summary>
        private void SwitchCode()
        {
            // The list is rebuilt on each click, so alternatives added since the last click are
            // counted. Example with two alternatives: three entries, and the index goes 0, 1, 2,
            // then back to 0.
            List<string> lstAnswers = new List<string> { CurrentTask.Answer };
            lstAnswers.AddRange(CurrentTask.AlternativeAnswers);
            // The modulo wraps back to the main answer after the last alternative.
            _iAnswerIndex = (_iAnswerIndex + 1) % lstAnswers.Count;
            AddInHelpers.AssigneCodeToCompletionForm(this, lstAnswers[_iAnswerIndex], _settings);
        }
    }
}
