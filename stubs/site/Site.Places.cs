// Stands in for the game website's creation page: an owner puts a place file into their game or takes it down.
namespace StubSite;

public sealed partial class Site {
    sealed record PlaceChange(string? Place);

    /// <summary>Publishes a file of data/places as the game's place, or with none takes the place down (hosts then withdraw it).</summary>
    [Route("POST", "api/games/{id}/place")]
    static object SetPlace(Call c) {
        Account account = c.Account;
        Game game = c.Site.GameWith(c.Number("id"));
        if (game.Creator != account.Name) throw new SiteError(403, "That game isn't yours.");
        string? place = c.Body<PlaceChange>().Place;
        if (place != null && (place != Path.GetFileName(place) || !File.Exists(Path.Combine(c.Site.DataFolder, "places", place))))
            throw new SiteError(404, "There's no place file " + place + ".");
        game.Place = place;
        return new { };
    }
}
