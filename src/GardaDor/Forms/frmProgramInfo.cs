/*
 * A fixed, auto-sized info dialog. It lists the add-in's display name, licensee company, licence
 * key and add-in folder from the settings, stacked top to bottom, with an OK button that closes
 * it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GardaDor.Forms
{
    public class frmProgramInfo : Form
    {
        public frmProgramInfo(Setting settings)
        {
            Name = "frmProgramInfo";
            Text = "Info";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            // With AutoSize and GrowAndShrink the dialog follows the label widths, so a long
            // folder path widens it instead of being cut off.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            FlowLayoutPanel pnlInfo = new FlowLayoutPanel { Name = "pnlInfo", FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(10) };
            // The bold font is derived from the form's own font, so it keeps the same family and
            // size.
            pnlInfo.Controls.Add(new Label { Name = "lblProduct", Text = Setting.AddInDisplayName(settings.AddInName), AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
            pnlInfo.Controls.Add(new Label { Name = "lblCompany", Text = "Lizenziert für: " + settings.LicenseCompanyName, AutoSize = true });
            pnlInfo.Controls.Add(new Label { Name = "lblLicenseKey", Text = "Lizenz: " + settings.LicenseKey, AutoSize = true });
            pnlInfo.Controls.Add(new Label { Name = "lblAddInPath", Text = "Ordner: " + settings.AddInPath, AutoSize = true });
            pnlInfo.Controls.Add(FormHelper.NewButton("btnOK", "OK", (s, e) => Close()));
            Controls.Add(pnlInfo);
            FormHelper.Prepare(this, settings);
        }
    }
}
