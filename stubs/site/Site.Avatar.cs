// Stands in for the game website's wardrobe: what a player wears, owned items, saved outfits and the portrait.
using System.Drawing;

namespace StubSite;

/// <summary>The launcher's SiteClient.Outfit: item names by slot and six palette ids (head, torso, arms, legs).</summary>
public sealed record Look {
    public string[] Hats { get; set; } = [];
    public string? Face { get; set; }
    public string? Head { get; set; }
    public string? TShirt { get; set; }
    public string? Shirt { get; set; }
    public string? Pants { get; set; }
    public int[] Colors { get; set; } = [];
    public string? Pose { get; set; }

    public Look Copy() => this with { Hats = Hats.ToArray(), Colors = Colors.ToArray() };
}

/// <summary>An owned item; Kind is "hat" or the Look slot it fills ("face", "head", "tShirt", "shirt", "pants").</summary>
public sealed record Item(string Kind, string Name, string Title);

public sealed class SavedOutfit {
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Client { get; set; } = "2008";
    public Look Look { get; set; } = new();
}

public sealed record Swatch(int Id, string Name, string Rgb);
public sealed record ItemKind(string Kind, string Title);

/// <summary>The wardrobe every account shares: the colour palette, the body part names and the item kinds.</summary>
public sealed record AvatarBasics(Swatch[] Palette, string[] Parts, ItemKind[] Kinds);

public sealed partial class Site {
    public AvatarBasics Wardrobe { get; }

    /// <summary>2007 keeps its own look; every later client shares the 2008 one.</summary>
    static string LookKey(string client) => client == "2007" ? "2007" : "2008";

    /// <summary>The account's look for a client, made from its 2008 look the first time another is asked for.</summary>
    public static Look LookFor(Account account, string client) {
        string key = LookKey(client);
        if (!account.Looks.TryGetValue(key, out Look? look))
            account.Looks[key] = look = account.Looks.TryGetValue("2008", out Look? main) ? main.Copy() : new Look();
        return look;
    }

    [Route("GET", "api/launcher/avatar")]
    static object Avatar(Call c) {
        Account account = c.Account;
        Look look = LookFor(account, c.Query("client"));
        return new {
            colors = look.Colors,
            palette = c.Site.Wardrobe.Palette,
            parts = c.Site.Wardrobe.Parts,
            kinds = c.Site.Wardrobe.Kinds,
            items = account.Items.Select(i => new { i.Kind, i.Name, i.Title, worn = Worn(look, i) }),
            outfits = account.Outfits.Where(o => o.Client == LookKey(c.Query("client"))).Select(o => new { o.Id, o.Name }),
        };
    }

    static bool Worn(Look look, Item item) => item.Kind switch {
        "hat" => look.Hats.Contains(item.Name),
        "face" => look.Face == item.Name,
        "head" => look.Head == item.Name,
        "tShirt" => look.TShirt == item.Name,
        "shirt" => look.Shirt == item.Name,
        "pants" => look.Pants == item.Name,
        _ => false,
    };

    sealed record WearRequest(string Kind, string Name, string Client);

    /// <summary>Puts on an owned item; a worn hat comes off again, and the name "remove" empties the slot.</summary>
    [Route("POST", "api/launcher/avatar/wear")]
    static object Wear(Call c) {
        Account account = c.Account;
        WearRequest request = c.Body<WearRequest>();
        Look look = LookFor(account, request.Client ?? "");
        string? name = request.Name is null or "" or "remove" ? null : request.Name;
        if (name != null && !account.Items.Any(i => i.Kind == request.Kind && i.Name == name))
            throw new SiteError(404, "You don't own that item.");
        switch (request.Kind) {
            case "hat":
                look.Hats = name == null ? [] : look.Hats.Contains(name) ? look.Hats.Where(h => h != name).ToArray() : [.. look.Hats, name];
                break;
            case "face": look.Face = name; break;
            case "head": look.Head = name; break;
            case "tShirt": look.TShirt = name; break;
            case "shirt": look.Shirt = name; break;
            case "pants": look.Pants = name; break;
            default: throw new SiteError(400, "Unknown item kind.");
        }
        return new { };
    }

    sealed record ColorsRequest(int[] Colors, string Client);

    [Route("POST", "api/launcher/avatar/colors")]
    static object Colors(Call c) {
        Account account = c.Account;
        ColorsRequest request = c.Body<ColorsRequest>();
        if (request.Colors is not { Length: 6 } colors || colors.Any(id => id < 1 || id > 1032))
            throw new SiteError(400, "Send six body colours.");
        LookFor(account, request.Client ?? "").Colors = colors;
        return new { };
    }

    sealed record OutfitRequest(string Action, long Id, string Name, string Client);

    /// <summary>"apply" wears a saved outfit, "save" stores the current look (over Id when it exists), "delete" drops one.</summary>
    [Route("POST", "api/launcher/avatar/outfit")]
    static object Outfit(Call c) {
        Account account = c.Account;
        OutfitRequest request = c.Body<OutfitRequest>();
        string key = LookKey(request.Client ?? "");
        SavedOutfit? saved = account.Outfits.FirstOrDefault(o => o.Id == request.Id && o.Client == key);
        switch (request.Action) {
            case "apply":
                account.Looks[key] = (saved ?? throw new SiteError(404, "No such outfit.")).Look.Copy();
                break;
            case "save":
                if (saved == null) {
                    saved = new SavedOutfit { Id = account.Outfits.Select(o => o.Id).DefaultIfEmpty().Max() + 1, Client = key };
                    account.Outfits.Add(saved);
                }
                saved.Look = LookFor(account, key).Copy();
                saved.Name = string.IsNullOrWhiteSpace(request.Name) ? saved.Name.Length > 0 ? saved.Name : "Outfit " + saved.Id : request.Name.Trim();
                return new { id = saved.Id, name = saved.Name };
            case "delete":
                account.Outfits.Remove(saved ?? throw new SiteError(404, "No such outfit."));
                break;
            default:
                throw new SiteError(400, "Unknown outfit action.");
        }
        return new { };
    }

    /// <summary>The portrait: the body's blocks in its 2008 colours, front on.</summary>
    [Route("GET", "Thumbs/Avatar.ashx")]
    static object Portrait(Call c) {
        long id = c.Number("id");
        Account account = c.Site.Accounts.FirstOrDefault(a => a.Id == id) ?? throw new SiteError(404, "No such player.");
        int[] colors = LookFor(account, "2008").Colors;
        Bitmap picture = new(180, 180);
        using Graphics g = Graphics.FromImage(picture);
        g.Clear(Color.White);
        // Head, torso, left arm, right arm, left leg, right leg: the palette order of the six colours.
        Rectangle[] blocks = [new(70, 12, 40, 38), new(60, 52, 60, 60), new(30, 52, 28, 60), new(122, 52, 28, 60), new(60, 114, 29, 56), new(91, 114, 29, 56)];
        for (int i = 0; i < blocks.Length; i++) {
            using SolidBrush brush = new(c.Site.ColorOf(i < colors.Length ? colors[i] : 0));
            g.FillRectangle(brush, blocks[i]);
            g.DrawRectangle(Pens.DimGray, blocks[i]);
        }
        return Reply.Png(picture);
    }
}
