/*
 * Checks that the form drops a linked site account and saves the cleared token and user name. This
 * happens both on an explicit unlink and when the site rejects the stored token. Linked writes a
 * linked settings file first and hands back a probe for the form's Unlinked callback.
 */
using RevivalLauncher;

[Collection("site")]
public class AppFormTests : IClassFixture<TempSettings>
{
    static AppForm Linked(out Func<bool> unlinked)
    {
        // Saved before the form is built, so the form starts out with a linked account.
        new LauncherSettings { SiteToken = "token", SiteUserName = "Ada" }.Save();
        bool called = false;
        AppForm form = new() { Unlinked = () => called = true };
        unlinked = () => called;
        return form;
    }

    [Fact]
    public void UnlinkClearsAndSavesTheToken() => UiThread.Run(() =>
    {
        using AppForm form = Linked(out Func<bool> unlinked);
        Inside.Run(form, "Unlink");
        Assert.True(unlinked());
        LauncherSettings saved = LauncherSettings.Load();
        Assert.Equal("", saved.SiteToken);
        Assert.Equal("", saved.SiteUserName);
    });

    [Fact]
    public void ARejectedTokenUnlinks() => UiThread.Run(() =>
    {
        using LocalSite site = new(_ => (401, "{\"error\":\"Your sign-in has expired.\"}"));
        using AppForm form = Linked(out Func<bool> unlinked);
        Inside.Run(form, "Open");
        Assert.True(unlinked());
        Assert.Equal("", LauncherSettings.Load().SiteToken);
        Assert.Contains(site.Requests, r => r.StartsWith("GET /api/launcher/me"));
    });
}
