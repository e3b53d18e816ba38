namespace alrobex {
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// Shows one message of the messages resource with an OK button, as the next main form or as a
	/// modal dialog.
	/// </summary>
	public class InformationForm : Form {
		public InformationForm(String id) {
			var message = new Label();
			message.Text = UploadContext.Localized(id);
			message.AutoSize = true;
			message.MaximumSize = new Size(360, 0);
			var ok = new Button();
			ok.Text = "OK";
			ok.Click += delegate { this.Close(); };
			FormLayout.Apply(this, "INFORMATION", message, ok);
			this.AcceptButton = ok;
		}
	}
}
