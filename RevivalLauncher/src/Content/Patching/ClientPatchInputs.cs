/*
 * Holds path strings for a client patch as settable properties; only Classic2008Content is
 * declared nullable, so it alone may be absent.
 */
namespace Revival.Content.Patching
{
    public sealed class ClientPatchInputs
    {
        public string Source { get; set; }
        public string Output { get; set; }
        public string RevivalDll { get; set; }
        public string WebFolder { get; set; }
        public string ExtraContent { get; set; }
        public string Content2010 { get; set; }
        public string? Classic2008Content { get; set; }
    }
}
