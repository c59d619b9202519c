using System;
using System.Threading.Tasks;

namespace RevivalLauncher
{
    internal static partial class ClientInstaller
    {
        private static Task<IDisposable> LockAsync(string year) => throw new NotImplementedException("issue 6");
    }
}
