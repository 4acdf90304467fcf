namespace Rendario.Common.Cache
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;

	/// <summary>
	/// Bitmaps by key within a budget in bytes, each counted as width x height x bits per pixel / 8.
	/// Entries held by a Reference stay cached; past the budget the least recently used of the
	/// others are dropped. Dropped or removed bitmaps are not disposed, since a caller may still
	/// hold them. Every member locks the cache itself, so callers may lock it around several calls.
	/// </summary>
	public class BitmapCache : IDisposable
	{
		private readonly long cacheSize;
		private long usedSize;
		private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
		// Least recently used first.
		private readonly LinkedList<Entry> usage = new LinkedList<Entry>();

		public BitmapCache(long cacheSize)
		{
			this.cacheSize = cacheSize;
		}

		public ICollection<string> Keys
		{
			get
			{
				lock (this)
					return new List<string>(this.entries.Keys);
			}
		}

		public bool IsCached(string key)
		{
			lock (this)
				return this.entries.ContainsKey(key);
		}

		/// <summary>
		/// Returns null when the key is not cached; otherwise a Reference that holds the entry in
		/// the cache until it is disposed.
		/// </summary>
		public Reference<Bitmap> Get(string key)
		{
			lock (this)
			{
				Entry entry;
				if (!this.entries.TryGetValue(key, out entry))
					return null;

				this.Touch(entry);
				entry.Holds++;
				return new Reference<Bitmap>(entry.Bitmap, () => this.Release(entry));
			}
		}

		/// <summary>
		/// Adds or replaces the bitmap at key. The same bitmap added again keeps its entry and holds.
		/// </summary>
		public void Add(string key, Bitmap bitmap)
		{
			lock (this)
			{
				Entry entry;
				if (this.entries.TryGetValue(key, out entry) && entry.Bitmap == bitmap)
				{
					this.Touch(entry);
					return;
				}

				this.Remove(key);
				entry = new Entry(key, bitmap);
				entry.Node = this.usage.AddLast(entry);
				this.entries.Add(key, entry);
				this.usedSize += entry.Size;

				// The entry just added is never dropped, so the caller can still Get it.
				LinkedListNode<Entry> node = this.usage.First;
				while (this.usedSize > this.cacheSize && node != entry.Node)
				{
					LinkedListNode<Entry> next = node.Next;
					if (node.Value.Holds == 0)
						this.Drop(node.Value);
					node = next;
				}
			}
		}

		/// <summary>
		/// Once another bitmap would not fit in the budget, takes out and returns the least recently
		/// used entry not in use that isSuitable accepts, for reuse. Returns null before that, so
		/// the cache grows to its budget first.
		/// </summary>
		public Bitmap GetFreeItem(Predicate<Bitmap> isSuitable)
		{
			lock (this)
			{
				foreach (Entry entry in this.usage)
				{
					if (entry.Holds == 0 && isSuitable(entry.Bitmap))
					{
						if (this.usedSize + entry.Size <= this.cacheSize)
							return null;

						this.Drop(entry);
						return entry.Bitmap;
					}
				}
				return null;
			}
		}

		public void Remove(string key)
		{
			lock (this)
			{
				Entry entry;
				if (this.entries.TryGetValue(key, out entry))
					this.Drop(entry);
			}
		}

		/// <summary>
		/// Re-keys the entry at oldKey with its holds, replacing any entry at newKey.
		/// </summary>
		public void Move(string oldKey, string newKey)
		{
			lock (this)
			{
				Entry entry;
				if (oldKey == newKey || !this.entries.TryGetValue(oldKey, out entry))
					return;

				this.Remove(newKey);
				this.entries.Remove(oldKey);
				entry.Key = newKey;
				this.entries.Add(newKey, entry);
			}
		}

		public void Dispose()
		{
			lock (this)
			{
				foreach (Entry entry in this.entries.Values)
					entry.Bitmap.Dispose();

				this.entries.Clear();
				this.usage.Clear();
				this.usedSize = 0;
			}
		}

		private void Release(Entry entry)
		{
			lock (this)
				entry.Holds--;
		}

		private void Touch(Entry entry)
		{
			this.usage.Remove(entry.Node);
			this.usage.AddLast(entry.Node);
		}

		private void Drop(Entry entry)
		{
			this.entries.Remove(entry.Key);
			this.usage.Remove(entry.Node);
			this.usedSize -= entry.Size;
		}

		private class Entry
		{
			public Entry(string key, Bitmap bitmap)
			{
				this.Key = key;
				this.Bitmap = bitmap;
				this.Size = (long)bitmap.Width * bitmap.Height * Image.GetPixelFormatSize(bitmap.PixelFormat) / 8;
			}

			public string Key { get; set; }
			public Bitmap Bitmap { get; private set; }
			public long Size { get; private set; }
			public int Holds { get; set; }
			public LinkedListNode<Entry> Node { get; set; }
		}
	}
}
