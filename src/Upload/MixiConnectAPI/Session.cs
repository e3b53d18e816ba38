/*
 * Wraps an access token obtained from a Service and uses it to call the mixi photo API: listing
 * and creating albums, uploading JPEG images and opening an album page in the browser. Each API
 * call first runs CompleteToken, which has the Service renew the token when it is close to expiry,
 * and sends the token's access value as the Authorization header. Disposing releases the token;
 * after that, CompleteToken throws Error.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Collections.Specialized;
using System.Collections.Generic;
using Ini;
using Upload;

namespace Upload.MixiConnectAPI
{
	public class Session : IDisposable
	{
#region Constructors
		private Session(Service host, Token token)
		{
			_host = host;
			_token = token;
		}

		#region Static member functions
		/// <summary>
		/// Passes a fresh Token and the code to Authorize and keeps whatever Authorize returns, so
		/// a null result makes every later API call throw Error.
		/// </summary>
		public static Session with(Service host, string code)
		{
			return new Session(host, host.Authorize(new Token(), code));
		}
		#endregion
#endregion

#region Finalization
		/// <summary>
		/// Both branches end in ReleaseToken, which checks for null, so calling Dispose more than
		/// once does no harm.
		/// </summary>
		protected virtual void Dispose(bool bDisposing)
		{
			if (bDisposing == true)
			{
				OnDispose();
			}
			else
			{
				OnFinalize();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}
		private void OnDispose()
		{
			OnFinalize();
		}
		private void OnFinalize()
		{
			ReleaseToken();
		}
#endregion
#region Operations

		/// <summary>
		/// Reads the top-level object until it finds the "entry" member, which must be an array of
		/// objects. Each object's members are collected as strings into props, and a nested privacy
		/// object contributes only its visibility. A non-empty id appends "/id" so that a single
		/// album is requested.
		/// </summary>
		public Album[] GetAlbums(string id)
		{
			string url = null;
			WebClient wc  =  null;
			string rsp  =  null;
			List<Album> items   =  null;
			NameValueCollection props;
			JsonParser json  =  null;
			Album album  =  null;
			CompleteToken();
			url  =  "https://api.mixi-platform.com/2/photo/albums/@me/@self";
			if (!String.IsNullOrEmpty(id))
			{
				url  +=  ("/" + id);
			}
			try
			{
				wc  =  new WebClient();
				wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
				wc.Headers.Add("Authorization", _token.access);
				rsp  =  Encoding.UTF8.GetString(wc.DownloadData(url));
			}
			finally
			{
				wc.Dispose();
			}
			items  =  new List<Album>();
			props  =  new NameValueCollection();
			json  =  new JsonParser(rsp);
			if (((json.Read() == false) 
						|| (json.Type != JsonType.Object)))
			{
				throw new Error();
			}
			// The loop stops at "entry" or at the end of the object; if "entry" is never found,
			// the type is not Array and the next check throws.
			while ((json.Read() 
						&& ((json.Type != JsonType.EndObject) 
						&& (string.Compare(json.Name, "entry") != 0))))
			{
				json.Skip();
			}
			if (json.Type != JsonType.Array)
			{
				throw new Error();
			}
			while ((json.Read() 
						&& (json.Type != JsonType.EndArray)))
			{
				if (json.Type != JsonType.Object)
				{
					throw new Error();
				}
				props.Clear();
				while ((json.Read() 
							&& (json.Type != JsonType.EndObject)))
				{
					if (String.IsNullOrEmpty(json.Name))
					{
						throw new Error();
					}
					if (((json.Type == JsonType.Object) 
								&& (string.Compare(json.Name, "privacy") == 0)))
					{
						while ((json.Read() 
									&& (json.Type != JsonType.EndObject)))
						{
							if (string.Compare(json.Name, "visibility") == 0)
							{
								props["privacy"] = json.ReadString();
							}
							json.Skip();
						}
						if (json.Type != JsonType.EndObject)
						{
							throw new Error();
						}
						
					}
					else
					{
						// A member name that appears again overwrites the earlier value.
						props[json.Name] = json.ReadString();
					}
					
				}
				if (json.Type != JsonType.EndObject)
				{
					throw new Error();
				}
				// An entry missing any of these four members is skipped rather than treated as an
				// error.
				if (((((props["id"] == null) 
								|| (props["title"] == null)) 
								|| (props["mediaItemCount"] == null)) 
								|| (props["privacy"] == null)))
				{
					continue;
				}
				album  =  new Album();
				album.ID  =  props["id"];
				album.Title  =  props["title"];
				// A non-numeric count throws FormatException, which aborts the whole listing.
				album.Photos  =  int.Parse(props["mediaItemCount"]);
				album.Privacy  =  props["privacy"];
				album.Description  =  props["description"];
				album.Url  =  props["viewPageUrl"];
				items.Add(album);
			}
			return items.ToArray();
		}

		public Album[] GetAlbums()
		{
			return GetAlbums(null);
		}

		/// <summary>
		/// The returned Album is built from the arguments plus the id taken from the response. Url
		/// stays unset, so OpenAlbum will fetch the album again.
		/// </summary>
		public Album CreateAlbum(string name, string description, string privacy)
		{
			Album result  =  null;
			WebClient wc  =  null;
			NameValueCollection vals  =  null;
			string id  =  null;
			CompleteToken();
			try
			{
				wc  =  new WebClient();
				wc.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
				wc.Headers.Add("Authorization", _token.access);
				vals  =  new NameValueCollection();
				vals.Add("title", name);
				// An empty description is sent as a single space instead.
				vals.Add("description", String.IsNullOrEmpty(description) ? " " : description);
				vals.Add("visibility", privacy);
				id  =  Encoding.UTF8.GetString(wc.UploadValues("https://api.mixi-platform.com/2/photo/albums/@me/@self", vals)).ExtractId();
			}
			finally
			{
				wc.Dispose();
			}
			if (String.IsNullOrEmpty(id))
			{
				throw new Error();
			}
			result  =  new Album();
			result.Title  =  name;
			result.ID  =  id;
			result.Privacy  =  privacy;
			result.Description  =  description;
			result.Photos  =  0;
			return result;
		}

		/// <summary>
		/// Streams the file as the request body and requires an id in the response, otherwise it
		/// throws Error. ContentLength is set from the file size before any bytes are written.
		/// </summary>
		public void UploadImage(string albumID, string filename, FileInfo image)
		{
			WebRequest req  =  null;
			BinaryWriter bw  =  null;
			BinaryReader br  =  null;
			byte[] bytes  =  null;
			string rsp  =  null;
			CompleteToken();
			req  =  WebRequest.Create(("https://api.mixi-platform.com/2/photo/mediaItems/@me/@self/" + albumID));
			req.Method  =  "POST";
			req.ContentType  =  "image/jpeg";
			req.ContentLength  =  image.Length;
			req.Headers.Add("Authorization", _token.access);
			try
			{
				bw  =  new BinaryWriter(req.GetRequestStream());
				br  =  new BinaryReader(image.OpenRead());
				// Chunks are 0x7800 (30720) bytes, and a shorter read ends the loop. For example,
				// a 70000-byte file is sent as 30720, 30720 and 8560 bytes; an exact multiple ends
				// with one empty read.
				do
				{
					bytes  =  br.ReadBytes(0x7800);
					if (bytes == null)
					{
						break;
					}
					bw.Write(bytes);
				}
				while ((bytes.Length == 0x7800));
			}
			finally
			{
				if (br != null)
				{
					br.Dispose();
				}
				// The request stream is closed here, before GetResponse is called below.
				if (bw != null)
				{
					bw.Dispose();
				}
			}
			StreamReader sr = null;
			try
			{
				sr  =  new StreamReader(req.GetResponse().GetResponseStream(), Encoding.UTF8);
				rsp  =  sr.ReadToEnd().ExtractId();
			}
			finally
			{
				if (sr != null)
				{
					sr.Dispose();
				}
			}
			if (String.IsNullOrEmpty(rsp))
			{
				throw new Error();
			}
		}

		/// <summary>
		/// When Url is missing, the album is fetched again by ID and the first result is used. If
		/// the URL is still unusable, the general photo page opens instead.
		/// </summary>
		public void OpenAlbum(Album album)
		{
			if (String.IsNullOrEmpty(album.Url))
			{
				Album[] items  =  GetAlbums(album.ID);
				if (items.Length != 0)
				{
					album  =  items[0];
				}
				
			}
			string url;
			Uri uri;
			if ((String.IsNullOrEmpty(album.Url) == false) 
						&& Uri.TryCreate(album.Url, UriKind.Absolute, out uri) 
						&& ((uri.Scheme == Uri.UriSchemeHttp) 
						|| (uri.Scheme == Uri.UriSchemeHttps)))
			{
				url  =  uri.AbsoluteUri;
			}
			else
			{
				url  =  "http://photo.mixi.jp/home.pl?from=navi";
			}
			Process.Start(url);
		}

		/// <summary>
		/// The 30-second margin renews tokens that are about to expire. For example, with expire at
		/// 12:00:00 and now at 11:59:40, 11:59:30 &lt; 11:59:40, so the token is renewed. The
		/// return value of Authorize is ignored here, so renewal has to update _token in place.
		/// </summary>
		public void CompleteToken()
		{
			if (_token == null)
			{
				throw new Error();
			}
			DateTime now  =  DateTime.Now;
			TimeSpan margin  =  new TimeSpan(0, 0, 30);
			if ((_token.expire - margin) < now)
			{
				_host.Authorize(_token, null);
			}
		}

		/// <summary>
		/// Sets _token to null after disposing it, so any later operation that calls CompleteToken
		/// throws Error.
		/// </summary>
		public void ReleaseToken()
		{
			if (_token != null)
			{
				{
					IDisposable disposable  =  (_token as IDisposable);
					if (disposable != null)
					{
						disposable.Dispose();
					}
				}
				_token  =  null;
			}
		}
#endregion
#region Properties
		public Service Host
		{
			get
			{
				return _host;
			}
		}
#endregion
#region Fields
		private Service _host  =  null;
		private Token _token  =  null;
#endregion
	}
}
