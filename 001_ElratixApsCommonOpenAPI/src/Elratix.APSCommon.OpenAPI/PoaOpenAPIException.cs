/*
 * Carries a server-reported failure built by CheckPOAError: the message plus extype_id, error_code
 * and the raw properties hashtable. Only the four-argument constructor sets these values. The
 * other constructors leave both ids at 0 and Properties null.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;

namespace Elratix.APSCommon.OpenAPI
{
	[Serializable]
	public class PoaOpenAPIException : ApplicationException
	{
		private readonly int _exceptionTypeId;
		private readonly int _errorCode;
		private readonly Hashtable _properties;

		public PoaOpenAPIException()
		{}

		public PoaOpenAPIException(string msg, int exceptionTypeId, int errorCode, Hashtable properties) : base(msg)
		{
			_exceptionTypeId = exceptionTypeId;
			_errorCode = errorCode;

			// Stored by reference, and null when the response properties were not a Hashtable.
			_properties = properties;
		}

		public PoaOpenAPIException(string msg) : base(msg)
		{}

		public PoaOpenAPIException(string message, Exception innerException) : base(message, innerException)
		{
		}

		protected PoaOpenAPIException(SerializationInfo info, StreamingContext context) : base(info, context)
		{}

		public int ExceptionTypeId
		{
			get { return _exceptionTypeId; }
		}

		public int ErrorCode
		{
			get { return _errorCode; }
		}

		public Hashtable Properties
		{
			get { return _properties; }
		}
	}
}
