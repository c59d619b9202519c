/*
 * Sends the chosen model or place file to the website as a named creation and shows the outcome in
 * the form's status label.
 */
namespace RevivalLauncher;

internal sealed partial class PublishForm
{
    private async Task Publish()
    {
        // The title is trimmed, so a name of only spaces is refused.
        string path = file.Text, name = title.Text.Trim();
        // Refused before anything is read or sent.
        string? refusal = !IsSupported(path) || !File.Exists(path) ? "Choose a model or place file (.rbxm, .rbxmx, .rbxl or .rbxlx)."
            : name.Length == 0 ? "Give your creation a name."
            : settings.SiteToken.Length == 0 ? "Link your website account first (ACCOUNT in the launcher's settings)."
            : null;
        if (refusal != null) { status.Text = refusal; return; }

        // Disabled while sending and always re-enabled in finally.
        publish.Enabled = false;
        status.Text = "Publishing...";
        try
        {
            Published result = await SiteClient.PublishAsync(settings, Path.GetFileName(path), File.ReadAllBytes(path),
                name, (string)client.SelectedItem, (long)existingId.Value);
            // Publishing again from here updates the same creation instead of making another.
            existingId.Value = result.Id;
            // The ID and the link are shown on two lines.
            status.Text = $"Published as ID {result.Id}.\n{result.Url}";
        }
        catch (SiteClient.SiteException ex)
        {
            // Only site errors are caught here; others are not.
            status.Text = ex.Message;
        }
        finally
        {
            publish.Enabled = true;
        }
    }
}
