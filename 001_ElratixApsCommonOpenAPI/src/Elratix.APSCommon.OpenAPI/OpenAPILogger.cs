/*
 * Logs the raw XML of every XML-RPC request and response. The XmlRpcLogger hooks pass each stream
 * to LogStream, which copies and rewinds it, then writes the text and the proxy URL to the ILogger
 * at info level.
 */
using System.IO;
using System.Text;
using CookComputing.XmlRpc;

namespace Elratix.APSCommon.OpenAPI
{
    public class OpenAPILogger : XmlRpcLogger
    {
        private readonly ILogger _logger;

        public OpenAPILogger(ILogger logger)
        {
            _logger = logger ?? new DefaultLogger();
        }

        protected override void OnRequest(object sender, XmlRpcRequestEventArgs e)
        {
            LogStream(sender, string.Format("XML-RPC request [RequestNum: #{0}] to", e.RequestNum), e.RequestStream);
            base.OnRequest(sender, e);
        }

        protected override void OnResponse(object sender, XmlRpcResponseEventArgs e)
        {
            LogStream(sender, string.Format("XML-RPC response [RequestNum: #{0}] from", e.RequestNum), e.ResponseStream);
            base.OnResponse(sender, e);
        }

        /// <summary>
        /// Reads from a copy rather than the original stream. The StringBuilder itself is passed as
        /// the message object, and DefaultLogger turns it into text with ToString.
        /// </summary>
        private void LogStream(object sender, string messageTemplate, Stream input)
        {
            var proxy = sender as IXmlRpcProxy;

            var ms = new MemoryStream();
            CopyStream(input, ms);

            TextReader tr = new StreamReader(ms);
            string message = tr.ReadToEnd();

            var sb = new StringBuilder();
            sb.AppendLine(string.Format("{0} {1}", messageTemplate, proxy.Url));
            sb.AppendLine(message);

            _logger.Info(sb);
        }

        private void CopyStream(Stream input, Stream output)
        {
            var bytes = new byte[32768];
            int size;
            while ((size = input.Read(bytes, 0, bytes.Length)) > 0)
                output.Write(bytes, 0, size);

            // Rewinding the input lets the library read the same request or response after
            // logging, and rewinding the copy lets the StreamReader start at its beginning.
            input.Position = 0;
            output.Position = 0;
        }
    }
}
