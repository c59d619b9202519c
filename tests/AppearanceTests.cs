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

        Assert.Equal(new[] { 24, 21, 24, 24, 119, 119 }, loaded.Appearance.BodyColors);
        Assert.Equal(new[] { "Red_Cap", "Top_Hat" }, loaded.Appearance.Hats);
        Assert.Equal("Smile", loaded.Appearance.Face);
        Assert.Null(loaded.Appearance.Shirt);
        Assert.Empty(loaded.Appearance2007.Hats);
        Assert.Equal(settings.Appearance.ToLua(), loaded.Appearance.ToLua());
    }

    [Fact]
    public void CopySharesNoArrays()
    {
        var look = new Appearance { Hats = new[] { "Red_Cap" } };
        var copy = look.Copy();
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
}
