using System;

namespace RevivalLauncher.Hosting
{
    /// <summary>What the launcher tells the player when a connection it needs has failed.</summary>
    internal static class ConnectionFailure
    {
        /// <summary>
        /// A failed website relay as the message the status window shows; the site's own
        /// message is kept when it gave one.
        /// </summary>
        public static Exception Site(Exception failure) =>
            failure as SiteClient.SiteException
            ?? new SiteClient.SiteException("Couldn't connect to the game through the TalriVia website. Try Play again in a moment.");
    }
}
