/*
 * Tests the separating-axis overlap check on squares and on a slanted parallelogram.
 */
namespace Rendario.Common.Tests
{
	using System.Drawing;
	using Xunit;

	public class UtilitiesTests
	{
		private static PointF[] Rectangle(float x, float y, float width, float height)
		{
			return new PointF[] { new PointF(x, y), new PointF(x + width, y), new PointF(x + width, y + height), new PointF(x, y + height) };
		}

		[Fact]
		public void PolygonsIntersectOnlyWhenTheyOverlap()
		{
			PointF[] square = Rectangle(0, 0, 10, 10);

			Assert.True(Utilities.ArePolygonsIntersecting(square, Rectangle(5, 5, 10, 10)));
			Assert.False(Utilities.ArePolygonsIntersecting(square, Rectangle(20, 0, 10, 10)));
			// The squares share the edge x = 10. The projections meet with maxA equal to minB,
			// which counts as separated.
			Assert.False(Utilities.ArePolygonsIntersecting(square, Rectangle(10, 0, 10, 10)));
			// A single shared corner is also separated.
			Assert.False(Utilities.ArePolygonsIntersecting(square, Rectangle(10, 10, 5, 5)));
			Assert.True(Utilities.ArePolygonsIntersecting(square, Rectangle(2, 2, 3, 3)));

			// The bounding boxes overlap, but a slanted edge of the parallelogram separates them.
			PointF[] parallelogram = { new PointF(12, 0), new PointF(22, 0), new PointF(12, 10), new PointF(2, 10) };
			// Along the slanted edge's normal, in effect x + y, the parallelogram spans 12..22
			// while the square spans 0..8.
			Assert.False(Utilities.ArePolygonsIntersecting(parallelogram, Rectangle(0, 0, 4, 4)));
			// Both polygons' edges are tried as axes, so the argument order does not matter.
			Assert.False(Utilities.ArePolygonsIntersecting(Rectangle(0, 0, 4, 4), parallelogram));
			// The square at y 6 spans 6..14 along x + y, which overlaps 12..22, and no other axis
			// separates the two.
			Assert.True(Utilities.ArePolygonsIntersecting(parallelogram, Rectangle(0, 6, 4, 4)));
		}
	}
}
