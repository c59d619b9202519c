using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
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
    async Task<string> PlayAsync(long userId) => Play(await PlaceQuery.RegisterAsync("127.0.0.1", port, 0, userId), userId);

    string Play(int from, long userId)
    {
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

    // The job-side ports the job's datagrams came from, in order, as the stand-in job prints them to
    // the launcher's client log, once there are at least the given number (or after five seconds).
    static async Task<List<int>> SendersAsync(GameService.Job job, int count)
    {
        List<int> ports = new List<int>();
        for (int i = 0; i < 50 && ports.Count < count; i++, await Task.Delay(100))
            foreach (string log in Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                $"client-{job.Process!.Id}.log", SearchOption.AllDirectories))
                ports = Regex.Matches(File.ReadAllText(log), @"answered \d+ bytes from 127\.0\.0\.1:(\d+)")
                    .Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
        return ports;
    }

    // A player's ":ban Victim" as the host script asks the job service for it: only a speaker on
    // this machine gets the victim sent to the ban job.
    [Fact]
    public async Task BanFromThisMachineSendsThePlayerToTheBanJob()
    {
        int host = await PlaceQuery.RegisterAsync("127.0.0.1", port, 0, 21), victim = await PlaceQuery.RegisterAsync("127.0.0.1", port, 0, 22), remote;
        using (UdpClient web = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            byte[] join = Encoding.ASCII.GetBytes("LBX1 WEBJOIN 0 23 2008");
            web.Send(join, join.Length, "127.0.0.1", port);
            web.Client.ReceiveTimeout = 5000;
            IPEndPoint? sender = null;
            Assert.Equal("LBX1 WEBOK 0", Encoding.ASCII.GetString(web.Receive(ref sender)));
            remote = ((IPEndPoint)web.Client.LocalEndPoint).Port;
        }
        GameService.Job job = Assert.Single(service.GetAllJobs()), ban = service.OpenJob(null, true);
        Assert.True(await ban.Ready);
        Assert.Equal("hello 21", Play(host, 21));
        Assert.Equal("hello 22", Play(victim, 22));
        Assert.Equal("hello 23", Play(remote, 23));
        List<int> seen = await SendersAsync(job, 3);
        string url = $"{Regex.Match(job.Process!.StartInfo.Arguments, @"http://127\.0\.0\.1:\d+/").Value}?job={job.Id}&by=";
        using HttpClient http = new HttpClient();

        Assert.Equal("return nil", await http.GetStringAsync(url + seen[2] + "&ban=" + seen[1]));
        Assert.Equal("hello 22", Play(victim, 22));
        Assert.Equal(seen.Append(seen[1]), await SendersAsync(job, 4));

        await http.GetStringAsync(url + seen[0] + "&ban=" + seen[1]);
        Assert.Equal("hello 22", Play(victim, 22));
        Assert.Single(await SendersAsync(ban, 1));
    }

    // A banned player's game speaking while the ban server still starts (its port 0) is dropped,
    // and once the ban server is up the game's next datagram reaches it.
    [Fact]
    public void TrafficBeforeTheBanServerIsUpWaitsForIt()
    {
        using var banJob = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int banPort = 0, relayPort = GameJoin.FreeUdpPort();
        var started = new TaskCompletionSource<bool>();
        using var relay = new Relay(relayPort, () => new List<(string Name, int Port)> { ("Baseplate", 1) }, () => banPort, _ => true, _ => { },
            prepare: _ => started.Task, loopbackOnly: true);
        using var game = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        game.Client.ReceiveTimeout = banJob.Client.ReceiveTimeout = 5000;
        IPEndPoint? sender = null;
        void Send(string text) => game.Send(Encoding.ASCII.GetBytes(text), text.Length, "127.0.0.1", relayPort);

        Send("LBX1 JOIN 0 12 2008");
        Assert.Equal("LBX1 WAIT", Encoding.ASCII.GetString(game.Receive(ref sender)));
        Send("early");
        // The relay takes datagrams in order, so the answer to a LIST means "early" was handled.
        Send("LBX1 LIST".PadRight(40));
        Assert.Equal("LBX1 PLACES Baseplate", Encoding.ASCII.GetString(game.Receive(ref sender)));
        banPort = ((IPEndPoint)banJob.Client.LocalEndPoint).Port;
        started.SetResult(true);
        Assert.Equal("LBX1 OK 0 BAN", Encoding.ASCII.GetString(game.Receive(ref sender)));
        Send("hello 12");
        Assert.Equal("hello 12", Encoding.ASCII.GetString(banJob.Receive(ref sender)));
    }
}
