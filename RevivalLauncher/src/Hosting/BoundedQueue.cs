using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace RevivalLauncher.Hosting
{
    /// <summary>
    /// A first-in, first-out queue of at most `capacity` items between one writer and one reader:
    /// a write waits while the queue is full, a read waits while it is empty.
    /// </summary>
    public sealed class BoundedQueue<T>
    {
        private readonly Channel<T> channel;

        public BoundedQueue(int capacity) =>
            channel = Channel.CreateBounded<T>(new BoundedChannelOptions(capacity) { FullMode = BoundedChannelFullMode.Wait });

        public Task WriteAsync(T item, CancellationToken cancel) => channel.Writer.WriteAsync(item, cancel).AsTask();

        public ValueTask<T> ReadAsync(CancellationToken cancel) => channel.Reader.ReadAsync(cancel);
    }
}
