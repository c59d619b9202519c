using System;

namespace RevivalLauncher.Hosting
{
    internal static class CloseLauncher
    {
        public static Exception Site(Exception failure) => throw new NotImplementedException("issue 9");
    }
}
