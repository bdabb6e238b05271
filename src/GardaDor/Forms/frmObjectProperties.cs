using System.Drawing;
using System.Windows.Forms;

namespace GardaDor.Forms
{
    /// <summary>
    /// The properties of an object (an Access control, a VBA module) in a property grid
    /// </summary>
    public class frmObjectProperties : Form
    {
        public frmObjectProperties(Setting settings, object context)
        {
            Name = "frmObjectProperties";
            Text = settings.AddInName + " - " + context;
            Size = new Size(450, 600);
            Controls.Add(new PropertyGrid { Name = "pgdProperties", Dock = DockStyle.Fill, SelectedObject = context });
            FormHelper.Prepare(this, settings);
        }
    }
}
