/*
 * Exception type for the photo API; the parameterless form has an empty message.
 */
namespace Upload.MixiConnectAPI {

	using System;

	public class Error : System.Exception {
		public Error(String message) : base(message) {}
		public Error() : base("") {}
	}

}
