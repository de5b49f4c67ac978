/*
 * Implements ILogger by passing each call to System.Diagnostics.Trace, so output reaches whatever
 * trace listeners the process has configured. Debug and Info are written as information, Warn as a
 * warning and Error as an error.
 */
using System.Diagnostics;

namespace Elratix.APSCommon.PowerShellUtils
{
    public class DefaultLogger : ILogger
    {
        #region ILogger Members

        public void Debug(string message)
        {
            Trace.TraceInformation(message);
        }

        public void Warn(string message)
        {
            Trace.TraceWarning(message);
        }

        /// <summary>
        /// ToString is called on the argument, so a null message throws before anything is traced.
        /// </summary>
        public void Error(object message)
        {
            Trace.TraceError(message.ToString());
        }

        public void Error(string message, params object[] args)
        {
            Trace.TraceError(message, args);
        }

        public void Info(object message)
        {
            Trace.TraceInformation(message.ToString());
        }

        public void Info(string message, params object[] args)
        {
            Trace.TraceInformation(message, args);
        }

        #endregion
    }
}
