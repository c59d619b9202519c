// Stands in for the game website's ticket redemption: a launcher trades a play link's ticket for the game it admits to.
namespace StubSite;

public sealed partial class Site {
    /// <summary>Relay token → the redeemed ticket whose game the website relay carries.</summary>
    public Dictionary<string, Ticket> Relays { get; } = [];

    sealed record RedeemRequest(string? Ticket);

    /// <summary>
    /// The ticket is the credential, so no sign-in: while its server is live it redeems to the host
    /// and port that server's heartbeat reported, with a relay token for the website relay.
    /// </summary>
    [Route("POST", "api/launcher/redeem")]
    static object Redeem(Call c) {
        Ticket ticket = c.Site.Tickets.TryGetValue(c.Body<RedeemRequest>().Ticket ?? "", out Ticket? found) ? found
            : throw new SiteError(404, "That game link isn't valid. Click Play again on the website.");
        if (!c.Site.LiveServers().Any(s => s.Host == ticket.Host && s.Port == ticket.Port))
            throw new SiteError(410, "That game has ended.");
        Account account = c.Site.Accounts.First(a => a.Id == ticket.UserId);
        string relay = NewToken();
        c.Site.Relays[relay] = ticket;
        return new {
            host = ticket.Host, port = ticket.Port, client = ticket.Client, server = ticket.Server, place = ticket.Place,
            placeName = ticket.PlaceName, userId = account.Id, userName = account.Name, outfit = LookFor(account, ticket.Client),
            relayToken = relay, presenceToken = ticket.PresenceToken,
        };
    }
}
