/*
 * Adapts the WebApi logging interface onto the shared Lync logger: each of the four levels passes
 * its message unchanged to the same level on Lync.Common.Logger.Instance.
 */
using ILoggerAbstract = Elratix.APSCommon.WebApi.ILogger;

namespace Elratix.SolvaFen.ProvisioningGateway
{
    class Logger: ILoggerAbstract
    {
        public void Debug(string s)
        {
            Lync.Common.Logger.Instance.Debug(s);
        }

        public void Error(string s)
        {
            Lync.Common.Logger.Instance.Error(s);
        }

        public void Info(string s)
        {
            Lync.Common.Logger.Instance.Info(s);
        }

        public void Warn(string s)
        {
            Lync.Common.Logger.Instance.Warn(s);
        }
    }
}
