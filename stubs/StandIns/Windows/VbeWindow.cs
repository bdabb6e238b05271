// Stand-in for the window of MS Access's VBA editor: the buttons of its command bars, the modules
// of the project and an editor whose text and selection are the module's code and the code pane's
// selection; right-click shows the "Code Window" popup's buttons.
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NetOffice.OfficeApi;
using NetOffice.OfficeApi.Enums;
using NetOffice.VBIDEApi;

namespace AccessStandIn
{
    public class VbeWindow : Form
    {
        private readonly VBE _vbe;
        private readonly FlowLayoutPanel pnlBars = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.Gainsboro };
        private readonly ListBox lstModules = new ListBox { Dock = DockStyle.Left, Width = 160 };
        private readonly TextBox txtCode = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 10), HideSelection = false };
        private bool _bShowing = false;

        public VbeWindow(VBE vbe)
        {
            _vbe = vbe;
            Text = "Microsoft Visual Basic for Applications (stand-in)";
            Size = new Size(1000, 650);
            txtCode.ContextMenu = new ContextMenu();
            txtCode.ContextMenu.Popup += (s, e) =>
            {
                txtCode.ContextMenu.MenuItems.Clear();
                foreach (CommandBarButton button in _vbe.CommandBars["Code Window"].Controls.OfType<CommandBarButton>())
                {
                    txtCode.ContextMenu.MenuItems.Add(button.Caption, (o, a) => Execute(button));
                }
            };
            txtCode.TextChanged += (s, e) => WriteModule();
            lstModules.SelectedIndexChanged += (s, e) =>
            {
                _vbe.ActiveCodePane = _vbe.ActiveVBProject.VBComponents[(string)lstModules.SelectedItem].CodeModule.CodePane;
                ShowVbe();
            };
            Controls.Add(txtCode);
            Controls.Add(lstModules);
            Controls.Add(pnlBars);
            vbe.MainWindow.HWnd = (int)Handle;
            // What the add-in changes in the VBE (buttons, modules, code) shows within half a second
            Timer tmrShow = new Timer { Interval = 500 };
            tmrShow.Tick += (s, e) => ShowVbe();
            tmrShow.Start();
            Disposed += (s, e) => tmrShow.Dispose();
            ShowVbe();
        }

        private void ShowVbe()
        {
            CommandBarButton[] buttons = _vbe.CommandBars.Where(b => b.Position != MsoBarPosition.msoBarPopup).SelectMany(b => b.Controls.OfType<CommandBarButton>()).ToArray();
            if (buttons.Length != pnlBars.Controls.Count)
            {
                pnlBars.Controls.Clear();
                foreach (CommandBarButton button in buttons)
                {
                    Button btnX = new Button { Text = button.Caption, AutoSize = true };
                    new ToolTip().SetToolTip(btnX, button.TooltipText);
                    btnX.Click += (s, a) => Execute(button);
                    pnlBars.Controls.Add(btnX);
                }
            }
            object[] modules = _vbe.ActiveVBProject.VBComponents.Select(c => (object)c.Name).ToArray();
            if (!modules.SequenceEqual(lstModules.Items.Cast<object>()))
            {
                lstModules.Items.Clear();
                lstModules.Items.AddRange(modules);
                lstModules.SelectedItem = _vbe.ActiveCodePane?.CodeModule.Name ?? modules.FirstOrDefault();
            }
            CodeModule codeModule = _vbe.ActiveCodePane?.CodeModule;
            string sCode = codeModule?.Lines(1, codeModule.CountOfLines) ?? "";
            if (sCode != string.Join("\r\n", txtCode.Lines))
            {
                _bShowing = true;
                int iCaret = txtCode.SelectionStart;
                txtCode.Text = sCode;
                txtCode.Select(System.Math.Min(iCaret, sCode.Length), 0);
                _bShowing = false;
            }
        }

        /// <summary>The editor's text is the module's code</summary>
        private void WriteModule()
        {
            CodeModule codeModule = _vbe.ActiveCodePane?.CodeModule;
            if (!_bShowing && codeModule != null)
            {
                if (codeModule.CountOfLines > 0)
                {
                    codeModule.DeleteLines(1, codeModule.CountOfLines);
                }
                codeModule.InsertLines(1, string.Join("\r\n", txtCode.Lines));
            }
        }

        /// <summary>Sets the code pane's selection to the editor's, then clicks the button</summary>
        private void Execute(CommandBarButton button)
        {
            // SelectedText: Mono's SelectionLength counts each line break in the selection twice over
            int[] start = LineAndColumn(txtCode.SelectionStart), end = LineAndColumn(txtCode.SelectionStart + txtCode.SelectedText.Length);
            _vbe.ActiveCodePane?.SetSelection(start[0], start[1], end[0], end[1]);
            button.Execute();
        }

        /// <summary>1-based line and column of a position in the editor</summary>
        private int[] LineAndColumn(int iPosition)
        {
            string sText = txtCode.Text.Substring(0, iPosition);
            return new[] { sText.Count(c => c == '\n') + 1, iPosition - sText.LastIndexOf('\n') };
        }
    }
}
