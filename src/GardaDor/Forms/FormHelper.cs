/*
 * Wires each add-in form to the shared settings. On Load it translates the whole control tree and
 * restores the saved position, and on FormClosing it saves the position again. NewButton builds
 * the auto-sized buttons that the forms share.
 */
using System;
using System.Windows.Forms;

namespace GardaDor.Forms
{
    /// <summary>
    /// What every form of the add-in does: translate its controls, restore and save its position
    /// </summary>
    public static class FormHelper
    {
        public static void Prepare(Form frmX, Setting settings)
        {
            // Translation waits for Load, so it reaches every control added in the constructor,
            // even ones added after this call.
            frmX.Load += (s, e) =>
            {
                Translate(frmX, settings);
                settings.RestoreFormPosition(frmX);
            };
            frmX.FormClosing += (s, e) => settings.SaveFormPosition(frmX);
        }

        public static Button NewButton(string sName, string sText, EventHandler click)
        {
            Button btnX = new Button { Name = sName, Text = sText, AutoSize = true };
            btnX.Click += click;
            return btnX;
        }

        /// <summary>
        /// Walks the tree depth-first: the control itself first, then each child together with its
        /// own children.
        /// </summary>
        private static void Translate(Control ctlX, Setting settings)
        {
            settings.Translate(ctlX);
            foreach (Control ctlChild in ctlX.Controls)
            {
                Translate(ctlChild, settings);
            }
        }
    }
}
