/*
 * Logs HTTP traffic with password values masked. An incoming request produces one headers entry
 * and then one body entry; an outgoing message produces one body entry. Every body goes through
 * GetLoggableBody first.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Elratix.APSCommon.WebApi;

namespace Elratix.SolvaFen.ProvisioningGateway
{
    public class MessageLoggingHandler: MessageHandler
    {
        protected override async Task IncomingMessageAsync(string requestInfo, string headersInfo, byte[] message)
        {
            // The log calls run on a thread-pool task that is awaited, so the caller resumes only
            // after both entries are written, headers before body.
            await Task.Run(() =>
            {
                var logMessage = string.Format("Incoming request: {0} - headers:\n{1}", requestInfo, headersInfo);
                LogHelper.Info(logMessage, true);

                logMessage = string.Format("Incoming request: {0} - body:\n{1}", requestInfo, GetLoggableBody(message));
                LogHelper.Info(logMessage, true);
            }
            );
        }

        /// <summary>
        /// Decodes the body as UTF-8; text that is not JSON, or parses to a scalar value, is
        /// returned exactly as decoded.
        /// </summary>
        private static string GetLoggableBody(byte[] message)
        {
            var body = System.Text.Encoding.UTF8.GetString(message);
            JContainer container;
            try
            {
                container = JToken.Parse(body) as JContainer;
            }
            catch (JsonException)
            {
                return body;
            }
            if (container == null)
            {
                return body;
            }
            // Collects properties at any depth whose name ends with Password, ignoring case;
            // ToList finishes the walk over the tree before any value is replaced.
            var passwords = container.Descendants().OfType<JProperty>()
                .Where(p => p.Name.EndsWith("Password", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // A body with nothing to mask keeps its original formatting; only masked bodies are
            // re-serialized.
            if (passwords.Count == 0)
            {
                return body;
            }
            foreach (var property in passwords)
            {
                // Example: {"a":{"xmlRpcPassword":"p"}} becomes
                // {"a":{"xmlRpcPassword":"********"}} without indentation; a nested object or
                // array under a matching name is replaced whole.
                property.Value = "********";
            }
            return container.ToString(Formatting.None);
        }

        protected override async Task OutgoingMessageAsync(string requestInfo, byte[] message)
        {
            // The body is masked on the calling thread; only the log call itself is moved to a
            // task.
            var body = GetLoggableBody(message);
            var bodyLogMessage = string.Format("Incoming request: {0} - body:\n{1}", requestInfo, body);
            await Task.Run(() => LogHelper.Info(bodyLogMessage, true));
        }
    }
}
