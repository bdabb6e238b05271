/*
 * A fixed, centred dialog that asks for one line of text. OK copies the textbox into Result and
 * closes; any other way of closing leaves Result at its initial value. Enter and Esc act as OK and
 * Cancel. Callers can set the label and title through Prompt and Caption before showing the
 * dialog.
 */
using System.Drawing;
using System.Windows.Forms;
using GardaDor;
using GardaDor.Forms;

namespace SDControls
{
    /// <summary>
    /// Asks for one line of text; Result is "" after Cancel
    /// </summary>
    public class frmInputBoxAddIn : Form
    {
        private readonly Label lblPrompt;
        private readonly TextBox txtInput;

        public frmInputBoxAddIn(Setting settings)
        {
            Name = "frmInputBoxAddIn";
            Text = settings.AddInName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(420, 100);
            lblPrompt = new Label { Name = "lblPrompt", Text = "Ihre Anweisung an OpenAI:", Location = new Point(10, 10), AutoSize = true };
            txtInput = new TextBox { Name = "txtInput", Location = new Point(10, 32), Width = 400 };
            Button btnOK = FormHelper.NewButton("btnOK", "OK", (s, e) =>
            {
                // This is the only place Result is set, so callers tell OK from Cancel only by the
                // text; OK with an empty box gives the same result as Cancel.
                Result = txtInput.Text;
                Close();
            });
            Button btnCancel = FormHelper.NewButton("btnCancel", "Abbrechen", (s, e) => Close());
            btnOK.Location = new Point(250, 64);
            btnCancel.Location = new Point(330, 64);
            Controls.AddRange(new Control[] { lblPrompt, txtInput, btnOK, btnCancel });
            // Enter in the textbox clicks OK, and Esc clicks Cancel.
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            FormHelper.Prepare(this, settings);
        }

        /// <summary>An empty prompt keeps the default text</summary>
        public string Prompt
        {
            get { return lblPrompt.Text; }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    lblPrompt.Text = value;
                }
            }
        }

        public string Caption
        {
            get { return Text; }
            set { Text = value; }
        }

        public string Result { get; private set; } = "";
    }
}
