/*
 * Checks that CopyImage keeps the format and its own pixels, and that ClearImage zeroes them.
 */
namespace Rendario.Common.Tests
{
	using System.Drawing;
	using System.Drawing.Imaging;
	using Xunit;

	public class FastImageIOTests
	{
		[Fact]
		public void CopyIsIndependentAndClearZeroesIt()
		{
			Bitmap source = new Bitmap(5, 3, PixelFormat.Format24bppRgb);
			source.SetPixel(4, 2, Color.FromArgb(10, 20, 30));
			source.SetPixel(0, 1, Color.FromArgb(40, 50, 60));

			Bitmap copy = FastImageIO.CopyImage(source);
			// Changing the source after copying shows that the copy holds its own pixels.
			source.SetPixel(4, 2, Color.White);

			Assert.Equal(PixelFormat.Format24bppRgb, copy.PixelFormat);
			Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), copy.GetPixel(4, 2).ToArgb());
			Assert.Equal(Color.FromArgb(40, 50, 60).ToArgb(), copy.GetPixel(0, 1).ToArgb());

			FastImageIO.ClearImage(copy);
			// 24bppRgb has no alpha, so zeroed bytes read back as opaque black.
			Assert.Equal(Color.Black.ToArgb(), copy.GetPixel(4, 2).ToArgb());
			Assert.Equal(Color.Black.ToArgb(), copy.GetPixel(0, 1).ToArgb());
		}
	}
}
