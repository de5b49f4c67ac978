/*
 * Exception that LyncPowerShellRunspace.ExecuteScript throws for failures raised while a script
 * runs, keeping the original as InnerException.
 */
using System;
namespace Elratix.Lync.Common.PowerShell
{
    sealed class RunspaceException : Exception
    {
        public RunspaceException(string scriptName, Exception innerException)
            : base(String.Format("Script {0} fails: {1}", scriptName, innerException.Message), innerException)
        { }

        /// <summary>
        /// Used by ExecuteScript; the message becomes Execution problem: followed by the inner
        /// message.
        /// </summary>
        public RunspaceException(Exception innerException)
            : base(String.Format("Execution problem: {0}", innerException.Message), innerException)
        { }
    }
}
