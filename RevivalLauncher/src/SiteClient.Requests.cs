namespace RevivalLauncher;

public static partial class SiteClient {
    /// <summary>
    /// Trades a link's ticket for the game it admits to. The ticket is the credential, so no sign-in
    /// is sent; a link may name the site (or the beta site) that gave it out.
    /// </summary>
    public static Task<Join> RedeemAsync(LauncherSettings settings, string ticket, Uri? site = null) =>
        SendAsync<Join>(settings, HttpMethod.Post, "api/launcher/redeem", new { ticket }, auth: false, baseUri: site);

    /// <summary>
    /// Uploads a model or place file (id 0 makes a new creation, any other updates that one); the
    /// website answers with the creation's id and page. The file travels as base64 in the JSON body.
    /// </summary>
    internal static Task<PublishForm.Published> PublishAsync(LauncherSettings settings, string fileName, byte[] data,
                                                             string name, string client, long id) =>
        SendAsync<PublishForm.Published>(settings, HttpMethod.Post, "api/launcher/publish",
            new { name, client, id, fileName, data });
}
