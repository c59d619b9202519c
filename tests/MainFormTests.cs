/*
 * Drives MainForm on the shared UI thread, with settings redirected by the TempSettings fixture.
 * The tests cover page switching, handing off to AppForm, and saving a changed checkbox. Failures
 * thrown inside UiThread.Run surface on the test thread.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RevivalLauncher;

public class MainFormTests : IClassFixture<TempSettings>
{
    [Fact]
    public void ShowPageShowsEachPageAloneAndAnUnknownOneAsPlay() => UiThread.Run(() =>
    {
        // Placed far off screen and left out of the taskbar; Show is still needed because a child
        // reports Visible only while its form is shown.
        using var form = new MainForm { StartPosition = FormStartPosition.Manual, Location = new Point(-20000, -20000), ShowInTaskbar = false };
        form.Show();
        // Single throws unless exactly one control other than buttons and labels is visible.
        Control Shown() => form.Controls.Cast<Control>().Single(c => c.Visible && c is not Button && c is not Label);
        var shown = form.PageNames.ToDictionary(name => name, name => { form.ShowPage(name); return Shown(); });
        Assert.Equal(new[] { "PLAY", "HOST", "GAMES", "CHARACTER", "SETTINGS" }, shown.Keys);
        // Equal counts mean no two page names show the same control.
        Assert.Equal(shown.Count, shown.Values.Distinct().Count());
        form.ShowPage("NO SUCH PAGE");
        Assert.Same(shown["PLAY"], Shown());
    });

    [Fact]
    public void SwitchingToTheAppKeepsTheProgramRunning() => UiThread.Run(() =>
    {
        var windows = new LauncherWindows();
        bool ended = false;
        windows.ThreadExit += delegate { ended = true; };
        var classic = Application.OpenForms.OfType<MainForm>().Last();
        classic.SwitchToApp();
        Assert.True(classic.IsDisposed);
        // The program's context survives MainForm being disposed and ends only when the AppForm
        // closes.
        Assert.False(ended);
        Application.OpenForms.OfType<AppForm>().Single().Close();
        Assert.True(ended);
    });

    [Fact]
    public void ASettingChangedOnAPageIsSaved() => UiThread.Run(() =>
    {
        using var form = new MainForm();
        var smooth = All(form).OfType<CheckBox>().Single(c => c.Text == "Smooth motion");
        bool before = LauncherSettings.Load().SmoothMotion;
        smooth.Checked = !before;
        // A fresh Load sees the change, so setting Checked alone saved it.
        Assert.Equal(!before, LauncherSettings.Load().SmoothMotion);
    });

    static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));
}
