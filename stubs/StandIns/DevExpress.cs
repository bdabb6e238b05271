// Stand-in for DevExpress XtraEditors (not served here): XtraForm is a plain Form whose look and
// feel keeps the skin name; skins are not drawn.
using System.Windows.Forms;

namespace DevExpress.XtraEditors
{
    public class XtraForm : Form
    {
        public LookAndFeel LookAndFeel { get; } = new LookAndFeel();
    }

    public class LookAndFeel
    {
        public string SkinName { get; private set; } = "";

        public void SetSkinStyle(string skinName)
        {
            SkinName = skinName;
        }
    }
}
