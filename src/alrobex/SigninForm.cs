namespace alrobex {
	using System;
	using System.Drawing;
	using System.Net;
	using System.Windows.Forms;
	using Upload.MixiConnectAPI;

	/// <summary>
	/// The user opens the service's sign-in address in a browser and brings back the authorization
	/// code; OK exchanges it for a session and hands that to the context.
	/// </summary>
	public class SigninForm : Form {
		private UploadContext _context;
		private Service _service;
		private TextBox _code;

		public SigninForm(UploadContext context, Service service) {
			_context = context;
			_service = service;
			var prompt = new Label();
			prompt.Text = UploadContext.Localized("Signin_Prompt");
			prompt.AutoSize = true;
			prompt.MaximumSize = new Size(480, 0);
			var url = new TextBox();
			url.ReadOnly = true;
			url.Text = service.AuthorizeUrl();
			url.Width = 480;
			var label = new Label();
			label.Text = UploadContext.Localized("Signin_Code");
			label.AutoSize = true;
			_code = new TextBox();
			_code.Name = "code";
			_code.Width = 480;
			var ok = new Button();
			ok.Text = "OK";
			ok.Click += new EventHandler(this.Ok_Click);
			var cancel = new Button();
			cancel.Text = "Cancel";
			cancel.DialogResult = DialogResult.Cancel;
			FormLayout.Apply(this, UploadContext.Localized("Signin_Title"), prompt, url, label, _code, ok, cancel);
			this.AcceptButton = ok;
			this.CancelButton = cancel;
		}

		/// <summary>
		/// An empty code keeps the form open; a code the service refuses closes it without a
		/// session.
		/// </summary>
		private void Ok_Click(Object sender, EventArgs e) {
			if (String.IsNullOrEmpty(_code.Text)) {
				return;
			}
			try {
				_context.Session = Session.with(_service, _code.Text);
			} catch (WebException) {
			} catch (Error) {
			}
			this.Close();
		}
	}
}
