using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using NetOffice.OfficeApi;
using NetOffice.OfficeApi.Tools;

namespace GardaDor.Tests
{
    /// <summary>
    /// The stand-in Access with the sample database and the add-in connected as Access connects it,
    /// on a fresh ini file and registry key, so LoadLicense starts the trial
    /// </summary>
    public sealed class AccessSession : IDisposable
    {
        public static readonly string AddInFolder = Setting.GetAddInPath();
        public const string RegistryPath = GardaDor._addinRegistryKey + GardaDor._progId;

        public AccessSession(bool bFresh = true, Action<NetOffice.AccessApi.Application> beforeConnect = null)
        {
            StandInServer.Start();
            if (bFresh)
            {
                Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
                foreach (string sFile in Directory.GetFiles(AddInFolder, "GardaDor*.ini").Concat(Directory.GetFiles(AddInFolder, "*.liz")))
                {
                    File.Delete(sFile);
                }
            }
            Access = new NetOffice.AccessApi.Application();
            Access.OpenCurrentDatabase(Path.Combine(AddInFolder, "SampleDb"));
            beforeConnect?.Invoke(Access);
            AddIn = new GardaDor();
            Array custom = new object[0];
            AddIn.OnConnection(Access, ext_ConnectMode.ext_cm_Startup, new NetOffice.VBIDEApi.AddIn(null, null), ref custom);
            AddIn.OnAddInsUpdate(ref custom);
            AddIn.OnStartupComplete(ref custom);
        }

        public NetOffice.AccessApi.Application Access { get; private set; }
        public GardaDor AddIn { get; private set; }
        public Setting Settings { get { return AddIn.Settings; } }

        /// <summary>Clicks the VBE button with that tag, as a user does</summary>
        public void Click(string sTag)
        {
            Access.VBE.CommandBars.SelectMany(b => b.Controls).OfType<CommandBarButton>().First(b => b.Tag == sTag).Execute();
        }

        /// <summary>Puts the cursor (or a selection) into a module's code pane</summary>
        public void Select(string sModule, int iStartLine, int iStartColumn, int iEndLine, int iEndColumn)
        {
            Access.VBE.ActiveCodePane = Access.VBE.ActiveVBProject.VBComponents[sModule].CodeModule.CodePane;
            Access.VBE.ActiveCodePane.SetSelection(iStartLine, iStartColumn, iEndLine, iEndColumn);
        }

        public string ModuleCode(string sModule)
        {
            var codeModule = Access.VBE.ActiveVBProject.VBComponents[sModule].CodeModule;
            return codeModule.Lines(1, codeModule.CountOfLines);
        }

        public static T OpenForm<T>() where T : Form
        {
            return System.Windows.Forms.Application.OpenForms.OfType<T>().FirstOrDefault();
        }

        /// <summary>Pumps the message loop until the condition holds (10 s at most)</summary>
        public static bool WaitFor(Func<bool> condition)
        {
            DateTime dtEnd = DateTime.Now.AddSeconds(10);
            while (!condition() && DateTime.Now < dtEnd)
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            return condition();
        }

        /// <summary>
        /// Runs the action while a timer answers each dialog that opens (MessageBox, input box) with
        /// answer (by default: closes it); returns the messages the dialogs showed
        /// </summary>
        public static List<string> Answer(Action action, Action<Form> answer = null)
        {
            List<string> lstTexts = new List<string>();
            HashSet<Form> hsKnown = new HashSet<Form>(System.Windows.Forms.Application.OpenForms.Cast<Form>());
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form frmX in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Name != "frmWaitForm" && !hsKnown.Contains(f)).ToList())
                {
                    hsKnown.Add(frmX);
                    // Mono draws a MessageBox's text itself and keeps it in a field
                    lstTexts.Add((string)frmX.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(frmX) ?? frmX.Text);
                    (answer ?? (f => f.Close()))(frmX);
                }
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                timer.Stop();
            }
            return lstTexts;
        }

        public static IEnumerable<Control> Descendants(Control ctlX)
        {
            return ctlX.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }

        public static T Get<T>(Control ctlRoot, string sName) where T : Control
        {
            return Descendants(ctlRoot).OfType<T>().First(c => c.Name == sName);
        }

        public static void Press(Control ctlRoot, string sName)
        {
            Get<Button>(ctlRoot, sName).PerformClick();
        }

        /// <summary>The add-in's log file, read while the add-in writes to it</summary>
        public static string ReadLog()
        {
            using (StreamReader reader = new StreamReader(new FileStream(Path.Combine(AddInFolder, "GardaDor_Log_" + Environment.UserName + ".txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        public void Dispose()
        {
            Array custom = new object[0];
            AddIn.OnBeginShutdown(ref custom);
            AddIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            foreach (Form frmX in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
            {
                frmX.Close();
            }
            Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
        }
    }
}
