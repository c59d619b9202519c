/*
 * Tests LuaScript.Render, which fills a named template for a client with field values, and the
 * Int, Host and UserName helpers that format single values. Every template must open with a "--
 * name" line and keep no "{{" or "--@" text once filled. String values are escaped into Lua string
 * syntax. A value that doesn't fit its placeholder's kind, or a missing required field, throws
 * ArgumentException.
 */
using System;
using System.Collections.Generic;
using Revival.Content;

public class LuaScriptTests
{
    /// <summary>
    /// A table in Lua syntax, with string keys and a nil entry; the solo and join cases expect it
    /// in the script unchanged.
    /// </summary>
    const string Look = "{ BodyColors = { 24, 23, 24, 24, 119, 119 }, Hats = { \"Red_Cap\" }, Face = \"Smile\", [\"Shirt\"] = nil }";

    static Dictionary<string, string> Fields(params string[] pairs)
    {
        var fields = new Dictionary<string, string>();
        // Names sit at even indexes with their values right after; a repeated name keeps its last
        // value, and an odd count throws on the last pair.
        for (int i = 0; i < pairs.Length; i += 2) fields[pairs[i]] = pairs[i + 1];
        return fields;
    }

    // Each template with the fields one of its callers passes (a host from the respawn check
    // leaves out the hosting service's fields; --dump-scripts passes the same set to all three).
    public static IEnumerable<object[]> Callers()
    {
        // One array shared by host, join and solo, so each template must ignore fields it doesn't
        // use.
        var dump = new[] { "IP", "127.0.0.1", "PORT", "53640", "MAXPLAYERS", "12", "USERID", "1", "USERNAME", "Player", "BASEPLATE", "true", "APPEARANCE", Look };
        yield return new object[] { "host", dump, "local BANNED = {}" };
        yield return new object[] { "join", dump, "local CLIENTPORT = 0" };
        yield return new object[] { "solo", dump, "local APPEARANCE = " + Look };
        // A left-out string field comes out as an empty Lua string, while a left-out MAXPLAYERS
        // throws in the refusal theory below.
        yield return new object[] { "host", new[] { "PORT", "50321", "MAXPLAYERS", "4", "BASEPLATE", "true" }, "local SERVICEURL = \"\"" };
        // The exponent form 1E+20 passes through as written.
        yield return new object[] { "place_render", new[] { "CAPTUREPORT", "50000", "FOCUSX", "-12.5", "FOCUSY", "3", "FOCUSZ", "1E+20", "DISTANCE", "80" }, "local FOCUSZ = 1E+20" };
        yield return new object[] { "preview", new[] { "AVATARURL", "http://localhost:53600/launcher/avatar.ashx", "CAMERAURL", "http://localhost:53600/launcher/camera.ashx", "USERNAME", "Player" }, "local CAMERAURL = \"http://localhost:53600/launcher/camera.ashx\"" };
        // YEAR comes out quoted, so it renders as a string even though its value is digits.
        yield return new object[] { "warm_render", new[] { "WARMPORT", "50001", "YEAR", "2008" }, "local YEAR = \"2008\"" };
    }

    [Theory]
    [MemberData(nameof(Callers))]
    public void EveryTemplateRendersWithItsCallersFields(string template, string[] fields, string line)
    {
        string script = LuaScript.Render("2008", template, Fields(fields));
        // Carriage returns are dropped first so the checks hold whether the template ends lines
        // with CRLF or LF.
        Assert.StartsWith("-- " + template + "\n", script.Replace("\r", ""));
        Assert.Contains(line + "\n", script.Replace("\r", ""));
        Assert.DoesNotContain("{{", script);
        Assert.DoesNotContain("--@", script);
    }

    [Fact]
    public void JoinCarriesItsFieldsAndTheTextTheLauncherEdits()
    {
        // As GameJoin.Launch passes them.
        string script = LuaScript.Render("2009M", "join", new()
        {
            ["IP"] = LuaScript.Host("127.0.0.1"),
            ["PORT"] = LuaScript.Int(53640, 1, 65535),
            ["USERID"] = LuaScript.Int(42, 1, int.MaxValue),
            ["USERNAME"] = LuaScript.UserName("Builder_7"),
            ["APPEARANCE"] = Look,
            ["CLIENTPORT"] = LuaScript.Int(50123, 0, 65535),
        }).Replace("\r", "");
        // Each line is wrapped in newlines so it must match a whole line, not the start of a
        // longer one.
        foreach (string line in new[] { "local IP = \"127.0.0.1\"", "local PORT = 53640", "local CLIENTPORT = 50123",
            "local USERID = 42", "local USERNAME = \"Builder_7\"", "local APPEARANCE = " + Look })
            Assert.Contains("\n" + line + "\n", script);
        // These lines come from the join template's own text, not from fields.
        Assert.Contains("port = newPort", script);
        Assert.Contains("local function message(text) ", script);
        Assert.Contains("_G.LegacyBLOXJoinLog", script);
    }

    [Fact]
    public void IntHostAndUserNameRefuseBadValues()
    {
        // Both ends are checked: 65536 is above the maximum and 0 below the minimum.
        Assert.Throws<ArgumentOutOfRangeException>(() => LuaScript.Int(65536, 1, 65535));
        Assert.Throws<ArgumentOutOfRangeException>(() => LuaScript.Int(0, 1, 65535));
        // A space or a double quote makes a user name or a host fail.
        Assert.Throws<ArgumentException>(() => LuaScript.UserName("Bad name"));
        Assert.Throws<ArgumentException>(() => LuaScript.UserName("x\"..os.exit()..\""));
        Assert.Throws<ArgumentException>(() => LuaScript.Host("host\" os.exit() \""));
    }

    [Fact]
    public void AStringFieldStaysAString()
    {
        string script = LuaScript.Render("2008", "host", Fields("PORT", "50321", "MAXPLAYERS", "4", "BASEPLATE", "false",
            "SERVICEURL", "http://127.0.0.1:1/\"\nos.exit() --", "JOBID", "é"));
        // The quote becomes \" and the newline the decimal escape \010, so os.exit() stays inside
        // the string; é goes out as its two UTF-8 bytes, 195 and 169.
        Assert.Contains("\nlocal SERVICEURL = \"http://127.0.0.1:1/\\\"\\010os.exit() --\"\n", script.Replace("\r", ""));
        Assert.Contains("\nlocal JOBID = \"\\195\\169\"\n", script.Replace("\r", ""));
    }

    // Values that are not what the placeholder declares, each trying to run code after it.
    [Theory]
    [InlineData("PORT", "1 os.exit()")]
    [InlineData("PORT", "1\n")]
    [InlineData("BASEPLATE", "true or os.exit()")]
    [InlineData("BANNED", "{}; os.exit()")]
    [InlineData("BANNED", "{} } os.exit() {")]
    [InlineData("BANNED", "{ os.exit() }")]
    [InlineData("BANNED", "{ x = os }")]
    [InlineData("BANNED", "{ [[ \" ]] os.exit() -- \" ]] }")]
    [InlineData("BANNED", "{ \"a\" .. os.exit() }")]
    [InlineData("MAXPLAYERS", null)]
    public void AFieldThatIsNotItsKindOrMissingIsRefused(string field, string? value)
    {
        // Starts from fields that render, then swaps one value for an injection attempt, or
        // removes the field when value is null.
        var fields = Fields("PORT", "50321", "MAXPLAYERS", "4", "BASEPLATE", "true");
        if (value is null) fields.Remove(field); else fields[field] = value;
        Assert.Throws<ArgumentException>(() => LuaScript.Render("2008", "host", fields));
    }
}
