namespace Upload {
	using System;
	using Ini;

	public static class JsonExtensions {
		/// <summary>
		/// The value of the first member named "id" in the JSON text, at any depth, or null.
		/// </summary>
		public static String ExtractId(this String json) {
			var parser = new JsonParser(json);
			while (parser.Read()) {
				if (parser.Name == "id") {
					return parser.ReadString();
				}
			}
			return null;
		}
	}
}
