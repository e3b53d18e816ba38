/*
 * Shows a borderless splash window with a wait cursor and, once it is visible, runs the context's
 * Prepare on a BackgroundWorker. When the work ends, the form closes, which lets the owning
 * context move to the next form.
 */
namespace alrobex {
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Windows.Forms;
	using Upload;
	using Upload.MixiConnectAPI;
	using System.Resources;

	public class SplashForm : Form {
		private UploadContext _context;
		private System.Windows.Forms.Label label1;
		private System.ComponentModel.BackgroundWorker Job;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.ComponentModel.Container components;

		/// <summary>
		/// If InitializeComponent throws, the partly built form is disposed before the exception
		/// leaves the constructor.
		/// </summary>
		public SplashForm(UploadContext context) {
			_context = context;
			var internalCtor = false;
			try {
				this.InitializeComponent();
				internalCtor = true;
			} finally {
				if (!internalCtor) {
					base.Dispose(true);
				}
			}
		}

		private void ReleaseResources() {
			if (components != null) {
				components.Dispose();
			}
		}

		private void InitializeComponent() {
			var resource = new ComponentResourceManager(typeof(SplashForm));
			this.label1 = new System.Windows.Forms.Label();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.Job = new System.ComponentModel.BackgroundWorker();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.SuspendLayout();
			// 
			// label1
			// 
			resource.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			this.label1.UseWaitCursor = true;
			// 
			// pictureBox1
			// 
			resource.ApplyResources(this.pictureBox1, "pictureBox1");
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.TabStop = false;
			this.pictureBox1.UseWaitCursor = true;
			// 
			// Job
			// 
			this.Job.DoWork += new System.ComponentModel.DoWorkEventHandler(this.Job_DoWork);
			this.Job.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.Job_Completed);
			// 
			// SplashForm
			// 
			resource.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Window;
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SplashForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.UseWaitCursor = true;
			this.Shown += new System.EventHandler(this.Form_Shown);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout(false);
		}

		private void Form_Shown(object sender, EventArgs e) {
			this.Job.RunWorkerAsync();
		}

		private void Job_DoWork(object sender, DoWorkEventArgs e) {
			if (!_context.Prepare(this.Job)) {
				e.Cancel = true;
			}
		}

		/// <summary>
		/// Rethrows a worker failure on the UI thread, where UploadContext's thread-exception
		/// handler shows it. Otherwise the form closes, whether or not the work was cancelled.
		/// </summary>
		private void Job_Completed(object sender, RunWorkerCompletedEventArgs e) {
			if (e.Error != null) {
				throw e.Error;
			}
			this.Close();
		}

		protected override void Dispose(Boolean disposing) {
			if (disposing) {
				try {
					ReleaseResources();
				} finally {
					base.Dispose(true);
				}
			} else {
				base.Dispose(false);
			}
		}
	}
}
