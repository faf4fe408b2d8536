/*
 * Exception the request parser throws for an unsupported HTTP method or a missing Content-Length
 * field; the message-only constructor prefixes the text with a fixed label, while the format
 * overloads pass the formatted text through unchanged.
 */
using System;

namespace CALVALIN.SignServer.Http.Exceptions {
	
	/// <summary>
	/// Invalid type request
	/// </summary>
	public class RequestTypeException : Exception {
		public RequestTypeException()
			: base("Invalid type request") {
		}

		public RequestTypeException(string message)
			: base(string.Format(@"Invalid type request. Error: {0}", message)) {
		}

		public RequestTypeException(string format, params object[] args)
			: base(string.Format(format, args)) {
		}

		public RequestTypeException(string message, Exception innerException)
			: base(message, innerException) {
		}

		public RequestTypeException(string format, Exception innerException, params object[] args)
			: base(string.Format(format, args), innerException) {
		}

	}

}
