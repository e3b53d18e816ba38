/*
 * Wraps one source photo with its full path, an optional thumbnail and a recorded error. It also
 * checks whether a path names a JPEG and picks an unused temporary .jpg name. Disposal frees
 * resources the same way whether or not it is explicit.
 */
namespace Upload {

	using System;
	using System.Drawing;
	using System.IO;

	public partial class PhotoFile : IDisposable {
		private FileInfo _finfo;
		private string   _path;
		private string   _tmp;
		private Image    _thumb;
		private Exception _error;

		/// <summary>
		/// Tries name.jpg, then name$1.jpg, name$2.jpg and so on; e.g. with photo.jpg and
		/// photo$1.jpg present it returns photo$2.jpg.
		/// </summary>
		private string MakeTmpFileName(DirectoryInfo tmpdir) {
			var fname = Path.GetFileNameWithoutExtension(_path);
			var fpath = default(string);
			var name  = fname + ".jpg";
			int suffix;
			for (suffix = 1; System.IO.File.Exists(fpath = Path.Combine(tmpdir.FullName, name)); ++suffix) {
				name = fname + string.Format("${0}", suffix) + ".jpg";
			}
			return fpath;
		}

		public PhotoFile(string src) {
			_finfo	= new FileInfo(src);
			_path	= _finfo.FullName;
		}

		private void ReleaseResources() {
			FreeResources();
		}

		/// <summary>
		/// Needs an existing file with a .jpg extension in any case, and the JPEG start marker FF
		/// D8 as its first two bytes.
		/// </summary>
		public static bool Avail(string fileName) {
			var fileInfo = new FileInfo(fileName);
			if (".jpg" == fileInfo.Extension.ToLower() && fileInfo.Exists) {
				using (var reader = fileInfo.OpenRead()) {
					return reader.ReadByte() == 0xff && reader.ReadByte() == 0xd8;
				}
			}
			return false;
		}

		public FileInfo File {
			get {
				return _finfo;
			}
		}

		public string FileName {
			get {
				return _path;
			}
		}

		public Image Thumbnail {
			get {
				return _thumb;
			}
			set {
				_thumb = value;
			}
		}

		public Exception Error {
			get {
				return _error;
			}
			set {
				_error = value;
			}
		}

		protected virtual void Dispose(bool disposing) {
			if (disposing) {
				ReleaseResources();
			} else {
				FreeResources();
			}
		}

		#region IDisposable メンバ

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}
}
