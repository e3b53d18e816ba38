/*
 * Drives the upload as a chain of forms: splash, optional sign-in, album choice, then progress.
 * Form_Closed picks each next form, and the next Idle event shows it; when none applies, the
 * message loop ends. The nested Error type turns resource ids into localized messages. Confirm and
 * Information abort a step by throwing UserCancelled, which Error.Show does not display.
 */
namespace alrobex {
    using System;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;
    using System.Resources;
    using Upload;
    using Upload.MixiConnectAPI;

    public partial class UploadContext : ApplicationContext {
        private Service _service;
        private String[] _args;
        private DirectoryInfo _tmpdir;
        private PhotoFiles _photos;
        private Session _session;
        private Album[] _albums;
		private Album _uploadAlbum;

        /// <summary>
        /// Marks a step the user abandoned; Error.Show displays nothing for it.
        /// </summary>
        public class UserCancelled : ApplicationException {
        }

        public class Error : ApplicationException {
			/// <summary>
			/// A null or empty message falls back to the ErrMsg_Unknown text.
			/// </summary>
			private static void _show(String msg) {
				if (String.IsNullOrEmpty(msg)) {
					msg = UploadContext.Localized("ErrMsg_Unknown");
				}
				MessageBox.Show(msg, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}

            public Error(String id, Object arg) : base(UploadContext.Localized(id, arg)) {}
			public Error(String id) : base(UploadContext.Localized(id)) {}
            public static void Show(Exception e) {
				if (!(e is UserCancelled)) {
					_show(e.Message);
				}
            }
            public static void Show(String id) {
                _show(UploadContext.Localized(id));
            }
            public static void By(String id, Object arg) {
                throw new Error(id, arg);
            }
            public static void By(String id) {
                throw new Error(id);
            }
        }

        /// <summary>
        /// If hooking the thread-exception handler or building the splash form throws, the context
        /// is disposed before the exception propagates.
        /// </summary>
        public UploadContext(Service service, String[] args) {
            _service = service;
            _args = args;
            Boolean internalCtor = false;
            try {
                System.Windows.Forms.Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(this.Context_ThreadException);
                this.MainForm = new SplashForm(this);
                this.MainForm.Closed += new EventHandler(this.Form_Closed);
                internalCtor = true;
            } finally {
                if (!internalCtor) {
                    base.Dispose(true);
                }
            }
        }

        private void ReleaseResources() {
            FreeResources();
        }

        #region IDisposable メンバ

        protected override void Dispose(Boolean disposing) {
            if (disposing) {
                try {
                    ReleaseResources();
                } finally {
                    base.Dispose(true);
                }
            } else {
                try {
                    FreeResources();
                } finally {
                    base.Dispose(false);
                }
            }
        }

        #endregion

		/// <summary>
		/// After the splash form closes, sign-in runs when no session exists yet. Then the album
		/// form follows, or an error notice if there is still no session. After the album form
		/// closes, progress follows only when an album was chosen. Any other closed form ends the
		/// loop.
		/// </summary>
		private void Form_Closed(Object sender, EventArgs e) {
			var next = default(Form);
			this.MainForm = null;
			if (sender is SplashForm) {
				if (_session == null) {
					var signin = new SigninForm(this, _service);
					signin.ShowDialog();
					signin.Dispose();
				}
				if (_session != null) {
					next = new AlbumForm(this);
				} else {
					next = new InformationForm("ErrMsg_LoginError");
				}
			} else if (sender is AlbumForm &&
				_uploadAlbum != null
			) {
				next = new ProgressForm(this);
			}
			if (next != null) {
				this.MainForm = next;
				Application.Idle += Context_Idle;
			} else {
				this.ExitThread();
			}
		}

		/// <summary>
		/// Runs once: it unsubscribes itself, hooks Closed on the new main form so the chain
		/// continues, and shows it.
		/// </summary>
		private void Context_Idle(Object sender, EventArgs e) {
			Application.Idle -= Context_Idle;
			if (this.MainForm != null) {
				this.MainForm.Closed += new EventHandler(this.Form_Closed);
				this.MainForm.Show();
			}
		}

		/// <summary>
		/// Every UI-thread exception ends the loop, including a UserCancelled that shows no
		/// message.
		/// </summary>
		private void Context_ThreadException(Object sender, ThreadExceptionEventArgs e) {
			UploadContext.Error.Show(e.Exception);
			this.ExitThread();
		}

		/// <summary>
		/// Records the target album and starts the background photo processing with a limit of
		/// 1024.
		/// </summary>
		public void Prepare(Album album, Boolean rotate) {
			_uploadAlbum = album;
			Photos.Prepare(1024, rotate);
		}

		/// <summary>
		/// Creates the album if no title matches. Otherwise the user must confirm reusing it, or
		/// the method returns false. Only a successful choice saves the privacy as the default.
		/// </summary>
		public Boolean Prepare(String title, String desc, String privacy, Boolean rotate) {
			int index = (_albums != null ? _albums.Length : 0);
			// Scans backwards; with 3 albums and no match, index goes 2, 1, 0 and ends at -1.
			while (index-- != 0 && _albums[index].Title != title) { }
			if (index < 0) {
				Prepare(_session.CreateAlbum(title, desc, privacy), rotate);
			} else {
				if (MessageBox.Show(Localized("WrnMsg_AlbumExists"), Localized("WrnMsg_AlbumExistsTitle"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) {
					return false;
				}
				Prepare(_albums[index], rotate);
			}
			Settings.DefaultPrivacy(privacy);
			return true;
		}

		/// <summary>
		/// On cancel, Information shows its notice and then throws UserCancelled.
		/// </summary>
		public void Done(Boolean cancelled) {
			this.MainForm.Visible = false;
			if (!cancelled) {
				MessageBox.Show(UploadContext.Localized("InfoMsg_UploadDone"), "INFORMATION", MessageBoxButtons.OK, MessageBoxIcon.Information);
				_session.OpenAlbum(_uploadAlbum);
				_session.ReleaseToken();
			} else {
				UploadContext.Information("ErrMsg_UploadCancel");
			}
		}

		public String DefaultPrivacy() {
			return Settings.DefaultPrivacy();
		}

		public PhotoFiles Photos {
			get {
				return _photos;
			}
		}

		/// <summary>
		/// Fetched once and cached; without a session, an empty array is cached instead.
		/// </summary>
		public Album[] Albums {
			get {
				if (_albums == null) {
					_albums = (_session == null) ? new Album[0] : _session.GetAlbums();
				}
				return _albums;
			}
		}

		public Service Host {
			get {
				return _service;
			}
		}

		public static String Localized(String id, Object arg1, Object arg2, Object arg3) {
			return String.Format(UploadContext.Localized(id), arg1, arg2, arg3);
		}
		public static String Localized(String id, Object arg1, Object arg2) {
			return String.Format(UploadContext.Localized(id), arg1, arg2);
		}
		public static String Localized(String id, Object arg) {
			return String.Format(UploadContext.Localized(id), arg);
		}
		public static void Confirm(String id) {
			if (MessageBox.Show(UploadContext.Localized(id), "WARNING", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No) {
				throw new UserCancelled();
			}
		}
		/// <summary>
		/// Always throws UserCancelled after the notice closes, which stops the caller's current
		/// step.
		/// </summary>
		public static void Information(String id) {
			var inform = new InformationForm(id);
			inform.ShowDialog();
			inform.Dispose();
			throw new UserCancelled();
		}
    }
}
