/*
 * Maps each level onto Trace: Debug and Info go out as information, Warn as a warning and Error as
 * an error.
 */
namespace Elratix.APSCommon.WebApi
{
    using System.Diagnostics;

    /// <summary>
    /// Default logger: writes to <see cref="Trace"/>.
    /// </summary>
    public class DefaultLogger : ILogger
    {
        public void Debug(string s)
        {
            Trace.TraceInformation(s);
        }

        public void Info(string s)
        {
            Trace.TraceInformation(s);
        }

        public void Warn(string s)
        {
            Trace.TraceWarning(s);
        }

        public void Error(string s)
        {
            Trace.TraceError(s);
        }
    }
}
