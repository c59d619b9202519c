/*
 * Clears the inherit flag on a UDP client's socket handle so that child processes do not get a
 * copy of it.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace RevivalLauncher.Hosting;

internal static class SocketHandles
{
    private const uint HANDLE_FLAG_INHERIT = 1;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetHandleInformation(IntPtr handle, uint mask, uint flags);

    public static UdpClient NotInherited(UdpClient client)
    {
        // Mask selects only the inherit bit and flags 0 clears it, so other handle flags keep
        // their values.
        SetHandleInformation(client.Client.Handle, HANDLE_FLAG_INHERIT, 0);
        return client;
    }
}
