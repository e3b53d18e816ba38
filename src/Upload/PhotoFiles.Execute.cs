namespace Upload {
	using System;

	public partial class PhotoFiles {
		/// <summary>
		/// The worker: prepares each photo in order until StopThread clears the thread. A failed
		/// photo keeps its exception in Error and the next one goes on.
		/// </summary>
		private void Execute() {
			for (int index = 0; index < Count && _thread != null; ++index) {
				try {
					this[index].Prepare(_tmpdir, _limit, _rotate);
				} catch (Exception e) {
					this[index].Error = e;
				}
				lock (this) {
					++_done;
					_wait.Set();
				}
			}
		}
	}
}
