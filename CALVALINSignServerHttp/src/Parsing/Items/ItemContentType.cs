/*
 * Splits a Content-Type value into a lowercased media type and a charset, keeping text/plain and
 * utf8 when the value is empty or has no parameters.
 */
using System;
using System.Text.RegularExpressions;

namespace CALVALIN.SignServer.Http.Parsing.Items {
	public class ItemContentType : ItemBase {

		#region Properties

		public string Value { get; } = "text/plain";

		public string Charset { get; } = "utf8";

		#endregion

		#region Constructors

		public ItemContentType(string source)
			: base(source) {
			if (string.IsNullOrEmpty(source))
				return;

			int splitPos = source.IndexOf(";");
			if (splitPos == -1) {
				Value = source.Trim().ToLower();
			} else {
				Value = source.Substring(0, splitPos).Trim().ToLower();
				string parameters = source.Substring(splitPos + 1, source.Length - splitPos - 1);
				// Each match is one key=value parameter whose value is either quoted or runs to
				// the next semicolon; for Text/HTML; charset="utf-16" Value becomes text/html and
				// Charset utf-16 with its case kept, and a later charset overrides an earlier one.
				Regex regex = new Regex("(?<key>.+?)=((\"(?<value>.+?)\")|((?<value>[^\\;]+)))[\\;]{0,1}", RegexOptions.Singleline);
				MatchCollection matchCollection = regex.Matches(parameters);
				foreach (Match match in matchCollection) {
					if (match.Groups["key"].Value.Trim().ToLower() == "charset") {
						Charset = match.Groups["value"].Value;
					}
				}
			}
		}

		#endregion

	}


}
