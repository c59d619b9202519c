using System;

namespace RevivalLauncher.Hosting
{
    // The host asked for another game client than the one requested.
    public sealed partial class WrongClientException : InvalidOperationException
    {
        /// <summary>
        /// RegisterAsync throws this with the text after "CLIENT ", trimmed.
        /// </summary>
        public string ServerClient { get; }

        public WrongClientException(string serverClient)
            : base("This server runs the " + serverClient + " client.") { ServerClient = serverClient; }
    }
}
