/*
 * Mirrors the site's list of published places for one client into a local "published" folder and
 * offers each one to the GameService under the name "Published - " plus its ID. Two static sets
 * persist across calls and, under a lock, track which names were seen last time so names that drop
 * out can be passed to WithdrawMissingPublished. Each place file is downloaded only when its ID
 * and revision file is not already on disk.
 */
using System.Net.Http.Json;
using RevivalLauncher.Hosting;

namespace RevivalLauncher;

internal static class PublishedPlaces
{
    private static readonly HashSet<string> previous = new();
    private static readonly HashSet<string> missingOnce = new();

    public static async Task Sync(HttpClient http, string site, string client, LauncherSettings settings, GameService service)
    {
        var places = await http.GetFromJsonAsync<Place[]>(site + "/api/host/places?client=" + Uri.EscapeDataString(client));
        if (places == null) return;
        var seen = places.Select(p => "Published - " + p.Id).ToHashSet();
        var missing = new HashSet<string>(seen);
        lock (previous)
        {
        // The set handed to the service holds every current name plus names present at the
        // previous sync but absent now, minus any listed in missingOnce.
        missing.UnionWith(previous.Except(seen).Where(name => !missingOnce.Contains(name)));
        missingOnce.Clear(); missingOnce.UnionWith(previous.Except(seen));
        previous.Clear(); previous.UnionWith(seen);
        }
        service.WithdrawMissingPublished(missing);
        var folder = Path.Combine(settings.MapsFolder, "published");
        Directory.CreateDirectory(folder);
        foreach (var p in places ?? [])
        {
            // Skips IDs below 1 and any revision that is not a bare file name whose stem parses as
            // a 32-digit "N" GUID, so the joined path stays inside the published folder.
            if (p.Id < 1 || p.Revision != Path.GetFileName(p.Revision) || !Guid.TryParseExact(Path.GetFileNameWithoutExtension(p.Revision), "N", out _)) continue;
            var file = Path.Combine(folder, p.Id + "-" + p.Revision);
            if (!File.Exists(file))
            {
                using var response = await http.GetAsync(site + $"/api/host/place/{p.Id}?revision={Uri.EscapeDataString(p.Revision)}", HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                using var stream = await response.Content.ReadAsStreamAsync();
                using var data = new MemoryStream(); var buffer = new byte[8192]; int count;
                // Downloads are capped at 90,000,000 bytes; going past the cap throws and ends the
                // whole sync.
                while ((count = await stream.ReadAsync(buffer)) > 0) { if (data.Length + count > 90_000_000) throw new InvalidDataException(); data.Write(buffer, 0, count); }
                // Writing to a .tmp file and then moving it over the final name means the final
                // file only appears once its full content is written.
                await FileAsync.WriteAllBytesAsync(file + ".tmp", data.ToArray());
                FileEx.Move(file + ".tmp", file, true);
            }
            service.Offer("Published - " + p.Id, file);
        }
    }

    private sealed record Place(long Id, string Revision, string Name);
}
