namespace Rendario.Common.Pyramid
{
	using System;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Windows.Media.Imaging;
	using Rendario.Common.Cache;

	/// <summary>
	/// The tile store that a PyramidTile reads its tiles from and writes them to.
	/// </summary>
	public interface ITileImageProvider
	{
		Reference<Bitmap> GetImage(int level, int column, int row);

		void SaveImage(Bitmap image, int level, int column, int row);

		BitmapSource PixelsToScaledBitmapSource(Size sourceSize, Size targetSize,
			System.Windows.Media.PixelFormat pixelFormat, IntPtr buffer, int bufferSize, int stride, ColorPalette palette);

		ImageCacheState CheckImage(int level, int column, int row);

		void QueueLoad(int level, int column, int row);

		void ImageChanged(int level, int column, int row);

		void DeleteImage(int level, int column, int row);
	}
}
