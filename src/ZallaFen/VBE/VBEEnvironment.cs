/*
 * Loads the VBA modules of the open Access project into a dictionary of VBECodeModule objects
 * keyed by module name, and flattens their procedures into a DataTable with module name, procedure
 * name and a public flag. A full reload runs on a BackgroundWorker, on a dedicated background
 * thread or synchronously. Each way clears the cached state, then FillMethodBackground builds a
 * fresh dictionary, publishes it, rebuilds the table and raises ReloadEnvironmentTask_Finished.
 * ReloadSingleModule replaces one module's entry and its table rows on a background thread.
 * IsLoaded is false from the start of any reload until its fill step completes, and lookups return
 * null meanwhile.
 */
using NetOffice.AccessApi;
using GardaDor;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.ComponentModel;
using System.IO;


namespace ZallaFen.VBE
{
    /// <summary>
    /// Loads and caches the VBA modules of the current Access project
    /// </summary>
    public class VBEEnvironment
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public VBEEnvironment(Setting settings)
        {
            this._clsSettings = settings;
            // The Access application is read from the settings once, here, and the same reference
            // is used for every later reload.
            _accessApplication = _clsSettings.AccessApplication;
        }

        #region "Properties"
        /// <summary>
        /// Is initialized and loaded
        /// </summary>
        public bool IsLoaded
        {
            // False after construction and from the start of every full or single-module reload
            // until its fill step sets it; also stays false if a full reload fails or is stopped.
            get { return _isLoaded; }
        }

        /// <summary>
        /// Logfilehandler
        /// </summary>
        public StreamWriter LogFileHandler
        {
            get { return _logFileHandler; }
            set { _logFileHandler = value; }
        }

        /// <summary>
        /// Gets the dictionary with all modules from VBE environment
        /// </summary>
        public Dictionary<string, VBECodeModule> Modules
        {
            // Null before the first load, during a full reload and after Dispose, so callers must
            // check for null before iterating.
            get { return _dicModules; }
        }

        /// <summary>
        /// Gets the full mapping table
        /// </summary>
        public DataTable MappingTable
        {
            // Holds one row per procedure of every loaded module, with the columns built by
            // GetDefaultTable; it is null while a full reload runs.
            get { return _dtModules; }
        }

        /// <summary>
        /// Name of last loaded Module
        /// </summary>
        public string LastLoadedModule
        {
            // Set only by a finished single-module reload, so it stays empty after full reloads
            // alone.
            get { return _sLastLoadedModule; }
        }

        #endregion

        #region "Public Methods"
        /// <summary>
        /// Reload environment asynchron
        /// </summary>
        public void ReloadEnvironmentAsynchron()
        {
            // The loaded flag and both caches are cleared before the worker starts, so callers see
            // an unloaded environment instead of stale data while it runs.
            _isLoaded = false;
            _dicModules = null;
            _dtModules = null;

            backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork +=
                    new DoWorkEventHandler(FillMethodBackgroundWorker);

            backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Reload environment thread based
        /// </summary>
        public void ReloadEnvironmentThread()
        {
            _isLoaded = false;
            _dicModules = null;
            _dtModules = null;

            // The new thread is stored in the field so that FillMethodBackground can recognise it
            // in its finally block; a second call overwrites the field.
            thread = new System.Threading.Thread(FillMethodBackground);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Reload environment
        /// </summary>
        public void ReloadEnvironment()
        {
            _isLoaded = false;
            _dicModules = null;
            _dtModules = null;

            // Runs the whole load on the caller's thread, so it blocks until every module has been
            // read and the finished event has been raised.
            FillMethodBackground();
        }

        /// <summary>
        /// Rebuild the table with meta data (ProcTable)
        /// </summary>
        public void RebuildProcTable()
        {
                LogEvent("Rebuild ProcTable...", false);
                // A new empty table replaces the old one before any rows are added, so a call
                // always yields only the current procedures.
                _dtModules = this.GetDefaultTable();
            try
            {
                if (_dicModules != null)
                {
                    foreach (KeyValuePair<string, VBECodeModule> item in _dicModules)
                    {
                        List<VBECodeProcedure> lstProcedures = item.Value.Procedures;
                        for (int i = 0; i < lstProcedures.Count; i++)
                        {
                            // Row values follow the column order of GetDefaultTable; the flag is
                            // true only for ma_Public, so ma_Unknown counts as not public.
                            _dtModules.Rows.Add(new object[] { item.Value.ModuleName,
                                lstProcedures[i].ProcName, 
                                        lstProcedures[i].Accessibility == ZallaFen.MemberAccessibility.ma_Public});
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                LogEvent("Error in RebuildProcTable (" + ExHandlerFunctions.ExMessage(exc, true) + ")", false);
            }
            LogEvent("Rebuild ProcTable - End...", false);
        }

        /// <summary>
        /// Dispose environment
        /// </summary>
        public void Dispose()
        {
            _logFileHandler = null;
            _dtModules = null;
            _dicModules = null;
            _accessApplication = null;

            // Detaching the handlers lets this object and its subscribers be released; Dispose
            // itself does not stop a load that is still running.
            UnsubscribeEvents();
        }
        /// <summary>
        /// Unsubscribe events. Needed for releasing of resources
        /// </summary>        
        public void UnsubscribeEvents()
        {
            this.ReloadEnvironmentTask_Finished = null;
            this.ReloadSingleModuleTask_Finished = null;
        }

        /// <summary>
        /// Rebuild the table with meta data (ProcTable) for single module only
        /// </summary>
        /// <param name="sModuleName">Name of the single module</param>
        private void RebuildSingleModuleProcTable(string sModuleName)
        {
            if (_dtModules != null)
            {
                LogEvent("Rebuild Single Module ProcTable...", false);
                try
                {
                    // Delete rows of single module
                    string sFilterValue = (sModuleName ?? "").Replace("'", "''");
                    DataRow[] drCol = _dtModules.Select("ModuleName = '" + sFilterValue + "'");
                    foreach (DataRow dr in drCol)
                    {
                        dr.Delete();
                    }

                    {
                        VBECodeModule item = null;
                        {
                            // If the module could not be reloaded it is not in the dictionary, so
                            // its old rows are removed and none are added back.
                            if (_dicModules.TryGetValue(sModuleName, out item))
                            {
                                List<VBECodeProcedure> lstProcedures = item.Procedures;
                                for (int i = 0; i < lstProcedures.Count; i++)
                                {
                                    _dtModules.Rows.Add(new object[] { item.ModuleName,
                                        lstProcedures[i].ProcName, 
                                        lstProcedures[i].Accessibility == ZallaFen.MemberAccessibility.ma_Public});
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    LogEvent("Error in RebuildSingleModuleProcTable (" + ExHandlerFunctions.ExMessage(exc, true) + ")", false);
                }
                LogEvent("Rebuild Single Module ProcTable - End...", false);
            }
        }
        #endregion

        #region "Private methods"

        /// <summary>
        /// Log an event
        /// </summary>
        /// <param name="sEventMessage">Message of Event</param>
        private void LogEvent(string sEventMessage, bool bAddEndLine = true)
        {
            // Writes only when logging is enabled in the settings and a writer has been assigned;
            // otherwise the message is dropped.
            if (_clsSettings.EnableLogging && _logFileHandler != null)
            {
                // Each line gets the local time appended; all calls in this class pass false, so
                // no separator line is written.
                _logFileHandler.WriteLine(sEventMessage + " (" + DateTime.Now.ToString() + ")");
                if (bAddEndLine)
                {
                    _logFileHandler.WriteLine("------------------------------------");
                }
            }
        }

        /// <summary>
        /// Default Mapping Table
        /// </summary>
        /// <returns></returns>
        private DataTable GetDefaultTable()
        {
            // The three columns ModuleName, ProcedureName and IsPublic are the layout that both
            // rebuild methods fill row by row.
            DataTable dt = new DataTable("VBEProcedures");

            DataColumn column = new DataColumn("ModuleName",
               System.Type.GetType("System.String"));
            dt.Columns.Add(column);

            column = new DataColumn("ProcedureName",
                System.Type.GetType("System.String"));
            dt.Columns.Add(column);

            column = new DataColumn("IsPublic",
                System.Type.GetType("System.Boolean"));
            dt.Columns.Add(column);

            return dt;
        }

        /// <summary>
        /// Fill method for thread
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FillMethodBackgroundWorker(object sender, DoWorkEventArgs e)
        {
            // Runs on the BackgroundWorker's pool thread, so the finished event is raised on that
            // thread too.
            FillMethodBackground();
        }

        private System.Threading.Thread thread;
        private BackgroundWorker backgroundWorker;
        /// <summary>
        /// Fill method
        /// </summary>
        private void FillMethodBackground()
        {
            try
            {
                _dtModules = this.GetDefaultTable();
                // Modules go into a local dictionary first, so readers of Modules never see a
                // half-filled collection; it is published only after the loop.
                Dictionary<string, VBECodeModule> dTmpModules = new Dictionary<string, VBECodeModule>();

                CurrentProject currentProject = _accessApplication.CurrentProject;
                AllModules allModules = currentProject.AllModules;
                foreach (AccessObject obj in allModules)
                {
                    // The stop flag is checked before each module, so a stop request ends the loop
                    // after the module being read at that moment.
                    if (_clsSettings.StopVBEService)
                    {
                        break;
                    }

                    // A module that fails to load yields null, is logged by GetModule and is
                    // skipped, so one bad module does not stop the rest.
                    VBECodeModule curModule = GetModule(obj.Name);
                    if (curModule != null)
                    {
                        dTmpModules.Add(obj.Name, curModule);
                        LogEvent("module " + obj.Name + " loaded", false);
                    }
                }

                allModules.Dispose();
                currentProject.Dispose();

                // When stopped, nothing is published: Modules stays null, IsLoaded stays false and
                // no finished event is raised.
                if (!_clsSettings.StopVBEService)
                {
                    _dicModules = dTmpModules;

                    // Runs after the new dictionary is assigned, because RebuildProcTable reads
                    // _dicModules.
                    RebuildProcTable();
                    _isLoaded = true;
                    EventArgs e = new EventArgs();
                    this.OnReloadEnvironmentTask_Finished(e);
                }

            }
            catch (Exception exc)
            {
                // A failure anywhere in the load leaves the environment unloaded; the error is
                // logged and no event is raised.
                LogEvent("Error in Filling VBE Environment  (" + ExHandlerFunctions.ExMessage(exc, true) + ")", false);
            }
            finally
            {
                // Only the load thread itself ends here; a load thread of another call runs on.
                if (thread == System.Threading.Thread.CurrentThread)
                {
                    thread = null;
                    // Reached only on the dedicated reload thread; the worker and synchronous
                    // paths skip this block.
                    System.Threading.Thread.CurrentThread.Abort();
                }
            }
        }

        /// <summary>
        /// Get module for module name
        /// </summary>
        /// <param name="moduleName">Name of module</param>
        /// <returns>VBECodeModule object</returns>
        private VBECodeModule GetModule(string moduleName)
        {
            VBECodeModule module = null;
            try
            {
                // Building the VBECodeModule reads the module from the Access application; any
                // exception it throws is caught below.
                module = new VBECodeModule(_accessApplication, moduleName);
            }
            catch (Exception exc)
            {
                LogEvent("Error in loading module: " + moduleName + " (" + ExHandlerFunctions.ExMessage(exc, true) + ")", false);
            }
            return module;
        }
        #endregion

        #region TaskFinished-Event
        // Using the EventHandler delegate.
        public event System.EventHandler<System.EventArgs> ReloadEnvironmentTask_Finished;

        protected virtual void OnReloadEnvironmentTask_Finished(EventArgs e)
        {
            // Copy to a temporary variable to be thread-safe.
            EventHandler<EventArgs> TaskFinished = ReloadEnvironmentTask_Finished;
            // Handlers run on whichever thread performed the load, not necessarily the thread that
            // started it.
            if (TaskFinished != null)
                TaskFinished(this, e);
        }

        public event EventHandler<EventArgs> ReloadSingleModuleTask_Finished;

        /// <summary>
        /// Reload Single Module asynchron
        /// </summary>
        /// <param name="sModuleName"></param>
        public void ReloadSingleModule(string sModuleName)
        {
            // Nothing happens unless the environment is loaded, so a call made while any reload is
            // running is ignored.
            if (this._isLoaded)
            {
                // Mark Environment as dirty, until reload has been finished
                this._isLoaded = false;

                if (_dicModules != null)
                {
                   if (_dicModules.ContainsKey(sModuleName))
                    {
                        // The stale entry is removed at once, so GetModuleByName returns null for
                        // this module until the reload finishes.
                        _dicModules.Remove(sModuleName);
                    }
                }
                // The name is handed to the thread through this shared field, which is cleared
                // again once the reload has finished.
                _msReloadableModuleName = sModuleName;

                Thread pThread = new Thread(FillSingleMethodBackground);
                pThread.IsBackground = true;
                pThread.Start();
            }
        }
        private string _msReloadableModuleName = "";
        private string _sLastLoadedModule = "";

        private void FillSingleMethodBackground()
        {
            // With an empty name nothing is reloaded, IsLoaded stays false and no finished event
            // is raised.
            if (!String.IsNullOrEmpty(_msReloadableModuleName))
            {
                // A module that fails to load (e.g. one that was removed) is logged and left out.
                VBECodeModule clsModule = GetModule(_msReloadableModuleName);
                if (clsModule != null)
                    _dicModules.Add(_msReloadableModuleName, clsModule);

                // Runs after the dictionary update, since the rebuild reads the module's
                // procedures from _dicModules.
                RebuildSingleModuleProcTable(_msReloadableModuleName);

                // The environment counts as loaded again before the name field is cleared and the
                // finished event fires.
                this._isLoaded = true;

                _sLastLoadedModule = _msReloadableModuleName;
                _msReloadableModuleName = "";

                EventArgs e = new EventArgs();
                this.OnReloadSingleModuleTask_Finished(e);
            }
        }

        protected virtual void OnReloadSingleModuleTask_Finished(EventArgs e)
        {
            // Copy to a temporary variable to be thread-safe.
            EventHandler<EventArgs> TaskFinished = ReloadSingleModuleTask_Finished;
            if (TaskFinished != null)
                TaskFinished(this, e);
        }

        #endregion
        #region "Private Fields"
        private NetOffice.AccessApi.Application _accessApplication;
        private Dictionary<string, VBECodeModule> _dicModules;
        private DataTable _dtModules;
        private bool _isLoaded;
        private StreamWriter _logFileHandler;
        private Setting _clsSettings;
        #endregion

        #region "Module access"

        public VBECodeModule GetModuleByName(string moduleName)
        {
            VBECodeModule module = null;
            // Returns null while a reload is running, when nothing is loaded, or when the name is
            // not a key in the dictionary.
            if (_isLoaded && _dicModules != null)
            {
                _dicModules.TryGetValue(moduleName, out module);
            }
            return module;
        }

        public void SetObjectState(string moduleName, ObjectState state)
        {
            // Goes through GetModuleByName, so the state is silently not set while a reload runs
            // or when the module is unknown.
            VBECodeModule module = this.GetModuleByName(moduleName);
            if (module != null)
                module.ObjectState = state;
        }

        public void SetModifiedDate(string moduleName, DateTime modified)
        {
            // Same lookup rule as SetObjectState: an unknown module, or one looked up during a
            // reload, is skipped without error.
            VBECodeModule module = this.GetModuleByName(moduleName);
            if (module != null)
                module.ModifiedDate = modified;
        }
        #endregion

    }
}
