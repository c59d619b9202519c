using System;
using System.Threading;
using System.Threading.Tasks;

namespace RevivalLauncher.Hosting
{
    public sealed class BoundedQueue<T>
    {
        public BoundedQueue(int capacity) => throw new NotImplementedException("issue 10");
        public Task WriteAsync(T item, CancellationToken cancel) => throw new NotImplementedException("issue 10");
        public Task<T> ReadAsync(CancellationToken cancel) => throw new NotImplementedException("issue 10");
    }
}
