// Stands in for the game website's pictures made elsewhere: item pictures players uploaded, and the render queue
// that hosts' render workers take avatar, place and item thumbnail jobs from.
using System.Drawing;

namespace StubSite;

/// <summary>One picture to make; a worker's claim is its lease, which lapses after LeaseTime.</summary>
public sealed class RenderJob {
    public string Id { get; set; } = "";
    /// <summary>"avatar" (a look, or a place when PlaceId is set) or "thumb" (an item).</summary>
    public string Kind { get; set; } = "";
    public string Client { get; set; } = "2008";
    public Look? Outfit { get; set; }
    public long PlaceId { get; set; }
    public string? Revision { get; set; }
    public string? ItemKind { get; set; }
    public string? ItemName { get; set; }
    public string? Lease { get; set; }
    public DateTime LeaseEnds { get; set; }
    /// <summary>queued, taken, done or failed.</summary>
    public string Status { get; set; } = "queued";
    public byte[]? Png { get; set; }
    public string? Error { get; set; }
}

public sealed partial class Site {
    public List<RenderJob> RenderJobs { get; } = [];
    static readonly TimeSpan LeaseTime = TimeSpan.FromMinutes(2);

    /// <summary>A picture a player uploaded for an item, from data/items/&lt;kind&gt;/&lt;file&gt;.</summary>
    [Route("GET", "api/items/file")]
    static object ItemFile(Call c) {
        string kind = Path.GetFileName(c.Query("kind")), file = Path.GetFileName(c.Query("file"));
        string path = Path.Combine(c.Site.DataFolder, "items", kind, file);
        if (kind.Length == 0 || !file.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            throw new SiteError(404, "No such item picture.");
        return new Reply(200, "image/png", File.ReadAllBytes(path));
    }

    RenderJob Queue(RenderJob job) {
        job.Id = (RenderJobs.Count + 1).ToString();
        RenderJobs.Add(job);
        return job;
    }

    sealed record RenderRequest(string? Client, long PlaceId);

    /// <summary>Queues a picture of the player's look for a client, or of a game's current place when PlaceId is given.</summary>
    [Route("POST", "api/render/request")]
    static object RequestRender(Call c) {
        Account account = c.Account;
        RenderRequest request = c.Body<RenderRequest>();
        string client = string.IsNullOrEmpty(request.Client) ? "2008" : request.Client!;
        if (request.PlaceId < 1)
            return new { c.Site.Queue(new RenderJob { Kind = "avatar", Client = client, Outfit = LookFor(account, client).Copy() }).Id };
        Game game = c.Site.GameWith(request.PlaceId);
        string revision = c.Site.Revision(game) ?? throw new SiteError(404, "This game has no place yet.");
        return new { c.Site.Queue(new RenderJob { Kind = "avatar", Client = game.Client, PlaceId = game.Id, Revision = revision }).Id };
    }

    sealed record ThumbRequest(string Kind, string Name, string? Client);

    /// <summary>Queues an item's thumbnail, as an upload to the catalogue would.</summary>
    [Route("POST", "api/render/thumb/request")]
    static object RequestThumb(Call c) {
        _ = c.Account;
        ThumbRequest request = c.Body<ThumbRequest>();
        if (string.IsNullOrEmpty(request.Kind) || string.IsNullOrEmpty(request.Name))
            throw new SiteError(400, "Say which item.");
        return new { c.Site.Queue(new RenderJob { Kind = "thumb", Client = request.Client ?? "2008", ItemKind = request.Kind, ItemName = request.Name }).Id };
    }

    /// <summary>The finished picture; 202 while it waits, and the worker's error once it failed.</summary>
    [Route("GET", "api/render/job")]
    static object RenderResult(Call c) {
        RenderJob job = c.Site.RenderJobs.FirstOrDefault(j => j.Id == c.Query("id")) ?? throw new SiteError(404, "No such render job.");
        return job.Status switch {
            "done" => new Reply(200, "image/png", job.Png!),
            "failed" => Reply.Json(500, new { error = job.Error, status = job.Status }),
            _ => Reply.Json(202, new { status = job.Status }),
        };
    }

    /// <summary>
    /// A host's worker claims the oldest job of the queue that is waiting or whose lease lapsed;
    /// 204 when there is none. Avatar jobs go to a worker of their client.
    /// </summary>
    [Route("POST", "api/render/worker/take")]
    [Route("POST", "api/render/thumb/worker/take")]
    static object TakeRender(Call c) {
        _ = c.Account;
        bool thumb = c.Request.Url.AbsolutePath.Contains("/thumb/");
        RenderJob? job = c.Site.RenderJobs.FirstOrDefault(j => j.Kind == (thumb ? "thumb" : "avatar")
            && (thumb || j.Client == c.Query("client"))
            && (j.Status == "queued" || j.Status == "taken" && j.LeaseEnds < DateTime.UtcNow));
        if (job == null) return new Reply(204, "application/json", []);
        job.Status = "taken";
        job.Lease = NewToken();
        job.LeaseEnds = DateTime.UtcNow + LeaseTime;
        return thumb
            ? new { job.Id, job.Lease, job.Client, job.ItemKind, job.ItemName }
            : new { job.Id, job.Lease, job.Outfit, job.PlaceId, job.Revision };
    }

    /// <summary>The worker's result under its lease: PUT with the PNG, or POST with status=failed and the error as text.</summary>
    [Route("PUT", "api/render/worker/complete")]
    [Route("POST", "api/render/worker/complete")]
    [Route("PUT", "api/render/thumb/worker/complete")]
    [Route("POST", "api/render/thumb/worker/complete")]
    static object CompleteRender(Call c) {
        string kind = c.Request.Url.AbsolutePath.Contains("/thumb/") ? "thumb" : "avatar";
        RenderJob job = c.Site.RenderJobs.FirstOrDefault(j => j.Kind == kind && j.Id == c.Query("id")) ?? throw new SiteError(404, "No such render job.");
        if (job.Status != "taken" || job.Lease != c.Query("lease"))
            throw new SiteError(409, "That lease isn't this job's.");
        if (c.Query("status") == "failed") {
            job.Status = "failed";
            job.Error = c.Text();
            return new { };
        }
        using MemoryStream body = new();
        c.Request.InputStream.CopyTo(body);
        // Only a picture completes a job.
        try {
            using Bitmap picture = new(new MemoryStream(body.ToArray()));
        } catch (ArgumentException) {
            throw new SiteError(400, "Send the PNG.");
        }
        job.Png = body.ToArray();
        job.Status = "done";
        return new { };
    }
}
