using System.Runtime.InteropServices;

namespace RevivalLauncher.Hosting
{
    /// <summary>
    /// The COM marker interface that says an object may be called from any apartment.
    /// </summary>
    [ComImport, Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAgileObject
    {
    }
}
