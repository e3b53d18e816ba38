/*
 * Holds an access token, its refresh token and its expiry time.
 */
namespace Upload.MixiConnectAPI {

	using System;

	public class Token {
		public string  access;
		public string	 refresh;
		public DateTime	expire;
	}

}
