namespace RevivalLauncher;

public static partial class SiteClient {
    /// <summary>
    /// Trades a link's ticket for the game it admits to. The ticket is the credential, so no sign-in
    /// is sent; a link may name the site (or the beta site) that gave it out.
    /// </summary>
    public static Task<Join> RedeemAsync(LauncherSettings settings, string ticket, Uri? site = null) =>
        SendAsync<Join>(settings, HttpMethod.Post, "api/launcher/redeem", new { ticket }, auth: false, baseUri: site);
}
