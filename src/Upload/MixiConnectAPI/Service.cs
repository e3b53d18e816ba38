/*
 * Builds the OAuth authorization link and trades an authorization code or a refresh token for a
 * new access token. The user is first sent to AuthorizeUrl. The code that comes back is passed to
 * Authorize. Later calls pass a null code to refresh from the token's stored refresh value.
 * ClientID, ClientSecret and RedirectUrl must be set before either call.
 */
namespace Upload.MixiConnectAPI {
	using System;
	using System.Net;
	using System.Text;
	using System.Collections.Specialized;
	using Ini;


	public class Service {
		public string	ClientID;
		public string ClientSecret;
		public string RedirectUrl;


		/// <summary>
		/// Starts with ? unless the url already has one, then joins pairs with &amp;; e.g. "a?x=1"
		/// plus k=v gives "a?x=1&amp;k=v".
		/// </summary>
		public static string Url(string url, NameValueCollection q) {
			var delim = (url.Contains("?")) ? "&" : "?";
			foreach (string key in q.Keys) {
				url += delim + key + "=" + Uri.EscapeUriString(q[key]);
				delim = "&";
			}
			return url;
		}

		public string AuthorizeUrl() {
			var q = new NameValueCollection();
			q.Add("client_id", ClientID);
			q.Add("response_type", "code");
			q.Add("scope", "r_photo w_photo");
			q.Add("display", "pc");
			var url = Url("https://mixi.jp/connect_authorize.pl", q);
			return url;
		}

		/// <summary>
		/// A non-null code uses the authorization_code grant, and null uses refresh_token. Either
		/// way the token must be non-null, because its fields are overwritten.
		/// </summary>
		public Token Authorize(Token token, string code) {
			var q = new NameValueCollection();
			if (code != null) {
				q.Add("grant_type", "authorization_code");
				q.Add("code", code);
				q.Add("redirect_uri", RedirectUrl);
			} else {
				q.Add("grant_type", "refresh_token");
				q.Add("refresh_token", token.refresh);
			}
			q.Add("client_id", ClientID);
			q.Add("client_secret", ClientSecret);
			// The lifetime is added to the time taken before the request is sent.
			token.expire = DateTime.Now;
			var wc = new WebClient();
			using (wc) {
				wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
				var buf = wc.UploadValues("https://secure.mixi-platform.com/2/token", q);
				var resp = Encoding.UTF8.GetString(buf);
				JsonParser json	= new JsonParser(resp);
				var access	= default(string);
				var refresh	= default(string);
				var expire	= default(string);
				// Expects one JSON object; unknown members are skipped so the reader stays on
				// member boundaries.
				if (!json.Read() || json.Type != JsonType.Object) {
					throw new Error();
				}
				while (json.Read() && json.Type != JsonType.EndObject) {
					if (string.Compare(json.Name, "access_token") == 0) {
						access = json.ReadString();
					} else if (string.Compare(json.Name, "refresh_token") == 0) {
						refresh = json.ReadString();
					} else if (string.Compare(json.Name, "expires_in") == 0) {
						expire = json.ReadString();
					} else {
						json.Skip();
					}
				}
				// If any of the three is missing or empty, an Error is thrown and token.expire
				// stays at the request time.
				if (String.IsNullOrEmpty(access) || String.IsNullOrEmpty(refresh) || String.IsNullOrEmpty(expire)) {
					throw new Error();
				}
				token.access	= "OAuth " + access;
				token.refresh	= refresh;
				// expires_in is in seconds. A non-numeric value throws FormatException.
				var expin		= new TimeSpan(long.Parse(expire) * TimeSpan.TicksPerSecond);
				// e.g. expires_in "900" is 900 seconds of ticks, so expiry lands 15 minutes after
				// the request time.
				token.expire	+= expin;
			}
			return token;
		}
	}

}
