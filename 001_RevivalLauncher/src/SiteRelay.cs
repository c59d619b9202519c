using System;
using System.Net.Sockets;

namespace RevivalLauncher;

internal static partial class SiteRelay {
    private static void Serve(TcpClient client, string origin) => throw new NotImplementedException("issue 9");

    public static void WaitForGames() => throw new NotImplementedException("issue 9");
}
