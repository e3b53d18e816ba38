namespace alrobex {
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;
	using Upload;

	/// <summary>
	/// Uploads the prepared photos in order on a worker, showing the count and the current photo's
	/// thumbnail; Cancel stops after the current photo.
	/// </summary>
	public class ProgressForm : Form {
		private UploadContext _context;
		private BackgroundWorker _job;
		private PictureBox _thumbnail;
		private ProgressBar _bar;
		private Label _count;
		private Button _cancel;

		public ProgressForm(UploadContext context) {
			_context = context;
			_thumbnail = new PictureBox();
			_thumbnail.Size = new Size(128, 128);
			_thumbnail.SizeMode = PictureBoxSizeMode.Zoom;
			_bar = new ProgressBar();
			_bar.Width = 300;
			_bar.Maximum = context.Photos.Count;
			_count = new Label();
			_count.AutoSize = true;
			_cancel = new Button();
			_cancel.Text = "Cancel";
			_cancel.Click += new EventHandler(this.Cancel_Click);
			_job = new BackgroundWorker();
			_job.WorkerReportsProgress = true;
			_job.WorkerSupportsCancellation = true;
			_job.DoWork += new DoWorkEventHandler(this.Job_DoWork);
			_job.ProgressChanged += new ProgressChangedEventHandler(this.Job_ProgressChanged);
			_job.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.Job_Completed);
			FormLayout.Apply(this, UploadContext.Localized("Progress_Caption"), _thumbnail, _bar, _count, _cancel);
			this.Shown += delegate { _job.RunWorkerAsync(); };
		}

		/// <summary>
		/// A photo that failed to prepare is passed over and the others go on.
		/// </summary>
		private void Job_DoWork(Object sender, DoWorkEventArgs e) {
			var photos = _context.Photos;
			for (int index = 0; index < photos.Count; ++index) {
				if (_job.CancellationPending) {
					e.Cancel = true;
					return;
				}
				var photo = photos.Safe(index);
				_job.ReportProgress(index, photo);
				if (photo.Error == null) {
					_context.Upload(photo);
				}
			}
		}

		private void Job_ProgressChanged(Object sender, ProgressChangedEventArgs e) {
			var photo = (PhotoFile)e.UserState;
			_bar.Value = e.ProgressPercentage;
			_count.Text = UploadContext.Localized("Progress_Count", e.ProgressPercentage + 1, _bar.Maximum);
			_thumbnail.Image = photo.Thumbnail;
		}

		private void Cancel_Click(Object sender, EventArgs e) {
			_cancel.Enabled = false;
			_job.CancelAsync();
		}

		/// <summary>
		/// An upload error is rethrown on the UI thread so Application.ThreadException shows it.
		/// </summary>
		private void Job_Completed(Object sender, RunWorkerCompletedEventArgs e) {
			if (e.Error != null) {
				throw e.Error;
			}
			_context.Done(e.Cancelled);
			this.Close();
		}
	}
}
