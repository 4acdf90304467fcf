/*
 * Tests BitmapCache: which entries are dropped past the budget when some are held, when
 * GetFreeItem starts handing out entries, and that holds survive re-adding and moving.
 */
namespace Rendario.Common.Cache.Tests
{
	using System.Drawing;
	using System.Drawing.Imaging;
	using Xunit;

	public class BitmapCacheTests
	{
		// Each 10 x 10 32bppArgb bitmap counts 400 bytes; the budget holds three.
		private static Bitmap NewBitmap()
		{
			return new Bitmap(10, 10, PixelFormat.Format32bppArgb);
		}

		[Fact]
		public void PastTheBudgetTheLeastRecentlyUsedFreeEntryIsDropped()
		{
			BitmapCache cache = new BitmapCache(1200);
			cache.Add("a", NewBitmap());
			cache.Add("b", NewBitmap());
			cache.Add("c", NewBitmap());
			Reference<Bitmap> heldA = cache.Get("a");
			// Getting and releasing b moves it to the newest end. The order becomes c, a, b, with
			// a held.
			cache.Get("b").Dispose();

			// d raises use to 1600. The walk from the oldest drops c, which brings use back to
			// 1200, so it stops before reaching a.
			cache.Add("d", NewBitmap());
			Assert.True(cache.IsCached("a"));
			Assert.False(cache.IsCached("c"));
			Assert.True(cache.IsCached("b"));

			heldA.Dispose();
			// The second Dispose does nothing, so a's hold count stays 0 and does not drop to -1.
			heldA.Dispose();
			cache.Add("e", NewBitmap());
			Assert.False(cache.IsCached("a"));
			Assert.True(cache.IsCached("b"));
			Assert.True(cache.IsCached("d"));
		}

		[Fact]
		public void GetFreeItemRecyclesOnlyAtTheBudget()
		{
			BitmapCache cache = new BitmapCache(1200);
			Bitmap a = NewBitmap();
			Bitmap b = NewBitmap();
			Bitmap c = NewBitmap();
			cache.Add("a", a);
			cache.Add("b", b);
			// Two entries use 800, and 800 + 400 still fits 1200, so nothing is recycled yet.
			Assert.Null(cache.GetFreeItem(bitmap => true));

			cache.Add("c", c);
			using (cache.Get("a"))
			{
				Assert.Null(cache.GetFreeItem(bitmap => bitmap == a));
				// b is excluded and a is held, so c is taken out: 1200 + 400 exceeds the budget.
				Assert.Same(c, cache.GetFreeItem(bitmap => bitmap != b));
			}
			Assert.False(cache.IsCached("c"));
			Assert.True(cache.IsCached("b"));
		}

		[Fact]
		public void ReAddingTheSameBitmapAndMovingKeepTheHolds()
		{
			BitmapCache cache = new BitmapCache(800);
			Bitmap a = NewBitmap();
			cache.Add("a", a);
			Reference<Bitmap> held = cache.Get("a");
			cache.Add("a", a);
			cache.Move("a", "moved");

			cache.Add("x", NewBitmap());
			// moved is still held, so x is dropped instead, and the key a no longer exists.
			cache.Add("y", NewBitmap());
			Assert.False(cache.IsCached("a"));
			Assert.True(cache.IsCached("moved"));
			Assert.Same(a, held.Resource);

			held.Dispose();
			cache.Add("z", NewBitmap());
			Assert.False(cache.IsCached("moved"));
		}
	}
}
