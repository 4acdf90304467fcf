/*
 * Keeps a tile pyramid for one large image: each tile covers a rectangle of the finest-level image
 * (imageRegion), owns step × step children one level finer, and stores its pixels through the
 * shared ITileImageProvider under its (level, column, row) key. The constructor builds the whole
 * tree recursively down to maxLevel and gives each tile a matrix that maps finest-level
 * coordinates into its own bitmap's pixels. Writes go to the tiles at the drawing maxLevel first,
 * and each coarser tile is then recomposed from its children on the way back up, so parents read
 * finished child bitmaps. Reads, copies and painting walk down from the top to a chosen level, and
 * painting can fill gaps from coarser cached tiles and queue loads for missing ones. Provider
 * bitmaps are locked as objects around pixel access, and drawMatrix is locked around every point
 * transformation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Windows.Media.Imaging;
using System.Drawing.Drawing2D;
using Rendario.Common.Cache;

using Point = System.Drawing.Point;
using RendarioPoint = Rendario.Types.Point;
using Int32Rect = System.Windows.Int32Rect;
using PixelFormat = System.Windows.Media.PixelFormat;

namespace Rendario.Common.Pyramid
{
	public class PyramidTile
	{
		/// <summary>
		/// Shared by all tiles and built once in the static constructor, with its wrap mode set to
		/// clamp at the image edges instead of tiling.
		/// </summary>
		private static readonly ImageAttributes DrawAttributes;
		/// <summary>
		/// Holds step × step children in column-major order (every row of the first child column,
		/// then the next column); it stays empty at the tree's finest level, and
		/// UpdateTileParameters depends on this order.
		/// </summary>
		private readonly List<PyramidTile> children = new List<PyramidTile>();

		/// <summary>
		/// Pyramid coordinates of this tile: lower levels are coarser, the scale factor is 1 at
		/// maxLevel, and column and row count tiles of tileSize at this level.
		/// </summary>
		private int level;
		private int column;
		private int row;
		private Size wholeImageSize;
		/// <summary>
		/// Pixel size of this tile's bitmap; it is the same at every level, so coarser tiles cover
		/// larger image regions.
		/// </summary>
		private Size tileSize;
		private int pyramidStep;

		/// <summary>
		/// Rectangle of the finest-level image this tile covers, in finest-level pixels.
		/// </summary>
		private Rectangle imageRegion;
		/// <summary>
		/// Maps finest-level image coordinates to this tile's bitmap pixels by subtracting
		/// imageRegion's origin and then multiplying by the scale factor; every TransformPoints
		/// call on it is made under lock(drawMatrix).
		/// </summary>
		private Matrix drawMatrix;
		/// <summary>
		/// Shared by every tile in the tree; it stores, returns, saves and deletes tile bitmaps
		/// keyed by (level, column, row).
		/// </summary>
		private readonly ITileImageProvider imageProvider;

		static PyramidTile()
		{
			DrawAttributes = new ImageAttributes();
			DrawAttributes.SetWrapMode(WrapMode.Clamp);
		}

		/// <summary>
		/// Builds this tile and, unless level equals maxLevel, its whole subtree, which has
		/// step^(2k) tiles at depth k below this one. For step 2, maxLevel 3, level 1 and 256 × 256
		/// tiles, the scale factor is 0.5^2 = 0.25, so column 1 covers X from 256 / 0.25 = 1024
		/// with width 1024.
		/// </summary>
		public PyramidTile(int level, int column, int row,
				int maxLevel, int step, Size wholeImageSize, Size tileSize,
				ITileImageProvider imageProvider)
		{
			this.level = level;
			this.column = column;
			this.row = row;
			this.wholeImageSize = wholeImageSize;
			this.tileSize = tileSize;
			this.pyramidStep = step;
			this.imageProvider = imageProvider;

			float scaleFactor = (float)Math.Pow(1 / (double)step, maxLevel - level);

			imageRegion = new Rectangle(column * tileSize.Width, row * tileSize.Height,
							tileSize.Width, tileSize.Height);
			// Dividing by the scale factor converts the tile's rectangle at its own level into
			// finest-level pixels; Convert.ToInt32 rounds to the nearest integer, sending halves
			// to even.
			imageRegion.X = Convert.ToInt32(imageRegion.X / scaleFactor);
			imageRegion.Y = Convert.ToInt32(imageRegion.Y / scaleFactor);
			imageRegion.Width = Convert.ToInt32(imageRegion.Width / scaleFactor);
			imageRegion.Height = Convert.ToInt32(imageRegion.Height / scaleFactor);

			drawMatrix = new Matrix();
			drawMatrix.Scale(scaleFactor, scaleFactor);
			// Prepend makes the translation apply before the scale, so a point p becomes (p −
			// origin) × scaleFactor.
			drawMatrix.Translate(-imageRegion.X, -imageRegion.Y, MatrixOrder.Prepend);

			if (level != maxLevel)
			{
				// Child column i is the outer loop and row j the inner one, which produces the
				// order UpdateTileParameters later walks.
				for (int i = 0; i < step; i++)
				{
					for (int j = 0; j < step; j++)
					{
						PyramidTile tile = new PyramidTile(level + 1,
							column * step + i,
							row * step + j,
							maxLevel, step, wholeImageSize,
							tileSize, imageProvider);

						children.Add(tile);
					}
				}
			} // if (level != maxLevel)
		} // constructor

		/// <summary>
		/// Re-targets this tile and its subtree to new coordinates while reusing the existing
		/// tiles; tileSize and pyramidStep keep their values. It walks children in the
		/// constructor's column-major order, so step must match the step the subtree was built
		/// with.
		/// </summary>
		private void UpdateTileParameters(int level, int column, int row,
				int maxLevel, int step, Size wholeImageSize)
		{
			this.level = level;
			this.column = column;
			this.row = row;
			this.wholeImageSize = wholeImageSize;

			float scaleFactor = (float)Math.Pow(1 / (double)step, maxLevel - level);

			imageRegion = new Rectangle(column * tileSize.Width, row * tileSize.Height,
				tileSize.Width, tileSize.Height);
			imageRegion.X = Convert.ToInt32(imageRegion.X / scaleFactor);
			imageRegion.Y = Convert.ToInt32(imageRegion.Y / scaleFactor);
			imageRegion.Width = Convert.ToInt32(imageRegion.Width / scaleFactor);
			imageRegion.Height = Convert.ToInt32(imageRegion.Height / scaleFactor);

			// The old matrix is disposed before it is replaced, releasing its GDI+ handle.
			drawMatrix.Dispose();
			drawMatrix = new Matrix();
			drawMatrix.Scale(scaleFactor, scaleFactor);
			drawMatrix.Translate(-imageRegion.X, -imageRegion.Y, MatrixOrder.Prepend);

			if (level != maxLevel)
			{
				// The enumerator must be advanced once before Current is valid, and again after
				// each child.
				IEnumerator<PyramidTile> tilesEnum = children.GetEnumerator();
				tilesEnum.MoveNext();

				for (int i = 0; i < step; i++)
				{
					for (int j = 0; j < step; j++)
					{
						tilesEnum.Current.UpdateTileParameters(level + 1, column * step + i,
							row * step + j, maxLevel, step, wholeImageSize);

						tilesEnum.MoveNext();
					}
				}
			} // if (level != maxLevel)
		} // UpdateTileParameters

		/// <summary>
		/// Returns tileSize scaled by step^(levels − level − 1). With levels 4, level 1, step 2 and
		/// 256-pixel tiles, the factor is 4 and the result is 1024, the same width the constructor
		/// stores in imageRegion for maxLevel 3.
		/// </summary>
		public Size GetSizeInImageCoordinates(int levels, int step)
		{
			Debug.Assert(level < levels);
			double scaleFactor = Math.Pow(step, levels - level - 1);

			return new Size((int)Math.Round(tileSize.Width * scaleFactor, MidpointRounding.AwayFromZero),
							(int)Math.Round(tileSize.Height * scaleFactor, MidpointRounding.AwayFromZero));
		} // GetSizeInImageCoordinates

		/// <summary>
		/// Draws the image on the tile (if it intersects it) and on this tile's child tiles.
		/// </summary>
		public void DrawImage(Image sourceImage, Rectangle destRect, int maxLevel, PyramidTile parentTile)
		{
			// maxLevel here is the drawing cutoff passed by the caller, and it can be coarser than
			// the level the tree was built to.
			if (level > maxLevel)
				return; // this tile is beyond the max resolution, so stop processing it

			if (imageRegion.IntersectsWith(destRect))
			{
				// The image is converted only for tiles that destRect touches; the BitmapSource
				// overload then does the recursive work.
				BitmapSource source = Utilities.GetBitmapSource(sourceImage);
				DrawImage(source, destRect, maxLevel, parentTile);
			} // if
		} // DrawImage

		/// <summary>
		/// Draws this tile using the images in child tiles.
		/// </summary>
		private void DrawFromChildTiles(Rectangle updateRect)
		{
			// updateRect is in finest-level pixels, and its two corners are mapped through
			// drawMatrix into this tile's bitmap pixels.
			Point[] destRectConv = new Point[] { new Point(updateRect.X, updateRect.Y),
				new Point(updateRect.Right, updateRect.Bottom) };

			lock (drawMatrix)
				drawMatrix.TransformPoints(destRectConv);

			Rectangle destRect = new Rectangle(destRectConv[0].X, destRectConv[0].Y,
							destRectConv[1].X - destRectConv[0].X, destRectConv[1].Y - destRectConv[0].Y);

			// Each child's bitmap shrinks into a block of tileSize / step inside this tile. With
			// 256-pixel tiles and step 2, each child fills 128 × 128, placed at 128 times its
			// column and row offset among this tile's children.
			int childWidth = tileSize.Width / pyramidStep;
			int childHeight = tileSize.Height / pyramidStep;

			Rectangle childTileRect = new Rectangle(0, 0, childWidth, childHeight);

			int childRowStart = this.row * pyramidStep;
			int childColumnStart = this.column * pyramidStep;

			using (Reference<Bitmap> destTileReference = imageProvider.GetImage(level, column, row))
			{
				Bitmap destinationBitmap = destTileReference.Resource;

				// The destination bitmap stays locked while every affected child is composed into
				// it and until it has been saved.
				lock (destinationBitmap)
				{
					foreach (PyramidTile child in children)
					{
						Rectangle rectForChild = childTileRect;
						rectForChild.Offset((child.column - childColumnStart) * childWidth,
							(child.row - childRowStart) * childHeight);

						// A child is redrawn whole whenever its block touches the update area, not
						// just the overlapping part.
						if (destRect.IntersectsWith(rectForChild))
						{
							using (Reference<Bitmap> childTileReference = imageProvider.GetImage(
								child.level, child.column, child.row))
							{
								Bitmap physChildBitmap = childTileReference.Resource;

								lock (physChildBitmap)
								{
									BitmapData childBitmapData = null;
									BitmapSource source;

									// The child's pixels are locked read-only and handed to the
									// provider, which returns them scaled to the child's block
									// size; UnlockBits sits in finally so the child is released
									// even if scaling throws.
									childBitmapData =
										physChildBitmap.LockBits(new Rectangle(0, 0, physChildBitmap.Width, physChildBitmap.Height),
										 ImageLockMode.ReadOnly, physChildBitmap.PixelFormat);
									try
									{
										source = imageProvider.PixelsToScaledBitmapSource(
											new Size(childBitmapData.Width, childBitmapData.Height),
											rectForChild.Size,
											Utilities.ConvertPixelFormat(childBitmapData.PixelFormat),
											childBitmapData.Scan0, childBitmapData.Stride * childBitmapData.Height, childBitmapData.Stride,
											physChildBitmap.Palette);

									} // try
									finally
									{
										physChildBitmap.UnlockBits(childBitmapData);
									} // finally

									// Only the child's block of the destination is locked, so
									// CopyPixels with Int32Rect.Empty writes the entire scaled
									// source into that block using the block's stride.
									BitmapData destinationBitmapData = destinationBitmap.LockBits(
										rectForChild, ImageLockMode.WriteOnly, destinationBitmap.PixelFormat);

									try
									{
										source.CopyPixels(Int32Rect.Empty,
											destinationBitmapData.Scan0, destinationBitmapData.Stride * destinationBitmapData.Height,
											destinationBitmapData.Stride);

									}
									finally
									{
										destinationBitmap.UnlockBits(destinationBitmapData);
									} // finally
								} // lock
							} // using childTileReference
						} // if 
					} // foreach child

					// save the drawn tile to physical memory
					imageProvider.SaveImage(destinationBitmap,
						level, column, row);
				} // lock
			} // using destTileReference
		} // DrawFromChildTiles

		/// <summary>
		/// Writes part of bitmapSource into this tile, treating bitmapSource as the pixels of
		/// destRect (finest-level coordinates). For a tile with scale 1 whose imageRegion starts at
		/// X 256, and destRect X 200 width 100, destRectEx becomes X −56 width 100, the
		/// intersection with the tile is X 0 width 44, and intersectionAdj X 56 selects source
		/// columns 56 to 99.
		/// </summary>
		private void DrawBitmapSource(BitmapSource bitmapSource, Rectangle destRect)
		{
			Point[] destRectConv = new Point[] { new Point(destRect.X, destRect.Y), 
						new Point(destRect.Right, destRect.Bottom) };

			lock (drawMatrix)
				drawMatrix.TransformPoints(destRectConv);

			Rectangle destRectEx = new Rectangle(destRectConv[0].X, destRectConv[0].Y,
					destRectConv[1].X - destRectConv[0].X, destRectConv[1].Y - destRectConv[0].Y);

			Rectangle imageTileRect = new Rectangle(0, 0, tileSize.Width, tileSize.Height);
			Rectangle intersection = imageTileRect;
			intersection.Intersect(destRectEx);

			// Nothing is locked, written or saved when destRect misses this tile.
			if ((intersection.Width > 0) && (intersection.Height > 0))
			{
				Rectangle intersectionAdj = intersection;
				// Shifting by destRectEx's origin turns the tile-space intersection into
				// coordinates inside bitmapSource.
				intersectionAdj.Offset(-destRectEx.X, -destRectEx.Y);

				using (Reference<Bitmap> destTileReference = imageProvider.GetImage(level, column, row))
				{
					Bitmap destinationBitmap = destTileReference.Resource;

					lock (destinationBitmap)
					{
						PixelFormat fmt = Utilities.ConvertPixelFormat(destinationBitmap.PixelFormat);

						BitmapSource actualBitmapSource;
						// The source is converted to the destination bitmap's format when the two
						// differ, because CopyPixels copies bytes in the source's format.
						if (fmt == bitmapSource.Format)
						{
							actualBitmapSource = bitmapSource;
						}
						else
						{
							actualBitmapSource = new FormatConvertedBitmap(bitmapSource, fmt, null, 0);
						} // if

						// Only the intersecting area is locked, so the stride and buffer size
						// passed to the copy describe that sub-rectangle.
						BitmapData destinationBitmapData = destinationBitmap.LockBits(intersection,
							ImageLockMode.WriteOnly, destinationBitmap.PixelFormat);

						try
						{
							actualBitmapSource.CopyPixels(new Int32Rect(intersectionAdj.X,
															intersectionAdj.Y,
															intersectionAdj.Width,
															intersectionAdj.Height),
								destinationBitmapData.Scan0, destinationBitmapData.Stride * destinationBitmapData.Height,
								destinationBitmapData.Stride);

						} // try
						finally
						{
							destinationBitmap.UnlockBits(destinationBitmapData);
						} // finally

						// save the drawn tile to physical memory
						imageProvider.SaveImage(destinationBitmap,
							level, column, row);
					} // lock
				} // using
			} // if (intersection.Width > 0) && (intersection.Height > 0)
		} // DrawBitmapSource

		/// <summary>
		/// The tiles just above maxLevel are rebuilt first, then each parent on the way up. A
		/// parent composes from children that are already current, so this order must be kept.
		/// </summary>
		public void RenewImage(Rectangle destRect, int maxLevel)
		{
			if (level > maxLevel)
				return; // this tile is beyond the max resolution, so stop processing it

			if (imageRegion.IntersectsWith(destRect))
			{
				// The tiles at maxLevel are the source and are kept as they are; only coarser
				// tiles are recomposed from their children.
				if (level < maxLevel)
				{
					foreach (PyramidTile child in children)
					{
						child.RenewImage(destRect, maxLevel);
					} // foreach child

					DrawFromChildTiles(destRect);
				}
			} // if
		} // RenewImage

		/// <summary>
		/// Writes bitmapSource into the finest tiles that overlap destRect, then rebuilds each
		/// overlapping ancestor from its children as the recursion unwinds; tiles that miss
		/// destRect are skipped along with their whole subtrees.
		/// </summary>
		public void DrawImage(BitmapSource bitmapSource, Rectangle destRect, int maxLevel, PyramidTile parentTile)
		{
			if (level > maxLevel)
				return; // this tile is beyond the max resolution, so stop processing it

			if (imageRegion.IntersectsWith(destRect))
			{
				if (level < maxLevel)
				{
					foreach (PyramidTile child in children)
					{
						child.DrawImage(bitmapSource, destRect, maxLevel, this);
					} // foreach child

					DrawFromChildTiles(destRect);
				}
				else
					DrawBitmapSource(bitmapSource, destRect);
			} // if
		} // DrawImage

		/// <summary>
		/// Renders srcRect (finest-level pixels) into output, scaled so that srcRect spans output's
		/// full pixel width and height, using only tiles at maxLevel. Unlike DrawImage, it recurses
		/// into every child without testing imageRegion first; each leaf that misses srcRect drops
		/// out at the empty-intersection test.
		/// </summary>
		public void CopyTo(WriteableBitmap output, Rectangle srcRect, int maxLevel)
		{
			if (level > maxLevel)
				return; // this tile is beyond the max resolution, so stop processing it

			if (level < maxLevel)
				foreach (PyramidTile tile in children)
				{
					tile.CopyTo(output, srcRect, maxLevel);
				} // foreach
			else
			{
				Point[] destRectConv = new Point[] { new Point(srcRect.X, srcRect.Y),
					new Point(srcRect.Right, srcRect.Bottom) };

				lock (drawMatrix)
					drawMatrix.TransformPoints(destRectConv);

				Rectangle destRectEx = new Rectangle(destRectConv[0].X, destRectConv[0].Y,
						destRectConv[1].X - destRectConv[0].X, destRectConv[1].Y - destRectConv[0].Y);

				// Output pixels per tile pixel: output 500 wide and destRectEx 1000 wide give 0.5.
				double widthPixels = output.PixelWidth / (double)destRectEx.Width;
				double heightPixels = output.PixelHeight / (double)destRectEx.Height;

				Rectangle imageTileRect = new Rectangle(0, 0, tileSize.Width, tileSize.Height);
				Rectangle intersection = imageTileRect;
				intersection.Intersect(destRectEx);

				if ((intersection.Width > 0) && (intersection.Height > 0))
				{
					Rectangle intersectionAdj = intersection;
					intersectionAdj.Offset(-destRectEx.X, -destRectEx.Y);

					Rectangle destinationRect = new Rectangle();
					// Both edges are scaled and the width is taken as their difference, so
					// neighbouring tiles meet on the same output pixel. With ratio 0.5,
					// intersectionAdj X 256 width 256 gives X 128 and width 256 − 128 = 128.
					destinationRect.X = (int)(intersectionAdj.X * widthPixels);
					destinationRect.Y = (int)(intersectionAdj.Y * heightPixels);
					destinationRect.Width = (int)((intersectionAdj.X + intersectionAdj.Width) * widthPixels) - destinationRect.X;
					destinationRect.Height = (int)((intersectionAdj.Y + intersectionAdj.Height) * heightPixels) - destinationRect.Y;

					using (Reference<Bitmap> sourceImageRef = imageProvider.GetImage(level, column, row))
					{
						Bitmap sourceImageBitmap = sourceImageRef.Resource;

						lock (sourceImageBitmap)
						{
							// The tile is cropped to its visible part, scaled to the destination
							// size, converted to output's format if needed, copied into a managed
							// buffer and written at destinationRect's origin.
							BitmapSource sourceImageBitmapSource = Utilities.GetBitmapSource(sourceImageBitmap);

							CroppedBitmap croppedBitmap = new CroppedBitmap(sourceImageBitmapSource,
								new Int32Rect(intersection.X, intersection.Y, intersection.Width, intersection.Height));

							double scaleX = (destinationRect.Width + 0.000001) / croppedBitmap.PixelWidth;
							double scaleY = (destinationRect.Height + 0.000001) / croppedBitmap.PixelHeight;

							System.Windows.Media.Transform scaleTransform = new System.Windows.Media.ScaleTransform(scaleX, scaleY);
							TransformedBitmap scaledBitmap = new TransformedBitmap(croppedBitmap, scaleTransform);

							PixelFormat outputPixelFormat = output.Format;
							BitmapSource convertedBitmap;

							if (outputPixelFormat == scaledBitmap.Format)
							{
								convertedBitmap = scaledBitmap;
							}
							else
							{
								convertedBitmap = new FormatConvertedBitmap(scaledBitmap, outputPixelFormat, null, 0);
							} // if

							// Rows are packed without padding: width times bytes per pixel, with
							// bits per pixel integer-divided by 8.
							var outputBitmapStride = convertedBitmap.PixelWidth * (convertedBitmap.Format.BitsPerPixel / 8);
							byte[] bitmapPixels = new byte[outputBitmapStride * convertedBitmap.PixelHeight];
							convertedBitmap.CopyPixels(bitmapPixels, outputBitmapStride, 0);

							// The written size comes from scaledBitmap's pixel size, which follows
							// from the scale computed above, not directly from destinationRect.
							output.WritePixels(new Int32Rect(destinationRect.X, destinationRect.Y, scaledBitmap.PixelWidth, scaledBitmap.PixelHeight),
								bitmapPixels, outputBitmapStride, 0);
						} // lock
					} // using sourceImageRef
				} // if (intersection.Width > 0) && (intersection.Height > 0)
			} // if level < maxLevel else
		} // CopyTo

		/// <summary>
		/// Copies srcRect into output pixel for pixel from the tiles at maxLevel, with srcRect's
		/// top-left placed at output (0, 0). No scaling is applied, so each output pixel is one
		/// tile pixel at that level.
		/// </summary>
		public void CopyFullResTo(WriteableBitmap output, Rectangle srcRect, int maxLevel)
		{
			if (level > maxLevel)
				return; // this tile is beyond the max resolution, so stop processing it

			if (level < maxLevel)
				foreach (PyramidTile tile in children)
				{
					tile.CopyFullResTo(output, srcRect, maxLevel);
				} // foreach
			else
			{
				Point[] destRectConv = new Point[] { new Point(srcRect.X, srcRect.Y),
					new Point(srcRect.Right, srcRect.Bottom) };

				lock (drawMatrix)
					drawMatrix.TransformPoints(destRectConv);

				Rectangle destRectEx = new Rectangle(destRectConv[0].X, destRectConv[0].Y,
						destRectConv[1].X - destRectConv[0].X, destRectConv[1].Y - destRectConv[0].Y);

				Rectangle imageTileRect = new Rectangle(0, 0, tileSize.Width, tileSize.Height);
				Rectangle intersection = imageTileRect;
				intersection.Intersect(destRectEx);

				if ((intersection.Width > 0) && (intersection.Height > 0))
				{
					Rectangle intersectionAdj = intersection;
					intersectionAdj.Offset(-destRectEx.X, -destRectEx.Y);

					using (Reference<Bitmap> sourceImageRef = imageProvider.GetImage(level, column, row))
					{
						Bitmap sourceImageBitmap = sourceImageRef.Resource;

						lock (sourceImageBitmap)
						{
							PixelFormat outputPixelFormat = output.Format;
							BitmapSource sourceImageBitmapSource = Utilities.GetBitmapSource(sourceImageBitmap);

							BitmapSource outputBitmapSource;
							// Converting before cropping lets the stride below use the output
							// format's bytes per pixel.
							if (outputPixelFormat == sourceImageBitmapSource.Format)
							{
								outputBitmapSource = sourceImageBitmapSource;
							}
							else
							{
								outputBitmapSource = new FormatConvertedBitmap(sourceImageBitmapSource, outputPixelFormat, null, 0);
							} // if

							CroppedBitmap croppedBitmap = new CroppedBitmap(outputBitmapSource,
								new Int32Rect(intersection.X, intersection.Y, intersection.Width, intersection.Height));

							var outputBitmapStride = croppedBitmap.PixelWidth * (outputBitmapSource.Format.BitsPerPixel / 8);
							byte[] bitmapPixels = new byte[outputBitmapStride * croppedBitmap.PixelHeight];
							croppedBitmap.CopyPixels(bitmapPixels, outputBitmapStride, 0);

							// intersectionAdj places each tile's piece at its offset from
							// srcRect's top-left.
							output.WritePixels(new Int32Rect(intersectionAdj.X, intersectionAdj.Y, intersection.Width, intersection.Height),
								bitmapPixels, outputBitmapStride, 0);
						} // lock
					} // using sourceImageRef
				} // if (intersection.Width > 0) && (intersection.Height > 0)
			} // if level < maxLevel else
		} // CopyFullResTo

		/// <summary>
		/// Tells the provider that this tile and every overlapping descendant have changed, with an
		/// empty rect marking the whole subtree. Children are reported before this tile, and
		/// subtrees that do not overlap are skipped entirely.
		/// </summary>
		public void ImageChanged(Rectangle rect)
		{
			if (rect.IsEmpty || imageRegion.IntersectsWith(rect))
			{
				foreach (PyramidTile child in children)
					child.ImageChanged(rect);

				imageProvider.ImageChanged(level, column, row);
			} // if
		} // ImageChanged

		/// <summary>
		/// Wraps bitmapSource in a TransformedBitmap scaled to targetRect's pixel size; BeginInit
		/// and EndInit bracket setting Source and Transform after construction. A 512-pixel source
		/// and a 256-pixel target give a scale of 0.5.
		/// </summary>
		private static TransformedBitmap GetScaledSource(Rectangle targetRect, BitmapSource bitmapSource)
		{
			TransformedBitmap bitmapTransform = new TransformedBitmap();
			bitmapTransform.BeginInit();
			bitmapTransform.Source = bitmapSource;
			bitmapTransform.Transform = new System.Windows.Media.ScaleTransform((double)targetRect.Width / bitmapSource.PixelWidth,
				(double)targetRect.Height / bitmapSource.PixelHeight);
			bitmapTransform.EndInit();
			return bitmapTransform;
		} // GetScaledSource

		/// <summary>
		/// Paints the pyramid tile at a specified destination rectangle.
		/// </summary>
		/// <param name="destRect">Destination rectangle</param>
		/// <param name="gfx">Graphics object to use for painting.</param>
		/// <param name="regionsNotPainted">List of regions in screen coordinates that were not painted due to various reasons.</param>
		/// <param name="enableLoResFallback">
		/// If true and the subtile to be drawn is not in the cache, the lower resolution tile
		/// will be drawn instead (if in cache or if the actual exact match will be drawn later.
		/// </param>
		public bool Paint(int optimalLevel, Rectangle srcRect, Rectangle destRect,
					Graphics gfx, ImageAttributes imageAttributes,
					List<Rectangle> regionsNotPainted,
					bool enableLoResFallback)
		{
			// GDI+ describes a destination parallelogram by three points (top-left, top-right and
			// bottom-left), and the fourth corner follows from them.
			PointF[] pts = new PointF[3]
			{
				new PointF(destRect.X, destRect.Y),
				new PointF(destRect.X + destRect.Width, destRect.Y),
				new PointF(destRect.X, destRect.Y + destRect.Height)
			};
			return Paint(optimalLevel, srcRect, pts, gfx, imageAttributes, regionsNotPainted, enableLoResFallback);
		} // Paint

		/// <summary>
		/// Paints this tile's part of srcRect (finest-level pixels) onto the parallelogram
		/// destPoints, descending to optimalLevel. Children record areas they could not paint in
		/// regionsNotPainted, in finest-level pixels. With fallback enabled, a Cached ancestor
		/// paints those areas from its coarser bitmap and removes them, and an uncached tile at
		/// optimalLevel records its area and queues a load. Returns true when the tile is off
		/// screen, outside srcRect, marked NotInCachePyramidLevel, or painted directly at
		/// optimalLevel without fallback, and false otherwise.
		/// </summary>
		public bool Paint(int optimalLevel, Rectangle srcRect, PointF[] destPoints,
					Graphics gfx, ImageAttributes imageAttributes,
					List<Rectangle> regionsNotPainted,
					bool enableLoResFallback)
		{
			bool paintedWithNodeInCache = false;

			ImageCacheState state = imageProvider.CheckImage(level, column, row);
			// A tile marked NotInCachePyramidLevel is handled like one outside srcRect: nothing is
			// drawn and the method returns true.
			if (imageRegion.IntersectsWith(srcRect) && state != ImageCacheState.NotInCachePyramidLevel)
			{
				Rectangle intersection = imageRegion;
				List<Rectangle> tilesToDraw = new List<Rectangle>();

				intersection.Intersect(srcRect);

				// Maps finest-level coordinates to the screen by sending srcRect's corners to
				// destPoints, so the destination can be rotated or skewed.
				Matrix matrix = new Matrix(srcRect, destPoints);

				// compute intersection with view window
				PointF[] tileActualScreenPoints = {
					new PointF(intersection.X, intersection.Y),
					new PointF(intersection.Right, intersection.Y),
					new PointF(intersection.Right, intersection.Bottom),
					new PointF(intersection.X, intersection.Bottom)
					};

				matrix.TransformPoints(tileActualScreenPoints);
				matrix.Dispose();

				PointF[] visibleScreenPoints = new PointF[4];
				visibleScreenPoints[0] = new PointF(gfx.VisibleClipBounds.X, gfx.VisibleClipBounds.Y);
				visibleScreenPoints[1] = new PointF(gfx.VisibleClipBounds.Right, gfx.VisibleClipBounds.Y);
				visibleScreenPoints[2] = new PointF(gfx.VisibleClipBounds.Right, gfx.VisibleClipBounds.Bottom);
				visibleScreenPoints[3] = new PointF(gfx.VisibleClipBounds.X, gfx.VisibleClipBounds.Bottom);

				// The four transformed corners are tested as a polygon against the clip rectangle,
				// which also covers rotated destinations.
				bool intersects = Utilities.ArePolygonsIntersecting(tileActualScreenPoints, visibleScreenPoints);

				if (!intersects)
					return true;

				// Entries added beyond this count come from this tile's subtree during this call.
				int initialCountOfRegionsNotPainted = regionsNotPainted.Count;

				if (optimalLevel > level)
				{
					// The children's return values are ignored; their unpainted areas reach this
					// tile only through regionsNotPainted.
					foreach (PyramidTile child in children)
						child.Paint(optimalLevel, srcRect, destPoints, gfx, imageAttributes, regionsNotPainted, enableLoResFallback);
				} // if

				if (enableLoResFallback && (regionsNotPainted.Count > initialCountOfRegionsNotPainted || optimalLevel == level))
				{
					// paint what's has not been painted by highrez tiles instead (if image is available)
					if (state == ImageCacheState.Cached)
					{
						Debug.WriteLine("LowRes Level: " + level + " Column: " + column + " Row: " + row);

						using (Reference<Bitmap> imageRef = imageProvider.GetImage(level, column, row))
						{
							Bitmap image = imageRef.Resource;

							lock (image)
							{
								if (regionsNotPainted.Count > initialCountOfRegionsNotPainted)
								{
									// first paint outside highres tiles not painted.
									for (int i = initialCountOfRegionsNotPainted; i < regionsNotPainted.Count; ++i)
									{
										PaintRegion(srcRect, regionsNotPainted[i], destPoints, gfx, imageAttributes, imageRef.Resource);
									}

									// Once this tile has painted the children's gaps, those gaps
									// are removed so that ancestors do not paint them again.
									regionsNotPainted.RemoveRange(initialCountOfRegionsNotPainted,
										regionsNotPainted.Count - initialCountOfRegionsNotPainted);
								}
								else
								{
									PaintRegion(srcRect, intersection, destPoints, gfx, imageAttributes, imageRef.Resource);
								} // if
							} // lock
						} // using imageRef
					}
					else if (optimalLevel == level && state == ImageCacheState.NotCached)
					{
						// image unavailable and not currently loading. report it as not painted and put it into the queue
						Rectangle rectangleNotPainted = imageRegion;
						rectangleNotPainted.Intersect(intersection);

						if (!rectangleNotPainted.IsEmpty)
							regionsNotPainted.Add(rectangleNotPainted);

						imageProvider.QueueLoad(level, column, row);
					}
					else
					{
						// Reached at optimalLevel with a state other than Cached or NotCached, or
						// above optimalLevel when children left gaps and this tile is not Cached.
						Debug.Assert(false);
					} // if (tile is in cache)
				}
				else if (optimalLevel == level) // if the fallback is disabled or has been completed successfully
				{
					// Without fallback, the bitmap is fetched and drawn without checking the cache
					// state first.
					using (Reference<Bitmap> imageRef = imageProvider.GetImage(level, column, row))
					{
						Bitmap image = imageRef.Resource;

						lock (image)
						{
							PaintRegion(srcRect, intersection, destPoints, gfx, imageAttributes, imageRef.Resource);
						} // lock
					} // using imageRef

					paintedWithNodeInCache = true;
				} // if 
			} // if node visible
			else
			{
				paintedWithNodeInCache = true;
			} // if node visible else

			return paintedWithNodeInCache;
		} // Paint

		/// <summary>
		/// Draws the part of this tile's bitmap that lies under intersection (finest-level pixels):
		/// drawMatrix gives the source rectangle in bitmap pixels, and the srcRect→destPoints
		/// matrix gives the three destination corners. For a tile with scale 0.25 starting at X
		/// 1024, intersection X 1536 to 2048 becomes bitmap X 128 to 256.
		/// </summary>
		private void PaintRegion(Rectangle srcRect, Rectangle intersection, PointF[] destPoints, Graphics gfx, ImageAttributes imageAttributes, Image image)
		{
			PointF[] intersectionPoints = { new PointF(intersection.X, intersection.Y),
							new PointF(intersection.Right, intersection.Bottom) };

			lock (drawMatrix)
				drawMatrix.TransformPoints(intersectionPoints);

			RectangleF intersectionPreTransformed = new RectangleF(intersectionPoints[0].X, intersectionPoints[0].Y,
				intersectionPoints[1].X - intersectionPoints[0].X, intersectionPoints[1].Y - intersectionPoints[0].Y);

			// Only the first three destination points are copied, because the Matrix constructor
			// takes a three-point parallelogram.
			PointF[] drawingPoints = new PointF[3] { destPoints[0], destPoints[1], destPoints[2] };
			Matrix matrix = new Matrix(srcRect, drawingPoints);

			drawingPoints = new PointF[] { 
				new PointF(intersection.X, intersection.Y),
				new PointF(intersection.Right, intersection.Y),
				new PointF(intersection.X, intersection.Bottom)
			};
			matrix.TransformPoints(drawingPoints);
			matrix.Dispose();

			if (imageAttributes != null)
				gfx.DrawImage(image, drawingPoints, intersectionPreTransformed, GraphicsUnit.Pixel, imageAttributes);
			else
				gfx.DrawImage(image, drawingPoints, intersectionPreTransformed, GraphicsUnit.Pixel);
		} // PaintRegion

		/// <summary>
		/// Copies this tile's whole bitmap into targetImage at (0, 0) unless the provider reports
		/// NotInCachePyramidLevel; targetImage must be at least the tile bitmap's size, because
		/// that area is locked in it.
		/// </summary>
		public void Read(Bitmap targetImage)
		{
			ImageCacheState state = imageProvider.CheckImage(level, column, row);
			if (state != ImageCacheState.NotInCachePyramidLevel)
			{
				using (Reference<Bitmap> imageRef = imageProvider.GetImage(level, column, row))
				{
					Bitmap image = imageRef.Resource;

					BitmapData bd;
					BitmapSource source;

					lock (image)
					{
						bd = image.LockBits(new Rectangle(0, 0, image.Width, image.Height),
							ImageLockMode.ReadOnly, image.PixelFormat);

						try
						{
							// The locked pixels are wrapped as a 96 dpi BitmapSource with a
							// converted format and palette, and CopyPixels then writes them using
							// the target's stride.
							source = BitmapSource.Create(bd.Width, bd.Height, 96, 96, Utilities.ConvertPixelFormat(bd.PixelFormat),
								Utilities.ConvertPalette(image.Palette), bd.Scan0, bd.Stride * bd.Height, bd.Stride);
						} // try
						finally
						{
							image.UnlockBits(bd);
						} // finally

						BitmapData targetBitmapData = targetImage.LockBits(new Rectangle(0, 0, image.Width, image.Height),
								ImageLockMode.WriteOnly, targetImage.PixelFormat);
						try
						{
							source.CopyPixels(Int32Rect.Empty,
							targetBitmapData.Scan0, targetBitmapData.Stride * targetBitmapData.Height,
							targetBitmapData.Stride);
						}
						finally
						{
							targetImage.UnlockBits(targetBitmapData);
						} // finally
					} // lock
				} // using imageRef
			} // if (state)
		} // Read

		/// <summary>
		/// Copies the part of selectionRect (finest-level pixels) that tiles at fullResLevel cover
		/// into targetImage, with selectionRect's top-left at target (0, 0). Recursion stops at
		/// tiles outside the selection or marked NotInCachePyramidLevel.
		/// </summary>
		public void Read(Rectangle selectionRect, int fullResLevel, Bitmap targetImage)
		{
			ImageCacheState state = imageProvider.CheckImage(level, column, row);
			if (!imageRegion.IntersectsWith(selectionRect) || state == ImageCacheState.NotInCachePyramidLevel)
				return;

			if (level < fullResLevel)
			{
				foreach (PyramidTile child in children)
				{
					child.Read(selectionRect, fullResLevel, targetImage);
				} // foreach
			}
			else
			{
				using (Reference<Bitmap> imageRef = imageProvider.GetImage(level, column, row))
				{
					Bitmap image = imageRef.Resource;

					BitmapData bd;
					BitmapSource source;

					lock (image)
					{
						bd = image.LockBits(new Rectangle(0, 0, image.Width, image.Height),
							ImageLockMode.ReadOnly, image.PixelFormat);

						try
						{
							source = BitmapSource.Create(bd.Width, bd.Height, 96, 96, Utilities.ConvertPixelFormat(bd.PixelFormat),
								Utilities.ConvertPalette(image.Palette), bd.Scan0, bd.Stride * bd.Height, bd.Stride);
						} // try
						finally
						{
							image.UnlockBits(bd);
						} // finally

						Rectangle intersection = imageRegion;
						intersection.Intersect(selectionRect);

						// The crop offsets come from imageRegion without scaling, so they match
						// bitmap pixels only at a level whose scale factor is 1. Example:
						// imageRegion X 512 and selection X 600 give crop X 88 and target X 0.
						Rectangle croppingRect = intersection;
						croppingRect.Offset(-imageRegion.X, -imageRegion.Y);

						Rectangle destRect = intersection;
						destRect.Offset(-selectionRect.X, -selectionRect.Y);

						BitmapData targetBitmapData = targetImage.LockBits(destRect,
								ImageLockMode.WriteOnly, targetImage.PixelFormat);
						try
						{
							source.CopyPixels(new Int32Rect(croppingRect.X, croppingRect.Y, croppingRect.Width, croppingRect.Height),
							targetBitmapData.Scan0, targetBitmapData.Stride * targetBitmapData.Height,
							targetBitmapData.Stride);
						}
						finally
						{
							targetImage.UnlockBits(targetBitmapData);
						} // finally
					} // lock
				} // using imageRef
			} // if (state)
		} // Read

		/// <summary>
		/// Adds one record that moves this tile's image numLevels deeper and by (toRight, toBottom)
		/// tiles, then queues the children instead of recursing, so the caller drains tilesQueue to
		/// cover the subtree. Each level has step times as many columns and rows, so the offsets
		/// grow by step per level: toRight 1 with step 2 becomes 2 for children and 4 for
		/// grandchildren.
		/// </summary>
		public void PrepareMoveImagesBatch(List<MoveTileImageRecord> batch, int numLevels, int toRight, int toBottom,
			int step, List<TilesQueueRecord> tilesQueue)
		{
			batch.Add(new MoveTileImageRecord(level, column, row,
						level + numLevels, column + toRight, row + toBottom));

			for (int i = 0; i < children.Count; i++)
			{
				tilesQueue.Add(new TilesQueueRecord(children[i], numLevels,
					toRight * step, toBottom * step));
			} // foreach
		} // PrepareMoveImagesBatch

		/// <summary>
		/// Deletes this tile's image before its children's, walking the whole subtree regardless of
		/// maxLevel or region.
		/// </summary>
		public void Delete()
		{
			imageProvider.DeleteImage(level, column, row);

			foreach (PyramidTile child in children)
			{
				child.Delete();
			} // foreach
		} // Delete
	} // class PyramidTile
} // namespace Rendario.Common.Pyramid
