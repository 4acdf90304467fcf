namespace Rendario.Common
{
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Clears and copies bitmap pixels through LockBits, row by row.
	/// </summary>
	public static class FastImageIO
	{
		public static void ClearImage(Bitmap image)
		{
			BitmapData data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, image.PixelFormat);
			try
			{
				byte[] zeros = new byte[RowBytes(image)];
				for (int y = 0; y < data.Height; y++)
				{
					Marshal.Copy(zeros, 0, data.Scan0 + y * data.Stride, zeros.Length);
				}
			}
			finally
			{
				image.UnlockBits(data);
			}
		}

		/// <summary>
		/// Returns a new bitmap of the same size, format and palette with srcImage's pixels.
		/// </summary>
		public static Bitmap CopyImage(Bitmap srcImage)
		{
			Bitmap destImage = new Bitmap(srcImage.Width, srcImage.Height, srcImage.PixelFormat);
			if (srcImage.Palette.Entries.Length > 0)
			{
				destImage.Palette = srcImage.Palette;
			}
			return CopyImage(srcImage, destImage);
		}

		/// <summary>
		/// Copies srcImage's pixels into destImage, which has the same size and format.
		/// </summary>
		public static Bitmap CopyImage(Bitmap srcImage, Bitmap destImage)
		{
			Rectangle rect = new Rectangle(0, 0, srcImage.Width, srcImage.Height);
			BitmapData srcData = srcImage.LockBits(rect, ImageLockMode.ReadOnly, srcImage.PixelFormat);
			try
			{
				BitmapData destData = destImage.LockBits(rect, ImageLockMode.WriteOnly, srcImage.PixelFormat);
				try
				{
					byte[] row = new byte[RowBytes(srcImage)];
					for (int y = 0; y < srcData.Height; y++)
					{
						Marshal.Copy(srcData.Scan0 + y * srcData.Stride, row, 0, row.Length);
						Marshal.Copy(row, 0, destData.Scan0 + y * destData.Stride, row.Length);
					}
				}
				finally
				{
					destImage.UnlockBits(destData);
				}
			}
			finally
			{
				srcImage.UnlockBits(srcData);
			}
			return destImage;
		}

		private static int RowBytes(Bitmap image)
		{
			return (image.Width * Image.GetPixelFormatSize(image.PixelFormat) + 7) / 8;
		}
	}
}
