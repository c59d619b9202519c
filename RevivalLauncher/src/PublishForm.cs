/*
 * Builds a fixed-size dialog for publishing a local model or place file: the user picks the file,
 * gives it a name, picks a client year and may enter an existing creation ID to update. The
 * readonly control fields are created once and laid out in the constructor, and the Publish
 * button's handler awaits Publish, which works from those same controls. An optional draft path
 * pre-fills the file box and a default name, and the year argument preselects the client when that
 * year is offered.
 */
namespace RevivalLauncher;

internal sealed partial class PublishForm : Form
{
    private readonly LauncherSettings settings;
    private readonly TextBox file = new() { ReadOnly = true };
    private readonly TextBox title = new() { MaxLength = 50 };
    private readonly ComboBox client = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Zero means a new creation rather than an update, as the label beside it says; the upper
    /// bound caps the IDs that can be typed.
    /// </summary>
    private readonly NumericUpDown existingId = new() { Minimum = 0, Maximum = 999_999_999 };
    private readonly Label status = new() { AutoSize = false };
    private readonly Button publish = new() { Text = "Publish" };

    public PublishForm(LauncherSettings settings, string? draft = null, string year = "2008")
    {
        this.settings = settings;
        Text = "Publish to TalriVia";
        ClientSize = new(440, 300);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;

        Controls.Add(Ui.At(new Label { Text = "Model or place", AutoSize = true }, 14, 14, 200, 18));
        Controls.Add(Ui.At(file, 14, 36, 322, 24));
        var browse = Ui.At(new Button { Text = "Browse..." }, 344, 34, 80, 26);
        browse.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = "Roblox XML model or place|*.rbxm;*.rbxmx;*.rbxl;*.rbxlx" };
            // Choosing a file replaces any typed name with the file's base name, so picking
            // castle.rbxlx sets the name to castle.
            if (dialog.ShowDialog(this) == DialogResult.OK) { file.Text = dialog.FileName; title.Text = Path.GetFileNameWithoutExtension(file.Text); }
        };
        Controls.Add(browse);

        Controls.Add(Ui.At(new Label { Text = "Name", AutoSize = true }, 14, 72, 60, 18));
        Controls.Add(Ui.At(title, 76, 68, 348, 24));
        Controls.Add(Ui.At(new Label { Text = "Client", AutoSize = true }, 14, 108, 60, 18));
        var choices = new List<string>();
        // The 2007 and 2010 entries appear only when Find returns a profile that reports IsPatched
        // for these settings; a null from Find fails the == true test, so the year is left out.
        if (ClientProfile.Find("2007", allowBeta: false)?.IsPatched(settings) == true) choices.Add("2007");
        choices.Add("2008"); choices.Add("2009M");
        if (ClientProfile.Find("2010", allowBeta: false)?.IsPatched(settings) == true) choices.Add("2010");
        // A requested year that is not offered falls back to 2008; for example, year "2010" with
        // an unpatched 2010 client selects 2008.
        client.Items.AddRange(choices.ToArray()); client.SelectedItem = client.Items.Contains(year) ? year : "2008";
        Controls.Add(Ui.At(client, 76, 104, 100, 24));
        Controls.Add(Ui.At(new Label { Text = "Update your existing creation ID (0 = new)", AutoSize = true }, 14, 144, 320, 18));
        Controls.Add(Ui.At(existingId, 330, 140, 94, 24));
        Controls.Add(Ui.At(new Label { Text = "Published models can be downloaded by other players.", AutoSize = true }, 14, 178, 400, 18));
        Controls.Add(Ui.At(publish, 324, 210, 100, 30));
        Controls.Add(Ui.At(status, 14, 246, 412, 46));
        publish.Click += async (_, _) => await Publish();
        // A draft gets a generic name, "My Place" for place extensions and "My Model" otherwise,
        // instead of its file name.
        if (draft != null) { file.Text = draft; title.Text = IsPlace(draft) ? "My Place" : "My Model"; }
    }

    /// <summary>
    /// Both checks lower-case the extension, so ".RBXLX" counts the same as ".rbxlx".
    /// </summary>
    private static bool IsPlace(string path) => Path.GetExtension(path).ToLowerInvariant() is ".rbxl" or ".rbxlx";
    private static bool IsSupported(string path) => Path.GetExtension(path).ToLowerInvariant() is ".rbxm" or ".rbxmx" or ".rbxl" or ".rbxlx";

    internal sealed record Published(long Id, string Url);
}
