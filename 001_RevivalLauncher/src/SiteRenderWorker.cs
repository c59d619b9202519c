using System;
using System.Net.Http;
using System.Threading.Tasks;
using static RevivalLauncher.DedicatedHost;

namespace RevivalLauncher
{
    internal static partial class SiteRenderWorker
    {
        private static class Worker
        {
            public static bool Disabled => throw new NotImplementedException("issue 11");
        }

        private static Task<Work> Take(HttpClient http, Config config) => throw new NotImplementedException("issue 11");
        private static Task<Work> TakeThumb(HttpClient http, Config config) => throw new NotImplementedException("issue 11");
    }
}
