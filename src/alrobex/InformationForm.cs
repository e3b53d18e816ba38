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
			message.Margin = new Padding(12);
			var ok = new Button();
			ok.Text = "OK";
			ok.Click += delegate { this.Close(); };
			var layout = new FlowLayoutPanel();
			layout.FlowDirection = FlowDirection.TopDown;
			layout.AutoSize = true;
			layout.WrapContents = false;
			layout.Controls.Add(message);
			layout.Controls.Add(ok);
			this.Controls.Add(layout);
			this.Text = "INFORMATION";
			this.AcceptButton = ok;
			this.AutoSize = true;
			this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterScreen;
		}
	}
}
