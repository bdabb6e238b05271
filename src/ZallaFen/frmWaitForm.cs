/*
 * Both modes share this one class. With a method, OnShown runs it on a task, and when the task
 * ends, even by throwing, Close is posted to the form's thread, so a ShowDialog call returns
 * afterwards. Without a method, ShowWaitForm runs the form in its own STA message loop and waits
 * until it is shown. The static _waitForm is what CloseForm closes, so only the latest window
 * opened that way can be reached.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZallaFen
{
    /// <summary>
    /// Small wait window: as a dialog it runs a method on a worker thread and closes itself when it
    /// returns; ShowWaitForm shows it on a thread of its own until CloseForm
    /// </summary>
    public class frmWaitForm : Form
    {
        private static frmWaitForm _waitForm = null;
        private readonly Action<string> _method;
        private readonly string _argument;

        public frmWaitForm(Action<string> method, string argument, string message, string title)
        {
            _method = method;
            _argument = argument;
            Name = "frmWaitForm";
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(300, 70);
            Controls.Add(new Label { Name = "lblMessage", Text = message, Location = new Point(12, 12), AutoSize = true });
            Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, Location = new Point(12, 38), Size = new Size(276, 16) });
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_method != null)
            {
                // The continuation runs whether the method succeeds or throws, and it runs off the
                // UI thread, so Close has to go through BeginInvoke.
                Task.Factory.StartNew(() => _method(_argument)).ContinueWith(t => BeginInvoke((MethodInvoker)Close));
            }
        }

        public static void ShowWaitForm(string title, string message)
        {
            ManualResetEvent shown = new ManualResetEvent(false);
            Thread thread = new Thread(() =>
            {
                _waitForm = new frmWaitForm(null, null, message, title);
                // Waiting for Shown means the form has a window handle by the time ShowWaitForm
                // returns, so an immediate CloseForm can BeginInvoke on it.
                _waitForm.Shown += (s, e) => shown.Set();
                System.Windows.Forms.Application.Run(_waitForm);
            });
            // A background thread does not keep the process alive if CloseForm is never called.
            thread.IsBackground = true;
            // The WinForms message loop needs an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            shown.WaitOne();
        }

        public static void CloseForm()
        {
            // The field is taken and cleared first, so a second CloseForm finds null and does
            // nothing.
            frmWaitForm frmX = _waitForm;
            _waitForm = null;
            if (frmX != null)
            {
                // Close is posted to the form's own thread; closing the form that Application.Run
                // was given ends that loop and so the thread.
                frmX.BeginInvoke((MethodInvoker)frmX.Close);
            }
        }
    }
}
