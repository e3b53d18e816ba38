/*
 * Holds one album's details as plain public fields.
 */
namespace Upload.MixiConnectAPI {
	public class Album {
		public string ID;
		public string Title;
		public int    Photos;
		public string Privacy;
		public string Description;
		public string Url;
	}
}
