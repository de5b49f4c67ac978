/*
 * Sends log messages at four levels to a replaceable logger and masks password values in messages
 * and in serialized method arguments. LogStart and LogFinish bracket a method call: the first
 * writes the method name and its arguments as indented JSON. The second writes either completion
 * or the failure's message, extra info and stack trace. Debug and Info mask by default, while Warn
 * and Error pass text through as given.
 */
namespace Elratix.APSCommon.WebApi
{
    using System;
    using System.Text;
    using System.Text.RegularExpressions;

    using Newtonsoft.Json;

    public static class LogHelper
    {
        private static ILogger _logger = new DefaultLogger();

        private static readonly object StateGuard = new object();

        public static void Initialize(ILogger customLogger)
        {
            lock (StateGuard)
            {
                // Swaps the shared logger under a lock; the log methods read the field without
                // taking it.
                _logger = customLogger;
            }
        }

        public static void LogStart(string methodName, params object[] methodParams)
        {
            _logger.Debug("Executing " + methodName);
            var jsonSerializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Include,
                Formatting = Formatting.Indented
            };

            // Joins serialized arguments with commas, e.g. arguments 5 and "a" log as (5, "a").
            // With no arguments the parentheses stay empty.
            var paramsSb =
                new StringBuilder(methodParams.Length > 0 ? SerializeObject(methodParams[0], jsonSerializerSettings) : "");
            for (var i = 1; i < methodParams.Length; i++)
            {
                paramsSb.AppendFormat(", {0}", SerializeObject(methodParams[i], jsonSerializerSettings));
            }

            _logger.Debug("Parameters of " + methodName + ": (" + paramsSb + ")");
        }

        public static string SerializeObject(object objectToSerialize, JsonSerializerSettings settings)
        {
            // When called from LogStart, null properties are kept; masking runs on the finished
            // JSON text.
            var stringToClean = JsonConvert.SerializeObject(objectToSerialize, settings);
            return CutOffPasswords(stringToClean);
        }

        /// <summary>
        /// Do not log passwords.
        /// </summary>
        /// <param name="stringToClean"></param>
        /// <returns></returns>
        public static string CutOffPasswords(string stringToClean)
        {
            // Matches a JSON string property whose name contains password in any case, then its
            // quoted value, allowing escaped characters. For example, "userPassword": "a\"b"
            // becomes "userPassword": "******". Only string values are masked; a number or null
            // after the name is left as is.
            var regex =
                new Regex(
                    "(\"[^\"]*password[^\"]*\"\\s*:\\s*\")((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
            return regex.Replace(stringToClean, "$1******\"");
        }

        public static void LogFinish(string methodName, Exception ex = null)
        {
            if (ex == null)
            {
                _logger.Debug("Finished " + methodName);
            }
            else
            {
                _logger.Error("Method " + methodName + " calling failed. Reason:" + ex.Message);

                if (ex is ExceptionWithSensitiveInfo)
                {
                    // This text goes straight to the logger without password masking.
                    _logger.Error("Additional info: " + ((ExceptionWithSensitiveInfo)ex).SensitiveInfo);
                }

                _logger.Error("StackTrace:" + ex.StackTrace);
                _logger.Error("Finished " + methodName + " by exception");
            }
        }

        public static void Debug(string s)
        {
            Debug(s, true);
        }

        /// <summary>
        /// Debug level log.
        /// </summary>
        /// <param name="s">The message.</param>
        public static void Debug(string s, bool cutOffPasswords)
        {
            // Passing false writes the text unchanged.
            if (cutOffPasswords)
            {
                s = CutOffPasswords(s);
            }

            _logger.Debug(s);
        }

        public static void Info(string s)
        {
            Info(s, true);
        }

        /// <summary>
        /// Info level log.
        /// </summary>
        /// <param name="s">The message.</param>
        public static void Info(string s, bool cutOffPasswords)
        {
            if (cutOffPasswords)
            {
                s = CutOffPasswords(s);
            }

            _logger.Info(s);
        }

        /// <summary>
        /// Warn level log.
        /// </summary>
        /// <param name="s">The message.</param>
        public static void Warn(string s)
        {
            _logger.Warn(s);
        }

        /// <summary>
        /// Error level log.
        /// </summary>
        /// <param name="s">The message.</param>
        public static void Error(string s)
        {
            _logger.Error(s);
        }
    }
}
