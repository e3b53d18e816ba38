namespace Upload {

	using System;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.IO;

	public partial class PhotoFile {
		private const int ThumbnailSize = 128;
		private const int OrientationTag = 0x0112;

		/// <summary>
		/// Indexed by the EXIF orientation value (1 to 8): the turn that shows the photo upright.
		/// </summary>
		private static readonly RotateFlipType[] Orientations = {
			RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipNone,
			RotateFlipType.RotateNoneFlipX, RotateFlipType.Rotate180FlipNone,
			RotateFlipType.Rotate180FlipX, RotateFlipType.Rotate90FlipX,
			RotateFlipType.Rotate90FlipNone, RotateFlipType.Rotate270FlipX,
			RotateFlipType.Rotate270FlipNone
		};

		/// <summary>
		/// A copy whose longer side is at most limit; a smaller image keeps its size.
		/// </summary>
		private static Bitmap Shrink(Image image, int limit) {
			var scale = Math.Min(1.0, (double)limit / Math.Max(image.Width, image.Height));
			return new Bitmap(image, (int)Math.Round(image.Width * scale), (int)Math.Round(image.Height * scale));
		}

		/// <summary>
		/// Writes the photo to upload into tmpdir as a JPEG within limit, turned by its EXIF
		/// orientation when rotate is asked, and makes its thumbnail.
		/// </summary>
		public void Prepare(DirectoryInfo tmpdir, int limit, bool rotate) {
			using (var image = Image.FromFile(_path)) {
				if (rotate && Array.IndexOf(image.PropertyIdList, OrientationTag) >= 0) {
					// A value of 1 to 8 in one of the two bytes, whichever byte order the file keeps.
					var value = image.GetPropertyItem(OrientationTag).Value;
					var orientation = value[0] | value[1];
					if (orientation < Orientations.Length) {
						image.RotateFlip(Orientations[orientation]);
					}
				}
				using (var photo = Shrink(image, limit)) {
					_tmp = MakeTmpFileName(tmpdir);
					photo.Save(_tmp, ImageFormat.Jpeg);
					_thumb = Shrink(photo, ThumbnailSize);
				}
			}
		}

		/// <summary>
		/// The prepared file, the one that is uploaded.
		/// </summary>
		public FileInfo Prepared {
			get {
				return new FileInfo(_tmp);
			}
		}

		private void FreeResources() {
			if (_thumb != null) {
				_thumb.Dispose();
				_thumb = null;
			}
			if (_tmp != null) {
				System.IO.File.Delete(_tmp);
				_tmp = null;
			}
		}
	}
}
