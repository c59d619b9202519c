/*
 * Runs PublishForm's private Publish step against a LocalSite answering in place of the website.
 * The title box, status label and ID field are reached by reflection through Inside. The class
 * joins the "site" collection, so no other test moves WELMEVO_SITE meanwhile.
 */
using System.Windows.Forms;
using RevivalLauncher;

[Collection("site")]
public class PublishFormTests
{
    static string Draft(string extension)
    {
        // A GUID name keeps drafts from colliding; the file holds a minimal XML body.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        File.WriteAllText(path, "<roblox version=\"4\"></roblox>");
        return path;
    }

    /// <summary>
    /// Each row breaks one rule: a wrong extension, a blank name, or an empty token. The status
    /// must start with the message and the site must see no request.
    /// </summary>
    [Theory]
    [InlineData(".txt", "My Model", "token", "Choose a model or place file")]
    [InlineData(".rbxm", "  ", "token", "Give your creation a name.")]
    [InlineData(".rbxl", "My Place", "", "Link your website account first")]
    public void RefusesBeforeSending(string extension, string name, string token, string message) => UiThread.Run(() =>
    {
        using LocalSite site = new(_ => (200, "{\"id\":1,\"url\":\"x\"}"));
        using PublishForm form = new(new LauncherSettings { SiteToken = token }, Draft(extension));
        Inside.Field<System.Windows.Forms.TextBox>(form, "title").Text = name;
        Inside.Run(form, "Publish");
        Assert.StartsWith(message, Inside.Field<Label>(form, "status").Text);
        Assert.Empty(site.Requests);
    });

    [Fact]
    public void UploadsTheFileAndKeepsTheNewId() => UiThread.Run(() =>
    {
        string draft = Draft(".rbxl");
        using LocalSite site = new(path => path == "/api/launcher/publish"
            ? (200, "{\"id\":42,\"url\":\"http://site/Place.aspx?id=42\"}") : (404, "{\"error\":\"no\"}"));
        using PublishForm form = new(new LauncherSettings { SiteToken = "token" }, draft);
        Inside.Run(form, "Publish");
        Assert.Equal("Published as ID 42.\nhttp://site/Place.aspx?id=42", Inside.Field<Label>(form, "status").Text);
        Assert.Equal(42, Inside.Field<NumericUpDown>(form, "existingId").Value);
        string request = Assert.Single(site.Requests);
        // With no existing ID set, the request carries id 0.
        Assert.StartsWith("POST /api/launcher/publish {\"name\":\"My Place\",\"client\":\"2008\",\"id\":0,", request);
        Assert.Contains("\"data\":\"" + Convert.ToBase64String(File.ReadAllBytes(draft)) + "\"", request);
    });

    [Fact]
    public void ShowsTheSiteError() => UiThread.Run(() =>
    {
        using LocalSite site = new(_ => (404, "{\"error\":\"You have no place with the id 7.\"}"));
        using PublishForm form = new(new LauncherSettings { SiteToken = "token" }, Draft(".rbxl"));
        // The site's error text is shown as the status verbatim.
        Inside.Field<NumericUpDown>(form, "existingId").Value = 7;
        Inside.Run(form, "Publish");
        Assert.Equal("You have no place with the id 7.", Inside.Field<Label>(form, "status").Text);
    });
}
