namespace alrobex {
	using System;
	using System.IO;

	/// <summary>
	/// The user's choices kept between runs, one file a setting under the application data folder.
	/// </summary>
	public static class Settings {
		private static String FilePath(String name) {
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PhotoUploader", name);
		}

		/// <summary>
		/// The privacy offered for a new album: the last one used, else "self".
		/// </summary>
		public static String DefaultPrivacy() {
			var path = FilePath("DefaultPrivacy");
			return File.Exists(path) ? File.ReadAllText(path) : "self";
		}

		public static void DefaultPrivacy(String privacy) {
			var path = FilePath("DefaultPrivacy");
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, privacy);
		}
	}
}
