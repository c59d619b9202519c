using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace RevivalLauncher.Hosting;

internal sealed partial class BrowserPlay
{
    private Task Session(TcpClient connection) => throw new NotImplementedException("issue 10");
}
