/*
 * Splits a Host header value into host name and port, using port 80 when no numeric port follows a
 * colon.
 */
using System;
using System.Text.RegularExpressions;

namespace CALVALIN.SignServer.Http.Parsing.Items {
	public class ItemHost : ItemBase {

		#region Fields

		private readonly int _port;

		#endregion

		#region Properties

		public string Host { get; }

		public int Port { get { return _port; } }
		
		#endregion

		#region Constructors

		public ItemHost(string source)
			: base(source) {
			// For localhost:8080 the first branch yields host localhost and port 8080; otherwise
			// the whole value becomes the host.
			Regex regex = new Regex(@"^(((?<host>.+?):(?<port>\d+?))|(?<host>.+?))$");
			Match match = regex.Match(source);
			Host = match.Groups["host"].Value;
			if (!Int32.TryParse(match.Groups["port"].Value, out _port)) {
				_port = 80;
			}
		}

		#endregion
	}
}
