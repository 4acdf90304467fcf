/*
 * Builds a pyramid over a 1024 x 1024 image of 256-pixel tiles, all on one TileImageProvider
 * rooted at the folder. It draws a gradient image into the root tile, then reads it back three
 * ways: a region into a GDI+ bitmap, the whole image into a small WriteableBitmap, and the whole
 * image painted through a Graphics. Each copy is saved beside the tiles. The reads all happen
 * before the tiles are moved one level down, and every file left in the folder is then printed.
 */
namespace Rendario.Common.Pyramid.Example
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Drawing.Imaging;
	using System.IO;
	using System.Windows.Media.Imaging;

	/// <summary>
	/// Draws a generated image into a tile pyramid, reads it back three ways and moves the pyramid
	/// one level down. Needs PresentationCore: Windows with .NET Framework 4.8.
	/// </summary>
	public static class Program
	{
		[STAThread]
		public static void Main(string[] args)
		{
			// With no argument, the folder gets a fresh random name under the temp path.
			string folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Size imageSize = new Size(1024, 1024);
			Size tileSize = new Size(256, 256);
			Rectangle wholeImage = new Rectangle(0, 0, imageSize.Width, imageSize.Height);

			using (TileImageProvider provider = new TileImageProvider(folder, tileSize, "{l}/{c}_{r}.png"))
			{
				// The tests show that a level-0 tile covers all 1024 image pixels, a level-1 tile
				// covers 512 and a level-2 tile covers 256, so level 2 holds 4 x 4 tiles at one
				// image pixel per tile pixel.
				PyramidTile root = new PyramidTile(0, 0, 0, 2, 2, imageSize, tileSize, provider);

				// Leaves at level 2 are written, then levels 1 and 0 are composed from them.
				using (Bitmap image = new Bitmap(imageSize.Width, imageSize.Height, PixelFormat.Format32bppArgb))
				{
					using (Graphics graphics = Graphics.FromImage(image))
					using (LinearGradientBrush brush = new LinearGradientBrush(wholeImage, Color.Navy, Color.Orange, 45f))
					{
						graphics.FillRectangle(brush, wholeImage);
						// The ellipse's 256..768 box spans only the inner four level-2 tiles,
						// columns and rows 1 and 2.
						graphics.FillEllipse(Brushes.White, 256, 256, 512, 512);
					}
					root.DrawImage(image, wholeImage, 2, null);
				}

				using (Bitmap region = new Bitmap(400, 300, PixelFormat.Format32bppArgb))
				{
					// The region runs from x 200 to 600 and y 300 to 600, which touches level-2
					// columns 0 to 2 and rows 1 and 2: six tiles, read 1:1 into a bitmap of the
					// same 400 x 300 size.
					root.Read(new Rectangle(200, 300, 400, 300), 2, region);
					region.Save(Path.Combine(folder, "region.png"));
				}

				// A 256-pixel target for the 1024-pixel image is a quarter scale, the same ratio
				// as the single level-0 tile.
				WriteableBitmap overview = new WriteableBitmap(256, 256, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
				root.CopyTo(overview, wholeImage, 2);
				using (FileStream stream = File.Create(Path.Combine(folder, "overview.png")))
				{
					PngBitmapEncoder encoder = new PngBitmapEncoder();
					encoder.Frames.Add(BitmapFrame.Create(overview));
					encoder.Save(stream);
				}

				using (Bitmap painted = new Bitmap(512, 512, PixelFormat.Format32bppArgb))
				{
					using (Graphics graphics = Graphics.FromImage(painted))
					{
						// A 512-pixel target for the whole image is half scale, the ratio of a
						// level-1 tile's 512 image pixels to its 256 tile pixels.
						root.Paint(1, wholeImage, new Rectangle(0, 0, 512, 512), graphics, null, new List<Rectangle>(), false);
					}
					painted.Save(Path.Combine(folder, "painted.png"));
				}

				// The batch is built breadth-first; applying it deepest level first keeps every
				// tile's new place free when it is moved there.
				List<MoveTileImageRecord> batch = new List<MoveTileImageRecord>();
				List<TilesQueueRecord> tilesQueue = new List<TilesQueueRecord>();
				// One level down with zero offsets keeps each column and row, so for example 2/3/3
				// goes to 3/3/3.
				tilesQueue.Add(new TilesQueueRecord(root, 1, 0, 0));
				// Count is read again on every pass because processing a record may append more
				// records. The tests show the whole 21-tile tree ends up in the batch this way.
				for (int i = 0; i < tilesQueue.Count; i++)
				{
					TilesQueueRecord record = tilesQueue[i];
					record.Tile.PrepareMoveImagesBatch(batch, record.NumLevels, record.ToRight, record.ToBottom, 2, tilesQueue);
				}
				for (int i = batch.Count - 1; i >= 0; i--)
				{
					MoveTileImageRecord move = batch[i];
					// A failed move is only reported, and the remaining moves still run.
					if (!provider.MoveImage(move.OldLevel, move.OldColumn, move.OldRow, move.NewLevel, move.NewColumn, move.NewRow))
						Console.WriteLine("Could not move tile {0}/{1}_{2}", move.OldLevel, move.OldColumn, move.OldRow);
				}

				foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
				{
					Console.WriteLine(file);
				}
			}
		}
	}
}
