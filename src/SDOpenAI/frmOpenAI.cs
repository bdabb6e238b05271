using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GardaDor;
using GardaDor.Forms;
using ZallaFen;

namespace SDOpenAI
{
    /// <summary>
    /// Chat with OpenAI: the conversation so far, a prompt box and Send; the answer is fetched off
    /// the UI thread, streamed piece by piece when StreamResults is set
    /// </summary>
    public class frmOpenAI : Form
    {
        private readonly TextBox txtConversation;
        private readonly TextBox txtPrompt;
        private readonly Button btnSend;

        public frmOpenAI(Setting settings)
        {
            Name = "frmOpenAI";
            Text = settings.AddInName + " - OpenAI Chat";
            Size = new Size(500, 600);
            Client = new OpenAIApiClient(settings.OpenAIApiKey, settings.OpenAIOrganisation);
            Client.Engine = settings.OpenAIDefaultCodeEngine;
            txtConversation = new TextBox { Name = "txtConversation", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
            txtPrompt = new TextBox { Name = "txtPrompt", Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Bottom, Height = 80 };
            btnSend = FormHelper.NewButton("btnSend", "Senden", (s, e) => StartProcessWithPrompt(txtPrompt.Text));
            btnSend.Dock = DockStyle.Bottom;
            Controls.Add(txtConversation);
            Controls.Add(txtPrompt);
            Controls.Add(btnSend);
            Client.OpenAIChunk_Recieved += (s, e) => BeginInvoke((MethodInvoker)(() => txtConversation.AppendText(e.Processor.CurrentChunk)));
            FormHelper.Prepare(this, settings);
        }

        #region Properties
        public OpenAIApiClient Client { get; private set; }
        public bool StreamResults { get; set; }

        public string OpenAI_APIKey
        {
            get { return Client.ApiKey; }
            set { Client.ApiKey = value; }
        }

        public string OpenAI_ApiOrganisation
        {
            get { return Client.Organisation; }
            set { Client.Organisation = value; }
        }
        #endregion

        /// <summary>
        /// A prompt inserted before the window opened and not sent yet waits in the prompt box
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (Client.Conversation.Count > 0 && Client.Conversation.Last().Key == "user")
            {
                txtPrompt.Text = Client.Conversation.Last().Value;
                Client.Conversation.RemoveAt(Client.Conversation.Count - 1);
            }
            ShowConversation();
        }

        public void StartProcessWithPrompt(string sPrompt)
        {
            if (string.IsNullOrWhiteSpace(sPrompt))
            {
                return;
            }
            btnSend.Enabled = false;
            txtPrompt.Clear();
            txtConversation.AppendText(Environment.NewLine + "> " + sPrompt + Environment.NewLine + Environment.NewLine);
            new Thread(() =>
            {
                if (StreamResults)
                {
                    Client.GetCompletionResultStream(sPrompt, Guid.NewGuid().ToString());
                }
                else
                {
                    Client.GetCompletionResult(sPrompt);
                }
                // The window may have been closed while the answer was on its way
                if (!IsDisposed)
                {
                    BeginInvoke((MethodInvoker)(() =>
                    {
                        ShowConversation();
                        btnSend.Enabled = true;
                    }));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The prompts (marked with >) and answers, then the errors
        /// </summary>
        private void ShowConversation()
        {
            txtConversation.Text = string.Join(Environment.NewLine + Environment.NewLine, Client.Conversation.Select(x => (x.Key == "user" ? "> " : "") + string.Join(Environment.NewLine, x.Value.SplitInLines()))
                .Concat(Client.Errors.Select(x => "Fehler: " + x)));
            txtConversation.SelectionStart = txtConversation.TextLength;
            txtConversation.ScrollToCaret();
        }
    }
}
