using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using RevivalLauncher;
using RevivalLauncher.Hosting;

// A GameService on a free port with one baseplate place, its jobs run by the stand-in client
// (stubs/client) installed in a temporary root; players register and play through the Relay.
public sealed class GameServiceTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "gameservice-" + Guid.NewGuid().ToString("N"));
    readonly ClientProfile client = ClientProfile.All.First(c => c.Year == "2008");
    readonly int port = GameJoin.FreeUdpPort();
    readonly GameService service;

    public GameServiceTests()
    {
        string folder = Path.Combine(root, "clients", client.FolderName);
        Directory.CreateDirectory(folder);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "bin"),
            Path.Combine("stubs", "client", "bin")), "StubClient.exe"), Path.Combine(folder, client.ExeName));
        File.WriteAllText(Path.Combine(folder, "revival.dll"), "");
        File.WriteAllText(Path.Combine(folder, "revival-patch.json"), "{\"patchVersion\":14}");
        service = new GameService(new GameService.Options(client, new LauncherSettings { RootFolder = root }, port, 4, new[] { 12L }) { OnDemand = true });
        service.Host(new List<string?> { null });
    }

    public void Dispose()
    {
        service.Dispose();
        Directory.Delete(root, true);
    }

    // Registers as the launcher does, then sends a game datagram from the registered port; the
    // stand-in job sends it back through the relay.
    async Task<string> PlayAsync(long userId)
    {
        int from = await PlaceQuery.RegisterAsync("127.0.0.1", port, 0, userId);
        Assert.NotEqual(0, from);
        using var game = new UdpClient(new IPEndPoint(IPAddress.Loopback, from));
        game.Client.ReceiveTimeout = 5000;
        byte[] hello = Encoding.ASCII.GetBytes("hello " + userId);
        game.Send(hello, hello.Length, "127.0.0.1", port);
        IPEndPoint? sender = null;
        return Encoding.ASCII.GetString(game.Receive(ref sender));
    }

    [Fact]
    public async Task OnDemandJobStartsOnTheFirstJoin()
    {
        Assert.Empty(service.GetAllJobs());
        Assert.Equal("hello 11", await PlayAsync(11));
        GameService.Job job = Assert.Single(service.GetAllJobs());
        Assert.True(job.Running);
        Assert.False(job.IsBanJob);
    }

    [Fact]
    public async Task BannedPlayerGoesToTheBanJob()
    {
        Assert.Equal("hello 12", await PlayAsync(12));
        GameService.Job job = Assert.Single(service.GetAllJobs());
        Assert.True(job.IsBanJob);
        Assert.True(job.Running);
    }
}
