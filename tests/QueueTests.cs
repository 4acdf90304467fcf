/*
 * Tests that Queue's signal tracks emptiness, that lookup is by key, and that GetLast returns the
 * most recently pushed item.
 */
namespace Rendario.SystemLibrary.Tests
{
	using Xunit;

	public class QueueTests
	{
		private class Item : Queue<string, Item>.IQueueItem
		{
			public string Key { get; set; }
		}

		[Fact]
		public void NewestItemComesFirstAndTheSignalEndsWithTheLastOne()
		{
			Queue<string, Item> queue = new Queue<string, Item>();
			Assert.Null(queue.GetLast());
			// WaitOne(0) only polls the event without blocking.
			Assert.False(queue.QueueNotEmpty.WaitOne(0));

			Item older = new Item() { Key = "older" };
			Item newer = new Item() { Key = "newer" };
			queue.Push(older);
			queue.Push(newer);
			Assert.True(queue.QueueNotEmpty.WaitOne(0));
			Assert.Same(older, queue.Get("older"));
			Assert.Null(queue.Get("missing"));

			Assert.Same(newer, queue.GetLast());
			queue.Remove(newer);
			Assert.Same(older, queue.GetLast());
			// The signal stays set while older still waits. It is reset only once the list is
			// empty.
			Assert.True(queue.QueueNotEmpty.WaitOne(0));
			queue.Remove(older);
			Assert.Null(queue.GetLast());
			Assert.False(queue.QueueNotEmpty.WaitOne(0));
		}
	}
}
