namespace Rendario.SystemLibrary
{
	using System.Collections.Generic;
	using System.Threading;

	/// <summary>
	/// Items waiting by key. QueueNotEmpty is signalled while any item waits. It does not lock
	/// itself: callers lock it.
	/// </summary>
	public class Queue<TKey, TItem>
		where TItem : class, Queue<TKey, TItem>.IQueueItem
	{
		public interface IQueueItem
		{
			TKey Key { get; }
		}

		private readonly List<TItem> items = new List<TItem>();
		private readonly ManualResetEvent queueNotEmpty = new ManualResetEvent(false);

		public WaitHandle QueueNotEmpty { get { return this.queueNotEmpty; } }

		public void Push(TItem item)
		{
			this.items.Add(item);
			this.queueNotEmpty.Set();
		}

		public TItem Get(TKey key)
		{
			return this.items.Find(item => EqualityComparer<TKey>.Default.Equals(item.Key, key));
		}

		public TItem GetLast()
		{
			return this.items.Count > 0 ? this.items[this.items.Count - 1] : null;
		}

		public void Remove(TItem item)
		{
			this.items.Remove(item);
			if (this.items.Count == 0)
				this.queueNotEmpty.Reset();
		}
	}
}
