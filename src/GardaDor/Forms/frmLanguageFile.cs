/*
 * Shows the language file as plain editable text and writes it back on Save. A missing file opens
 * empty and is created by the save. After a successful write, settings.LanguageFileHandler is
 * cleared; a failed write shows the error and keeps the form open.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace GardaDor.Forms
{
    /// <summary>
    /// Edits the key=value lines of a language file; after saving, Translate reads it again
    /// </summary>
    public class frmLanguageFile : Form
    {
        public frmLanguageFile(Setting settings, string sLanguageFile)
        {
            Name = "frmLanguageFile";
            Text = sLanguageFile;
            Size = new Size(600, 500);
            TextBox txtLines = new TextBox { Name = "txtLines", Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };
            txtLines.Text = File.Exists(sLanguageFile) ? File.ReadAllText(sLanguageFile) : "";
            Button btnSave = FormHelper.NewButton("btnSave", "Speichern", (s, e) =>
            {
                try
                {
                    File.WriteAllText(sLanguageFile, txtLines.Text);
                    // Cleared only after the write has succeeded, so an error leaves the current
                    // handler in place.
                    settings.LanguageFileHandler = null;
                    Close();
                }
                catch (System.Exception error)
                {
                    settings.ShowError(error);
                }
            });
            btnSave.Dock = DockStyle.Bottom;
            Controls.Add(txtLines);
            Controls.Add(btnSave);
            FormHelper.Prepare(this, settings);
        }
    }
}
