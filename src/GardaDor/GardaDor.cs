/*
 * Implements the COM add-in entry points that Access calls. OnConnection builds the single Setting
 * object, wraps the Access application and the add-in instance, initialises the settings and loads
 * the licence. OnStartupComplete then sets up the VBE toolbar and services, and OnDisconnection
 * stops them, drops the hotkeys and closes the log. The ribbon XML comes from an embedded
 * resource, and the ribbon callbacks read or act on that same Setting. Registration writes the
 * Access add-in key under the current user.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using NetOffice.OfficeApi;
using NetOffice.OfficeApi.Tools;
using NetOffice.VBIDEApi;
using Access = NetOffice.AccessApi;

namespace GardaDor
{
    /// <summary>
    /// The COM add-in that Access loads: connects the settings to Access, sets up the VBE toolbar
    /// and serves the ribbon
    /// </summary>
    [ComVisible(true)]
    [Guid("5B0E7B3C-6C1E-4C53-9D33-2F6F2B7A1D41")]
    [ProgId(_progId)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class GardaDor : IDTExtensibility2, IRibbonExtensibility
    {
        #region Constants
        public const string _addinName = "GardaDor";
        public const string _progId = "GardaDor.GardaDor";
        /// <summary>
        /// Relative to HKEY_CURRENT_USER; the ProgId is appended to form the add-in's own key.
        /// </summary>
        public const string _addinRegistryKey = @"Software\Microsoft\Office\Access\Addins\";
        public const string _iniFile = "GardaDor";
        public const string _winIniFile = "GardaDor_Windows";
        public const string _logFile = "GardaDor_Log";
        public const string _DisclaimerFileName = "Disclaimer.txt";
        public const string _openAIVBAFileName1 = "modSDJson.bas";
        public const string _openAIVBAFileName2 = "clsSDOpenAI.cls";
        public const string _openAIVBAFileName3 = "modSDOpenAI.bas";
        #endregion

        /// <summary>
        /// Null until OnConnection has run. OnStartupComplete, OnDisconnection and the ribbon
        /// callbacks use it without a null check, so they depend on OnConnection having created it.
        /// </summary>
        private Setting _settings = null;

        internal Setting Settings
        {
            get { return _settings; }
        }

        public static string ReadTextFileFromRessource(string sName)
        {
            // The name must match the manifest name of an embedded resource; for an unknown name
            // GetManifestResourceStream returns null, and the StreamReader constructor then
            // throws.
            using (StreamReader reader = new StreamReader(typeof(GardaDor).Assembly.GetManifestResourceStream(sName)))
            {
                return reader.ReadToEnd();
            }
        }

        #region IDTExtensibility2
        public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
            try
            {
                _settings = new Setting();
                // The NetOffice wrappers are built around the raw COM objects that Access passes
                // in, with no parent object.
                _settings.AccessApplication = new Access.Application(null, Application);
                _settings.AddInInst = new AddIn(null, AddInInst);
                _settings.InitSettings();
                _settings.LoadLicense();
            }
            catch (Exception error)
            {
                // Failures here are stored under the add-in's registry key rather than through
                // Setting, which may be only partly built at this point.
                AddInHelpers.StoreLastError(error, _addinRegistryKey, _progId, "OnConnection");
            }
        }

        public void OnStartupComplete(ref Array custom)
        {
            // Runs once the host has finished starting up: the toolbar is built first, then
            // services start, then usage is logged.
            _settings.SetupGui();
            _settings.StartVBEServices();
            _settings.WriteAzureLogInfos();
        }

        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
            try
            {
                _settings.StopVBEServices();
                AddInHelpers.UnRegisterAllHotkeys(_settings);
                // The handler is closed and then set to null, so code that checks it afterwards
                // finds no open log.
                if (_settings.LogFileHandler != null)
                {
                    _settings.LogFileHandler.Close();
                    _settings.LogFileHandler = null;
                }
            }
            catch (Exception error)
            {
                AddInHelpers.StoreLastError(error, _settings, "OnDisconnection");
            }
        }

        public void OnAddInsUpdate(ref Array custom) { }

        public void OnBeginShutdown(ref Array custom) { }
        #endregion

        #region Ribbon
        public string GetCustomUI(string RibbonID)
        {
            // The same embedded XML is returned for every RibbonID that Office asks about.
            return ReadTextFileFromRessource("RibbonUI.xml");
        }

        public void OnLoadRibbon(IRibbonUI ribbonUI)
        {
            // Kept so that frmSettings can invalidate the ribbon after a save.
            _settings.RibbonUI = ribbonUI;
        }

        public bool GetVisible(IRibbonControl control)
        {
            // Every control wired to this callback shows or hides together, following
            // ShowUserRibbon.
            return _settings.ShowUserRibbon;
        }

        public void OnAction(IRibbonControl control)
        {
            // Ids not listed here are ignored.
            switch (control.Id)
            {
                case "correct_text":
                case "summarize_text":
                    AddInHelpers.DoOpenAITextAction(control.Id, _settings);
                    break;
                case "custom_prompt":
                    // An empty or null prompt sends no request.
                    string sPrompt = AddInHelpers.GetValueFromInputBox("", _settings);
                    if (!string.IsNullOrEmpty(sPrompt))
                    {
                        AddInHelpers.DoOpenAITextAction(control.Id, _settings, sPrompt);
                    }
                    break;
                case "control_properties":
                    AddInHelpers.ShowForm("frmObjectProperties", _settings);
                    break;
                case "settings":
                    AddInHelpers.ShowForm("frmSettings", _settings);
                    break;
                case "program_info":
                    AddInHelpers.ShowForm("frmProgramInfo", _settings);
                    break;
            }
        }
        #endregion

        #region COM registration
        [ComRegisterFunction]
        public static void RegisterFunction(Type type)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(_addinRegistryKey + _progId))
            {
                key.SetValue("FriendlyName", _addinName);
                key.SetValue("Description", "OpenAI im VBA-Editor und in Access-Formularen");
                // LoadBehavior 3 tells Office to load the add-in at startup and keep it connected.
                key.SetValue("LoadBehavior", 3);
            }
        }

        /// <summary>
        /// Removes the add-in's entries; trial date and last error stay
        /// </summary>
        [ComUnregisterFunction]
        public static void UnregisterFunction(Type type)
        {
            // OpenSubKey returns null when the key is missing, and the null-conditional call below
            // then does nothing.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(_addinRegistryKey + _progId, true))
            {
                foreach (string sName in new[] { "FriendlyName", "Description", "LoadBehavior" })
                {
                    // The false argument means a value that is already gone raises no error.
                    key?.DeleteValue(sName, false);
                }
            }
        }
        #endregion
    }
}
