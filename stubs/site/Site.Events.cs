// Stands in for the game website's event feed for dedicated hosts: announcements, and the places where a tree grows.
using System.Text;

namespace StubSite;

public sealed class Announcement {
    public long Id { get; set; }
    public string Text { get; set; } = "";
}

public sealed partial class Site {
    public List<Announcement> Announcements { get; } = [];
    /// <summary>The games whose places have a tree now.</summary>
    public SortedSet<long> TreePlaces { get; } = [];

    /// <summary>A host's poll: the announcements after its last, the newest id, and the tree places.</summary>
    [Route("GET", "api/host/events")]
    static object Events(Call c) {
        _ = c.Account;
        long after = c.Query("after").Length == 0 ? 0 : c.Number("after");
        return new {
            latest = c.Site.Announcements.Count == 0 ? 0 : c.Site.Announcements.Max(a => a.Id),
            messages = c.Site.Announcements.Where(a => a.Id > after).ToList(),
            treePlaces = c.Site.TreePlaces.ToList(),
        };
    }

    sealed record AnnouncementPost(string? Text);

    /// <summary>Posts an announcement to every host's games: 1 to 720 bytes of UTF-8, as a game message holds.</summary>
    [Route("POST", "api/events/announce")]
    static object Announce(Call c) {
        _ = c.Account;
        string text = c.Body<AnnouncementPost>().Text?.Trim() ?? "";
        int bytes = Encoding.UTF8.GetByteCount(text);
        if (bytes < 1 || bytes > 720) throw new SiteError(400, "An announcement takes 1 to 720 bytes.");
        Announcement announcement = new() { Id = c.Site.Announcements.Count + 1, Text = text };
        c.Site.Announcements.Add(announcement);
        return new { id = announcement.Id };
    }

    sealed record TreeMark(long[]? Places);

    /// <summary>Sets the games whose places have a tree; an empty list takes every tree away.</summary>
    [Route("POST", "api/events/trees")]
    static object Trees(Call c) {
        _ = c.Account;
        long[] places = c.Body<TreeMark>().Places ?? [];
        foreach (long id in places) c.Site.GameWith(id);
        c.Site.TreePlaces.Clear();
        c.Site.TreePlaces.UnionWith(places);
        return new { };
    }
}
