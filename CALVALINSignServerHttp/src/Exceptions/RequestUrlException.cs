/*
 * Exception the request parser throws when a request path matches no known route; the
 * single-message constructor keeps the message as given, and the format overloads run
 * string.Format on their arguments.
 */
using System;

namespace CALVALIN.SignServer.Http.Exceptions {

	/// <summary>
	/// Invalid url request
	/// </summary>
	public class RequestUrlException : Exception {
		public RequestUrlException()
			: base("Invalid url request") {
		}

		public RequestUrlException(string message)
			: base(message) {
		}

		public RequestUrlException(string format, params object[] args)
			: base(string.Format(format, args)) {
		}

		public RequestUrlException(string message, Exception innerException)
			: base(message, innerException) {
		}

		public RequestUrlException(string format, Exception innerException, params object[] args)
			: base(string.Format(format, args), innerException) {
		}

	}

}
