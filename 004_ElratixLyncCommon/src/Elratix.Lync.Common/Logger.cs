/*
 * Provides one shared logger that serves both the PowerShell utilities and the OpenAPI logger
 * interfaces and forwards every call to NLog. Each entry is built as a LogEventInfo with local
 * time and tagged with the current trace correlation activity id, so entries from one operation
 * can be grouped.
 */
using Elratix.APSCommon.OpenAPI;
using Elratix.APSCommon.PowerShellUtils;
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.Diagnostics;

namespace Elratix.Lync.Common
{
  public sealed class Logger : Elratix.APSCommon.PowerShellUtils.ILogger, Elratix.APSCommon.OpenAPI.ILogger
  {
    /// <summary>
    /// Created once in the static constructor; the private instance constructor prevents any other
    /// instances.
    /// </summary>
    private static readonly Logger _instance;
    static Logger()
    {
      _instance = new Logger();
    }

    private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

    private Logger()
    {
    }

    public static Logger Instance
    {
      get
      {
        return _instance;
      }
    }

    public void Debug(string message)
    {
      Log(LogLevel.Debug, message);
    }

    public void Warn(string message)
    {
      Log(LogLevel.Warn, message);
    }

    public void Info(object message)
    {
      // Formatting through "{0}" turns a null message into an empty string instead of passing null
      // on.
      Log(LogLevel.Info, string.Format("{0}", message));
    }

    public void Info(string message, params object[] args)
    {
      Log(LogLevel.Info, message, args);
    }

    public void Error(object message)
    {
      Log(LogLevel.Error, string.Format("{0}", message));
    }

    public void Error(string message, params object[] args)
    {
      Log(LogLevel.Error, message, args);
    }

    public void Error(string message, Exception exception)
    {
      Log(LogLevel.Error, message, null, exception);
    }

    private void Log(LogLevel logLevel, string message, object[] args = null, Exception ex = null)
    {
      LogEventInfo logInfo = new LogEventInfo
      {
        Level = logLevel,
        Message = message,
        Parameters = args,
        Exception = ex,
        TimeStamp = DateTime.Now
      };

      // ActivityId is the current call context's correlation id, which is Guid.Empty when none was
      // set.
      logInfo.Properties.Add("ActivityId", Trace.CorrelationManager.ActivityId);

      _logger.Log(logInfo);
    }
  }
}
