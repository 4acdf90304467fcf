namespace Rendario.Common.Pyramid
{
	using System;

	/// <summary>
	/// Raised when loading a queued tile failed.
	/// </summary>
	public class ImageLoadErrorArgs : EventArgs
	{
		public Exception Exception { get; set; }
		public int Level { get; set; }
		public int Column { get; set; }
		public int Row { get; set; }
	}
}
