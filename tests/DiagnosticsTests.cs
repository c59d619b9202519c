using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using RevivalLauncher;
using RevivalLauncher.Hosting;

// The diagnostics take the current directory as the root and print to the console, both the whole
// process's, so these tests run alone.
[CollectionDefinition(nameof(DiagnosticsTests), DisableParallelization = true)]
public sealed class DiagnosticsCollection { }

[Collection(nameof(DiagnosticsTests))]
public sealed class DiagnosticsTests
{
    // A Relay on loopback whose one place is a UDP echo; the stand-in client (stubs/client) is the
    // 2008 client of a temporary root. The join registers, the client's hello reaches the place
    // through the relay, and the diagnostic prints the client's pid and, once it's killed, its exit.
    [Fact]
    public async Task JoinDiagnosticRegistersWithTheRelayAndReportsTheClientsPidAndExit()
    {
        string root = Path.Combine(Path.GetTempPath(), "diagnostics-" + Guid.NewGuid().ToString("N"));
        string folder = Path.Combine(root, "clients", "2008");
        Directory.CreateDirectory(folder);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "bin"),
            Path.Combine("stubs", "client", "bin")), "StubClient.exe"), Path.Combine(folder, ClientProfile.All[1].ExeName));
        File.WriteAllText(Path.Combine(folder, "revival.dll"), "");
        File.WriteAllText(Path.Combine(folder, "revival-patch.json"), "{\"patchVersion\":14}");

        using var place = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int placePort = ((IPEndPoint)place.Client.LocalEndPoint).Port;
        place.Client.ReceiveTimeout = 30000;
        Task<string> heard = Task.Run(() =>
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] hello = place.Receive(ref from);
            place.Send(hello, hello.Length, from);
            return Encoding.ASCII.GetString(hello);
        });
        var log = new ConcurrentQueue<string>();
        int port = GameJoin.FreeUdpPort();
        using var relay = new Relay(port, () => new[] { ("Place", placePort) }, () => 0, _ => false, log.Enqueue);

        var output = new StringWriter();
        TextWriter console = Console.Out;
        string directory = Environment.CurrentDirectory;
        try
        {
            Console.SetOut(output);
            Environment.CurrentDirectory = root;
            await JoinDiagnostics.Run("127.0.0.1", port);
        }
        finally
        {
            Console.SetOut(console);
            Environment.CurrentDirectory = directory;
            Directory.Delete(root, true);
        }

        Assert.Contains(log, line => line.Contains("joined Place"));
        Assert.Matches(@"^HELLO \d+ JoinCheck$", await heard);
        Assert.Matches(new Regex(@"^join diagnostic pid=\d+\r?\nexit=-?\d+\r?$", RegexOptions.Multiline), output.ToString());
    }
}
