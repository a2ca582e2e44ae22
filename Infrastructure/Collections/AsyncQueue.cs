using System.Threading.Channels;

namespace rallezo.Infrastructure.Collections;

/// <summary>
/// A first-in first-out queue whose readers wait until an item is there.
/// </summary>
public class AsyncQueue<T>
{
	private readonly Channel<T> _items = Channel.CreateUnbounded<T>();

	public void Enqueue(T item) => _items.Writer.TryWrite(item);

	/// <summary>
	/// Takes the oldest item, waiting for one when the queue is empty; cancelling
	/// <paramref name="cancellationToken"/> ends the wait with an OperationCanceledException.
	/// </summary>
	public async Task<T> DequeueAsync(CancellationToken cancellationToken = default) =>
		await _items.Reader.ReadAsync(cancellationToken);
}
