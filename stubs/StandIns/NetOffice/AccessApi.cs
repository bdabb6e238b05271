// Stand-in for NetOffice and MS Access: a plain in-memory Access with an open database, whose VBA
// project is loaded from a folder of .bas and .cls files, and the controls of its forms, which are
// Windows Forms controls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NetOffice.AccessApi.Enums;
using NetOffice.OfficeApi.Enums;
using NetOffice.VBIDEApi;
using NetOffice.VBIDEApi.Enums;

namespace NetOffice.AccessApi
{
    public class Application : COMObject
    {
        private readonly Application _access;
        private string _sDatabase;

        /// <summary>A new Access without an open database</summary>
        public Application() : base(null, null)
        {
            _access = this;
            VBE = new VBE(this);
            Screen = new _Screen();
        }

        /// <summary>Wraps the Access that comProxy is</summary>
        public Application(COMObject parentObject, object comProxy) : base(parentObject, comProxy)
        {
            _access = ((Application)comProxy)._access;
        }

        public string Name { get { return "Microsoft Access"; } }
        public string Version { get { return "16.0"; } }
        public VBE VBE { get { return _access._vbe; } private set { _vbe = value; } }
        public _Screen Screen { get { return _access._screen; } private set { _screen = value; } }
        public MsoAutomationSecurity AutomationSecurity { get { return _access._automationSecurity; } set { _access._automationSecurity = value; } }
        private VBE _vbe;
        private _Screen _screen;
        private MsoAutomationSecurity _automationSecurity = MsoAutomationSecurity.msoAutomationSecurityByUI;

        public CurrentProject CurrentProject
        {
            get { return new CurrentProject(this, VBE.ActiveVBProject); }
        }

        /// <summary>The open database, null without one</summary>
        public DAOApi.Database CurrentDb()
        {
            return _access._sDatabase == null ? null : new DAOApi.Database(this, _access._sDatabase);
        }

        /// <summary>Opens the folder as the database: each .bas a standard module, each .cls a class module, named after the file</summary>
        public void OpenCurrentDatabase(string filepath)
        {
            VBProject project = new VBProject(VBE);
            foreach (string sFile in Directory.GetFiles(filepath).Where(f => f.EndsWith(".bas") || f.EndsWith(".cls")).OrderBy(f => f))
            {
                VBComponent component = project.VBComponents.Add(sFile.EndsWith(".cls") ? vbext_ComponentType.vbext_ct_ClassModule : vbext_ComponentType.vbext_ct_StdModule);
                component.Name = Path.GetFileNameWithoutExtension(sFile);
                component.CodeModule.AddFromString(File.ReadAllText(sFile));
            }
            VBE.ActiveVBProject = project;
            _access._sDatabase = filepath;
        }
    }

    /// <summary>The active form control, as Access's Screen object shows it</summary>
    public class _Screen
    {
        /// <summary>The focused control of the form (set by the host)</summary>
        public System.Windows.Forms.Control ActiveFormControl { get; set; }

        public Control ActiveControl
        {
            get { return ActiveFormControl == null ? null : new Control(null, ActiveFormControl); }
        }
    }

    public class CurrentProject : COMObject
    {
        public CurrentProject(COMObject parentObject, VBProject project) : base(parentObject, project)
        {
            AllModules = new AllModules(this, project);
        }

        public AllModules AllModules { get; private set; }
    }

    public class AllModules : COMObject, IEnumerable<AccessObject>
    {
        private readonly List<AccessObject> _lstModules;

        public AllModules(COMObject parentObject, VBProject project) : base(parentObject, project)
        {
            _lstModules = project == null ? new List<AccessObject>() : project.VBComponents.Select(c => new AccessObject(this, c.Name)).ToList();
        }

        public IEnumerator<AccessObject> GetEnumerator() { return _lstModules.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class AccessObject : COMObject
    {
        public AccessObject(COMObject parentObject, string name) : base(parentObject, name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>A control of a form; its state is the Windows Forms control that shows it</summary>
    public class Control : COMObject
    {
        public Control(COMObject parentObject, object comProxy) : base(parentObject, comProxy) { }

        protected System.Windows.Forms.Control FormControl { get { return (System.Windows.Forms.Control)UnderlyingObject; } }

        public int ControlType
        {
            get { return (int)(FormControl is System.Windows.Forms.TextBoxBase ? AcControlType.acTextBox : FormControl is System.Windows.Forms.CheckBox ? AcControlType.acCheckBox : AcControlType.acLabel); }
        }

        public string Name { get { return FormControl.Name; } }

        public object Value
        {
            get { return FormControl is System.Windows.Forms.CheckBox ? (object)((System.Windows.Forms.CheckBox)FormControl).Checked : FormControl.Text; }
            set
            {
                if (FormControl is System.Windows.Forms.CheckBox)
                {
                    ((System.Windows.Forms.CheckBox)FormControl).Checked = Convert.ToBoolean(value);
                }
                else
                {
                    FormControl.Text = Convert.ToString(value);
                }
            }
        }
    }

    public class TextBox : Control
    {
        public TextBox(COMObject parentObject, object comProxy) : base(parentObject, comProxy) { }

        private System.Windows.Forms.TextBoxBase Box { get { return (System.Windows.Forms.TextBoxBase)UnderlyingObject; } }

        public string Text { get { return Box.Text; } set { Box.Text = value; } }
        public short SelStart { get { return (short)Box.SelectionStart; } set { Box.SelectionStart = value; } }
        // SelectedText: Mono's SelectionLength counts each line break in the selection twice over
        public short SelLength { get { return (short)Box.SelectedText.Length; } set { Box.SelectionLength = value; } }
    }
}

namespace NetOffice.AccessApi.Enums
{
    public enum AcControlType { acLabel = 100, acCheckBox = 106, acTextBox = 109 }
}
