namespace Rendario.Common.Cache
{
	using System;

	/// <summary>
	/// A hold on a cached resource. The cache keeps the entry while it is held; Dispose releases
	/// the hold, once.
	/// </summary>
	public class Reference<T> : IDisposable
	{
		private Action release;

		public Reference(T resource, Action release)
		{
			this.Resource = resource;
			this.release = release;
		}

		public T Resource { get; private set; }

		public void Dispose()
		{
			if (this.release != null)
			{
				this.release();
				this.release = null;
			}
		}
	}
}
