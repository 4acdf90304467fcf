namespace Rendario.Common
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Windows.Media;
	using System.Windows.Media.Imaging;
	using PixelFormat = System.Drawing.Imaging.PixelFormat;
	using MediaPixelFormat = System.Windows.Media.PixelFormat;
	using Int32Rect = System.Windows.Int32Rect;

	/// <summary>
	/// Converts between GDI+ bitmaps and WPF bitmap sources, and tests polygons for overlap.
	/// </summary>
	public static class Utilities
	{
		/// <summary>
		/// Returns PixelFormats.Default for a format that has no WPF match.
		/// </summary>
		public static MediaPixelFormat ConvertPixelFormat(PixelFormat pixelFormat)
		{
			foreach (KeyValuePair<PixelFormat, MediaPixelFormat> pair in PixelFormatTable.Pairs)
			{
				if (pair.Key == pixelFormat)
					return pair.Value;
			}
			return PixelFormats.Default;
		}

		/// <summary>
		/// Returns PixelFormat.Undefined for a format that has no GDI+ match.
		/// </summary>
		public static PixelFormat ConvertPixelFormat(MediaPixelFormat pixelFormat)
		{
			foreach (KeyValuePair<PixelFormat, MediaPixelFormat> pair in PixelFormatTable.Pairs)
			{
				if (pair.Value == pixelFormat)
					return pair.Key;
			}
			return PixelFormat.Undefined;
		}

		public static BitmapPalette ConvertPalette(ColorPalette palette)
		{
			if (palette == null || palette.Entries.Length == 0)
				return null;

			List<System.Windows.Media.Color> colors = new List<System.Windows.Media.Color>();
			foreach (System.Drawing.Color color in palette.Entries)
			{
				colors.Add(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
			}
			return new BitmapPalette(colors);
		}

		/// <summary>
		/// Returns a copy of the image's pixels at 96 dpi. An image that is not a Bitmap, or whose
		/// format has no WPF match, is first drawn into a 32bppArgb bitmap.
		/// </summary>
		public static BitmapSource GetBitmapSource(Image image)
		{
			Bitmap bitmap = image as Bitmap;
			MediaPixelFormat format = bitmap != null ? ConvertPixelFormat(bitmap.PixelFormat) : PixelFormats.Default;
			if (format == PixelFormats.Default)
			{
				bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
				using (Graphics graphics = Graphics.FromImage(bitmap))
				{
					graphics.DrawImage(image, 0, 0, image.Width, image.Height);
				}
				format = PixelFormats.Bgra32;
			}

			BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
			try
			{
				return BitmapSource.Create(data.Width, data.Height, 96, 96, format, ConvertPalette(bitmap.Palette),
					data.Scan0, data.Stride * data.Height, data.Stride);
			}
			finally
			{
				bitmap.UnlockBits(data);
				if (bitmap != image)
					bitmap.Dispose();
			}
		}

		/// <summary>
		/// Returns a new Bitmap with the source's pixels. A source whose format has no GDI+ match is
		/// converted to Bgra32 first.
		/// </summary>
		public static Bitmap GetBitmap(BitmapSource bitmapSource)
		{
			PixelFormat format = ConvertPixelFormat(bitmapSource.Format);
			if (format == PixelFormat.Undefined)
			{
				bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Bgra32, null, 0);
				format = PixelFormat.Format32bppArgb;
			}

			Bitmap bitmap = new Bitmap(bitmapSource.PixelWidth, bitmapSource.PixelHeight, format);
			if ((format & PixelFormat.Indexed) != 0 && bitmapSource.Palette != null)
			{
				ColorPalette palette = bitmap.Palette;
				IList<System.Windows.Media.Color> colors = bitmapSource.Palette.Colors;
				for (int i = 0; i < palette.Entries.Length && i < colors.Count; i++)
				{
					palette.Entries[i] = System.Drawing.Color.FromArgb(colors[i].A, colors[i].R, colors[i].G, colors[i].B);
				}
				bitmap.Palette = palette;
			}

			CopyToBitmap(bitmapSource, bitmap);
			return bitmap;
		}

		/// <summary>
		/// Writes the source's pixels into a bitmap of the same size and format.
		/// </summary>
		public static void CopyToBitmap(BitmapSource bitmapSource, Bitmap bitmap)
		{
			BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
			try
			{
				bitmapSource.CopyPixels(Int32Rect.Empty, data.Scan0, data.Stride * data.Height, data.Stride);
			}
			finally
			{
				bitmap.UnlockBits(data);
			}
		}

		/// <summary>
		/// Whether two convex polygons overlap. Polygons that only touch at an edge or a corner do
		/// not.
		/// </summary>
		public static bool ArePolygonsIntersecting(PointF[] polygonA, PointF[] polygonB)
		{
			return !HasSeparatingAxis(polygonA, polygonB) && !HasSeparatingAxis(polygonB, polygonA);
		}

		/// <summary>
		/// Whether the normal of one of the polygon's edges separates the two polygons' projections.
		/// </summary>
		private static bool HasSeparatingAxis(PointF[] polygon, PointF[] other)
		{
			for (int i = 0; i < polygon.Length; i++)
			{
				PointF start = polygon[i];
				PointF end = polygon[(i + 1) % polygon.Length];
				double normalX = end.Y - start.Y;
				double normalY = start.X - end.X;
				if (normalX == 0 && normalY == 0)
					continue;

				double minA, maxA, minB, maxB;
				Project(polygon, normalX, normalY, out minA, out maxA);
				Project(other, normalX, normalY, out minB, out maxB);
				if (maxA <= minB || maxB <= minA)
					return true;
			}
			return false;
		}

		private static void Project(PointF[] polygon, double axisX, double axisY, out double min, out double max)
		{
			min = double.MaxValue;
			max = double.MinValue;
			foreach (PointF point in polygon)
			{
				double projection = point.X * axisX + point.Y * axisY;
				min = Math.Min(min, projection);
				max = Math.Max(max, projection);
			}
		}

		/// <summary>
		/// Kept in its own class so that Utilities loads where WPF is missing.
		/// </summary>
		private static class PixelFormatTable
		{
			public static readonly KeyValuePair<PixelFormat, MediaPixelFormat>[] Pairs =
			{
				new KeyValuePair<PixelFormat, MediaPixelFormat>(PixelFormat.Format32bppArgb, PixelFormats.Bgra32),
				new KeyValuePair<PixelFormat, MediaPixelFormat>(PixelFormat.Format32bppPArgb, PixelFormats.Pbgra32),
				new KeyValuePair<PixelFormat, MediaPixelFormat>(PixelFormat.Format32bppRgb, PixelFormats.Bgr32),
				new KeyValuePair<PixelFormat, MediaPixelFormat>(PixelFormat.Format24bppRgb, PixelFormats.Bgr24),
				new KeyValuePair<PixelFormat, MediaPixelFormat>(PixelFormat.Format16bppRgb555, PixelFormats.Bgr555),
				new KeyValuePair<PixelFormat, MediaPixelFormat>(PixelFormat.Format16bppRgb565, PixelFormats.Bgr565),
				new KeyValuePair<PixelFormat, MediaPixelFormat>(PixelFormat.Format16bppGrayScale, PixelFormats.Gray16),
				new KeyValuePair<PixelFormat, MediaPixelFormat>(PixelFormat.Format8bppIndexed, PixelFormats.Indexed8),
				new KeyValuePair<PixelFormat, MediaPixelFormat>(PixelFormat.Format4bppIndexed, PixelFormats.Indexed4),
				new KeyValuePair<PixelFormat, MediaPixelFormat>(PixelFormat.Format1bppIndexed, PixelFormats.Indexed1)
			};
		}
	}
}
