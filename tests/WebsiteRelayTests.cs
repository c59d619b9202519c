using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using RevivalLauncher;
using RevivalLauncher.Hosting;

[Collection(nameof(OwnSite))]
public class WebsiteRelayTests(OwnSite site)
{
    [Fact]
    public async Task AJoinThroughTheWebsiteCarriesTheGamesDatagramsBothWays()
    {
        // The game server: a job behind the relay its players register with.
        using var job = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int relayPort = OwnSite.FreeUdpPort();
        // The relay's only place, Crossroads, maps to the job socket's port, so datagrams for
        // place 0 end up at job.
        using var relay = new Relay(relayPort, () => new List<(string Name, int Port)> { ("Crossroads", ((IPEndPoint)job.Client.LocalEndPoint).Port) },
            () => 0, _ => false, _ => { }, loopbackOnly: true);
        await site.Heartbeat("2008", relayPort, "Crossroads");

        // As --diagnose-web-join does: a ticket, redeemed, then the website's connection.
        SiteClient.Join join = await SiteClient.RequestJoinAsync(await site.SignedIn("Bram"), "127.0.0.1", relayPort, 0);
        // Port and place echo the request; user id 2 is what the seed data gives Bram.
        Assert.Equal((relayPort, 0, "Crossroads", 2L, "Bram"), (join.Port, join.Place, join.PlaceName, join.UserId, join.UserName));
        await using WebsiteConnection connection = await WebsiteConnection.OpenAsync(site.Address, join.RelayToken!);

        // The game socket binds to connection.ClientPort and sends to connection.Port, the two
        // ends the connection exposes.
        using var game = new UdpClient(new IPEndPoint(IPAddress.Loopback, connection.ClientPort));
        // Longer than 125 bytes, so the frame takes the 16-bit length.
        byte[] up = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
        await game.SendAsync(up, up.Length, new IPEndPoint(IPAddress.Loopback, connection.Port));
        UdpReceiveResult arrived = await Within(job.ReceiveAsync());
        Assert.Equal(up, arrived.Buffer);
        byte[] down = { 7, 8, 9 };
        // The reply goes to the sender the job saw, so it must travel back through the relay and
        // connection to reach game.
        await job.SendAsync(down, down.Length, arrived.RemoteEndPoint);
        Assert.Equal(down, (await Within(game.ReceiveAsync())).Buffer);
    }

    [Fact]
    public async Task ARelayTheSiteRefusesFailsTheJoinWithTheSitesMessage()
    {
        // The server's heartbeat names a relay port nothing answers on, so the site can't register the player.
        int relayPort = OwnSite.FreeUdpPort();
        await site.Heartbeat("2008", relayPort, "Crossroads");
        SiteClient.Join join = await SiteClient.RequestJoinAsync(await site.SignedIn("Bram"), "127.0.0.1", relayPort, 0);
        var refused = await Assert.ThrowsAsync<SiteClient.SiteException>(() => WebsiteConnection.OpenAsync(site.Address, join.RelayToken!));
        Assert.Equal("The game server didn't take the player.", refused.Message);
    }

    static async Task<T> Within<T>(Task<T> task)
    {
        // Task.WhenAny returns whichever finishes first, so this fails after 10 seconds instead of
        // hanging on a lost datagram.
        Assert.Same(task, await Task.WhenAny(task, Task.Delay(10000)));
        return await task;
    }
}
