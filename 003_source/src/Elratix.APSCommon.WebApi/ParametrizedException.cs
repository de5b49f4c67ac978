using System;
using System.Collections.Generic;

namespace Elratix.APSCommon.WebApi
{
    /// <summary>
    /// Exception whose message is a localizable template with __name__ placeholders filled from its parameters.
    /// </summary>
    public class ParametrizedException : Exception
    {
        /// <summary>
        /// Stored as passed without a copy, so the caller's later changes show through Parameters.
        /// It may be null.
        /// </summary>
        private readonly IDictionary<string, string> _parameters;

        /// <summary>
        /// message stays the raw template; nothing here fills in the placeholders.
        /// </summary>
        public ParametrizedException(string message, IDictionary<string, string> parameters)
            : base(message)
        {
            _parameters = parameters;
        }

        public IDictionary<string, string> Parameters
        {
            get { return _parameters; }
        }
    }

    /// <summary>
    /// Exception that carries sensitive diagnostic text (logged, reported only on detailed error reporting)
    /// and additional non-localizable text for the error response.
    /// </summary>
    public class ExceptionWithSensitiveInfo : Exception
    {
        private readonly string _sensitiveInfo;
        private readonly string _additionalInfo;

        public ExceptionWithSensitiveInfo(string message, string sensitiveInfo, string additionalInfo)
            : base(message)
        {
            _sensitiveInfo = sensitiveInfo;
            _additionalInfo = additionalInfo;
        }

        /// <summary>
        /// LogFinish writes this at Error level whenever such an exception reaches it.
        /// </summary>
        public string SensitiveInfo
        {
            get { return _sensitiveInfo; }
        }

        public string AdditionalInfo
        {
            get { return _additionalInfo; }
        }
    }
}
