/*
 * Holds a list of photos and processes them on one background thread, started by Prepare with a
 * size limit and a rotate flag. Safe(index) blocks until the worker has passed that index,
 * finished every item or died, and then returns the item.
 */
namespace Upload {
	using System;
	using System.IO;
	using System.Collections.Generic;
	using System.Threading;

	public partial class PhotoFiles : List<PhotoFile>, IDisposable {

		private DirectoryInfo _tmpdir;
		private Thread _thread;
		private AutoResetEvent _wait;
		private int _limit;
		private bool _rotate;
		private int _done;

		public  PhotoFiles(DirectoryInfo tmpdir) {
			_tmpdir = tmpdir;
		}

		private void ReleaseResources() {
			StopThread();
		}

		private void StopThread() {
			if (_thread != null) {
				var thread = _thread;
				_thread = null;
				thread.Join();
			}
		}

		/// <summary>
		/// _done is checked under the lock, and Reset happens before the lock is released. So only
		/// a signal after the check ends the wait. For index 2, it returns once _done is 3 or more.
		/// </summary>
		public PhotoFile Safe(int index) {
			while (_thread != null) {
				lock (this) {
					if (_done == Count || !_thread.IsAlive) {
						_thread.Join();
						_thread = null;
						break;
					} else if (index < _done) {
						break;
					} else {
						_wait.Reset();
					}
				}
				_wait.WaitOne();
			}
			return this[index];
		}

		/// <summary>
		/// Does nothing while a worker thread is still held or the list is empty.
		/// </summary>
		public void Prepare(int limit, bool rotate) {
			if (_thread == null && Count != 0) {
				_limit	= limit;
				_rotate	= rotate;
				_done = 0;
				_wait = new AutoResetEvent(false);
				_thread = new Thread(new ThreadStart(Execute));
				_thread.IsBackground = true;
				_thread.Start();
			}
		}

		protected virtual void Dispose(bool disposing) {
			if (disposing) {
				ReleaseResources();
			} else {
				StopThread();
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
