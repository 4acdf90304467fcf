/*
 * Tests the size in image pixels a tile covers at each level, and the move batch built
 * breadth-first over a step-2 tree.
 */
namespace Rendario.Common.Pyramid.Tests
{
	using System.Collections.Generic;
	using System.Drawing;
	using Xunit;

	public class PyramidTileTests
	{
		// A 1024 x 1024 image of 256-pixel tiles, step 2, maxLevel 2. No provider is needed to
		// build the tree.
		private static PyramidTile CreateTile(int level)
		{
			return new PyramidTile(level, 0, 0, 2, 2, new Size(1024, 1024), new Size(256, 256), null);
		}

		[Fact]
		public void TilesOfEachLevelCoverTheirShareOfTheImage()
		{
			// Each level halves the covered size: 1024, 512, 256.
			Assert.Equal(new Size(1024, 1024), CreateTile(0).GetSizeInImageCoordinates(3, 2));
			Assert.Equal(new Size(512, 512), CreateTile(1).GetSizeInImageCoordinates(3, 2));
			Assert.Equal(new Size(256, 256), CreateTile(2).GetSizeInImageCoordinates(3, 2));
		}

		[Fact]
		public void MoveBatchMovesEveryTileDownWithOffsetsScaledByStep()
		{
			PyramidTile root = CreateTile(0);
			List<MoveTileImageRecord> batch = new List<MoveTileImageRecord>();
			List<TilesQueueRecord> queue = new List<TilesQueueRecord>();
			queue.Add(new TilesQueueRecord(root, 1, 1, 0));

			// Breadth-first, as a caller drives it.
			for (int i = 0; i < queue.Count; i++)
			{
				TilesQueueRecord record = queue[i];
				record.Tile.PrepareMoveImagesBatch(batch, record.NumLevels, record.ToRight, record.ToBottom, 2, queue);
			}

			// Each tile has 2 x 2 children, so levels 0, 1 and 2 hold 1, 4 and 16 tiles.
			Assert.Equal(1 + 4 + 16, batch.Count);
			HashSet<string> moves = new HashSet<string>();
			foreach (MoveTileImageRecord move in batch)
			{
				Assert.Equal(move.OldLevel + 1, move.NewLevel);
				// The one-tile right shift at the new level becomes 1 << oldLevel columns. For
				// example, 2/3/3 moves to 3/7/3.
				int offset = 1 << move.OldLevel;
				Assert.Equal(move.OldColumn + offset, move.NewColumn);
				Assert.Equal(move.OldRow, move.NewRow);
				moves.Add(move.OldLevel + "/" + move.OldColumn + "/" + move.OldRow);
			}
			// 21 distinct sources means no tile is listed twice.
			Assert.Equal(21, moves.Count);
			// 2/3/3 is the bottom-right leaf of the 4 x 4 level.
			Assert.Contains("2/3/3", moves);
		}
	}
}
