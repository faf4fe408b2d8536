/*
 * Dictionary of parsed header fields that creates a typed item for each field name, so Host and
 * Content-Type values are parsed as they are added.
 */
using System;
using System.Collections.Generic;

namespace CALVALIN.SignServer.Http.Parsing.Items {

	public class ItemCollection : Dictionary<string, ItemBase> {

		#region Constructors

		/// <summary>
		/// Keys compare case-insensitively, so a lookup of "Host" finds a field sent as "host".
		/// </summary>
		public ItemCollection()
			: base(StringComparer.CurrentCultureIgnoreCase) {
		}

		#endregion

		#region Methods

		public void AddItem(string key, string source) {
			// Only the switch uses the trimmed, lowercased name; the key is stored as given, and
			// Add throws on a duplicate, so callers check ContainsKey first.
			switch (key.Trim().ToLower()) {
				case "host":
					Add(key, new ItemHost(source));
					break;
				case "content-type":
					Add(key, new ItemContentType(source));
					break;
				default:
					Add(key, new ItemBase(source));
					break;
			}
		}

		#endregion

		#region Overrides Methods

		public override string ToString() {
			string source = string.Empty;
			foreach (string itemKey in Keys) {
				ItemBase item = this[itemKey];
				if (!String.IsNullOrEmpty(source))
					source += "\r\n";
				source += String.Format("{0}: {1}", itemKey, item.Source);
			}
			return source;
		}

		#endregion
	}

}
