namespace alrobex {
	using System;
	using System.ComponentModel;
	using System.IO;
	using System.Resources;
	using Upload;
	using Upload.MixiConnectAPI;

	public partial class UploadContext {
		private static readonly ResourceManager _messages = new ResourceManager("alrobex.Messages", typeof(UploadContext).Assembly);

		public static String Localized(String id) {
			return _messages.GetString(id);
		}

		/// <summary>
		/// Runs on the splash form's worker: makes the temporary folder and keeps the arguments that
		/// are JPEG files. False only when the worker was asked to cancel.
		/// </summary>
		public Boolean Prepare(BackgroundWorker worker) {
			_tmpdir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
			_photos = new PhotoFiles(_tmpdir);
			foreach (var arg in _args) {
				if (worker.CancellationPending) {
					return false;
				}
				if (PhotoFile.Avail(arg)) {
					_photos.Add(new PhotoFile(arg));
				}
			}
			if (_photos.Count == 0) {
				Error.By("ErrMsg_NoPhoto");
			}
			return true;
		}

		/// <summary>
		/// Set by the sign-in form once the service has accepted the user's code.
		/// </summary>
		public Session Session {
			get {
				return _session;
			}
			set {
				_session = value;
			}
		}

		/// <summary>
		/// Uploads a prepared photo into the chosen album.
		/// </summary>
		public void Upload(PhotoFile photo) {
			_session.UploadImage(_uploadAlbum.ID, photo.FileName, photo.Prepared);
		}

		private void FreeResources() {
			if (_photos != null) {
				_photos.Dispose();
				foreach (var photo in _photos) {
					photo.Dispose();
				}
				_photos = null;
			}
			if (_session != null) {
				_session.Dispose();
				_session = null;
			}
			if (_tmpdir != null) {
				_tmpdir.Delete(true);
				_tmpdir = null;
			}
		}
	}
}
