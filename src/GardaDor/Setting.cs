/*
 * Holds the add-in's runtime state inside the Access VBA editor: paths, INI-backed settings,
 * license status, image lists, hotkey and button lists, and the Access application and VBE service
 * objects. InitSettings fills the paths and opens the settings INI, the window-position INI and
 * the log file, so it must run before most properties mean anything. LoadLicense sets IsLicensed,
 * and OpenAIClient only builds a client once that is true. Command bar clicks and hotkeys lead to
 * the same actions: opening forms, or sending OpenAI requests either blocking behind a wait form
 * or as OpenAIBackgroundTask objects that are kept in a list and found again by id when their
 * events fire. Native VBE hooks report window activation, which registers or unregisters hotkeys
 * and rebuilds the command bar when it is missing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.IO;
using NetOffice.OfficeApi;
using NetOffice.VBIDEApi;
using Microsoft.Win32;
using ZallaFen;
using ZallaFen.VBE;
using System.Drawing;
using NetOffice.OfficeApi.Enums;
using NetOffice.AccessApi.Enums;
using System.Diagnostics;
using ZallaFen.Encryption;
using NetOffice.VBIDEApi.Enums;
using VBEditor.Events;
using NetOffice.OfficeApi.Tools;
using NetOffice.AccessApi;
using System.Threading.Tasks;
using System.Linq;
using NetOffice.DAOApi;
using System.Reflection;
using SDImages;
using SDHelpers;
using SDOpenAI;
using NetOffice.DAOApi.Enums;
using Access = NetOffice.AccessApi;
using DAOApi = NetOffice.DAOApi;
using static GardaDor.GardaDor;

namespace GardaDor
{
    public partial class Setting
    {
        #region Variablendeklaration

        /// <summary>
        /// Set only by LoadLicense or the IsLicensed setter; it gates creation of the OpenAI client
        /// and the import of the VBA classes.
        /// </summary>
        private bool _isLicensed = false;
		/// <summary>
		/// Last activation state reported by the VBE hooks; the window handler compares against it
		/// so hotkeys are registered or unregistered only on a real change.
		/// </summary>
		private bool _isVBEActive = false;
		/// <summary>
		/// Set to true by StopVBEServices and not reset anywhere in this class; it is exposed
		/// through StopVBEService.
		/// </summary>
		private bool _stopVBEServices = false;
		private ImageList _imageList16 = null;
		private ImageList _imageList32 = null;
		/// <summary>
		/// Created in the constructor, so ShowError and the error paths can rely on it from the
		/// start.
		/// </summary>
		private ExHandler _exHandler = null;
		/// <summary>
		/// Opened by InitSettings in append mode with AutoFlush; LogEvent writes nothing while it
		/// is null.
		/// </summary>
		private StreamWriter _logFileHandler = null;

		/// <summary>
		/// Created lazily by LizFileHandler; LoadLicense sets it back to null after reading, so the
		/// next access creates a fresh reader.
		/// </summary>
		private LizenzDatei _lizFileHandler = null;
		/// <summary>
		/// Holds the settings INI. Every setting property reads and writes through it, and
		/// InitSettings loads a file into it only while this field is still null.
		/// </summary>
		private IniFileHandler _iniFileHandler = null;
		/// <summary>
		/// Holds the per-user window positions written by SaveFormPosition and read by
		/// RestoreFormPosition.
		/// </summary>
		private IniFileHandler _winIniFileHandler = null;
		/// <summary>
		/// Loaded lazily by Translate from the LanguageFile path on its first lookup.
		/// </summary>
		private IniFileHandler _languageFileHandler = null;

		/// <summary>
		/// Stays empty until InitSettings fills it from the assembly location; the INI, log and
		/// license paths are all built from it.
		/// </summary>
		private String _AddInPath = "";
		/// <summary>
		/// Joined with _AddInProgId to form the HKCU subkey used by CheckDefaultRegistryKey and the
		/// trial check in LoadLicense.
		/// </summary>
		private string _AddInRegistryPath = "";
		private String _AddInProgId = "";
        /// <summary>
        /// Holds either the key read from the license file or a "DEMO - " text followed by the
        /// trial end date.
        /// </summary>
        private string _LicenseKey = "";
        private string _skinName = "Black";
        private string _AddInName = "";
        private string _LicenseCompanyName = "";

		/// <summary>
		/// Rebuilt by RefillHotKeyList from the shortcut settings; each entry carries the tag of
		/// the bar button it stands for.
		/// </summary>
		private List<HotKey> _lstHotKeys = null;
		private List<CommandBarButton> _lstButtons = null;
		/// <summary>
		/// Background requests stay in this list so the streaming and finish handlers can find a
		/// task again by comparing event ids with each task's ThreadId.
		/// </summary>
		private List<OpenAIBackgroundTask> lstOpenAIBackgroundTask = new List<OpenAIBackgroundTask>();

		/// <summary>
		/// Cached client built on first use by OpenAIClient; the same instance is shared by every
		/// caller.
		/// </summary>
		private OpenAIApiClient mclsOpenAI = null;
		/// <summary>
		/// Result slot for the blocking path: GetCompletitionMethod and
		/// GetCompletitionMethodComplex write it, and GetOpenAICompletitionTask reads it after the
		/// work has finished.
		/// </summary>
		private OpenAIResponse msResponse = null;

		private Access.Application _clsAccessApplication = null;
		private AddIn _AddInInst = null;
		private IRibbonUI _ribbonUI;
		private VbeNativeServices _vbServices = null;
		private VBEEnvironment _vbeEnvironment = null;
		#endregion

		#region Konstruktoren/Destruktoren
		/// <summary>
		/// Only configures the error handler and creates empty lists; paths, settings and the log
		/// are set up later by InitSettings.
		/// </summary>
		public Setting()
		{
			_exHandler = new ExHandler();
			// The base name also serves as the dialog title, and ShowError uses it as the message
			// box caption.
			_exHandler.BaseName = "GardaDor";
			_exHandler.DialogTitle = _exHandler.BaseName;
			_exHandler.ErrorMessagesLevel = ExHandler.enuMessageLevel.Medium;

			_lstHotKeys = new List<HotKey>();
			_lstButtons = new List<CommandBarButton>();

		}

		#endregion


		#region Styled UI Helper Functions

		public static string AddInDisplayName(string _addinName)
		{
			Version _version = AddInVersion;

			return _addinName + " " + _version.Major.ToString() + "." + _version.Minor.ToString() + "." + _version.Build.ToString();
		}

		/// <summary>
		/// Reads the version of the executing assembly; if that read throws, the 0.0.0 fallback is
		/// returned instead.
		/// </summary>
		public static System.Version AddInVersion
		{
			get
			{
				Version _version = new Version(0,0,0);
				try
				{
						_version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
				}
				catch (Exception)
				{

				}

				return _version;
			}
		}

		/// <summary>
		/// Name of the VBE command bar; CheckVBEGui looks for it to decide whether the GUI must be
		/// rebuilt, and the window handler reads its position.
		/// </summary>
		public static string AddInBarName
		{
			get
			{
				return "SDOpenAI";
			}
		}
		#endregion

		#region Property-Prozeduren

		/// <summary>
		/// Created on demand; assigning null drops the current reader so the next get builds a new
		/// one.
		/// </summary>
		public LizenzDatei LizFileHandler
		{
			get
			{
				if (_lizFileHandler == null)
				{
					_lizFileHandler = new LizenzDatei();
				}
				return _lizFileHandler;
			}
			set { _lizFileHandler = value; }
		}

		/// <summary>
		/// Read from the settings INI on every get, with an empty default; an empty key keeps
		/// OpenAIClient from creating a client.
		/// </summary>
		public string OpenAIApiKey
		{
			get { return DataHandler.CString(IniFileHandler.GetValue("OpenAIApiKey", "")); }
			set { IniFileHandler.SetValue("OpenAIApiKey", value); }
		}

		public string OpenAIOrganisation
		{
			get { return DataHandler.CString(IniFileHandler.GetValue("OpenAIOrganisation", "")); }
			set { IniFileHandler.SetValue("OpenAIOrganisation", value); }
		}

		/// <summary>
		/// Defaults to true; GetOpenAICompletitionTaskBackground uses it to choose streaming over a
		/// single finished event.
		/// </summary>
		public bool OpenAIStreamResults
		{
			get { return DataHandler.CBoolean(IniFileHandler.GetValue("OpenAIStreamResults", true)); }
			set { IniFileHandler.SetValue("OpenAIStreamResults", value); }
		}

		/// <summary>
		/// Holds the string form of the bar position, which the window status handler writes each
		/// time the VBE activation changes.
		/// </summary>
		public string CommandBarPosition
		{
			get { return DataHandler.CString(IniFileHandler.GetValue("CommandBarPosition", "")); }
			set { IniFileHandler.SetValue("CommandBarPosition", value); }
		}

		/// <summary>
		/// Builds the client only once, and only when an API key is set and IsLicensed is true;
		/// otherwise it returns null. A later change of the key does not rebuild it. Every get
		/// clears earlier prompts and answers, so each caller starts from an empty exchange, and a
		/// caller that needs prompts it inserted itself must keep the returned reference instead of
		/// reading the property again.
		/// </summary>
		public OpenAIApiClient OpenAIClient
		{
			get
			{
				if (mclsOpenAI == null && !string.IsNullOrEmpty(this.OpenAIApiKey) && IsLicensed)
				{
					mclsOpenAI = new OpenAIApiClient(this.OpenAIApiKey, this.OpenAIOrganisation);
					mclsOpenAI.Engine = "gpt-3.5-turbo-instruct";
				}
				if (mclsOpenAI != null)
				{
					mclsOpenAI.ClearPromptsAndAnswers();
				}
				return mclsOpenAI;
			}
		}
		/// <summary>
		/// Defaults to "gpt-3.5-turbo"; the complex blocking path switches the shared client to
		/// this engine.
		/// </summary>
		public string OpenAIDefaultCodeEngine
		{
			get { return DataHandler.CString(IniFileHandler.GetValue("OpenAIDefaultCodeEngine", "gpt-3.5-turbo")); }
			set { IniFileHandler.SetValue("OpenAIDefaultCodeEngine", value); }
		}

		/// <summary>
		/// The INI key is "OpenAI_UseModuleContext", not the property name; keep that key when
		/// renaming so stored values still load.
		/// </summary>
		public bool OpenAI_UseCodeContext
		{
			get { return DataHandler.CBoolean(IniFileHandler.GetValue("OpenAI_UseModuleContext", false)); }
			set { IniFileHandler.SetValue("OpenAI_UseModuleContext", value); }
		}

		public Access.Application AccessApplication
		{
			get { return _clsAccessApplication; }
			set { _clsAccessApplication = value; }
		}

		public AddIn AddInInst
		{
			get { return _AddInInst; }
			set { _AddInInst = value; }
		}

		public IRibbonUI RibbonUI
		{
			get { return _ribbonUI; }
			set { _ribbonUI = value; }
		}

		public List<ZallaFen.HotKey> HotKeyList
		{
			get { return _lstHotKeys; }
			set { _lstHotKeys = value; }
		}

		public List<NetOffice.OfficeApi.CommandBarButton> CommandBarButtonList
		{
			get { return _lstButtons; }
			set { _lstButtons = value; }
		}

		/// <summary>
		/// A non-empty path turns on Translate lookups at several call sites; while it is empty,
		/// German or English defaults are used directly.
		/// </summary>
		public string LanguageFile
		{
			get { return DataHandler.CString(IniFileHandler.GetValue("LanguageFile", "")); }
			set { IniFileHandler.SetValue("LanguageFile", value); }
		}
		/// <summary>
		/// Defaults to false; LogEvent writes only when this is true and a log writer exists.
		/// </summary>
		public bool EnableLogging
		{
			get { return DataHandler.CBoolean(IniFileHandler.GetValue("EnableLogging", false)); }
			set { IniFileHandler.SetValue("EnableLogging", value); }
		}
		
		/// <summary>
		/// When true, LoadVBEEnvironment builds nothing, even when a reload is forced.
		/// </summary>
		public bool DelayedVBALoading
		{
			get { return DataHandler.CBoolean(IniFileHandler.GetValue("DelayedVBALoading", false)); }
			set { IniFileHandler.SetValue("DelayedVBALoading", value); }
		}

		public bool StopVBEService
		{
			get { return _stopVBEServices; }
			set { _stopVBEServices = value; }
		}

		public bool ShowUserRibbon
		{
			get { return DataHandler.CBoolean(IniFileHandler.GetValue("ShowUserRibbon", true)); }
			set { IniFileHandler.SetValue("ShowUserRibbon", value); }
		}

		/// <summary>
		/// Copied into each new background task as its UseAlternative flag.
		/// </summary>
		public bool UseCodeAlternatives
		{
			get { return DataHandler.CBoolean(IniFileHandler.GetValue("UseCodeAlternatives", false)); }
			set { IniFileHandler.SetValue("UseCodeAlternatives", value); }
		}

		/// <summary>
		/// Each shortcut setting holds a text that HotKey.Parse understands, and an empty value
		/// disables that action. Five keys start with "ShortcutVBE_BarButton_" and the rest with
		/// "Shortcut_", so stored names must stay as written.
		/// </summary>
		public string Shortcut_OpenAIChat
		{
			get { return DataHandler.CString(IniFileHandler.GetValue("ShortcutVBE_BarButton_SDOpenAI_Chat", "")); }
			set { IniFileHandler.SetValue("ShortcutVBE_BarButton_SDOpenAI_Chat", value); }
		}
		public string Shortcut_ExplainCode
		{
			get { return DataHandler.CString(IniFileHandler.GetValue("ShortcutVBE_BarButton_Explain_Code", "")); }
			set { IniFileHandler.SetValue("ShortcutVBE_BarButton_Explain_Code", value); }
		}
		public string Shortcut_CompleteCode
		{
			get { return DataHandler.CString(IniFileHandler.GetValue("ShortcutVBE_BarButton_Complete_Code", "")); }
			set { IniFileHandler.SetValue("ShortcutVBE_BarButton_Complete_Code", value); }
		}
		public string Shortcut_OptimizeCode
		{
			get { return DataHandler.CString(IniFileHandler.GetValue("ShortcutVBE_BarButton_Optimize_Code", "")); }
			set { IniFileHandler.SetValue("ShortcutVBE_BarButton_Optimize_Code", value); }
		}
		
		public string Shortcut_OpenCodeWindow
		{
			get { return DataHandler.CString(IniFileHandler.GetValue("ShortcutVBE_BarButton_Open_CodeWindow", "")); }
			set { IniFileHandler.SetValue("ShortcutVBE_BarButton_Open_CodeWindow", value); }
		}
		public string Shortcut_CopyCode
		{
			get { return DataHandler.CString(IniFileHandler.GetValue("Shortcut_CopyCode", "")); }
			set { IniFileHandler.SetValue("Shortcut_CopyCode", value); }
		}
		public string Shortcut_PasteCode
		{
			get { return DataHandler.CString(IniFileHandler.GetValue("Shortcut_PasteCode", "")); }
			set { IniFileHandler.SetValue("Shortcut_PasteCode", value); }
		}

		public string Shortcut_AddComments
		{
			get { return DataHandler.CString(IniFileHandler.GetValue("Shortcut_AddComments", "")); }
			set { IniFileHandler.SetValue("Shortcut_AddComments", value); }
		}
		public string Shortcut_CustomPrompt
		{
			get { return DataHandler.CString(IniFileHandler.GetValue("Shortcut_CustomPrompt", "")); }
			set { IniFileHandler.SetValue("Shortcut_CustomPrompt", value); }
		}


		public String AddInPath
		{
			get { return _AddInPath; }
			set { _AddInPath = value; }
		}
		/// <summary>
		/// Built from AddInPath by AddSlashToPath plus the fixed file name System.liz; LoadLicense
		/// checks whether this file exists.
		/// </summary>
		public String AddInLicensePath
		{
			get { return Routines.AddSlashToPath(_AddInPath, true) + "System.liz"; }
		}
		public string AddInRegistryPath
		{
			get
			{
				return _AddInRegistryPath;
			}
			set { _AddInRegistryPath = value; }
		}
		public String AddInProgId
		{
			get { return _AddInProgId; }
			set { _AddInProgId = value; }
		}
		public string AddInName
		{
			get { return _AddInName; }
			set { _AddInName = value; }
		}

		/// <summary>
		/// Read-only; only the VBE window status handler changes it.
		/// </summary>
		public bool IsVBEActive
		{
			get { return _isVBEActive; }
		}

		public bool IsLicensed
		{
			get { return _isLicensed; }
			set { _isLicensed = value; }
		}
		public string LicenseKey
		{
			get { return _LicenseKey; }
			set { _LicenseKey = value; }
		}
		public string LicenseCompanyName
		{
			get { return _LicenseCompanyName; }
			set { _LicenseCompanyName = value; }
		}
		public string SkinName
		{
			get { return _skinName; }
			set { _skinName = value; }
		}
		public ExHandler ExHandler
		{
			get { return _exHandler; }
			set { _exHandler = value; }
		}

		public ImageList ImageList16
		{
			get { return _imageList16; }
			set { _imageList16 = value; }
		}

		public ImageList ImageList32
		{
			get { return _imageList32; }
			set { _imageList32 = value; }
		}

		public StreamWriter LogFileHandler
		{
			get { return _logFileHandler; }
			set { _logFileHandler = value; }
		}

		/// <summary>
		/// Creates an empty handler on first access. InitSettings reads a file only while the field
		/// is null, so reading any setting property before InitSettings leaves the settings empty
		/// for the rest of the session.
		/// </summary>
		public IniFileHandler IniFileHandler
		{
			get
			{
				if (_iniFileHandler == null)
				{
					_iniFileHandler = new IniFileHandler();
				}
				return _iniFileHandler;
			}
			set { _iniFileHandler = value; }
		}

		/// <summary>
		/// Same lazy creation; SaveFormPosition and RestoreFormPosition check the field instead of
		/// this property, so they do nothing until InitSettings has loaded a file.
		/// </summary>
		public IniFileHandler WinIniFileHandler
		{
			get
			{
				if (_winIniFileHandler == null)
				{
					_winIniFileHandler = new IniFileHandler();
				}
				return _winIniFileHandler;
			}
			set { _winIniFileHandler = value; }
		}
		/// <summary>
		/// Translate loads the language file only while the field is null, so an empty handler
		/// created here first keeps every translation at its default.
		/// </summary>
		public IniFileHandler LanguageFileHandler
		{
			get
			{
				if (_languageFileHandler == null)
				{
					_languageFileHandler = new IniFileHandler();
				}
				return _languageFileHandler;
			}
			set { _languageFileHandler = value; }
		}

		public VBEEnvironment VBEEnvironment
		{
			get { return _vbeEnvironment; }
			set { _vbeEnvironment = value; }
		}

		public VbeNativeServices VBEServices
		{
			get { return _vbServices; }
			set { _vbServices = value; }
		}

		#endregion

		#region Public Functions

		/// <summary>
		/// Appends the current time in parentheses and, by default, a dashed separator line; it
		/// does nothing unless logging is enabled and the writer is open.
		/// </summary>
		public void LogEvent(string sEventMessage, bool bAddEndLine = true)
        {
            if (EnableLogging && _logFileHandler != null)
            {
                _logFileHandler.WriteLine(sEventMessage + " ("+DateTime.Now.ToString()+")");
                if (bAddEndLine)
                {
                    _logFileHandler.WriteLine("------------------------------------");
                }
			}
        }

		public void ShowError(Exception ex)
		{
			// The detail of the message follows the ErrorMessagesLevel set in the constructor.
			MessageBox.Show(ExHandlerFunctions.ExMessage(ex, ExHandler.ErrorMessagesLevel),
			ExHandler.BaseName,
			MessageBoxButtons.OK,
			MessageBoxIcon.Error);
		}

		/// <summary>
		/// Builds a mailto command with the subject and optional body escaped by
		/// Uri.EscapeDataString; a subject "A B" becomes "subject=A%20B". The body is added only
		/// when it is not empty.
		/// </summary>
		public void SendEmail(string subject, string body = "")
		{
			string receiver = "office@vendor.example";
			string command = "mailto:" + receiver + "?subject=" + Uri.EscapeDataString(subject);

			if (!string.IsNullOrEmpty(body))
			{
				command += "&body=" + Uri.EscapeDataString(body);
			}

			// The subject and body go escaped into the mailto command, and the default mail
			// client handles it.
			Process.Start(command);
		}

		/// <summary>
		/// Saves under the form's Name either "Top:Left:Width:Height", for example
		/// "100:200:800:600", or just "Maximized". Errors are recorded by StoreLastError and not
		/// rethrown.
		/// </summary>
		public void SaveFormPosition(Form frmX)
		{
			try
			{
				if (_winIniFileHandler != null)
				{
					string sPos = DataHandler.CString(frmX.Top) + ":" +
						DataHandler.CString(frmX.Left) + ":" +
						DataHandler.CString(frmX.Width) + ":" +
						DataHandler.CString(frmX.Height);

					if (frmX.WindowState == FormWindowState.Maximized)
					{
						sPos = "Maximized";
					}
					_winIniFileHandler.SetValue(frmX.Name, sPos);
				}
			}
			catch (Exception error)
			{
				AddInHelpers.StoreLastError(error, this, "SaveFormPosition");
			}

		}
		/// <summary>
		/// Reads the value SaveFormPosition wrote. StartPosition is set to Manual first so the
		/// values are not overridden when the form is shown. Parts that are zero or negative are
		/// skipped: "0:50:800:600" keeps the default Top and sets only Left, Width and Height. A
		/// value with fewer than four parts throws, and the catch records the error.
		/// </summary>
		public void RestoreFormPosition(Form frmX)
		{
			try
			{
				if (_winIniFileHandler != null)
				{
					string sPos = DataHandler.CString(_winIniFileHandler.GetValue(frmX.Name, ""));
					if (!string.IsNullOrEmpty(sPos))
					{
						if (sPos == "Maximized")
						{
							frmX.WindowState = FormWindowState.Maximized;
						}
						else
						{
							frmX.StartPosition = FormStartPosition.Manual;
							var tmpString = sPos.Split(':');
							if (DataHandler.CInt(tmpString[0]) > 0)
							{
								frmX.Top = DataHandler.CInt(tmpString[0]);
							}
							if (DataHandler.CInt(tmpString[1]) > 0)
							{
								frmX.Left = DataHandler.CInt(tmpString[1]);
							}
							if (DataHandler.CInt(tmpString[2]) > 0)
							{
								frmX.Width = DataHandler.CInt(tmpString[2]);
							}
							if (DataHandler.CInt(tmpString[3]) > 0)
							{
								frmX.Height = DataHandler.CInt(tmpString[3]);
							}
						}
					}
				}
			}
			catch (Exception error)
			{
				AddInHelpers.StoreLastError(error, this, "RestoreFormPosition");
			}

		}

		/// <summary>
		/// Builds an environment only when none exists or a reload is forced, and only with an open
		/// database and DelayedVBALoading off. Loading runs asynchronously, and the finished
		/// handler removes its own subscription.
		/// </summary>
		public void LoadVBEEnvironment(bool bForceReload = false)
		{
			if (VBEEnvironment == null || bForceReload)
			{
				if (IsDbConnected() && !DelayedVBALoading)
				{
					LogEvent("Loading VBE Environment...");
					VBEEnvironment = new VBEEnvironment(this);
					VBEEnvironment.LogFileHandler = this.LogFileHandler;
					VBEEnvironment.ReloadEnvironmentTask_Finished += ReloadVBEEnvironmentTask_Finished;
					VBEEnvironment.ReloadEnvironmentAsynchron();
				}
			}
		}
		/// <summary>
		/// Returns true when CurrentDb yields an object and disposes that wrapper right away; a
		/// missing application gives false, and an exception is recorded and also gives false.
		/// </summary>
		public bool IsDbConnected()
        {
            bool bConnected = false;
            try
            {
                if (AccessApplication != null)
                {
                    DAOApi.Database dbX = AccessApplication.CurrentDb();
                    if (dbX != null)
                    {
                        bConnected = true;
                        dbX.Dispose();
                    }
                }

            }
            catch (Exception error)
            {
                AddInHelpers.StoreLastError(error, this, "IsDbConnected");
            }

            return bConnected;

        }

        /// <summary>
        /// Each step fills a value only when it is still empty or null, so calling this again keeps
        /// what is already set. The defaults _addinName, _progId, _addinRegistryKey, _iniFile,
        /// _winIniFile and _logFile come from the statically imported GardaDor class. Errors are
        /// recorded and the remaining steps are skipped.
        /// </summary>
        public void InitSettings()
        {
            try
            {
                if (string.IsNullOrEmpty(this.AddInPath))
                {
                    this.AddInPath = GetAddInPath();
                }

                if (string.IsNullOrEmpty(this.AddInName))
                {
                    this.AddInName = _addinName;
                }

                if (string.IsNullOrEmpty(this.AddInProgId))
                {
                    this.AddInProgId = _progId;
                }
                if (string.IsNullOrEmpty(this.AddInRegistryPath))
                {
                    this.AddInRegistryPath = _addinRegistryKey;
                }

                if (this.ImageList16 == null)
                {
                    ImageList16 = ImageLoader.GetImageList16;
                }

                if (this.ImageList32 == null)
                {
                    ImageList32 = ImageLoader.GetImageList32;
                }
				// Holds the Windows user name, which is added to the settings, window and log file
				// names so each user gets separate files in the shared add-in folder.
				string sMachineName = RoutinesWin32.WindowsUserName;
				if (_iniFileHandler == null)
				{
					// With AddInPath "C:\A", _iniFile "Cfg" and user "bob", this is
					// "C:\A\Cfg_bob.ini" and the fallback below is "C:\A\Cfg.ini". The user file
					// wins, then the shared file, and when neither exists the user file path is
					// passed to Read anyway.
					string sUserIniFile = Routines.AddSlashToPath(this.AddInPath) + _iniFile + "_"+ sMachineName + ".ini";
					string sDefaultIniFile = Routines.AddSlashToPath(this.AddInPath) + _iniFile + ".ini";
					if (File.Exists(sUserIniFile))
					{
						this.IniFileHandler.Read(sUserIniFile);
					}
					else if (File.Exists(sDefaultIniFile))
					{
						this.IniFileHandler.Read(sDefaultIniFile);
					}
					else
					{
						this.IniFileHandler.Read(sUserIniFile);
					}
				}
				if (_winIniFileHandler == null)
				{
					this.WinIniFileHandler.Read(Routines.AddSlashToPath(this.AddInPath) + _winIniFile + "_" + sMachineName + ".ini");
				}
				if (LogFileHandler == null)
				{
					// Opened in append mode with UTF-8; AutoFlush writes each line to the file
					// without an explicit Flush.
					this.LogFileHandler = new StreamWriter(Routines.AddSlashToPath(this.AddInPath) + _logFile + "_" + sMachineName + ".txt", true, Encoding.UTF8);
					LogFileHandler.AutoFlush = true;
				}
			}
            catch (Exception error)
            {
                StoreLastError(error, "InitSettings", LogFileHandler);
            }
        }

        /// <summary>
        /// CreateSubKey opens the HKCU key or creates it when missing, so a true result means the
        /// key now exists; any exception gives false.
        /// </summary>
        public bool CheckDefaultRegistryKey()
        {
            bool bExists = false;
            try
            {
                RegistryKey regChk = Registry.CurrentUser.CreateSubKey(_AddInRegistryPath + this._AddInProgId, RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (regChk != null)
                {
                    bExists = true;
                }
            }
            catch (Exception) { }

            return bExists;
        }
        public void LoadLicense(bool bShowMessage = true)
        {
            
            try
            {
                if (this._isLicensed)
                {
                    return;
                }

                LogEvent("Loading license file...");
                string sLizenzFile = this.AddInLicensePath;
                SDEncryption decode = new SDEncryption();

                if (File.Exists(sLizenzFile))
                {
                    this._LicenseCompanyName = this.LizFileHandler.ReadLine(sLizenzFile, 1).Replace("***", "");
                    string sKey = decode.Decrypt(this.LizFileHandler.ReadLine(sLizenzFile, 2));
                    decode.Decrypt(this.LizFileHandler.ReadLine(sLizenzFile, 3));
                    string sLicensedApps = decode.Decrypt(this.LizFileHandler.ReadLine(sLizenzFile, 4));
                    string sLicenseKey = decode.Decrypt(this.LizFileHandler.ReadLine(sLizenzFile, 5));
                    // Drops the reader so a later LizFileHandler get creates a new one.
                    this.LizFileHandler = null;

                    int iMultiplicator1 = 1;
                    if(RoutinesWin32.OSInfo.IsWindowsServer())
                    {
                        iMultiplicator1 = 2;
                    }

                    int iKeyCheck = DataHandler.CInt(sLicensedApps.Split('.')[0]) * iMultiplicator1 * DataHandler.CInt(sKey);
                    if (DataHandler.CInt(sLicenseKey) == iKeyCheck)
                    {
                        this._LicenseKey = sKey;
                        this._isLicensed = true;
                    }
                }

                else
                {
                    //Demo starten
                    string sKeyIni = "TrailStartDate";
                    // Without a license file, the trial start date is stored encrypted in both the
                    // settings INI and the HKCU key, and both stores must agree.
                    var dtToday = DateTime.Today;


                    string sTrailIni = DataHandler.CString(this._iniFileHandler.GetValue(sKeyIni,""));
                    string sTRailReg = "";

                    
                    // Ensures the HKCU key exists before it is opened for writing below.
                    this.CheckDefaultRegistryKey();
                    var regKey = Registry.CurrentUser.OpenSubKey(this._AddInRegistryPath + this._AddInProgId, true);
                    if (regKey != null)
                    {
                        sTRailReg = DataHandler.CString(regKey.GetValue(sKeyIni,""));
                    }

                    // Neither store has a start date, so this is treated as the first run: today
                    // is written to both stores and the trial starts.
                    if (string.IsNullOrEmpty(sTrailIni) && string.IsNullOrEmpty(sTRailReg))
                    {
                        LogEvent("Generate Demo - " + dtToday.AddDays(30).ToShortDateString());

                        string sCodedValue = decode.Encrypt(dtToday.ToShortDateString());
                        this._iniFileHandler.SetValue(sKeyIni, sCodedValue);
                        regKey.SetValue(sKeyIni, sCodedValue);
                        this._LicenseKey = "DEMO - " + dtToday.AddDays(30).ToShortDateString();
                        this._isLicensed = true;
                    }
                    else //Demo vorhanden, prfen das _iniFileHandler und Register bergeinstimmen
                    {

                        LogEvent("License Dates : (Ini-->"+ sTrailIni+", Registry-->"+ sTRailReg +")");
                        // The encrypted texts must match exactly; a value missing from one store,
                        // or changed in either, leads to the "Licensing failed" branch.
                        if (sTrailIni == sTRailReg)
                        {
                            DateTime dtDemoRunning = DataHandler.CDate(decode.Decrypt(sTrailIni));
                            // Expired only when start plus 30 days is before today, so day 30
                            // after the start still counts and day 31 is the first expired day.
                            if (((DateTime)dtDemoRunning).AddDays(30) < dtToday)
                            {
                                if (bShowMessage)
                                {
                                    if (MessageBox.Show("DEMO License expired !" + Environment.NewLine + "Please contact office@vendor.example" + Environment.NewLine + "Would you like to order a license ?", this._AddInName,
                                    MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Question) == DialogResult.Yes)
                                    {
                                        // The edition text goes into the email body, so the order
                                        // reflects whether this machine runs Windows Server.
                                        string sProductEdition = "Standard Edition";
                                        if (RoutinesWin32.OSInfo.IsWindowsServer())
                                        {
                                            sProductEdition = "Server Edition";
                                        }
                                        SendEmail(this._AddInName, sProductEdition);
                                    }
                                }
                            }
                            else //Demo noch nicht abgelaufen
                            {
                                this._LicenseKey = "DEMO - " + dtDemoRunning.AddDays(30).ToShortDateString();
                                this._isLicensed = true;
                            }
                        }
                        else //Fehler bei Demoberprfung
                        {
                            if (bShowMessage)
                            {
                                if (MessageBox.Show("Licensing failed !" + Environment.NewLine + "Please contact office@vendor.example" + Environment.NewLine + "Would you like to write an email ?", this._AddInName,
                                                MessageBoxButtons.YesNo,
                                                MessageBoxIcon.Question) == DialogResult.Yes)
                                {
                                    this.SendEmail(this._AddInName);
                                }
                            }
                        }
                    }                    
                }

            }
            catch (Exception error)
            {
                // Any exception lands here with a dialog that offers an email containing the error
                // text; _isLicensed keeps the value it had before.
                if (bShowMessage)
                {
                    if (MessageBox.Show("Licensing failed !" + Environment.NewLine + "Please contact office@vendor.example" + Environment.NewLine + "Would you like to write an email ?", this._AddInName,
                                    MessageBoxButtons.YesNo,
                                    MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        string sBody = "Error: " +  ExHandlerFunctions.ExMessage(error, this.ExHandler.ErrorMessagesLevel) +Environment.NewLine;
                        this.SendEmail(this._AddInName, sBody);
                    }
                }
            }

		}

		/// <summary>
		/// Blocking request that returns the trimmed answer text. A message containing "||**||"
		/// runs GetCompletitionMethodComplex on a task behind a wait form; any other message runs
		/// GetCompletitionMethod through a modal frmWaitForm. The German wait text is replaced by a
		/// translation only when a language file is set.
		/// </summary>
		public string GetOpenAICompletitionTask(string sMessage)
		{
			LogEvent("GetOpenAICompletitionTask: " + sMessage);
			msResponse = null;
			string sWaitMessage = "Bitte warten ...";
			if (!string.IsNullOrEmpty(LanguageFile))
			{
				sWaitMessage = this.Translate("OpenAI_WaitMessage", sWaitMessage);
			}

			if (sMessage.Contains("||**||"))
			{
				ZallaFen.frmWaitForm.ShowWaitForm(this._AddInName, sWaitMessage);
				Action<string> myMethod = GetCompletitionMethodComplex;
				Task taskCompletition = Task.Factory.StartNew(() => myMethod(sMessage));
				// Wait blocks the calling thread until the task finishes. msResponse is read only
				// after that, so it belongs to this request. The wait form closes also when the
				// task failed; the error then goes on to the caller.
				try
				{
					taskCompletition.Wait();
				}
				finally
				{
					ZallaFen.frmWaitForm.CloseForm();
				}

			}
			else
			{
				Action<string> myMethod = GetCompletitionMethod;

				// The modal form is given the method and the message and runs the work while it is
				// shown; the using block disposes it once ShowDialog returns.
				using (ZallaFen.frmWaitForm oFrm = new ZallaFen.frmWaitForm(myMethod, sMessage, sWaitMessage, _AddInName))
				{
					oFrm.StartPosition = FormStartPosition.CenterScreen;
					oFrm.ShowDialog();
				}
			}

			// msResponse is reset at the start of each call, so without a client or an answer
			// this returns "".
			if (msResponse != null)
			{
				return msResponse.ToString().Trim();
			}
			else
			{
				return "";
			}
		}

		/// <summary>
		/// With no client, because no API key is set or the add-in is not licensed, msResponse
		/// stays null and the caller returns "".
		/// </summary>
		private void GetCompletitionMethod(string sMessage)
        {
			if(OpenAIClient != null)
			{
				msResponse = OpenAIClient.GetCompletionResult(sMessage);
			}
		}

		/// <summary>
		/// Splits on "||**||" and drops empty pieces: "context||**||question" gives "context",
		/// which is inserted as an earlier answer, and "question", which is sent as the prompt.
		/// Pieces after the second are ignored.
		/// </summary>
		private void GetCompletitionMethodComplex(string sMessage)
		{
			if (OpenAIClient != null)
			{
				string[] infoToSkip = { "||**||" };
				string[] arrtmpMessages = sMessage.Split(infoToSkip, StringSplitOptions.RemoveEmptyEntries);

				// Kept in a local because every OpenAIClient get clears prompts and answers;
				// reading the property again between InsertAnswer and GetCompletionResult would
				// drop the inserted answer.
				var client = OpenAIClient;
				// The engine is changed on the shared cached client, so it stays in effect for
				// later callers of OpenAIClient.
				client.Engine = this.OpenAIDefaultCodeEngine;

				client.InsertAnswer(arrtmpMessages[0]);

				msResponse = client.GetCompletionResult(arrtmpMessages[1]);
			}
		}

		/// <summary>
		/// Opens frmCodeCompletion first so the chunk and finish handlers can find it. The context
		/// comes from the selection, or the whole module when the selection yields none, but only
		/// when bUseCurrentContext is set. A non-empty sOverrideContext always replaces it.
		/// StartMessage is set only when both the context and the prompt prefix are non-empty.
		/// </summary>
		public void GetOpenAICompletitionTaskBackground(string sMessage, object context, ZallaFen.VBE.VBECodeSelection codeSelection, bool bUseCurrentContext = false, string sOverrideContext = "")
		{
			AddInHelpers.ShowForm("frmCodeCompletion", this);


			OpenAIBackgroundTask newTask = new OpenAIBackgroundTask(this);
			newTask.CurrentContext = context;
			newTask.CurrentSelection = codeSelection;
			newTask.UseAlternative = this.UseCodeAlternatives;

			string sContext = "";
			if (bUseCurrentContext && codeSelection != null)
			{
				sContext = AddInHelpers.GetCode_ContextFromSelection(this, codeSelection);
				if (string.IsNullOrEmpty(sContext))
				{
					sContext = NetOfficeHelpers.GetCode_ModuleCode(this, codeSelection.Modulename);
				}
			}

			if(!string.IsNullOrEmpty(sOverrideContext))
			{
				sContext = sOverrideContext;
			}

			if (!string.IsNullOrEmpty(sContext))
			{
				this.LogEvent("VBACodeCompletionContext: " + sContext);

				// The prefix comes from the shared prompt table and is replaced by a translation
				// when a language file is set.
				string sCodeCompletionContext = SDOpenAI.OpenAIHelpers.Prompts["VBACodeCompletionContext"];

				if (!string.IsNullOrEmpty(LanguageFile))
				{
					sCodeCompletionContext = this.Translate("OpenAI_Prompt_complete_context", sCodeCompletionContext);
				}

				if (!string.IsNullOrEmpty(sCodeCompletionContext))
				{
					newTask.StartMessage = sCodeCompletionContext + " " + sContext;
				}
				
			}

			// Streams only when enabled and the task's engine name does not start with "o1";
			// otherwise one finished event delivers the whole answer. In both branches the
			// handlers are attached and the task is added to the list before it starts, so no
			// early event arrives without a task to find.
			if (this.OpenAIStreamResults && !newTask.Client.Engine.StartsWith("o1"))
			{
				// A fresh GUID identifies the stream; the handlers find the task by comparing the
				// event ID with each task's ThreadId.
				string sStreamId = Guid.NewGuid().ToString();

				newTask.UseStreaming = true;
				newTask.Client.OpenAIChunk_Recieved += Client_OpenAIChunk_Recieved;
				newTask.Client.OpenAIStreaming_Finished += Client_OpenAIStreaming_Finished;
				lstOpenAIBackgroundTask.Add(newTask);
				newTask.StartOpenAICompletitionStreamBackground(sMessage, sStreamId);
			}
			else
			{
				newTask.OpenAIBackgroundTask_Finished += newTask_OpenAIBackgroundTask_Finished;
				lstOpenAIBackgroundTask.Add(newTask);
				newTask.StartOpenAICompletitionTaskBackground(sMessage);
			}
		}

		/// <summary>
		/// The first answer becomes Answer and the rest become AlternativeAnswers: three answers
		/// give Answer = [0] and alternatives [1] and [2]. Only the "CodeCompletion" context
		/// updates the open form; other contexts are ignored. Exceptions are logged instead of
		/// thrown because this runs as an event handler.
		/// </summary>
		private void Client_OpenAIStreaming_Finished(object sender, OpenAIStreamingEventArgs e)
		{
			try
			{
				LogEvent("OpenAIBackgroundStream_Finished, StreamId: " + e.ID, false);

				OpenAIBackgroundTask curTask = null;
				// Searches from the end, so the newest task with a matching id is found first.
				for (int i = lstOpenAIBackgroundTask.Count - 1; i >= 0; i--)
				{
					if (lstOpenAIBackgroundTask[i].ThreadId == e.ID)
					{
						curTask = lstOpenAIBackgroundTask[i];
						break;
					}
				}

				if (curTask != null)
				{
					curTask.Answer = e.Processor.Answers[0];
					if (e.Processor.Answers.Count > 1)
					{
						List<string> lstAnswers = new List<string>();
						for(int i = 0; i < e.Processor.Answers.Count; i++)
						{
							if(i > 0)
                            {
								lstAnswers.Add(e.Processor.Answers[i]);
							}
						}
						curTask.AlternativeAnswers = lstAnswers;
					}

					string sContext = DataHandler.CString(curTask.CurrentContext);
					switch (sContext)
					{
						case "CodeCompletion":
							Forms.frmCodeCompletion frmCodeCompletion = null;
							var formX = AddInHelpers.GetOpenForm("frmCodeCompletion");
							if (formX != null)
							{
								frmCodeCompletion = (Forms.frmCodeCompletion)formX;
								frmCodeCompletion.CurrentTask = curTask;
								AddInHelpers.AssigneCodeToCompletionForm(frmCodeCompletion, curTask, this);
								frmCodeCompletion.SetProgressbarVisible(false);
								// The answer has already been assigned; the last recorded client
								// error, if any, is still shown to the user.
								if (curTask.Client.Errors.Count > 0)
								{
									MessageBox.Show(curTask.Client.Errors[curTask.Client.Errors.Count - 1]);
								}
								frmCodeCompletion.SetSwitchCodeButtonVisible();
							}
							break;
						default:
							//nothing
							break;
					}
				}
			}
			catch (Exception error)
			{
				LogEvent("Error on OpenAIBackgroundStream_Finished: " + ExHandlerFunctions.ExMessage(error), true);
			}
		}

		/// <summary>
		/// Appends each streamed chunk to the open completion form and points the form at the task;
		/// nothing happens when the form is closed or the context is not "CodeCompletion".
		/// </summary>
		private void Client_OpenAIChunk_Recieved(object sender, OpenAIStreamingEventArgs e)
		{
			try
			{
				OpenAIBackgroundTask curTask = null;
				for (int i = lstOpenAIBackgroundTask.Count - 1; i >= 0; i--)
				{
					if (lstOpenAIBackgroundTask[i].ThreadId == e.ID)
					{
						curTask = lstOpenAIBackgroundTask[i];
						break;
					}
				}

				if (curTask != null)
				{
					string sContext = DataHandler.CString(curTask.CurrentContext);
					switch (sContext)
					{
						case "CodeCompletion":
							Forms.frmCodeCompletion frmCodeCompletion = null;
							var formX = AddInHelpers.GetOpenForm("frmCodeCompletion");
							if (formX != null)
							{
								frmCodeCompletion = (Forms.frmCodeCompletion)formX;
								AddInHelpers.AddCodeToCompletionForm(frmCodeCompletion, e.Processor.CurrentChunk, this, false);
								frmCodeCompletion.CurrentTask = curTask;
							}
							break;
						default:
							//nothing
							break;
					}
				}
			}
			catch (Exception error)
			{
				LogEvent("Error on Client_OpenAIChunk_Recieved: " + ExHandlerFunctions.ExMessage(error), true);
			}
		}

		/// <summary>
		/// Used when not streaming. A non-empty answer is placed into the completion form; an empty
		/// one hides the progress bar and shows the client's last error, if any.
		/// </summary>
		private void newTask_OpenAIBackgroundTask_Finished(object sender, OpenAIBackgroundTaskEventArgs e)
		{
			try
			{
				LogEvent("OpenAIBackgroundTask_Finished, ThreadId: " + e.ThreadId, false);

				OpenAIBackgroundTask curTask = null;
				for(int i = lstOpenAIBackgroundTask.Count -1; i >= 0; i--)
				{
					if(lstOpenAIBackgroundTask[i].ThreadId == e.ThreadId)
					{
						curTask = lstOpenAIBackgroundTask[i];
						break;
					}
				}

				if(curTask != null)
				{
					string sContext = DataHandler.CString(curTask.CurrentContext);
					LogEvent("Task found: " + curTask.Answer + " - Context: " + sContext, false);
					switch (sContext)
					{
						case "CodeCompletion":
							Forms.frmCodeCompletion frmCodeCompletion = null;
							var formX = AddInHelpers.GetOpenForm("frmCodeCompletion");
							if (formX != null)
							{
								frmCodeCompletion = (Forms.frmCodeCompletion)formX;
								if (!string.IsNullOrEmpty(curTask.Answer))
								{
									AddInHelpers.AssigneCodeToCompletionForm(frmCodeCompletion, curTask, this);
								}
								else
								{
									frmCodeCompletion.SetProgressbarVisible(false);
									if (curTask.Client.Errors.Count > 0)
									{
										MessageBox.Show(curTask.Client.Errors[curTask.Client.Errors.Count - 1]);
									}
								}
								frmCodeCompletion.SetSwitchCodeButtonVisible();
							}
							break;
						default:
							//nothing
							break;
					}
				}
			}
			catch (Exception error)
			{
				LogEvent("Error on OpenAIBackgroundTask_Finished: " + ExHandlerFunctions.ExMessage(error), true);
			}
		}


		/// <summary>
		/// Returns sDefaultText unless the id is non-empty and the language file holds a non-empty
		/// value for it. The file is loaded on the first lookup only when the path exists; while it
		/// is missing, each call retries and gets the default. Errors appear in a dialog and the
		/// default is returned.
		/// </summary>
		public string Translate(string sMessageId, string sDefaultText)
        {
            string sMessage = sDefaultText;
            try
            {
                if (!string.IsNullOrEmpty(sMessageId))
                {
                    if (_languageFileHandler == null)
                    {
                        if(!string.IsNullOrEmpty(LanguageFile) && File.Exists(LanguageFile))
						{
							LogEvent("Initialize language: " + LanguageFile);
							_languageFileHandler = new IniFileHandler();
							_languageFileHandler.Read(LanguageFile);
						}
						
                    }
                    if (_languageFileHandler != null)
                    {
                        string sTmpMessage = DataHandler.CString(_languageFileHandler.GetValue(sMessageId, ""));
                        if (!string.IsNullOrEmpty(sTmpMessage))
                        {
                            sMessage = sTmpMessage;
                        }
                    }
                }
            }
            catch (Exception error)
            {
                this.ShowError(error);
            }

            return sMessage;
        }

        /// <summary>
        /// Looks up "&lt;FormName&gt;_&lt;ControlName&gt;", for example "frmSettings_btnOk", and
        /// changes Text only when the lookup returned something other than the current text.
        /// </summary>
        public void Translate(System.Windows.Forms.Control ctlX)
        {
            string sDefaultText = ctlX.Text;
            string sFormName = ctlX.FindForm().Name;
            string sCtlName = ctlX.Name;

            string sSearchKey = sFormName + "_" + sCtlName;
            string sTranslatedText = this.Translate(sSearchKey, sDefaultText);

            if (sTranslatedText != sDefaultText)
            {
                ctlX.Text = sTranslatedText;
            }
        }

        /// <summary>
        /// Same lookup with the form name given by the caller, for controls whose form name should
        /// not come from FindForm.
        /// </summary>
        public void Translate(System.Windows.Forms.Control ctlX, string sFormName)
        {
            string sDefaultText = ctlX.Text;
            string sCtlName = ctlX.Name;

            string sSearchKey = sFormName + "_" + sCtlName;
            string sTranslatedText = this.Translate(sSearchKey, sDefaultText);

            if (sTranslatedText != sDefaultText)
            {
                ctlX.Text = sTranslatedText;
            }
        }

        

        /// <summary>
        /// When a database is open and the add-in bar is missing, SetupGui runs again; the window
        /// status handler calls this on every activation change.
        /// </summary>
        public void CheckVBEGui()
        {
            try
            {

                LogEvent("Checking VBE GUI...");

                //Schauen ob die VBE Gleich die aktuelle Datenbank ist
                DAOApi.Database dbtmp = AccessApplication.CurrentDb();
                if (null != dbtmp)
                {
                    if (!NetOfficeHelpers.BarExists(this, AddInBarName))
                    {
                        LogEvent("Reloading VBE GUI...");
                        this.SetupGui();
                    }

                    dbtmp.Dispose();
                }
            }
            catch (Exception error)
            {
                StoreLastError(error, "CheckVBEGui", LogFileHandler);
            }
        }

        /// <summary>
        /// Stops any running hooks first so they are not installed twice. Hooks are installed only
        /// when AutomationSecurity is msoAutomationSecurityByUI; otherwise _vbServices stays as
        /// StopVBEServices left it. The two status events are static, so StopVBEServices must
        /// remove these handlers.
        /// </summary>
        public void StartVBEServices()
        {
            try
            {
                if (_vbServices != null)
                {
                    StopVBEServices();
                }

                if (_clsAccessApplication != null && _clsAccessApplication.AutomationSecurity != MsoAutomationSecurity.msoAutomationSecurityByUI)
                {
                    return;
                }

                _vbServices = new VbeNativeServices(this);

                LogEvent("Starting VBE Hooks...");
                _vbServices.HookAllEvents();
                VbeNativeServices.VBEWindowStatusChanged += this.VbeNativeServices_OnVBEWindowStatusChanged;
                VbeNativeServices.VBEModuleStatusChanged += this.VbeNativeServices_VBEModuleStatusChanged;
            }
            catch (Exception error)
            {
                StoreLastError(error, "StartVBEServices", LogFileHandler);
            }
        }

        /// <summary>
        /// Sets the stop flag, unhooks and drops the service object, then removes the static event
        /// handlers; removing a handler that was never added has no effect.
        /// </summary>
        public void StopVBEServices()
        {
            try
            {
                LogEvent("Stopping VBE Hooks...", false);

                _stopVBEServices = true;
                if (_vbServices != null)
                {
                    _vbServices.UnhookAll();
                }

                _vbServices = null;

                VbeNativeServices.VBEWindowStatusChanged -= this.VbeNativeServices_OnVBEWindowStatusChanged;
                VbeNativeServices.VBEModuleStatusChanged -= this.VbeNativeServices_VBEModuleStatusChanged;
            }
            catch (Exception error)
            {
                StoreLastError(error, "StopVBEServices", LogFileHandler);
            }
        }

        /// <summary>
        /// Works only with an open database: it builds the GUI, rebuilds the hotkey list from the
        /// current settings and then subscribes the hotkey handler.
        /// </summary>
        public void SetupGui()
        {
            try
            {
                if (this.IsAccessFilePresent())
                {
                    this.SetupGuiInternal();
                    this.RefillHotKeyList();
                    // Removed first, so calling SetupGui again, as CheckVBEGui does, keeps one
                    // subscription and one key press runs the handler once.
                    HotKeyManager.HotKeyPressed -= this.HotKeyManager_OnHotKeyPressed;
                    HotKeyManager.HotKeyPressed += this.HotKeyManager_OnHotKeyPressed;
                }
            }
            catch (Exception error)
            {
                StoreLastError(error, "SetupGui", LogFileHandler);
            }
            
        } 

        /// <summary>
        /// Same test as IsDbConnected but without the null check on AccessApplication, so a missing
        /// application ends in the catch, where the error is recorded and false is returned.
        /// </summary>
        public bool IsAccessFilePresent()
        {
            bool bOutput = false;

            try
            {
                //Schauen ob die VBE Gleich die aktuelle Datenbank ist
                DAOApi.Database dbtmp = this.AccessApplication.CurrentDb();
                if (null != dbtmp)
                {
                    bOutput = true;
                    dbtmp.Dispose();
                }
            }
            catch(Exception error)
            {
                StoreLastError(error, "IsAccessFilePresent", LogFileHandler);
            }

            return bOutput;
        }
        /// <summary>
        /// Sends the add-in name, version, company, license key and the Office name and version to
        /// AzureDB.WriteLogInformation; a failure is recorded and otherwise ignored.
        /// </summary>
        public void WriteAzureLogInfos()
        {
            try
            {
                string sOffice = "";
                if (this.AccessApplication != null)
                {
                    sOffice = this.AccessApplication.Name + " " + this.AccessApplication.Version;
                }

                AzureDB.WriteLogInformation(this._AddInName, AddInVersion.ToString(), this.LicenseCompanyName, this.LicenseKey, "", sOffice);
            }
            catch (Exception error)
            {
                StoreLastError(error, "WriteLogInfos", LogFileHandler);
            }
        }

        public void SetupToolWindow(string caption, string toolWindowGuid, UserControl toolWindowControl)
        {
            try
            {
                if (null != AccessApplication)
                {
                    LogEvent("Setup VBE SetupToolWindow", false);

                    LogEvent("Setup VBE SetupToolWindow - End");
                }
            }
            catch (Exception error)
            {
                StoreLastError(error, "SetupToolWindow", LogFileHandler);
            }
            
        }

        /// <summary>
        /// Builds a user control with a Scintilla editor prepared for "vba", without wrapping, with
        /// indentation guides and black text on white; the default style colors are set after
        /// Prepare.
        /// </summary>
        public void SetupToolTestWindow()
        {
            try
            {
                if (null != AccessApplication)
                {
                    LogEvent("Setup VBE SetupToolWindow", false);

                    UserControl uc = new UserControl() { Name = "MyNewUserControl" };
                    ScintillaNET.Scintilla sciTestCode = new ScintillaNET.Scintilla();
                    
                    sciTestCode.WrapMode = ScintillaNET.WrapMode.None;
                    sciTestCode.IndentationGuides = ScintillaNET.IndentView.LookBoth;
                    sciTestCode.Name = "codeControl";
                    sciTestCode.Dock = DockStyle.None;
                    ScintillaHelpers.ScintillaHelper.Prepare(sciTestCode, "vba", true);
                    sciTestCode.Styles[ScintillaNET.Style.Default].BackColor = Color.White;
                    sciTestCode.Styles[ScintillaNET.Style.Default].ForeColor = Color.Black;
                    uc.Controls.Add(sciTestCode);
                    LogEvent("Setup VBE SetupToolWindow - End");
                }
            }
            catch (Exception error)
            {
                StoreLastError(error, "SetupToolWindow", LogFileHandler);
            }

        }


        #endregion

        #region SDBase User Functions

        //SDBase menu actions
        private void _barBtn_ClickEvent(CommandBarButton Ctrl, ref bool CancelDefault)
        {
            // Dispatches on the button Tag; main bar and context menu tags share a case. Several
            // cases use the selected code first and, when that is empty, the code around the
            // cursor position.
            try
            {
                VBECodePosition curPosition = null;
                VBECodeSelection curSelection = null;
                string sContext = "";

                LogEvent("Button Click: " + Ctrl.Tag);

                switch (Ctrl.Tag)
                {
                    case "VBE_BarButton_Explain_Code":
                    case "VBE_ContextMenu_BarButton_Explain_Code":
                        curSelection = NetOfficeHelpers.GetCode_Context(this);
                        if (curSelection != null)
                        {
                            sContext = curSelection.Code.Trim();
                        }

                        if (string.IsNullOrEmpty(sContext))
                        {
                            curPosition = NetOfficeHelpers.GetCode_Position(this);
                            if (curPosition != null)
                            {
                                curSelection = NetOfficeHelpers.GetCode_Context(this, curPosition, true);
                            }
                            if (curSelection != null)
                            {
                                sContext = curSelection.Code.Trim();
                            }
                        }

                        // The explain form opens only when some code was found, while the chat
                        // case below opens its form even with empty context.
                        if (!string.IsNullOrEmpty(sContext))
						{
                            AddInHelpers.ShowForm("frmOpenAI_Explain_Code", this, sContext);
                        }
						
                        break;
                    
                    case "VBE_BarButton_SDOpenAI_Chat":
                        curSelection = NetOfficeHelpers.GetCode_Context(this);
                        if (curSelection != null)
                        {
                            sContext = curSelection.Code.Trim();
                        }

                        if (string.IsNullOrEmpty(sContext))
                        {
                            curPosition = NetOfficeHelpers.GetCode_Position(this);
                            if (curPosition != null)
                            {
                                curSelection = NetOfficeHelpers.GetCode_Context(this, curPosition, true);
                            }
                            if (curSelection != null)
                            {
                                sContext = curSelection.Code.Trim();
                            }
                        }

                        AddInHelpers.ShowForm("frmOpenAI", this, sContext);
                        break;

                    case "VBE_BarButton_Complete_Code":
                    case "VBE_ContextMenu_BarButton_Complete_Code":
                        AddInHelpers.StartOpenAIBackgroundProcess(this);
						break;

                    case "VBE_BarButton_Optimize_Code":
                    case "VBE_ContextMenu_BarButton_Optimize_Code":
                        AddInHelpers.StartOpenAIOptimizeBackgroundProcess(this);
                        break;

                    case "VBE_BarButton_AddComments":
                    case "VBE_ContextMenu_BarButton_AddComments":
                        AddInHelpers.StartOpenAIAddCommentsBackgroundProcess(this);
                        break;

                    case "VBE_BarButton_Custom_Prompt":
                    case "VBE_ContextMenu_BarButton_Custom_Prompt":
                        curSelection = NetOfficeHelpers.GetCode_Context(this);
                        if (curSelection != null)
                        {
                            sContext = curSelection.Code.Trim();
                        }

                        if (string.IsNullOrEmpty(sContext))
                        {
                            curPosition = NetOfficeHelpers.GetCode_Position(this);
                            if (curPosition != null)
                            {
                                curSelection = NetOfficeHelpers.GetCode_Context(this, curPosition, true);
                            }
                            if (curSelection != null)
                            {
                                sContext = curSelection.Code.Trim();
                            }
                        }

                        // Joins the prompt and code with ": ", or just a space when the prompt
                        // already ends in a colon: "Refactor" and "Refactor:" both give "Refactor:
                        // <code>". The check uses TrimEnd but the untrimmed text is joined, so
                        // "Refactor: " gives two spaces before the code.
                        var sInsert = AddInHelpers.GetValueFromInputBox("", this);
                        if (!string.IsNullOrEmpty(sInsert))
                        {
                            GetOpenAICompletitionTaskBackground(sInsert + (sInsert.TrimEnd().EndsWith(":") ? " " : ": ") + sContext, "CodeCompletion", curSelection, OpenAI_UseCodeContext);
                        }
                        break;

                    // Needs an active code pane; the module is wrapped by name and shown in the
                    // properties form.
                    case "VBE_BarButton_VBAModule_Inspector":
                        if (AccessApplication.VBE.ActiveCodePane != null)
                        {
                            VBECodeModule curModX = new VBECodeModule(AccessApplication, AccessApplication.VBE.ActiveCodePane.CodeModule.Name);
                            AddInHelpers.ShowForm("frmObjectProperties", this, curModX);                          
                        }
                        break;

                    case "VBE_BarButton_Open_CodeWindow":
                        AddInHelpers.ShowForm("frmCodeCompletion", this, "NoProgressBar");
                        break;

                    case "VBE_BarButton_SDOpenAI_Settings":
                        AddInHelpers.ShowForm("frmSettings", this);
                        break;

                    // Imports three modules read from embedded resources; the second and third get
                    // the disclaimer text added first.
                    case "VBE_BarButton_Import_VBA_Classes":
                        if (this.IsLicensed)
                        {
							List<ParamString> lstModules = new List<ParamString>();

							string sDisclamer = ReadTextFileFromRessource(_DisclaimerFileName);
							
							lstModules.Add(new ParamString("FileName=" + _openAIVBAFileName1 + "|Code=" + ReadTextFileFromRessource(_openAIVBAFileName1)));
							lstModules.Add(new ParamString("FileName=" + _openAIVBAFileName2 + "|Code=" + AddInHelpers.AddDisclaimerInformation(sDisclamer, ReadTextFileFromRessource(_openAIVBAFileName2), this)));
							lstModules.Add(new ParamString("FileName=" + _openAIVBAFileName3 + "|Code=" + AddInHelpers.AddDisclaimerInformation(sDisclamer, ReadTextFileFromRessource(_openAIVBAFileName3), this)));

							AddInHelpers.ImportVBAClasses(this, lstModules);

							// Tries the Scripting reference by name, then by GUID, then by file
							// path; short-circuiting stops at the first success, and the message
							// appears only when all three fail.
							if (!NetOfficeHelpers.CheckReference(this, "Scripting") && !NetOfficeHelpers.AddReference_Guid(this, "420B2830-E718-11CF-893D-00A0C9054228")&& !NetOfficeHelpers.AddReference_Path(this, @"C:\Windows\System32\scrrun.dll"))
							{
								MessageBox.Show("Please Add a Reference to the Microsoft.Scripting.Runtime library !");
							}
						}
                        else
                        {
                            // Without a language file the German message is shown; with one, the
                            // translated English default.
                            if (string.IsNullOrEmpty(LanguageFile))
                            {
                                MessageBox.Show("Bitte hinterlegen Sie zuerst ihre Lizenz in den Einstellungen", this.AddInName);
                            }
                            else
                            {
                                MessageBox.Show(this.Translate("Message_NotLicensed", "Please first enter your license in the settings"), this.AddInName);
                            }                          
                        }
                        break;

                    default:
                        // Any tag without a case shows the button caption as an unknown function.
                        MessageBox.Show("Unknown function: " + Ctrl.Caption);
                        break;
                }
            }
            catch (Exception error)
            {
               StoreLastError(error, "barBtn_ClickEvent: " + Ctrl.Tag, LogFileHandler);
            }
            
        }

        #endregion

        #region SDBase Helper


        /// <summary>
        /// Static helper that passes the registry key and prog id from the statically imported
        /// GardaDor class along with the error.
        /// </summary>
        private static void StoreLastError(Exception throwedException, string Function, StreamWriter logFileHandler=null)
        {
            AddInHelpers.StoreLastError(throwedException, _addinRegistryKey, _progId, Function, logFileHandler);
        }
		#endregion



		#region VBEditorEvents
		/// <summary>
		/// Compares the string form of the pressed key with each configured shortcut in a fixed
		/// order: complete, optimize, copy, explain, chat, code window, paste, comments, custom
		/// prompt. The first match runs and returns, so when two actions share a shortcut only the
		/// earlier one runs. Shortcuts are parsed from the INI on each press.
		/// </summary>
		internal void HotKeyManager_OnHotKeyPressed(object sender, HotKeyEventArgs e)
        {
            try
            {
                HotKey hotkey = new HotKey(e.Key, e.Modifiers);
                LogEvent("HotKeyManager_OnHotKeyPressed, Key: " + hotkey.ToString(), false);
                
				HotKey shortCut = null;
                VBECodePosition curPosition = null;
				VBECodeSelection curSelection = null;
                string sContext = "";

				if (!string.IsNullOrEmpty(this.Shortcut_CompleteCode))
				{
					shortCut = HotKey.Parse(this.Shortcut_CompleteCode);
					if (hotkey.ToString() == shortCut.ToString())
					{
						AddInHelpers.StartOpenAIBackgroundProcess(this);
                        return;
					}
				}

				if (!string.IsNullOrEmpty(this.Shortcut_OptimizeCode))
				{
					shortCut = HotKey.Parse(this.Shortcut_OptimizeCode);
					if (hotkey.ToString() == shortCut.ToString())
					{
						AddInHelpers.StartOpenAIOptimizeBackgroundProcess(this);
						return;
					}
				}

				if (!string.IsNullOrEmpty(this.Shortcut_CopyCode))
				{
					// Copy and paste act only while frmCodeCompletion is open; otherwise the key
					// is consumed and nothing happens.
					shortCut = HotKey.Parse(this.Shortcut_CopyCode);
					if (hotkey.ToString() == shortCut.ToString())
					{
                        Forms.frmCodeCompletion frmCodeCompletion = null;
                        var formX = AddInHelpers.GetOpenForm("frmCodeCompletion");
						if (formX != null)
                        {
                            frmCodeCompletion = (Forms.frmCodeCompletion)formX;
                            frmCodeCompletion.CopyCode();
                        }
						return;
					}
				}

				if (!string.IsNullOrEmpty(this.Shortcut_ExplainCode))
				{
					shortCut = HotKey.Parse(this.Shortcut_ExplainCode);
					if (hotkey.ToString() == shortCut.ToString())
					{
						curSelection = NetOfficeHelpers.GetCode_Context(this);
						if (curSelection != null)
						{
							sContext = curSelection.Code.Trim();
						}

						if (string.IsNullOrEmpty(sContext))
						{
							curPosition = NetOfficeHelpers.GetCode_Position(this);
							if (curPosition != null)
							{
								curSelection = NetOfficeHelpers.GetCode_Context(this, curPosition, true);
							}
							if (curSelection != null)
							{
								sContext = curSelection.Code.Trim();
							}
						}

						if (!string.IsNullOrEmpty(sContext))
						{
							AddInHelpers.ShowForm("frmOpenAI_Explain_Code", this, sContext);
						}
						return;
					}
				}

				if (!string.IsNullOrEmpty(this.Shortcut_OpenAIChat))
				{
					shortCut = HotKey.Parse(this.Shortcut_OpenAIChat);
					if (hotkey.ToString() == shortCut.ToString())
					{
						// Unlike the chat button, the hotkey opens the chat form without passing
						// any code context.
						AddInHelpers.ShowForm("frmOpenAI", this);
						return;
					}
				}

				if (!string.IsNullOrEmpty(this.Shortcut_OpenCodeWindow))
				{
					shortCut = HotKey.Parse(this.Shortcut_OpenCodeWindow);
					if (hotkey.ToString() == shortCut.ToString())
					{
						AddInHelpers.ShowForm("frmCodeCompletion", this, "NoProgressBar");
						return;
					}
				}

				if (!string.IsNullOrEmpty(this.Shortcut_PasteCode))
				{
					shortCut = HotKey.Parse(this.Shortcut_PasteCode);
					if (hotkey.ToString() == shortCut.ToString())
					{
						Forms.frmCodeCompletion frmCodeCompletion = null;
						var formX = AddInHelpers.GetOpenForm("frmCodeCompletion");
						if (formX != null)
						{
							frmCodeCompletion = (Forms.frmCodeCompletion)formX;
							AddInHelpers.ReplaceCode(frmCodeCompletion, this, true);
						}
						return;
					}
				}

				if (!string.IsNullOrEmpty(this.Shortcut_AddComments))
				{
					shortCut = HotKey.Parse(this.Shortcut_AddComments);
					if (hotkey.ToString() == shortCut.ToString())
					{
						AddInHelpers.StartOpenAIAddCommentsBackgroundProcess(this);
						return;
					}
				}

				if (!string.IsNullOrEmpty(this.Shortcut_CustomPrompt))
				{
					shortCut = HotKey.Parse(this.Shortcut_CustomPrompt);
					if (hotkey.ToString() == shortCut.ToString())
					{
						curSelection = NetOfficeHelpers.GetCode_Context(this);
						if (curSelection != null)
						{
							sContext = curSelection.Code.Trim();
						}

						if (string.IsNullOrEmpty(sContext))
						{
							curPosition = NetOfficeHelpers.GetCode_Position(this);
							if (curPosition != null)
							{
								curSelection = NetOfficeHelpers.GetCode_Context(this, curPosition, true);
							}
							if (curSelection != null)
							{
								sContext = curSelection.Code.Trim();
							}
						}

						var sInsert = AddInHelpers.GetValueFromInputBox("", this);
						if (!string.IsNullOrEmpty(sInsert))
						{
							GetOpenAICompletitionTaskBackground(sInsert + (sInsert.TrimEnd().EndsWith(":") ? " " : ": ") + sContext, "CodeCompletion", curSelection, OpenAI_UseCodeContext);
						}
						return;
					}
				}

            }
            catch (Exception error)
            {
                LogEvent("Error on HotKeyManager_OnHotKeyPressed: " + ExHandlerFunctions.ExMessage(error), true);
            }

        }

        /// <summary>
        /// Acts only when the activation state changes: activating registers all hotkeys,
        /// deactivating unregisters them. Both changes then record the new state, load the VBE
        /// environment if none exists, check the GUI and store the bar position in the settings.
        /// </summary>
        internal void VbeNativeServices_OnVBEWindowStatusChanged(object sender, VBEditor.Events.VBEWindowStatusEventArgs e)
        {
            try
            {
                if (_isVBEActive != e.IsActive)
                {
                    if (e.IsActive == true)
                    {
                        AddInHelpers.RegisterAllHotkeys(this);
                        LogEvent("RegisterAllHotkeys");

                        
                    }
                    else
                    {
                        AddInHelpers.UnRegisterAllHotkeys(this);
                        LogEvent("UnRegisterAllHotkeys");
                    }
					_isVBEActive = e.IsActive;

					if (_vbeEnvironment == null)
                    {
						LoadVBEEnvironment();
					}

					CheckVBEGui();

					ParamString barPosition = NetOfficeHelpers.GetCommandBarPosition(this, AccessApplication.VBE.CommandBars[AddInBarName]);
					if (barPosition != null)
					{
						CommandBarPosition = barPosition.String;
					}
                }
            }
            catch (Exception error)
            {
                LogEvent("Error on VbeNativeServices_OnVBEWindowStatusChanged: " + ExHandlerFunctions.ExMessage(error), true);
            }
        }

        /// <summary>
        /// Each reload adds one subscription and each finish removes one, so the handler is
        /// attached again for every module change.
        /// </summary>
        internal void VbeNativeServices_VBEModuleStatusChanged(object sender, VBEditor.Events.VBEModuleStatusEventArgs e)
        {
            try
            {
                if(_vbeEnvironment != null)
                {
					_vbeEnvironment.ReloadSingleModuleTask_Finished += ReloadSingleModuleTask_Finished;
					_vbeEnvironment.ReloadSingleModule(e.ModuleName);
				}
            }
            catch (Exception error)
            {
                LogEvent("Error on VbeNativeServices_VBEModuleStatusChanged: " + ExHandlerFunctions.ExMessage(error), true);
            }
        }

		#endregion

		#region HotKeyFunctions

		/// <summary>
		/// Clears and rebuilds the list from the current shortcut settings, skipping empty ones.
		/// The ButtonTag links an entry to its bar button; copy and paste have no button and get no
		/// tag. A parse error stops the rebuild and is logged.
		/// </summary>
		public void RefillHotKeyList()
        {
            try
            {
                this._lstHotKeys.Clear();

				HotKey shortCut = null;

				if (!string.IsNullOrEmpty(this.Shortcut_CompleteCode))
				{
					shortCut = HotKey.Parse(this.Shortcut_CompleteCode);
					shortCut.ButtonTag = "VBE_BarButton_Complete_Code";
                    _lstHotKeys.Add(shortCut);
				}
				if (!string.IsNullOrEmpty(this.Shortcut_OptimizeCode))
				{
					shortCut = HotKey.Parse(this.Shortcut_OptimizeCode);
					shortCut.ButtonTag = "VBE_BarButton_Optimize_Code";
					_lstHotKeys.Add(shortCut);
				}
				if (!string.IsNullOrEmpty(this.Shortcut_ExplainCode))
				{
					shortCut = HotKey.Parse(this.Shortcut_ExplainCode);
					shortCut.ButtonTag = "VBE_BarButton_Explain_Code";
					_lstHotKeys.Add(shortCut);
				}

				if (!string.IsNullOrEmpty(this.Shortcut_OpenAIChat))
				{
					shortCut = HotKey.Parse(this.Shortcut_OpenAIChat);
					shortCut.ButtonTag = "VBE_BarButton_SDOpenAI_Chat";
					_lstHotKeys.Add(shortCut);
				}

				if (!string.IsNullOrEmpty(this.Shortcut_OpenCodeWindow))
				{
					shortCut = HotKey.Parse(this.Shortcut_OpenCodeWindow);
					shortCut.ButtonTag = "VBE_BarButton_Open_CodeWindow";
					_lstHotKeys.Add(shortCut);
				}

				if (!string.IsNullOrEmpty(this.Shortcut_AddComments))
				{
					shortCut = HotKey.Parse(this.Shortcut_AddComments);
					shortCut.ButtonTag = "VBE_BarButton_AddComments";
					_lstHotKeys.Add(shortCut);
				}

				if (!string.IsNullOrEmpty(this.Shortcut_CustomPrompt))
				{
					shortCut = HotKey.Parse(this.Shortcut_CustomPrompt);
					shortCut.ButtonTag = "VBE_BarButton_Custom_Prompt";
					_lstHotKeys.Add(shortCut);
				}

				if (!string.IsNullOrEmpty(this.Shortcut_CopyCode))
				{
					shortCut = HotKey.Parse(this.Shortcut_CopyCode);
					_lstHotKeys.Add(shortCut);
				}

				if (!string.IsNullOrEmpty(this.Shortcut_PasteCode))
				{
					shortCut = HotKey.Parse(this.Shortcut_PasteCode);
					_lstHotKeys.Add(shortCut);
				}

			}
			catch (Exception error)
            {
                LogEvent("Error on RefillHotKeyList: " + ExHandlerFunctions.ExMessage(error), true);
            }
        }


		#endregion

		#region VBEEnvironment

		/// <summary>
		/// Removes its subscription from the current environment so a later forced reload, which
		/// subscribes again, fires it only once.
		/// </summary>
		public void ReloadVBEEnvironmentTask_Finished(object sender, EventArgs e)
		{
			try
			{
				VBEEnvironment.ReloadEnvironmentTask_Finished -= ReloadVBEEnvironmentTask_Finished;
				LogEvent("Reload VBE Environment Finished");
			}
			catch (Exception error)
			{
				AddInHelpers.StoreLastError(error, this, "ReloadVBEEnvironmentTask_Finished");
			}
		}

		/// <summary>
		/// Reads the module name from the sending environment and removes the one subscription
		/// added for this reload.
		/// </summary>
		private void ReloadSingleModuleTask_Finished(object sender, EventArgs e)
		{
			try
			{
				VBEEnvironment oVBEEnv = (VBEEnvironment)sender;
				_vbeEnvironment.ReloadSingleModuleTask_Finished -= ReloadSingleModuleTask_Finished;
				LogEvent("Reload VBE Single Module Finished: " + oVBEEnv.LastLoadedModule);
			}
			catch (Exception error)
			{
				AddInHelpers.StoreLastError(error, this, "ReloadSingleModuleTask_Finished");
			}
		}

		#endregion

		/// <summary>
		/// Wraps the main window handle of the current process in a NativeWindow so the host window
		/// owns the modal dialog. ReleaseHandle detaches the wrapper afterwards without destroying
		/// the window.
		/// </summary>
		public static DialogResult ShowDialog(Form dialog)
		{
			NativeWindow ownerNativeWindow = new NativeWindow();
			ownerNativeWindow.AssignHandle(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle);
			DialogResult result = dialog.ShowDialog(ownerNativeWindow);
			ownerNativeWindow.ReleaseHandle();
			return result;
		}

        public static String GetAddInPath()
        {
            String sPath = "";

            System.Reflection.Assembly a = System.Reflection.Assembly.GetExecutingAssembly();
            Uri uri = new Uri(a.CodeBase);

            sPath = Path.GetDirectoryName(uri.LocalPath);

            return sPath;

        }
	}
}
