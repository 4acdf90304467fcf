namespace Rendario.Common.Pyramid
{
	using System;

	/// <summary>
	/// Raised when a queued tile has been loaded into the cache; Image is the cached bitmap itself.
	/// </summary>
	public class ImageLoadedEventArgs : EventArgs
	{
		public System.Drawing.Image Image { get; set; }
		public int Level { get; set; }
		public int Column { get; set; }
		public int Row { get; set; }
	}
}
