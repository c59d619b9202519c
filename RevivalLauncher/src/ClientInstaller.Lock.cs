/*
 * Lets only one install per year run at a time: each year string gets a semaphore of count one,
 * created on first use and kept afterwards. LockAsync waits for it and returns a Held whose
 * Dispose releases it, so a caller holds the year inside a using block.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace RevivalLauncher
{
    internal static partial class ClientInstaller
    {
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks =
            new ConcurrentDictionary<string, SemaphoreSlim>();

        /// <returns>The year's lock, held until disposed; another install of that year waits for it</returns>
        private static async Task<IDisposable> LockAsync(string year)
        {
            var gate = Locks.GetOrAdd(year, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync();
            return new Held(gate);
        }

        private sealed class Held : IDisposable
        {
            private readonly SemaphoreSlim gate;
            public Held(SemaphoreSlim gate) { this.gate = gate; }
            public void Dispose() { gate.Release(); }
        }
    }
}
