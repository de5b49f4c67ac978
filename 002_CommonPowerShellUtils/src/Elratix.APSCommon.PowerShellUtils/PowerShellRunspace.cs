/*
 * Wraps a PowerShell runspace so callers can import modules or snap-ins, set and read session
 * variables, and run scripts with a time limit. The constructor opens a default runspace with
 * ErrorActionPreference set to Stop. Each import builds a fresh session state, disposes the
 * current runspace and opens a new one, so variables and earlier imports are lost and should be
 * applied after the last import. ExecuteScript attaches a short-lived pipeline to the shared
 * runspace, waits up to the timeout, logs output and warnings, and turns error records, timeouts
 * and failures into exceptions.
 */
using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.Principal;
using System.Text;
using System.Threading;


// ReSharper disable CheckNamespace

namespace Elratix.APSCommon.PowerShellUtils
{
    public sealed class PowerShellRunspace : IDisposable
    {
        #region Members - Constructors and the destructor

        public PowerShellRunspace()
        {
            _runspace = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault());
            _runspace.Open();
            // Stop makes non-terminating errors terminating, so a failing command ends the script
            // instead of letting it continue.
            _runspace.SessionStateProxy.SetVariable("ErrorActionPreference", "Stop");
        }

        public PowerShellRunspace(ILogger logger)
            : this()
        {
            // The logger must not be null, because every public method logs through it without a
            // check.
            _logger = logger;
        }

        #endregion

        #region Members - Public methods

        public void ImportModules(string[] modules)
        {
            if (modules == null)
                throw new ArgumentNullException("modules");

            // Each call rebuilds the session from defaults with only these modules, dropping
            // snap-ins or modules from a previous import and all variables set so far.
            Import(modules, null);
        }

        public void ImportPsSnapIns(string[] psSnapIns)
        {
            if (psSnapIns == null)
                throw new ArgumentNullException("psSnapIns");

            Import(null, psSnapIns);
        }

        public void SetVariable(string name, object value)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            _logger.Info(string.Format("Setting variable '{0}'", name));
            this._runspace.SessionStateProxy.SetVariable(name, value);
        }

        public object GetVariable(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            _logger.Info(string.Format("Getting variable '{0}'", name));
            return _runspace.SessionStateProxy.GetVariable(name);
        }

        public Collection<PSObject> ExecuteScript(string scriptContent)
        {
            // DefaultTimeout is in seconds: 300 * 1000 gives 300000 milliseconds, five minutes.
            return this.ExecuteScript(scriptContent, DefaultTimeout * 1000);
        }

        public Collection<PSObject> ExecuteScript(string scriptContent, int timeout)
        {
            if (string.IsNullOrEmpty(scriptContent))
                throw new ArgumentNullException("script");
            // Timeout.Infinite is -1, the only negative value accepted, and makes WaitOne wait
            // with no limit.
            if (timeout < 0 && timeout != Timeout.Infinite)
                throw new ArgumentOutOfRangeException("timeout");

            Collection<PSObject> retval;
            using (PowerShell powerShell = PowerShell.Create())
            {
                powerShell.Runspace = _runspace;

                powerShell.AddScript(scriptContent);

                _logger.Info("Executing script...");
                PSDataCollection<PSObject> output = new PSDataCollection<PSObject>();
                // Null input with a separate output collection lets the call return at once while
                // results gather in output for reading after the wait.
                IAsyncResult result = powerShell.BeginInvoke<PSObject, PSObject>(null, output);

                // On timeout only a pipeline still Running is stopped; the resulting Stopped state
                // is then reported as a timeout by the switch below.
                if (!result.AsyncWaitHandle.WaitOne(timeout))
                {
                    if (powerShell.InvocationStateInfo.State == PSInvocationState.Running)
                    {
                        powerShell.Stop();
                        _logger.Info("Timeout expired.");
                    }
                }

                // print output
                if (output.Count > 0)
                {
                    _logger.Info("Script output:");
                    foreach (var psObject in output)
                        _logger.Info("\t: {0}", psObject.ToString());
                }

                // print warnings
                if (powerShell.Streams.Warning.Count > 0)
                {
                    _logger.Info("!!! Warnings:");
                    foreach (var psObject in powerShell.Streams.Warning.ReadAll())
                        _logger.Info("\t: {0}", psObject.ToString());
                }

                // print errors
                if (powerShell.Streams.Error.Count > 0)
                {
                    // Any error record makes the method throw, even if the script completed;
                    // output already logged is not returned.
                    var errors = new StringBuilder();
                    foreach (var psObject in powerShell.Streams.Error.ReadAll())
                        errors.AppendLine(psObject.ToString());
                    throw new Exception(string.Format("Execution of script finished with error(s). \r\n {0}", errors.ToString()));
                }

                // switch invocation state
                switch (powerShell.InvocationStateInfo.State)
                {
                    // These states mean the script did not finish within the timeout.
                    case PSInvocationState.Running:
                    case PSInvocationState.Stopping:
                    case PSInvocationState.Stopped:

                        throw new TimeoutException("Limit of execution time was exceeded. Process permanently hangs up.");

                    case PSInvocationState.Completed:

                        // ReadAll drains the output collection into the collection returned to the
                        // caller.
                        retval = output.ReadAll();
                        break;

                    case PSInvocationState.Failed:

                        // Reason holds the exception that ended the script.
                        throw powerShell.InvocationStateInfo.Reason;

                    default:

                        throw new ArgumentOutOfRangeException(string.Format("Unexpected invocation state: {0}", powerShell.InvocationStateInfo.State));
                }
            }

            return retval;
        }

        #endregion

        #region Members - Private methods

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Import(string[] modules, string[] psSnapIns)
        {
            InitialSessionState initialSessionState = InitialSessionState.CreateDefault();

            // import modules
            if (modules != null)
            {
                _logger.Info("Importing modules...");
                foreach (string module in modules)
                    _logger.Info(module);
                initialSessionState.ImportPSModule(modules);
            }

            // import pssnapins
            if (psSnapIns != null)
                foreach (string psSnapInName in psSnapIns)
                {
                    _logger.Info("Importing PsSnapIn '{0}'...", psSnapInName);
                    PSSnapInException exception;
                    initialSessionState.ImportPSSnapIn(psSnapInName, out exception);
                    // A snap-in load problem is only logged as a warning; the loop continues and
                    // still reports the snap-in as imported.
                    if (exception != null)
                        _logger.Info("Warning: {0}", exception.Message);
                    _logger.Info("PsSnapIn '{0}' is imported.", psSnapInName);
                }

            // create runspace instance
            _runspace.Dispose();
            _runspace = RunspaceFactory.CreateRunspace(initialSessionState);
            _runspace.Open();
            // Repeats the constructor's setting so the new runspace also stops on errors.
            _runspace.SessionStateProxy.SetVariable("ErrorActionPreference", "Stop");

            _logger.Info("Importing is finished.");
        }

        private void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing.
            if (!this._disposed)
            {
                if (disposing)
                    _runspace.Dispose();

                _disposed = true;
            }
        }

        #endregion

        #region Data

        private Runspace _runspace;
        private bool _disposed = false;

        private readonly ILogger _logger = new DefaultLogger();

        /// <summary>
        /// Used by the single-argument ExecuteScript overload.
        /// </summary>
        private static readonly int DefaultTimeout = 300; // seconds

        #endregion
    }
}
