/*
 * Runs PowerShell scripts that are embedded as resources in the executing assembly. ExecuteScript
 * writes the .ps1 module files from resources into a module directory when one is missing,
 * prepends import-module lines to the script text, and passes the inputs through the ExecData
 * hashtable together with Logger and Out objects whose methods fill the scriptLog and scriptResult
 * variables. After the run, scriptResult becomes the script's Result and scriptLog is copied to
 * the application log. An optional session object with a Disconnect method is placed in the
 * runspace, and disposal disconnects it before freeing the underlying runspace.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Management.Automation;
using Elratix.APSCommon.PowerShellUtils;
using Elratix.Lync.Common.Interfaces;
using System.IO;
using System.Reflection;
using System.Text;

namespace Elratix.Lync.Common.PowerShell
{
    sealed class LyncPowerShellRunspace : IDisposable, IPowerShellRunspace
    {
        #region Private Properties

        private bool disposed = false;

        /// <summary>
        /// Parameterless construction keeps this default; the other constructor overwrites it with
        /// the caller's path, used as given without the null-or-empty fallback that UpdateModules
        /// applies.
        /// </summary>
        private readonly string moduleFileDirectory = ModuleFileDefaultDirectory;

        /// <summary>
        /// Each instance owns its own runspace; Dispose frees it after closing the session.
        /// </summary>
        private PowerShellRunspace psRunspace = new PowerShellRunspace(Logger.Instance);
        /// <summary>
        /// Example: module LyncUtils maps to resource
        /// Elratix.Lync.Common.Scripts.Modules.LyncUtils.ps1, and script Lync.ConfigureUser maps to
        /// Elratix.Lync.Common.Scripts.Lync.ConfigureUser.ps1.
        /// </summary>
        private static readonly string ModuleFullNamePattern = "Elratix.Lync.Common.Scripts.Modules.{0}.ps1";
        private static readonly string ScriptFullNamePattern = "Elratix.Lync.Common.Scripts.{0}.ps1";
        /// <summary>
        /// A Scripts folder under the application base directory, e.g. a base of C:\app\ gives
        /// C:\app\Scripts.
        /// </summary>
        private static readonly string ModuleFileDefaultDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripts");
        /// <summary>
        /// Added to every script's import list, so each run imports at least LyncUtils.
        /// </summary>
        private static readonly string[] ObligatoryModules = { PSModuleNames.LyncUtils };
        /// <summary>
        /// UpdateModules writes exactly these three files, whichever module was missing.
        /// </summary>
        private static readonly string[] AllLyncUtilModules = { PSModuleNames.LyncConst, PSModuleNames.LyncADUtils, PSModuleNames.LyncUtils };

        /// <summary>
        /// Static, so writing of module files is serialized across all instances and threads.
        /// </summary>
        private static readonly object SyncRoot = new object();

        #endregion

        public LyncPowerShellRunspace()
        {
            EnsureModuleDirectoryExist(moduleFileDirectory);
        }

        /// <summary>
        /// A null connectionInfo skips session creation, which leaves no $session for CloseSession
        /// to disconnect.
        /// </summary>
        public LyncPowerShellRunspace(LyncPowerShellConnectionInfo connectionInfo, string modulePath)
        {
            if (connectionInfo != null)
                CreateSession(connectionInfo);

            moduleFileDirectory = modulePath;
            EnsureModuleDirectoryExist(moduleFileDirectory);
        }

        /// <summary>
        /// Overwrites the three module files with the embedded resource text; a null or empty path
        /// falls back to the default Scripts folder.
        /// </summary>
        public static void UpdateModules(string modulePath)
        {
            if (String.IsNullOrEmpty(modulePath))
                modulePath = ModuleFileDefaultDirectory;

            lock (SyncRoot)
            {
                EnsureModuleDirectoryExist(modulePath);

                foreach (string moduleName in AllLyncUtilModules)
                {
                    string moduleFileName = GetModuleFileName(modulePath, moduleName);
                    File.WriteAllText(moduleFileName, ReadModuleContent(moduleName));
                }
            }
        }

        /// <summary>
        /// Runs powershell script
        /// </summary>
        public static ArrayList ExecuteScript(LyncPowerShellConnectionInfo connectionInfo, string scriptName, Dictionary<string, object> input, params string[] importModules)
        {
            // The runspace uses the default module folder; leaving the using block disconnects the
            // session only after Result has been read.
            var script = new Script(scriptName, input);
            script.ImportModules.AddRange(importModules);

            using (var runspace = new LyncPowerShellRunspace(connectionInfo, ModuleFileDefaultDirectory))
            {
                runspace.ExecuteScript(script);
                return script.Result;
            }
        }

        public void ExecuteScript(IScript script)
        {
            Logger.Instance.Info("\"<<<<<<<  Starting script {0}     >>>>>\"", script.ScriptName);

            // append obligatory modules
            if (ObligatoryModules != null)
            {
                foreach (var module in ObligatoryModules)
                {
                    // The Contains check avoids a second LyncUtils entry and so a duplicate
                    // import-module line; the script's own list is changed in place.
                    if (!script.ImportModules.Contains(module))
                        script.ImportModules.Add(module);
                }
            }

            StringCollection moduleFileNames = new StringCollection();

            foreach (string moduleName in script.ImportModules)
            {
                string moduleFileName = GetModuleFileName(moduleName);

                moduleFileNames.Add(moduleFileName);

                // Any missing file triggers a rewrite of all three known modules, not only the
                // missing one.
                if (!File.Exists(moduleFileName))
                    UpdateModules(moduleFileDirectory);
            }

            // Create the logger object
            PSObject logger = new PSObject();
            // Info appends a line prefixed with the current time in brackets to $scriptLog;
            // redirecting to $null drops the index that Add returns so it does not become pipeline
            // output.
            var loggerInfoMethod = new PSScriptMethod("Info", ScriptBlock.Create("$scriptLog.Add(\"[\" + [System.DateTime]::Now.ToString('MM\\/dd\\/yyyy hh:mm:ss.fff') + \"]$Args\") > $null"));
            logger.Methods.Add(loggerInfoMethod);
            // Dictionary.Add throws when the key is already present, so one IScript instance can
            // go through ExecuteScript only once; a second call fails here.
            script.RunspaceInput.Add(PSParamNames.Logger, logger);

            PSObject output = new PSObject();
            // Out.Return(a, b) adds a and b as separate items to $scriptResult, which becomes
            // script.Result.
            var returnMethod = new PSScriptMethod("Return", ScriptBlock.Create("foreach($arg in $Args) { $scriptResult.Add($arg) > $null }"));
            output.Methods.Add(returnMethod);
            script.RunspaceInput.Add(PSParamNames.Out, output);

            // Fresh variables on each call keep the results and log lines of an earlier script in
            // this runspace out of the next one.
            psRunspace.SetVariable(PSParamNames.ScriptResult, new ArrayList());
            psRunspace.SetVariable(PSParamNames.ScriptLog, new StringCollection());
            // The Hashtable copy matches keys ignoring case; inputs whose keys differ only in case
            // make this constructor throw ArgumentException.
            psRunspace.SetVariable(PSParamNames.ExecData, new Hashtable(script.RunspaceInput, StringComparer.InvariantCultureIgnoreCase));

            // Runs before the try block, so an unknown script name escapes as ArgumentException
            // rather than RunspaceException and skips the log dump.
            string psScript = ReadScriptContent(script.ScriptName);

            // add import-module addmitional lines in the script
            if (moduleFileNames.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var moduleFileName in moduleFileNames)
                    sb.AppendLine(string.Format("import-module '{0}'", moduleFileName.Replace("'", "''")));
                sb.Append(psScript);
                psScript = sb.ToString();
            }

            try
            {
                psRunspace.ExecuteScript(psScript);
                object psResult = psRunspace.GetVariable(PSParamNames.ScriptResult);

                // A script that left something other than an ArrayList in $scriptResult fails
                // here; the catch below logs that exception and wraps it in RunspaceException.
                if (psResult is ArrayList)
                {
                    Logger.Instance.Info("\"<<<<<<< Script {0} has been finished >>>>\"", script.ScriptName);
                    script.Result = (ArrayList)psResult;
                }
                else
                    throw new Exception(string.Format("Script '{0}'; Unexpected result: {1}", script.ScriptName, psResult));
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("PS script error:", ex);
                throw new RunspaceException(ex);
            }
            finally
            {
                // Runs on success and failure, so the script's own log lines reach the application
                // log even when the script throws.
                StringCollection scriptLog = psRunspace.GetVariable(PSParamNames.ScriptLog) as StringCollection;

                if (scriptLog != null && scriptLog.Count > 0)
                {
                    Logger.Instance.Info("Script {0} Log:", script.ScriptName);

                    foreach (string line in scriptLog)
                        Logger.Instance.Info("\t:" + line);
                }
                else
                    Logger.Instance.Info("Log of script {0} is empty.", script.ScriptName);
            }
        }

        /// <summary>
        /// The session object holds the server and credentials with _session empty; Disconnect does
        /// nothing until something assigns _session.
        /// </summary>
        public void CreateSession(LyncPowerShellConnectionInfo connectionInfo)
        {
            if (connectionInfo == null)
                throw new ArgumentNullException("connectionInfo");

            var session = new PSObject();
            session.Properties.Add(new PSNoteProperty("_session", null));
            session.Properties.Add(new PSNoteProperty("_server", connectionInfo.Server));
            session.Properties.Add(new PSNoteProperty("_login", connectionInfo.Login));
            session.Properties.Add(new PSNoteProperty("_password", connectionInfo.Password));
            session.Properties.Add(new PSNoteProperty("_isLocal", false));
            // RemoveImportedModules removes each name listed here and then empties the list.
            session.Properties.Add(new PSNoteProperty("_importedModules", new System.Collections.Generic.List<string>()));

            session.Methods.Add(new PSScriptMethod("RemoveImportedModules", ScriptBlock.Create
            (@"if($this._importedModules) {
					foreach ($moduleName in $this._importedModules) {
						Remove-Module $moduleName -ErrorAction SilentlyContinue
					}

					$this._importedModules.Clear();
				}")));

            session.Methods.Add(new PSScriptMethod("Disconnect", ScriptBlock.Create(
                @"if($this._session) {
					$this.RemoveImportedModules()
					Remove-PSSession $this._session -ErrorAction SilentlyContinue
					$this._session = $null
				}")));

            psRunspace.SetVariable(PSParamNames.Session, session);
        }

        public void CloseSession()
        {
            Logger.Instance.Info("Closing lync session...");
            // With Session set to session, the text run is if ($session) { $session.Disconnect()
            // }; the doubled braces are format escapes.
            psRunspace.ExecuteScript(string.Format("if (${0}) {{ ${0}.Disconnect() }}", PSParamNames.Session));
        }

        private static string GetModuleFileName(string moduleFileDirectory, string moduleName)
        {
            // Example: directory C:\app\Scripts and LyncUtils give C:\app\Scripts/LyncUtils.ps1.
            return string.Format("{0}/{1}.ps1", moduleFileDirectory, moduleName);
        }

        private static string ReadScriptContent(string scriptName)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format(ScriptFullNamePattern, scriptName)))
            {
                if (stream != null)
                {
                    using (StreamReader reader = new StreamReader(stream))
                        return reader.ReadToEnd();

                }
                else
                    throw new ArgumentException("Invalid script name:" + scriptName);
            }
        }

        private static string ReadModuleContent(string moduleName)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format(ModuleFullNamePattern, moduleName)))
            {
                if (stream != null)
                {
                    using (StreamReader reader = new StreamReader(stream))
                        return reader.ReadToEnd();

                }
                else
                    throw new ArgumentException("Invalid module name:" + moduleName);
            }
        }

        private string GetModuleFileName(string moduleName)
        {
            return GetModuleFileName(moduleFileDirectory, moduleName);
        }

        private static void EnsureModuleDirectoryExist(string modulePath)
        {
            if (!Directory.Exists(modulePath))
                Directory.CreateDirectory(modulePath);
        }

        #region IDisposeable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A second call does nothing. The finally frees the runspace even when disconnecting
        /// throws, and the disposed flag is set in every case.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    try
                    {
                        CloseSession();
                    }
                    finally
                    {
                        psRunspace.Dispose();
                    }
                }

                disposed = true;
            }
        }

        #endregion IDisposeable Members
    }
}
