namespace alrobex {
	using System;
	using System.Windows.Forms;
	using Upload.MixiConnectAPI;

	/// <summary>
	/// Picks one of the user's albums, or takes a new album's title, description and privacy, and
	/// whether photos are turned by their EXIF orientation.
	/// </summary>
	public class AlbumForm : Form {
		private static readonly String[] Privacies = { "everyone", "friends", "friends_of_friends", "top_friends", "self" };

		private UploadContext _context;
		private ListBox _albums;
		private TextBox _title;
		private TextBox _desc;
		private ComboBox _privacy;
		private CheckBox _rotate;

		private static Label Caption(String id) {
			var label = new Label();
			label.Text = UploadContext.Localized(id);
			label.AutoSize = true;
			return label;
		}

		public AlbumForm(UploadContext context) {
			_context = context;
			_albums = new ListBox();
			_albums.Width = 360;
			foreach (Album album in context.Albums) {
				_albums.Items.Add(UploadContext.Localized("Album_Item", album.Title, album.Photos));
			}
			_title = new TextBox();
			_title.Width = 360;
			_desc = new TextBox();
			_desc.Width = 360;
			_privacy = new ComboBox();
			_privacy.DropDownStyle = ComboBoxStyle.DropDownList;
			foreach (String privacy in Privacies) {
				_privacy.Items.Add(UploadContext.Localized("Privacy_" + privacy));
			}
			_privacy.SelectedIndex = Array.IndexOf(Privacies, context.DefaultPrivacy());
			_rotate = new CheckBox();
			_rotate.Text = UploadContext.Localized("Album_Rotate");
			_rotate.AutoSize = true;
			var ok = new Button();
			ok.Text = "OK";
			ok.Click += new EventHandler(this.Ok_Click);
			var cancel = new Button();
			cancel.Text = "Cancel";
			cancel.Click += delegate { this.Close(); };
			FormLayout.Apply(this, UploadContext.Localized("Album_Caption"),
				Caption("Album_Existing"), _albums, Caption("Album_NewTitle"), _title,
				Caption("Album_Description"), _desc, Caption("Album_Privacy"), _privacy, _rotate, ok, cancel);
			this.AcceptButton = ok;
		}

		/// <summary>
		/// A new title makes a new album, else the picked album is used; with neither nothing
		/// happens. The form stays open when the same-title warning is cancelled.
		/// </summary>
		private void Ok_Click(Object sender, EventArgs e) {
			if (_title.Text.Length != 0) {
				if (!_context.Prepare(_title.Text, _desc.Text, Privacies[_privacy.SelectedIndex], _rotate.Checked)) {
					return;
				}
			} else if (_albums.SelectedIndex >= 0) {
				_context.Prepare(_context.Albums[_albums.SelectedIndex], _rotate.Checked);
			} else {
				return;
			}
			this.Close();
		}
	}
}
