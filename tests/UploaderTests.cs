/*
 * Tests the uploader end to end through its own classes, each test in a fresh temporary folder
 * that SetUp makes and TearDown deletes with all its contents. The helpers build on one another:
 * Photo writes plain JPEGs, Started runs the context's preparation, SignedIn adds a real
 * authorization code from the service's sign-in address, and ClosingDialogs dismisses modal
 * prompts so a test that raises one does not block. The fixture runs in an STA apartment, as
 * Windows Forms controls need.
 */
namespace alrobex.Tests {
	using System;
	using System.ComponentModel;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Threading;
	using System.Windows.Forms;
	using NUnit.Framework;
	using Upload;
	using Upload.MixiConnectAPI;

	/// <summary>
	/// The jobs through the program's own classes, against the stand-in of the service
	/// (stubs/start.sh, with STAND_IN_TOKEN_LIFETIME=2 so that every token is near its end).
	/// </summary>
	[TestFixture, Apartment(ApartmentState.STA)]
	public class UploaderTests {
		private String _dir;

		[SetUp]
		public void MakeFolder() {
			_dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		}

		[TearDown]
		public void RemoveFolder() {
			Directory.Delete(_dir, true);
		}

		/// <summary>
		/// Writes a JPEG with no content, of an exact size; the size is all the tests check.
		/// </summary>
		private String Photo(String name, int width, int height) {
			var path = Path.Combine(_dir, name);
			using (var image = new Bitmap(width, height)) {
				image.Save(path, ImageFormat.Jpeg);
			}
			return path;
		}

		/// <summary>
		/// What the user brings back from the stand-in's sign-in page.
		/// </summary>
		private static String AuthorizationCode(Service service) {
			var request = (HttpWebRequest)WebRequest.Create(service.AuthorizeUrl());
			// Redirects are turned off so that the response's Location header stays readable; the
			// code is the text after the last '=' in it.
			request.AllowAutoRedirect = false;
			using (var response = request.GetResponse()) {
				return response.Headers["Location"].Split('=').Last();
			}
		}

		private static void SignIn(UploadContext context, String code) {
			// Drives the form as a user would: it finds the box by its Name "code" and clicks OK
			// through AcceptButton, and DoEvents runs the pending messages from Close before the
			// form is disposed.
			using (var form = new SigninForm(context, context.Host)) {
				form.Show();
				form.Controls.Find("code", true)[0].Text = code;
				form.AcceptButton.PerformClick();
				Application.DoEvents();
			}
		}

		private UploadContext Started(params String[] args) {
			var context = new UploadContext(Program.CreateService(), args);
			// A new worker never has a cancel pending, so Prepare must return true here unless it
			// throws.
			Assert.IsTrue(context.Prepare(new BackgroundWorker()));
			return context;
		}

		private UploadContext SignedIn(params String[] args) {
			var context = Started(args);
			SignIn(context, AuthorizationCode(context.Host));
			return context;
		}

		/// <summary>
		/// While it lasts, every dialog that opens is closed as if the user closed it.
		/// </summary>
		private static IDisposable ClosingDialogs() {
			// A Forms timer ticks on the UI thread, and a modal dialog's own message loop keeps it
			// ticking. Every 200 ms it closes the newest modal form, which counts as Cancel.
			// Disposing the returned timer stops it.
			var timer = new System.Windows.Forms.Timer();
			timer.Interval = 200;
			timer.Tick += delegate {
				var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal);
				if (dialog != null) {
					dialog.Close();
				}
			};
			timer.Start();
			return timer;
		}

		[Test]
		public void StartKeepsOnlyJpegsAndEndsWithoutOne() {
			var text = Path.Combine(_dir, "notes.txt");
			File.WriteAllText(text, "not a photo");
			using (var context = Started(Photo("a.jpg", 8, 8), text)) {
				Assert.AreEqual(1, context.Photos.Count);
				Assert.AreEqual(Path.Combine(_dir, "a.jpg"), context.Photos[0].FileName);
			}
			// Only the text file is given, so no photo is kept and Prepare throws Error with the
			// localized no-photo message.
			var error = Assert.Throws<UploadContext.Error>(() => Started(text));
			Assert.AreEqual(UploadContext.Localized("ErrMsg_NoPhoto"), error.Message);
			StringAssert.Contains("JPEG", error.Message);
		}

		[Test]
		public void SigninTakesOnlyACodeTheServiceGave() {
			using (var context = Started(Photo("a.jpg", 8, 8))) {
				SignIn(context, "wrong");
				Assert.IsNull(context.Session);
				using (var form = new SigninForm(context, context.Host)) {
					form.Show();
					form.AcceptButton.PerformClick();
					Assert.IsTrue(form.Visible, "an empty code keeps the form open");
				}
				SignIn(context, AuthorizationCode(context.Host));
				Assert.IsNotNull(context.Session);
				Assert.IsNotNull(context.Session.GetAlbums());
			}
		}

		[Test]
		public void TokenNearItsEndIsRefreshed() {
			using (var context = SignedIn(Photo("a.jpg", 8, 8))) {
				// Waits 2.5 seconds so that the token got at sign-in has passed its lifetime
				// before the next call needs it.
				Thread.Sleep(2500);
				Assert.IsNotNull(context.Session.GetAlbums());
			}
		}

		[Test]
		public void NewAlbumGetsTheUploadAndItsPrivacyBecomesTheDefault() {
			// Quotes and non-ASCII text check that the title comes back unchanged; the GUID keeps
			// it unique across runs.
			var title = "旅行 \"" + Guid.NewGuid() + "\"";
			using (var context = SignedIn(Photo("big.jpg", 2048, 1024), Photo("small.jpg", 300, 400))) {
				Assert.IsTrue(context.Prepare(title, "desc", "friends", false));
				Assert.AreEqual("friends", context.DefaultPrivacy());
				for (int i = 0; i < context.Photos.Count; ++i) {
					context.Upload(context.Photos.Safe(i));
				}
				var album = context.Session.GetAlbums().Single(a => a.Title == title);
				Assert.AreEqual(2, album.Photos);
				Assert.AreEqual("friends", album.Privacy);
				Assert.AreEqual("desc", album.Description);
				var stored = Directory.GetFiles(Path.Combine("/tmp/mixi-stand-in/photos", album.ID)).OrderBy(f => f)
					.Select(f => { using (var image = Image.FromFile(f)) return image.Size; });
				// These sizes follow Shrink with a limit of 1024: 2048x1024 scales by min(1,
				// 1024/2048) = 0.5 to 1024x512, and 300x400 stays as it is because the scale is
				// capped at 1.
				CollectionAssert.AreEqual(new[] { new Size(1024, 512), new Size(300, 400) }, stored);
			}
		}

		[Test]
		public void ExistingAlbumIsUsedWithoutMakingAnother() {
			var title = Guid.NewGuid().ToString();
			using (var context = SignedIn(Photo("a.jpg", 8, 8))) {
				context.Prepare(title, "", "self", false);
				var count = context.Session.GetAlbums().Length;
				using (var later = SignedIn(Photo("b.jpg", 8, 8))) {
					var existing = later.Albums.Single(a => a.Title == title);
					using (ClosingDialogs()) {
						// The title repeats, so the warning dialog opens and ClosingDialogs
						// cancels it; Prepare then returns false and leaves the privacy of the
						// first album, "self", as the default.
						Assert.IsFalse(later.Prepare(title, "", "everyone", false), "Cancel on the same-title warning");
					}
					Assert.AreEqual("self", later.DefaultPrivacy());
					later.Prepare(existing, false);
					later.Upload(later.Photos.Safe(0));
					// An unchanged album count shows that the upload went into the existing album.
					Assert.AreEqual(count, later.Session.GetAlbums().Length);
					Assert.AreEqual(1, later.Session.GetAlbums().Single(a => a.Title == title).Photos);
				}
			}
		}

		[Test]
		public void CancelledUploadEndsWithTheInformation() {
			using (var context = SignedIn(Photo("a.jpg", 8, 8))) {
				context.MainForm = new Form();
				using (ClosingDialogs()) {
					// ClosingDialogs closes the dialog that Done opens, and Done(true) must then
					// throw UserCancelled.
					Assert.Throws<UploadContext.UserCancelled>(() => context.Done(true));
				}
			}
		}

		[Test]
		public void AnErrorIsShownAndEndsTheProgram() {
			using (var context = Started(Photo("a.jpg", 8, 8))) {
				var ended = false;
				context.ThreadExit += delegate { ended = true; };
				using (ClosingDialogs()) {
					// Raises the event the same way ReportingContext does for a posted callback;
					// the test passes only when the context's handler ends its thread, which
					// ThreadExit reports.
					Application.OnThreadException(new Error());
				}
				Assert.IsTrue(ended);
			}
		}

		[Test]
		public void ExtractIdFindsTheFirstIdAtAnyDepth() {
			// The walk enters entry, then the tags array and the object inside it, and meets id 42
			// before the outer "7". The number comes back as the text "42". In the second call
			// "ids" is not "id", so the result is null.
			Assert.AreEqual("42", "{\"entry\":{\"tags\":[1,{\"x\":null}],\"id\":42},\"id\":\"7\"}".ExtractId());
			Assert.IsNull("{\"entry\":[{\"ids\":\"1\"}]}".ExtractId());
		}

		private PhotoFiles Prepared(Boolean rotate, params String[] paths) {
			var photos = new PhotoFiles(Directory.CreateDirectory(Path.Combine(_dir, "tmp")));
			photos.AddRange(paths.Select(p => new PhotoFile(p)));
			photos.Prepare(1024, rotate);
			return photos;
		}

		private static Size PreparedSize(PhotoFile photo) {
			using (var image = Image.FromFile(photo.Prepared.FullName)) {
				return image.Size;
			}
		}

		[Test]
		public void PreparationShrinksToTheLimitAndGoesOnAfterADamagedPhoto() {
			var damaged = Path.Combine(_dir, "damaged.jpg");
			File.WriteAllBytes(damaged, new byte[] { 0xff, 0xd8, 0xff, 0xe0, 1, 2 });
			// 3000x1500 scales by 1024/3000 to 1024x512. The damaged file throws in Prepare, the
			// exception is kept in Error, and preparation goes on to the next photo. 640x480 is
			// within the limit and keeps its size.
			var photos = Prepared(false, Photo("wide.jpg", 3000, 1500), damaged, Photo("small.jpg", 640, 480));
			Assert.AreEqual(new Size(1024, 512), PreparedSize(photos.Safe(0)));
			Assert.IsNotNull(photos.Safe(1).Error);
			Assert.AreEqual(new Size(640, 480), PreparedSize(photos.Safe(2)));
			Assert.IsNotNull(photos.Safe(2).Thumbnail);
			// The collection and every photo are disposed; each photo's FreeResources deletes its
			// prepared file, so the folder must end up empty.
			photos.Dispose();
			photos.ForEach(p => p.Dispose());
			CollectionAssert.IsEmpty(Directory.GetFiles(Path.Combine(_dir, "tmp")));
		}

		/// <summary>
		/// A JPEG whose EXIF orientation is 6 (turn 90 degrees clockwise to view).
		/// </summary>
		private String TurnedPhoto() {
			var path = Photo("turned.jpg", 40, 20);
			var jpeg = File.ReadAllBytes(path);
			var exif = new byte[] { 0xff, 0xe1, 0, 34, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,
				(byte)'M', (byte)'M', 0, 42, 0, 0, 0, 8, 0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, 6, 0, 0, 0, 0, 0, 0 };
			// Inserts the orientation segment after the first two bytes of the 40x20 JPEG.
			File.WriteAllBytes(path, jpeg.Take(2).Concat(exif).Concat(jpeg.Skip(2)).ToArray());
			return path;
		}

		[Test]
		public void OrientationTurnsThePhotoOnlyWhenAsked() {
			// With rotate on, orientation 6 selects Rotate90FlipNone from Orientations, which
			// swaps the sides to 20x40; with rotate off the photo stays 40x20.
			Assert.AreEqual(new Size(20, 40), PreparedSize(Prepared(true, TurnedPhoto()).Safe(0)));
			Assert.AreEqual(new Size(40, 20), PreparedSize(Prepared(false, TurnedPhoto()).Safe(0)));
		}
	}
}
