namespace alrobex {
	using System;
	using System.Windows.Forms;

	/// <summary>
	/// The layout of the program's own dialogs: their controls top to bottom in a form that fits them.
	/// </summary>
	internal static class FormLayout {
		public static void Apply(Form form, String text, params Control[] controls) {
			var layout = new FlowLayoutPanel();
			layout.FlowDirection = FlowDirection.TopDown;
			layout.AutoSize = true;
			layout.WrapContents = false;
			layout.Padding = new Padding(8);
			layout.Controls.AddRange(controls);
			form.Controls.Add(layout);
			form.Text = text;
			form.AutoSize = true;
			form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			form.FormBorderStyle = FormBorderStyle.FixedDialog;
			form.MaximizeBox = false;
			form.MinimizeBox = false;
			form.StartPosition = FormStartPosition.CenterScreen;
		}
	}
}
