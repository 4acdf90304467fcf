namespace Rendario.Common.Pyramid
{
	/// <summary>
	/// A tile waiting for PrepareMoveImagesBatch, with the move to apply to it.
	/// </summary>
	public class TilesQueueRecord
	{
		public TilesQueueRecord(PyramidTile tile, int numLevels, int toRight, int toBottom)
		{
			this.Tile = tile;
			this.NumLevels = numLevels;
			this.ToRight = toRight;
			this.ToBottom = toBottom;
		}

		public PyramidTile Tile { get; private set; }
		public int NumLevels { get; private set; }
		public int ToRight { get; private set; }
		public int ToBottom { get; private set; }
	}
}
