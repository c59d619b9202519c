// Stands in for the game website's publishing: a model or place uploaded from the launcher becomes a creation of the account.
namespace StubSite;

public sealed partial class Site {
    /// <summary>Published models; a published place joins <see cref="Games"/>, so it is listed and offered to hosts.</summary>
    public List<Game> Models { get; } = [];

    sealed record PublishRequest(string Name, string Client, long Id, string FileName, byte[] Data);

    /// <summary>Id 0 makes a new creation; another id updates that creation of the account, of the same kind.</summary>
    [Route("POST", "api/launcher/publish")]
    static object Publish(Call c) {
        Account account = c.Account;
        PublishRequest request = c.Body<PublishRequest>();
        string extension = Path.GetExtension(request.FileName ?? "").ToLowerInvariant();
        bool place = extension is ".rbxl" or ".rbxlx";
        if (!place && extension is not (".rbxm" or ".rbxmx")) throw new SiteError(400, "Only models and places can be published.");
        if (string.IsNullOrWhiteSpace(request.Name) || request.Data is not { Length: > 0 }) throw new SiteError(400, "Send a name and a file.");
        List<Game> list = place ? c.Site.Games : c.Site.Models;
        Game? creation = list.FirstOrDefault(g => g.Id == request.Id);
        if (request.Id != 0 && (creation == null || creation.Creator != account.Name))
            throw new SiteError(404, $"You have no {(place ? "place" : "model")} with the id {request.Id}.");
        if (creation == null) {
            creation = new Game { Id = c.Site.Games.Concat(c.Site.Models).Max(g => g.Id) + 1, Creator = account.Name, Created = DateTime.UtcNow };
            list.Add(creation);
        }
        creation.Name = request.Name.Trim();
        creation.Client = request.Client ?? "2008";
        creation.Place = "upload" + extension;
        creation.Upload = request.Data;
        return new { id = creation.Id, url = new Uri(c.Request.Url, (place ? "/Place.aspx?id=" : "/Item.aspx?id=") + creation.Id).ToString() };
    }
}
