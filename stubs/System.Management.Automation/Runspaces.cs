// Stand-in for the runspace types of Windows PowerShell's System.Management.Automation (only the members the project
// calls): a runspace is the variables and modules that each pwsh invocation (PowerShell.cs) carries in and back.
using System.Collections.Generic;

namespace System.Management.Automation.Runspaces
{
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(InitialSessionState initialSessionState) { return new Runspace(initialSessionState); }
    }

    public class InitialSessionState
    {
        internal readonly List<string> Modules = new List<string>();

        public static InitialSessionState CreateDefault() { return new InitialSessionState(); }

        public void ImportPSModule(string[] name) { Modules.AddRange(name); }

        public void ImportPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = new PSSnapInException("PowerShell 7 has no snap-ins; '" + name + "' is not loaded.");
        }
    }

    public class Runspace : IDisposable
    {
        internal Runspace(InitialSessionState initialSessionState) { InitialSessionState = initialSessionState; }

        public InitialSessionState InitialSessionState { get; }
        public SessionStateProxy SessionStateProxy { get; } = new SessionStateProxy();

        /// <summary>
        /// Open does nothing in this stub, whereas the real Runspace.Open opens the runspace and
        /// loads its session state, including the modules imported into the InitialSessionState.
        /// </summary>
        public void Open() { }
        public void Dispose() { }
    }

    public class SessionStateProxy
    {
        internal Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public void SetVariable(string name, object value) { Variables[name] = value; }

        public object GetVariable(string name)
        {
            object value;
            Variables.TryGetValue(name, out value);
            return value;
        }
    }
}
