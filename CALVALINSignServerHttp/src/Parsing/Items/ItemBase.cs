/*
 * Base header value that keeps the raw field text after the colon.
 */
namespace CALVALIN.SignServer.Http.Parsing.Items {
	public class ItemBase {

		#region Properties

		public string Source { get; }

		#endregion

		#region Constructor

		public ItemBase(string source) {
			Source = source;
		}

		#endregion
	}
}
