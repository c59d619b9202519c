using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RevivalLauncher;

[Collection(nameof(OwnSite))]
public class UriLaunchTests(OwnSite site)
{
    const string Unknown = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";

    [Theory]
    [InlineData("legacyblox:launchmode:play+ticket:short", "That link isn't a TalriVia game link.")]
    [InlineData("legacyblox:ticket:" + Unknown, "That game link isn't valid. Click Play again on the website.")]
    [InlineData("legacyblox:client:2011+launchmode:solo", "The 2011 client is available only in the beta release.")]
    [InlineData("legacyblox:launchmode:warp", "That link isn't a TalriVia link this launcher knows. Update TalriVia.")]
    public void ALinkItCantTakeEndsInItsMessage(string link, string message)
    {
        Assert.Equal(message, Open(link));
    }

    [Fact]
    public async Task APlayTicketRedeemsAtTheConfiguredSiteNotTheOneTheLinkNames()
    {
        int port = OwnSite.FreeUdpPort();
        await site.Heartbeat("2012", port, "Future place");
        string ticket = await SiteClient.RequestTicketAsync(await site.SignedIn("Ada"), "127.0.0.1", port, 0);
        // Redeemed, the ticket names a client this launcher doesn't have: the flow stops there.
        Assert.Equal("This game uses the 2012 client, which isn't installed in TalriVia yet.",
            Open("legacyblox:client:2008+launchmode:play+ticket:" + ticket + "+site:" + Uri.EscapeDataString("https://elsewhere.example/")));
    }

    /// <summary>
    /// Opens the link as Program does, on a UI thread of its own, and returns what its first window
    /// says once the flow has settled: a message box's text, or the status window's message after a
    /// failure. The window is then closed.
    /// </summary>
    static string Open(string link)
    {
        var ran = new ManualResetEventSlim();
        UiThread.Post(() => { try { UriLaunch.Run(link); } finally { ran.Set(); } });
        for (int i = 0; i < 300; i++)
        {
            Thread.Sleep(100);
            foreach (Form form in Forms())
            {
                string? said = (string?)form.Invoke(new Func<string?>(() => Said(form)));
                if (said == null) continue;
                form.Invoke(new Action(form.Close));
                Assert.True(ran.Wait(10000));
                return said;
            }
        }
        throw new TimeoutException(link);
    }

    static Form[] Forms()
    {
        try { return Application.OpenForms.Cast<Form>().ToArray(); }
        catch (InvalidOperationException) { return new Form[0]; }
    }

    static string? Said(Form form)
    {
        // Mono's message box keeps its text in a field of its own.
        FieldInfo? text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
        if (text != null) return (string)text.GetValue(form);
        // The status window shows its Close button once the flow has failed.
        return form.Controls.OfType<Button>().Any(b => b.Visible) ? form.Controls.OfType<Label>().Single().Text : null;
    }
}
