using System;
using System.Threading;
using System.Threading.Tasks;

namespace RevivalLauncher.Hosting
{
    public sealed class LegacyWebSocket : IDisposable
    {
        public TimeSpan KeepAlive { get; set; }
        public Task Open(Uri site, string token) => throw new NotImplementedException("issue 9");
        public Task SendBinaryAsync(byte[] buffer, int count, CancellationToken cancel) => throw new NotImplementedException("issue 9");
        public Task<int> ReceiveBinaryAsync(byte[] buffer, CancellationToken cancel) => throw new NotImplementedException("issue 9");
        public void Abort() => throw new NotImplementedException("issue 9");
        public void Dispose() => throw new NotImplementedException("issue 9");
    }
}
