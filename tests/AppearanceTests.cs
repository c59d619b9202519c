/*
 * Tests the Appearance look: its JSON round trip inside LauncherSettings, deep copies, the Lua
 * table text it builds, and the checks on body colours and item names. Also covers the customize
 * preview's mouse orbit, written to the camera file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using RevivalLauncher;

public class AppearanceTests
{
    [Fact]
    public void LookSurvivesTheSettingsFile()
    {
        var settings = new LauncherSettings();
        settings.Appearance.BodyColors[1] = 21;
        settings.Appearance.Hats = new[] { "Red_Cap", "Top_Hat" };
        settings.Appearance.Face = "Smile";

        var loaded = JsonSerializer.Deserialize<LauncherSettings>(JsonSerializer.Serialize(settings))!;

        // Only index 1 was changed, so the other five entries keep the defaults that the ToLua
        // test below also shows.
        Assert.Equal(new[] { 24, 21, 24, 24, 119, 119 }, loaded.Appearance.BodyColors);
        Assert.Equal(new[] { "Red_Cap", "Top_Hat" }, loaded.Appearance.Hats);
        Assert.Equal("Smile", loaded.Appearance.Face);
        Assert.Null(loaded.Appearance.Shirt);
        // Appearance2007 was never touched, so its hats come back as an empty array.
        Assert.Empty(loaded.Appearance2007.Hats);
        Assert.Equal(settings.Appearance.ToLua(), loaded.Appearance.ToLua());
    }

    [Fact]
    public void CopySharesNoArrays()
    {
        var look = new Appearance { Hats = new[] { "Red_Cap" } };
        var copy = look.Copy();
        // Writing into the copy's arrays must leave the original's untouched, which a shallow copy
        // sharing BodyColors or Hats would fail.
        copy.BodyColors[0] = 1;
        copy.Hats[0] = "Top_Hat";
        Assert.Equal(24, look.BodyColors[0]);
        Assert.Equal("Red_Cap", look.Hats[0]);
    }

    [Fact]
    public void ToLuaGivesATableAndLeavesOutWhatCannotBeUsed()
    {
        var look = new Appearance
        {
            BodyColors = new[] { 1, 2, 3 },
            Hats = new[] { "Red_Cap", "x\" } os.exit() --", "Top_Hat" },
            Face = "Smile",
            Shirt = "Blue_Shirt",
            Pants = "../../secret",
        };
        // Three colours fail IsValid, so the default six are written instead. The hat containing a
        // quote and the path-like Pants are not plain item names and are dropped, the single Pants
        // slot becoming nil.
        Assert.Equal(
            "{ BodyColors = { 24, 23, 24, 24, 119, 119 }, Hats = { \"Red_Cap\", \"Top_Hat\" }, Face = \"Smile\", "
            + "Head = nil, TShirt = nil, Shirt = \"Blue_Shirt\", Pants = nil }",
            look.ToLua());
    }

    [Theory]
    [InlineData(new[] { 24, 23, 24, 24, 119, 1032 }, true)]
    [InlineData(new[] { 24, 23, 24, 24, 119, 4 }, false)]
    [InlineData(new[] { 24, 23, 24, 24, 119 }, false)]
    [InlineData(null, false)]
    public void IsValidWantsSixKnownColours(int[]? colors, bool valid)
    {
        // The null case relies on IsValid returning false rather than throwing.
        Assert.Equal(valid, new Appearance { BodyColors = colors! }.IsValid);
    }

    [Theory]
    [InlineData("Red_Cap", true)]
    [InlineData("Cone-2", true)]
    [InlineData("..", false)]
    [InlineData("hats/Red_Cap", false)]
    [InlineData("Red Cap", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void IsItemNameAllowsOnlyPlainNames(string? name, bool valid)
    {
        Assert.Equal(valid, Appearance.IsItemName(name));
    }

    // The customize preview's orbit: a drag of one pixel at a time turns and tilts the camera as
    // one long move does, and the release writes it to the camera file the client reads.
    [Fact]
    public void ASlowDragTurnsThePreviewCamera()
    {
        using var temp = new TempSettings();
        UiThread.Run(() =>
        {
            using var preview = new AvatarPreview();
            void Mouse(string handler, int at) => typeof(AvatarPreview).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(preview, new object[] { new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1, at, at, 0) });
            Mouse("OnMouseDown", 0);
            // Forty moves of one pixel each, from 0 to 40, the same total as one move straight to
            // 40.
            for (int at = 1; at <= 40; at++) Mouse("OnMouseMove", at);
            Mouse("OnMouseUp", 40);
        });
        // The TempSettings in this method outlives UiThread.Run, so the file is read before it is
        // disposed.
        Assert.Equal("20 23 9", File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RobloxRevival", "preview-camera.txt")));
    }
}
