namespace Rendario.Common.Pyramid
{
	/// <summary>
	/// One tile's move from its old level, column and row to new ones, as applied by
	/// TileImageProvider.MoveImage.
	/// </summary>
	public class MoveTileImageRecord
	{
		public MoveTileImageRecord(int oldLevel, int oldColumn, int oldRow, int newLevel, int newColumn, int newRow)
		{
			this.OldLevel = oldLevel;
			this.OldColumn = oldColumn;
			this.OldRow = oldRow;
			this.NewLevel = newLevel;
			this.NewColumn = newColumn;
			this.NewRow = newRow;
		}

		public int OldLevel { get; private set; }
		public int OldColumn { get; private set; }
		public int OldRow { get; private set; }
		public int NewLevel { get; private set; }
		public int NewColumn { get; private set; }
		public int NewRow { get; private set; }
	}
}
