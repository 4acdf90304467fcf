/*
 * Serves the tile images of an image pyramid stored as files, whose paths come from a template
 * filled with level, column and row, and keeps decoded bitmaps in a BitmapCache keyed by full
 * path. Callers either read at once through GetImage and GetImageCopy, or queue loads that one
 * background thread performs and reports through the QueuedImageLoaded and QueuedImageError
 * events. The cache object is the lock for reads, saves, moves and deletions, while the request
 * queue has its own lock. Loaded files are converted to Format in memory, and saved files are
 * converted to DiskFormat, which comes from the tile at level 0, column 0, row 0 or else from the
 * first save. Dispose stops the worker thread before it disposes a cache the provider created
 * itself.
 */
namespace Rendario.Common.Pyramid
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Windows;
	using System.Windows.Media;
	using System.Windows.Media.Imaging;
	using System.Threading;
	using System.Drawing;
	using System.Drawing.Imaging;
	using Rendario.Common;
	using Rendario.SystemLibrary;
	using Rendario.Types;
	using Rendario.Logging;
	using Rendario.Common.Cache;
	using BitmapCache = Rendario.Common.Cache.BitmapCache;
	using System.ComponentModel;
	using PixelFormat = System.Drawing.Imaging.PixelFormat;

	/// <summary>
	/// Every constructor path ends in Initialize, which starts a background thread, so each
	/// instance must be disposed to stop that thread.
	/// </summary>
	public class TileImageProvider : ITileImageProvider, IDisposable
	{
		/// <summary>
		/// 100 &lt;&lt; 20 is 104,857,600, so this overload gets a private BitmapCache of that
		/// size.
		/// </summary>
		public TileImageProvider(string fileSystemLocation, System.Drawing.Size tileSize, string filePathTemplate) : this(fileSystemLocation, tileSize, filePathTemplate, 100 << 20)
		{//100MB
		}

		public TileImageProvider(string fileSystemLocation, System.Drawing.Size tileSize, string filePathTemplate, Int64 cacheSize)
			: this(fileSystemLocation, tileSize, filePathTemplate, new BitmapCache(cacheSize))
		{
			// Marks that this provider created the cache, so Dispose disposes it; a cache handed
			// in by the caller is left to its owner.
			this.privateCache = true;
		}

		/// <summary>
		/// The cache may be shared with other providers, which is why DeleteCache filters keys by
		/// this provider's location. All fields must be set before Initialize, because it starts
		/// the worker and probes the disk format.
		/// </summary>
		public TileImageProvider(string fileSystemLocation, System.Drawing.Size tileSize, string filePathTemplate, BitmapCache cache)
		{
			imageCache = cache;

			this.fileSystemLocation = fileSystemLocation;
			this.TileSize = tileSize;
			this.FilePathTemplate = filePathTemplate;
			// Undefined stays in place if the probe tile is missing, and
			// ConvertSavedImageToDiskFormat then adopts the format of the first saved image.
			this.diskFormat = PixelFormat.Undefined;

			Initialize();
		}

		public System.Drawing.Size TileSize { get; private set; }

		private void Initialize()
		{
			// The worker thread waits on this event together with the queue's QueueNotEmpty
			// handle.
			quitWorkerThreads = new ManualResetEvent(false);
			this.imageLoadRequestQueue = new Queue<string, ImageLoadRequest>();

			this.imageLoadThread = new Thread(this.ImageLoadThread);
			// The static counter gives each provider's thread its own suffix: 0, 1, 2 in creation
			// order.
			this.imageLoadThread.Name = "PerseusImagePyramid_ImageLoadThread" + TileImageProvider.threadNameId;
			this.imageLoadThread.IsBackground = true;
			this.imageLoadThread.Start();

			TileImageProvider.threadNameId++;

			// Probes the file of tile (0, 0, 0). If it exists, its decoded pixel format becomes
			// DiskFormat; otherwise DiskFormat is Undefined.
			this.DiskFormat = GetImageFormat(0, 0, 0);
		}

		/// <summary>
		/// Replaces every {l}, {c} and {r} in the template and then joins the result to the
		/// location. For example, template "{l}/{c}_{r}.png" with level 2, column 5 and row 7 gives
		/// "2/5_7.png" under fileSystemLocation. The resulting string is also the cache key and the
		/// queue key.
		/// </summary>
		public static string GenerateFilename(string fileSystemLocation, string filepathTemplate, int level, int column, int row)
		{
			string fullPath = filepathTemplate;
			fullPath = fullPath.Replace("{l}", level.ToString());
			fullPath = fullPath.Replace("{c}", column.ToString());
			fullPath = fullPath.Replace("{r}", row.ToString());
			fullPath = Path.Combine(fileSystemLocation, fullPath);
			return fullPath;
		}

		private string GenerateFilename(int level, int column, int row)
		{
			return TileImageProvider.GenerateFilename(this.fileSystemLocation, this.FilePathTemplate, level, column, row);
		}

		/// <summary>
		/// Maps the first frame's WPF pixel format to a System.Drawing format. It returns Undefined
		/// when no file exists for the tile.
		/// </summary>
		public static PixelFormat GetImageFormat(string fileSystemLocation, string filepathTemplate, int level, int column, int row)
		{
			string fullFilePath = GenerateFilename(fileSystemLocation, filepathTemplate, level, column, row);
			{
				if (File.Exists(fullFilePath))
				{
					using (Stream stream = new FileStream(fullFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
						return Utilities.ConvertPixelFormat(decoder.Frames[0].Format);
					}
				}
				else
				{
					return PixelFormat.Undefined;
				}
			}
		}

		/// <summary>
		/// Same as the static overload, using this provider's location and template.
		/// </summary>
		private PixelFormat GetImageFormat(int level, int column, int row)
		{
			string fullFilePath = this.GenerateFilename(level, column, row);
			{
				if (File.Exists(fullFilePath))
				{
					using (Stream stream = new FileStream(fullFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
						return Utilities.ConvertPixelFormat(decoder.Frames[0].Format);
					}
				}
				else
				{
					return PixelFormat.Undefined;
				}
			}
		}

		/// <summary>
		/// The worker loop. WaitAny returns the lowest index among signalled handles, so the quit
		/// event wins when both are set. After a wake-up, the inner loop drains requests one by
		/// one, checking for quit between items, and goes back to waiting once the queue yields
		/// nothing.
		/// </summary>
		private void ImageLoadThread()
		{
			bool quit = false;
			while (!quit)
			{
				ImageLoadRequest item;
				WaitHandle[] waitHandles = { this.quitWorkerThreads, this.imageLoadRequestQueue.QueueNotEmpty };
				int i = WaitHandle.WaitAny(waitHandles);
				switch (i)
				{
					case 0:
						quit = true;

						break;
					case 1:

						while (true)
						{
							lock (this.imageLoadRequestQueue)
							{
								// Taking, removing and marking the item all happen under the queue
								// lock, the same lock QueueLoad takes for its duplicate check.
								item = this.imageLoadRequestQueue.GetLast();
								if (item != null)
								{
									this.imageLoadRequestQueue.Remove(item);
									item.InProgress = true;
								}
							}

							if (item != null)
							{
								try
								{
									// The decoded bitmap is stored in the cache under its path.
									// The event is then raised on this background thread, so
									// handlers run off the caller's thread.
									Bitmap image = LoadImageRecycleCache(item.Key);
									if (image != null)
									{
										lock (this.imageCache)
										{
											this.imageCache.Add(item.Key, image);
										}

										OnQueuedImageLoaded(image, item.Level, item.Column, item.Row);
									}
								}
								catch (Exception ex)
								{
									// RetryCount starts at 3 and is decremented after the test, so
									// a request is pushed again after failures at 3, 2 and 1: four
									// attempts in all. The push is skipped if a request for the
									// same key is already queued, and the error event fires on
									// every failure, retried or not.
									if (item.RetryCount-- > 0)
										lock (this.imageLoadRequestQueue)
											if (this.imageLoadRequestQueue.Get(item.Key) == null)
												this.imageLoadRequestQueue.Push(item);

									OnQueuedImageError(ex, item.Level, item.Column, item.Row);
								}
							}
							// WaitOne(0) polls the quit event without blocking.
							quit = this.quitWorkerThreads.WaitOne(0);
							if (item != null && !quit)
								continue;
							break;
						}

						break;
					// With no timeout and two handles, WaitAny can only return 0 or 1 here.
					default: throw new InvalidOperationException();
				}
			}
		}

		/// <summary>
		/// These virtual hooks delegate pixel clearing and copying to FastImageIO so subclasses can
		/// replace them.
		/// </summary>
		protected virtual void ClearImage(System.Drawing.Bitmap image)
		{
			FastImageIO.ClearImage(image);
		}

		protected virtual System.Drawing.Bitmap CopyImage(System.Drawing.Bitmap srcImage)
		{
			return FastImageIO.CopyImage(srcImage);
		}

		protected virtual System.Drawing.Bitmap CopyImage(System.Drawing.Bitmap srcImage, System.Drawing.Bitmap destImage)
		{
			return FastImageIO.CopyImage(srcImage, destImage);
		}

		/// <summary>
		/// Returns a new bitmap that is not stored in the cache; GetImageCopy uses it. The decoder
		/// is chosen by the lower-cased extension, and any extension not listed throws.
		/// </summary>
		private System.Drawing.Bitmap LoadImage(string fullPath)
		{
			BitmapSource bitmapSource;
			using (Stream imageStreamSource = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				BitmapDecoder decoder = null;
				BitmapCreateOptions bitmapCreateOptions = BitmapCreateOptions.PreservePixelFormat;
				string extension = Path.GetExtension(fullPath).ToLower();
				switch (extension)
				{
					case ".png":
						// OnLoad makes the decoder read all pixels now, which is required because
						// the stream is closed when the using block ends.
						decoder = new PngBitmapDecoder(imageStreamSource, bitmapCreateOptions, BitmapCacheOption.OnLoad);
						break;
					case ".tif":
					case ".tiff":
						decoder = new TiffBitmapDecoder(imageStreamSource, bitmapCreateOptions, BitmapCacheOption.OnLoad);
						break;
					case ".bmp":
						decoder = new BmpBitmapDecoder(imageStreamSource, bitmapCreateOptions, BitmapCacheOption.OnLoad);
						break;
					case ".jpg":
					case ".jpeg":
						decoder = new JpegBitmapDecoder(imageStreamSource, bitmapCreateOptions, BitmapCacheOption.OnLoad);
						break;
					default:
						throw new Exception("Unknown image format.");
				}
				bitmapSource = decoder.Frames[0];
			}

			// Converting here means the returned bitmap always has this provider's Format,
			// whatever the file's own format.
			bitmapSource = ConvertLoadedImageToOwnFormat(bitmapSource);

			return Utilities.GetBitmap(bitmapSource);
		}

		/// <summary>
		/// Decodes as LoadImage does, but writes the pixels into a bitmap held by the cache. If the
		/// path is already cached, its entry is removed and a new bitmap is allocated. Otherwise a
		/// bitmap from GetFreeItem that passes the validator is reused, or a new one is allocated
		/// and added under fullPath.
		/// </summary>
		private Bitmap LoadImageRecycleCache(string fullPath)
		{
			BitmapSource bitmapSource;
			using (Stream imageStreamSource = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				BitmapDecoder decoder = null;
				BitmapCreateOptions bitmapCreateOptions = BitmapCreateOptions.PreservePixelFormat;
				string extension = Path.GetExtension(fullPath).ToLower();
				switch (extension)
				{
					case ".png":
						decoder = new PngBitmapDecoder(imageStreamSource, bitmapCreateOptions, BitmapCacheOption.OnLoad);
						break;
					case ".tif":
					case ".tiff":
						decoder = new TiffBitmapDecoder(imageStreamSource, bitmapCreateOptions, BitmapCacheOption.OnLoad);
						break;
					case ".bmp":
						decoder = new BmpBitmapDecoder(imageStreamSource, bitmapCreateOptions, BitmapCacheOption.OnLoad);
						break;
					case ".jpg":
					case ".jpeg":
						decoder = new JpegBitmapDecoder(imageStreamSource, bitmapCreateOptions, BitmapCacheOption.OnLoad);
						break;
					default:
						throw new Exception("Unknown image format.");
				}
				bitmapSource = decoder.Frames[0];
			}

			bitmapSource = ConvertLoadedImageToOwnFormat(bitmapSource);

			// Built from the decoded size, not TileSize, so a tile with an odd size only reuses a
			// bitmap of exactly that size in Format.
			BitmapValidator validator = new BitmapValidator(new System.Drawing.Size(bitmapSource.PixelWidth, bitmapSource.PixelHeight), this.Format);

			lock (this.imageCache)
			{
				Bitmap bitmap;
				if (this.imageCache.IsCached(fullPath))
				{
					this.imageCache.Remove(fullPath);
					bitmap = CreateImage(new System.Drawing.Size(bitmapSource.PixelWidth, bitmapSource.PixelHeight));
				}
				else
				{
					bitmap = this.imageCache.GetFreeItem(validator.IsBitmapSuitable);
					if (bitmap == null)
					{
						bitmap = CreateImage(new System.Drawing.Size(bitmapSource.PixelWidth, bitmapSource.PixelHeight));
						this.imageCache.Add(fullPath, bitmap);
					}
				}
				// Copying happens inside the cache lock, so no other reader sees the reused bitmap
				// half-filled through this path.
				Utilities.CopyToBitmap(bitmapSource, bitmap);
				return bitmap;
			}
		}

		/// <summary>
		/// Supplies a blank tile for a missing file: a reusable cache bitmap of TileSize and Format
		/// is cleared through ClearImage; otherwise a new tile image is created.
		/// </summary>
		private System.Drawing.Bitmap CreateImageRecycleCache()
		{
			BitmapValidator validator = new BitmapValidator(this.TileSize, this.Format);
			lock (this.imageCache)
			{
				Bitmap bitmap = this.imageCache.GetFreeItem(validator.IsBitmapSuitable);
				if (bitmap != null)
				{
					ClearImage(bitmap);
					return bitmap;
				}
				else
				{
					return this.CreateTileImage();
				}
			}
		}

		/// <summary>
		/// Returns at once. Because the queue is keyed by full path, repeated requests for a tile
		/// that is still waiting collapse into one.
		/// </summary>
		public void QueueLoad(int level, int column, int row)
		{
			string key = this.GenerateFilename(level, column, row);
			ImageLoadRequest item = new ImageLoadRequest()
			{
				Key = key,
				Level = level,
				Column = column,
				Row = row
			};

			lock (this.imageLoadRequestQueue)
			{
				if (this.imageLoadRequestQueue.Get(item.Key) == null)
					this.imageLoadRequestQueue.Push(item);
			}
		}

		public event EventHandler<ImageLoadedEventArgs> QueuedImageLoaded;
		/// <summary>
		/// The Image passed to handlers is the same bitmap object that was just added to the cache,
		/// not a copy.
		/// </summary>
		protected void OnQueuedImageLoaded(System.Drawing.Image image, int level, int column, int row)
		{
			if (this.QueuedImageLoaded != null)
				this.QueuedImageLoaded(this, new ImageLoadedEventArgs()
				{
					Image = image,
					Level = level,
					Column = column,
					Row = row
				});
		}

		public event EventHandler<ImageLoadErrorArgs> QueuedImageError;
		/// <summary>
		/// Raised on the worker thread for every failed load, including attempts that will be
		/// retried.
		/// </summary>
		protected void OnQueuedImageError(Exception ex, int level, int column, int row)
		{
			if (this.QueuedImageError != null)
				this.QueuedImageError(this, new ImageLoadErrorArgs()
				{
					Exception = ex,
					Level = level,
					Column = column,
					Row = row
				});
		}

		/// <summary>
		/// Checks the cache before the disk without taking the cache lock and without loading
		/// anything. A cached tile reports Cached even if its file has since been removed.
		/// </summary>
		public ImageCacheState CheckImage(int level, int column, int row)
		{
			string key = this.GenerateFilename(level, column, row);
			if (this.imageCache.IsCached(key))
				return ImageCacheState.Cached;
			else if (File.Exists(key))
				return ImageCacheState.NotCached;
			else
				return ImageCacheState.DoesNotExist;
		}

		/// <summary>
		/// Always returns a bitmap the caller owns. A cached tile is copied under a lock on the
		/// bitmap itself; a file that is not cached is decoded without filling the cache; a missing
		/// file yields a new blank tile.
		/// </summary>
		public virtual Bitmap GetImageCopy(int level, int column, int row)
		{
			lock (this.imageCache)
			{
				string fullPath = this.GenerateFilename(level, column, row);
				using (Reference<Bitmap> imageReference = this.imageCache.Get(fullPath))
				{
					if (imageReference == null)
					{
						if (File.Exists(fullPath))
							return LoadImage(fullPath);
						else
							return CreateTileImage();
					}
					else
					{
						lock (imageReference.Resource)
						{
							// The reference is disposed by the using block after the copy is made,
							// and the caller never receives it.
							return CopyImage(imageReference.Resource);
						}
					}
				}
			}
		}

		/// <summary>
		/// Gets a locked referenced to the image at the level, column, and row specified.  You must
		/// dispose the Reference to this image if you do not need it anymore.
		/// </summary>
		/// <param name="level">The level of the pyramid for which to retrieve an image.</param>
		/// <param name="column">The column of the pyramid for which to retrieve an image.</param>
		/// <param name="row">The row of the pyramid for which to retrieve an image.</param>
		/// <returns>The Reference to the bitmap.</returns>
		public Reference<Bitmap> GetImage(int level, int column, int row)
		{
			// The cache lock is held for the whole load, so other cache users wait while a missing
			// tile is decoded.
			lock (this.imageCache)
			{
				string fullPath = this.GenerateFilename(level, column, row);
				Reference<Bitmap> imageReference = this.imageCache.Get(fullPath);
				if (imageReference == null)
				{
					Bitmap image;
					if (File.Exists(fullPath))
						image = LoadImageRecycleCache(fullPath);
					else
						image = CreateImageRecycleCache();

					// The bitmap is added and then fetched again, so the caller receives a
					// reference obtained from the cache in the same way as on a hit.
					this.imageCache.Add(fullPath, image);
					imageReference = this.imageCache.Get(fullPath);
				}
				return imageReference;
			}
		}

		protected virtual System.Drawing.Bitmap CreateTileImage()
		{
			return CreateImage(this.TileSize);
		}

		/// <summary>
		/// Every in-memory bitmap is made in Format, which keeps it compatible with the validator
		/// and with the conversions below.
		/// </summary>
		public virtual System.Drawing.Bitmap CreateImage(System.Drawing.Size size)
		{
			return new System.Drawing.Bitmap(size.Width, size.Height, this.Format);
		}

		/// <summary>
		/// When the formats differ, this returns a FormatConvertedBitmap over the source; otherwise
		/// it returns the same instance unchanged.
		/// </summary>
		public virtual BitmapSource ConvertDrawnImageToOwnFormat(BitmapSource sourceImage)
		{
			if (sourceImage.Format != Utilities.ConvertPixelFormat(this.Format))
			{
				FormatConvertedBitmap convertedImage = new FormatConvertedBitmap();
				convertedImage.BeginInit();
				convertedImage.Source = sourceImage;
				convertedImage.DestinationFormat = Utilities.ConvertPixelFormat(this.Format);
				convertedImage.EndInit();
				return convertedImage;
			}
			else
			{
				return sourceImage;
			}
		}

		protected virtual BitmapSource ConvertLoadedImageToOwnFormat(BitmapSource sourceImage)
		{
			if (sourceImage.Format != Utilities.ConvertPixelFormat(this.Format))
			{
				FormatConvertedBitmap convertedImage = new FormatConvertedBitmap();
				convertedImage.BeginInit();
				convertedImage.Source = sourceImage;
				convertedImage.DestinationFormat = Utilities.ConvertPixelFormat(this.Format);
				convertedImage.EndInit();
				return convertedImage;
			}
			else
			{
				return sourceImage;
			}
		}

		/// <summary>
		/// The first save while DiskFormat is Undefined fixes DiskFormat to that image's format and
		/// writes the image unchanged. Later saves are converted to it: once the first image saved
		/// is 32bpp ARGB, a later 24bpp image is written as 32bpp ARGB.
		/// </summary>
		protected virtual BitmapSource ConvertSavedImageToDiskFormat(BitmapSource sourceImage)
		{
			if (this.DiskFormat == PixelFormat.Undefined)
			{
				this.DiskFormat = Utilities.ConvertPixelFormat(sourceImage.Format);
			}
			else if (sourceImage.Format != Utilities.ConvertPixelFormat(this.DiskFormat))
			{
				FormatConvertedBitmap convertedImage = new FormatConvertedBitmap();
				convertedImage.BeginInit();
				convertedImage.Source = sourceImage;
				convertedImage.DestinationFormat = Utilities.ConvertPixelFormat(this.DiskFormat);
				convertedImage.EndInit();
				return convertedImage;
			}
			return sourceImage;
		}

		/// <summary>
		/// Clears this location's cache entries, renames the directory to location + "_ToDelete",
		/// and deletes it on the thread pool so the caller does not wait. A failed rename, for
		/// example when that directory already exists, is only logged, and the tile files stay in
		/// place.
		/// </summary>
		public void DeleteAll()
		{
			lock (this.imageCache)
			{
				DeleteCache();

				string deleteDir = this.fileSystemLocation + "_ToDelete";
				try
				{
					if (Directory.Exists(this.fileSystemLocation))
					{
						Directory.Move(this.fileSystemLocation, deleteDir);
						ThreadPool.QueueUserWorkItem(this.DeleteDirectory, deleteDir);
					}
				}
				catch (Exception ex)
				{
					Log.WriteException("Error caught while trying to delete pyramid files.", "InternalError", "TileImageProvider", ex);
				}
			}
		}

		public void DeleteCache()
		{
			lock (this.imageCache)
			{
				List<string> deleteList = new List<string>();
				// Trailing separators are removed, so "C:\tiles\" and "C:\tiles" give the same
				// prefix for the separator test below.
				string locationPrefix = this.fileSystemLocation.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
				foreach (string filename in this.imageCache.Keys)
				{
					// Only cache entries under this provider's location are removed, because the
					// cache may be shared with other providers. The location must be followed by a
					// separator, so a provider at "tiles" keeps the entries of one at "tiles2".
					if (filename.StartsWith(locationPrefix) && filename.Length > locationPrefix.Length &&
						(filename[locationPrefix.Length] == Path.DirectorySeparatorChar || filename[locationPrefix.Length] == Path.AltDirectorySeparatorChar))
					{
						deleteList.Add(filename);
					}
				}
				// Keys are removed in a second pass so the key collection is not changed while it
				// is being enumerated.
				foreach (string filename in deleteList)
				{
					this.imageCache.Remove(filename);
				}
			}
		}

		/// <summary>
		/// Runs on the thread pool and makes up to 10 attempts, sleeping 10 seconds after each
		/// failure, so it can take about 100 seconds before it gives up without any report.
		/// </summary>
		private void DeleteDirectory(object o)
		{
			string directory = (string)o;
			bool deleted = false;
			//if it failed to delete it may be because an image is being saved
			//at the particular time. Retry a few times before giving up.
			for (int i = 0; i < 10 && deleted == false; i++)
			{
				try
				{
					Directory.Delete(directory, true);
					deleted = true;
				}
				catch
				{
					Thread.Sleep(TimeSpan.FromSeconds(10));
				}
			}
		}

		/// <summary>
		/// Writes the tile under the cache lock, creating its directory first and converting the
		/// pixels to DiskFormat. The caller's bitmap itself then becomes the cached entry for that
		/// path.
		/// </summary>
		public virtual void SaveImage(System.Drawing.Bitmap image, int level, int column, int row)
		{
			lock (this.imageCache)
			{
				string fullFilePath = this.GenerateFilename(level, column, row);

				Directory.CreateDirectory(Path.GetDirectoryName(fullFilePath));

				BitmapSource bitmapSource = Utilities.GetBitmapSource(image);
				bitmapSource = ConvertSavedImageToDiskFormat(bitmapSource);

				BitmapEncoder encoder = null;
				string extension = Path.GetExtension(fullFilePath).ToLower();
				switch (extension)
				{
					case ".png":
						encoder = new PngBitmapEncoder();

						break;
					case ".tif":
					case ".tiff":
						TiffBitmapEncoder tiffEncoder = new TiffBitmapEncoder();
						// TIFF tiles are written without compression.
						tiffEncoder.Compression = TiffCompressOption.None;
						encoder = tiffEncoder;

						break;
					case ".bmp":
						encoder = new BmpBitmapEncoder();

						break;
					case ".jpg":
					case ".jpeg":
						encoder = new JpegBitmapEncoder();

						break;
					default:
						// An extension not listed here is saved by Image.Save, with no DiskFormat
						// conversion and no retries.
						image.Save(fullFilePath);

						break;
				}

				if (encoder != null)
				{
					// The frame is built once, so every retry writes the same encoded data.
					encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
					int retries = 4;
					bool success = false;
					while (!success && retries > 0)
					{
						try
						{
							using (FileStream stream = new FileStream(fullFilePath, FileMode.Create))
							{
								encoder.Save(stream);
								success = true;
							}
						}
						catch
						{
							// retries counts down 3, 2, 1, 0 across failures, so the fourth failed
							// write rethrows its exception to the caller.
							if (--retries <= 0)
								throw;
							else
								Thread.Sleep(2000); //wait a little bit for the other process to finish
						}
					}
				}
				this.imageCache.Add(fullFilePath, image);
			}
		}

		/// <summary>
		/// Predicate for BitmapCache.GetFreeItem: a bitmap qualifies only when its width, height
		/// and pixel format all match exactly.
		/// </summary>
		class BitmapValidator
		{
			System.Drawing.Size size;
			PixelFormat pixelFormat;

			public BitmapValidator(System.Drawing.Bitmap fileBitmap)
			{
				this.size = fileBitmap.Size;
				this.pixelFormat = fileBitmap.PixelFormat;
			}

			public BitmapValidator(System.Drawing.Size size, PixelFormat pixelFormat)
			{
				this.size = size;
				this.pixelFormat = pixelFormat;
			}

			public bool IsBitmapSuitable(System.Drawing.Bitmap bitmap)
			{
				return (bitmap.Width == this.size.Width) &&
					(bitmap.Height == this.size.Height) &&
					(bitmap.PixelFormat == this.pixelFormat);
			}
		}

		public void DeleteImage(int level, int column, int row)
		{
			lock (this.imageCache)
			{
				string fullFilePath = this.GenerateFilename(level, column, row);
				// The cache entry is removed before the file, under the cache lock, so a later
				// GetImage for this tile reads from disk.
				this.imageCache.Remove(fullFilePath);
				if (File.Exists(fullFilePath))
				{
					File.Delete(fullFilePath);
				}
			}
		}

		/// <summary>
		/// Moves an image from one level and position to another, both in the memory cache
		/// and as a file on disk.
		/// </summary>
		/// <param name="oldLevel">The image's current level.</param>
		/// <param name="oldColumn">The image's current column.</param>
		/// <param name="oldRow">The image's current row.</param>
		/// <param name="newLevel">The new level for the image.</param>
		/// <param name="newColumn">The new column for the image.</param>
		/// <param name="newRow">The new row for the image.</param>
		/// <returns>False if the file on disk could not be moved; otherwise true.</returns>
		public bool MoveImage(int oldLevel, int oldColumn, int oldRow, int newLevel, int newColumn, int newRow)
		{
			// The cache entry is moved only if one exists; the reference fetched to check this is
			// released when the using block ends. The cache move is done first and is not undone
			// if the file move fails.
			lock (this.imageCache)
			{
				string oldPath = this.GenerateFilename(oldLevel, oldColumn, oldRow);
				string newPath = this.GenerateFilename(newLevel, newColumn, newRow);

				using (Reference<Bitmap> image = this.imageCache.Get(oldPath))
				{
					if (image != null)
					{
						this.imageCache.Move(oldPath, newPath);
					}
				}

				if (File.Exists(oldPath))
				{
					Log.Write(string.Format("MoveImage(): Moving file {0} to {1}", oldPath, newPath), LogSeverity.notification, "Notification", "TileImageProvider");
					Directory.CreateDirectory(Path.GetDirectoryName(newPath));
					try
					{
						// File.Move throws if newPath already exists; the error is logged and
						// false is returned.
						File.Move(oldPath, newPath);
					}
					catch (Exception ex)
					{
						Log.WriteException("Error while trying to rename file", "InternalError", "TileImageProvider", ex);
						return false;
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Only tiles that are already cached are queued for reload, so their cached bitmaps are
		/// refreshed from disk in the background. Tiles that are not cached are read fresh on their
		/// next request anyway.
		/// </summary>
		public void ImageChanged(int level, int column, int row)
		{
			lock (this.imageCache)
			{
				string filePath = this.GenerateFilename(level, column, row);
				if (this.imageCache.IsCached(filePath))
				{
					this.QueueLoad(level, column, row);
				}
			}
		}

		public string FilePathTemplate { get; private set; }

		/// <summary>
		/// The in-memory pixel format. An override changes what CreateImage makes, the target of
		/// every conversion, and what the validator accepts.
		/// </summary>
		public virtual PixelFormat Format { get { return PixelFormat.Format32bppArgb; } }

		public virtual PixelFormat DiskFormat
		{
			get { return this.diskFormat; }
			set
			{
				if (this.diskFormat != value)
				{
					this.diskFormat = value;
				}
			}
		}

		/// <summary>
		/// Moves the PropertyChanged subscription from the old object to the new one, so only the
		/// current parameters trigger work. Both a new object and any property change call
		/// ApplyNewPreprocessParameters.
		/// </summary>
		public IPreprocessParameters PreprocessParameters
		{
			get { return this.preprocessParameters; }
			set
			{
				if (this.preprocessParameters != value)
				{
					if (this.preprocessParameters != null)
					{
						this.preprocessParameters.PropertyChanged -= this.PreprocessParameters_PropertyChanged;
					}
					this.preprocessParameters = value;
					if (this.preprocessParameters != null)
					{
						this.preprocessParameters.PropertyChanged += this.PreprocessParameters_PropertyChanged;
					}
					this.ApplyNewPreprocessParameters();
				}
			}
		}
		private void PreprocessParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			this.ApplyNewPreprocessParameters();
		}

		/// <summary>
		/// By default this clears this location's cache entries, so tiles are read from disk again
		/// on their next request.
		/// </summary>
		protected virtual void ApplyNewPreprocessParameters()
		{
			DeleteCache();
		}

		public void Dispose()
		{
			if (quitWorkerThreads != null)
			{
				// The thread is signalled and joined before the cache is disposed, so no load
				// still running touches the disposed cache.
				quitWorkerThreads.Set();
				imageLoadThread.Join();
			}

			if (this.privateCache)
			{
				this.imageCache.Dispose();
			}
		}

		private BitmapSource PixelsToBitmapSource(int pixelWidth, int pixelHeight, System.Windows.Media.PixelFormat pixelFormat, IntPtr buffer, int bufferSize, int stride, System.Drawing.Imaging.ColorPalette palette)
		{
			// A WriteableBitmap can only be used on the thread that created it. When CheckAccess
			// fails, a new buffer is made on the current thread, and the transformed buffer built
			// over the old one is dropped so it gets rebuilt.
			if (this.bitmapSourceBuffer == null || !this.bitmapSourceBuffer.CheckAccess())
			{
				this.transformedBitmapBuffer = null;

				this.bitmapSourceBuffer = new WriteableBitmap(pixelWidth, pixelHeight, 96, 96, pixelFormat, Utilities.ConvertPalette(palette));
			}
			else if (this.bitmapSourceBuffer.PixelWidth != pixelWidth || this.bitmapSourceBuffer.PixelHeight != pixelHeight ||
				this.bitmapSourceBuffer.Format != pixelFormat)
			{
				// After the buffer exists, callers on the same thread must keep the same width,
				// height and format. The palette is used only when the buffer is created.
				throw new ArgumentException("Buffer parameters changed.");
			}

			this.bitmapSourceBuffer.WritePixels(new System.Windows.Int32Rect(0, 0, pixelWidth, pixelHeight), buffer, bufferSize, stride);

			return this.bitmapSourceBuffer;
		}

		/// <summary>
		/// Chains three reusable objects: the pixel buffer, a scaling TransformedBitmap, and, when
		/// the format differs from Format, a FormatConvertedBitmap. The scale factors are fixed
		/// when the transform is built: a 512x512 source with a 256x128 target gives 0.5 and 0.25,
		/// and later calls keep those factors. Each call rewrites the same pixel buffer, so bitmaps
		/// returned earlier show the new pixels.
		/// </summary>
		public BitmapSource PixelsToScaledBitmapSource(System.Drawing.Size sourceSize, System.Drawing.Size targetSize,
			System.Windows.Media.PixelFormat pixelFormat, IntPtr buffer, int bufferSize, int stride, System.Drawing.Imaging.ColorPalette palette)
		{
			BitmapSource sourceBitmap = PixelsToBitmapSource(sourceSize.Width, sourceSize.Height, pixelFormat, buffer, bufferSize, stride, palette);

			if (this.transformedBitmapBuffer == null || !this.transformedBitmapBuffer.CheckAccess())
			{
				this.formatBitmapBuffer = null;

				this.transformedBitmapBuffer = new TransformedBitmap();
				this.transformedBitmapBuffer.BeginInit();
				this.transformedBitmapBuffer.Source = sourceBitmap;
				this.transformedBitmapBuffer.Transform = new ScaleTransform(
					(double)targetSize.Width / sourceBitmap.PixelWidth,
					(double)targetSize.Height / sourceBitmap.PixelHeight);
				this.transformedBitmapBuffer.EndInit();
			}

			if (this.transformedBitmapBuffer.Format != Utilities.ConvertPixelFormat(this.Format))
			{
				if (this.formatBitmapBuffer == null || !this.formatBitmapBuffer.CheckAccess())
				{
					this.formatBitmapBuffer = new FormatConvertedBitmap();
					this.formatBitmapBuffer.BeginInit();
					this.formatBitmapBuffer.Source = this.transformedBitmapBuffer;
					this.formatBitmapBuffer.DestinationFormat = Utilities.ConvertPixelFormat(this.Format);
					this.formatBitmapBuffer.DestinationPalette = Utilities.ConvertPalette(palette);
					this.formatBitmapBuffer.AlphaThreshold = 1.0;
					this.formatBitmapBuffer.EndInit();
				}
				return this.formatBitmapBuffer;
			}
			else
			{
				return this.transformedBitmapBuffer;
			}
		}

		#region Fields

		/// <summary>
		/// Prefix of every tile path and therefore of every cache key this provider creates.
		/// </summary>
		private readonly string fileSystemLocation;

		private readonly bool privateCache;
		private readonly BitmapCache imageCache;

		/// <summary>
		/// Pending load requests keyed by full path; it is locked by both QueueLoad and the worker.
		/// </summary>
		private Queue<string, ImageLoadRequest> imageLoadRequestQueue;
		private ManualResetEvent quitWorkerThreads;
		private Thread imageLoadThread;

		private PixelFormat diskFormat;
		private static int threadNameId;
		#endregion // Fields

		#region Internal classes

		/// <summary>
		/// One queued load. Key is the full file path and the cache key; RetryCount starts at 3,
		/// which allows three retries after the first failure.
		/// </summary>
		private class ImageLoadRequest : Queue<string, ImageLoadRequest>.IQueueItem
		{
			public ImageLoadRequest()
			{
				this.RetryCount = 3;
			}

			public string Key { get; set; }
			public bool InProgress { get; set; }

			public int Level { get; set; }
			public int Row { get; set; }
			public int Column { get; set; }
			public int RetryCount { get; set; }
		}
		#endregion // Internal classes

		IPreprocessParameters preprocessParameters;

		/// <summary>
		/// Reused across calls to the pixel conversion methods, and each is tied to the thread that
		/// created it.
		/// </summary>
		private WriteableBitmap bitmapSourceBuffer;
		private TransformedBitmap transformedBitmapBuffer;
		private FormatConvertedBitmap formatBitmapBuffer;
	}
}
