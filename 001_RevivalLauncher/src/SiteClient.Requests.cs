namespace RevivalLauncher;

public static partial class SiteClient {
    public static Task<Join> RedeemAsync(LauncherSettings settings, string ticket, Uri? site = null) =>
        throw new NotImplementedException("issue 9");
}
