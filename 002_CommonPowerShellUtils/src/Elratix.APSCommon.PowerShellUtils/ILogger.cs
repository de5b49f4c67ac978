/*
 * Logging contract with a plain overload and a format-string overload at each level.
 */
namespace Elratix.APSCommon.PowerShellUtils
{
    public interface ILogger
    {
        void Debug(string message);
        void Warn(string message);
        void Error(object message);
        void Error(string message, params object[] args);
        void Info(object message);
        void Info(string message, params object[] args);
    }
}
