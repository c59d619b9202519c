using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using static RevivalLauncher.DedicatedHost;

namespace RevivalLauncher
{
    internal static partial class SiteRenderWorker
    {
        private static class Worker
        {
            /// <summary>
            /// A render-disabled.txt beside the exe pauses every worker of a running host, the way
            /// beta-release.txt marks a beta build; deleting it resumes them.
            /// </summary>
            public static bool Disabled => File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "render-disabled.txt"));
        }

        /// <summary>The site's job records are web JSON (camelCase).</summary>
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        /// <summary>Claims the next avatar job for this host's client.</summary>
        private static Task<Work> Take(HttpClient http, Config config) =>
            TakeAsync(http, config, "/api/render/worker/take?client=" + Uri.EscapeDataString(config.Client));

        /// <summary>Claims the next item thumbnail job; the job names its own client.</summary>
        private static Task<Work> TakeThumb(HttpClient http, Config config) =>
            TakeAsync(http, config, "/api/render/thumb/worker/take");

        /// <summary>
        /// The job the site hands this host with a lease, or null when its queue is empty (204).
        /// Taking needs the host key; the lease then stands for the claim when the result goes back.
        /// </summary>
        private static async Task<Work> TakeAsync(HttpClient http, Config config, string path)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, config.SiteUrl + path))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.HostKey);
                using (var response = await http.SendAsync(request))
                {
                    if (response.StatusCode == HttpStatusCode.NoContent) return null;
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadFromJsonAsync<Work>(Json);
                }
            }
        }
    }
}
