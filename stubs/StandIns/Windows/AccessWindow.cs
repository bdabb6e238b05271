// Stand-in for MS Access's window (Access can't run here): the ribbon buttons of the add-in, a form
// with a text box and a check box (the last focused one is Access's active control) and a button
// that opens the VBA editor. Closing it unloads the add-in as Access does.
using System;
using System.Drawing;
using System.Windows.Forms;
using NetOffice.OfficeApi.Tools;

namespace AccessStandIn
{
    public class AccessWindow : Form
    {
        private readonly NetOffice.AccessApi.Application _access;
        private readonly IDTExtensibility2 _addIn;
        private readonly RibbonHost _ribbon;
        private readonly FlowLayoutPanel pnlRibbon = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.Gainsboro };
        private VbeWindow _vbeWindow;

        public AccessWindow(NetOffice.AccessApi.Application access, IDTExtensibility2 addIn)
        {
            _access = access;
            _addIn = addIn;
            Text = "Microsoft Access (stand-in) - " + access.CurrentDb()?.Name;
            Size = new Size(700, 400);
            GroupBox grpForm = new GroupBox { Text = "Formular1", Dock = DockStyle.Fill };
            // No word wrap: Mono counts soft line breaks in SelectionLength, Access counts only the text
            TextBox txtRemark = new TextBox { Name = "txtBemerkung", Multiline = true, WordWrap = false, Location = new Point(15, 25), Size = new Size(400, 120), Text = "Das ist ein Tesst mit ein paar Feelern." };
            CheckBox chkDone = new CheckBox { Name = "chkErledigt", Text = "Erledigt", Location = new Point(15, 155) };
            foreach (Control ctlX in new Control[] { txtRemark, chkDone })
            {
                ctlX.Enter += (s, e) => _access.Screen.ActiveFormControl = (Control)s;
                grpForm.Controls.Add(ctlX);
            }
            Button btnVbe = new Button { Text = "Visual Basic", Dock = DockStyle.Bottom };
            btnVbe.Click += (s, e) =>
            {
                if (_vbeWindow == null || _vbeWindow.IsDisposed)
                {
                    _vbeWindow = new VbeWindow(_access.VBE);
                }
                _vbeWindow.Show();
                _vbeWindow.Activate();
            };
            Controls.Add(grpForm);
            Controls.Add(btnVbe);
            Controls.Add(pnlRibbon);
            _ribbon = new RibbonHost((IRibbonExtensibility)addIn);
            _ribbon.Invalidated += (s, e) => ShowRibbon();
            ShowRibbon();
        }

        private void ShowRibbon()
        {
            pnlRibbon.Controls.Clear();
            foreach (var button in _ribbon.Buttons)
            {
                Button btnX = new Button { Text = button.Value, AutoSize = true, Tag = button.Key };
                btnX.Click += (s, e) => _ribbon.Click((string)((Button)s).Tag);
                pnlRibbon.Controls.Add(btnX);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            Array custom = new object[0];
            _addIn.OnBeginShutdown(ref custom);
            _addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            base.OnFormClosed(e);
        }
    }
}
