/*
 * Merges the launcher's graphics choices into the client's XML settings file before launch. Apply
 * loads or recreates that document and finds or adds the UserGameSettings Properties element. It
 * then replaces each named property through Set. The fullscreen size is the saved resolution when
 * TryParseSize accepts it, and otherwise the primary screen's size.
 */
using System.Xml.Linq;

namespace RevivalLauncher;

public static class GraphicsSettings
{
	/// <summary>
	/// The first entry of each list is the fallback Apply writes for an unlisted choice.
	/// </summary>
	public static readonly int[] AntialiasingChoices = { 0, 4, 8 };
	public static readonly string[] ShadowChoices = { "Automatic", "Off" };

	/// <summary>
	/// For example, "1920x1080" gives (1920, 1080), while "320x240" or "abc" gives the primary
	/// screen's bounds, or 1024x768 when there is no primary screen.
	/// </summary>
	public static (int Width, int Height) FullscreenSize(LauncherSettings settings)
	{
		if (TryParseSize(settings.FullscreenResolution, out int width, out int height))
			return (width, height);
		var bounds = System.Windows.Forms.Screen.PrimaryScreen?.Bounds ?? new System.Drawing.Rectangle(0, 0, 1024, 768);
		return (bounds.Width, bounds.Height);
	}

	/// <summary>
	/// Accepts only "WxH" with width 640–7680 and height 480–4320; null splits as one empty part
	/// and fails.
	/// </summary>
	public static bool TryParseSize(string text, out int width, out int height)
	{
		height = width = 0;
		// Splits on lowercase 'x' only, so "1920X1080" and "1920x1080x2" fail.
		var parts = (text ?? "").Split('x');
		return parts.Length == 2 && int.TryParse(parts[0], out width) && int.TryParse(parts[1], out height)
			&& width is >= 640 and <= 7680 && height is >= 480 and <= 4320;
	}

	public static IList<string> ResolutionChoices()
	{
		var screen = System.Windows.Forms.Screen.PrimaryScreen?.Bounds ?? new System.Drawing.Rectangle(0, 0, 1920, 1080);
		string[] standard = { "3840x2160", "2560x1440", "1920x1080", "1680x1050", "1600x900", "1440x900",
			"1366x768", "1280x720", "1024x768", "800x600" };
		var choices = new List<string>();
		// On a 1366x768 screen this keeps 1366x768, 1280x720, 1024x768 and 800x600, since 1440x900
		// is too tall.
		choices.AddRange(standard.Where(s => TryParseSize(s, out int w, out int h)
			&& w <= screen.Width && h <= screen.Height));
		return choices;
	}

	static void Set(XElement props, string type, string name, string value)
	{
		// Removes every child with this name whatever its element type, so duplicates collapse
		// into one.
		props.Elements().Where(e => (string?)e.Attribute("name") == name).Remove();
		// The element name carries the value's type, such as "int" or "string".
		props.Add(new XElement(type, new XAttribute("name", name), value));
	}

	/// <summary>
	/// Writes the graphics choices into the client's settings file before it starts, keeping what
	/// else the client saved there. A choice that isn't on its list gets the list's first entry.
	/// </summary>
	public static void Apply(LauncherSettings settings, ClientProfile client)
	{
		string path = Path.Combine(settings.ClientFolder(client), "GlobalSettings_4.xml");
		XDocument document;
		// A missing or unreadable file is started afresh.
		try { document = File.Exists(path) ? XDocument.Load(path) : NewDocument(); }
		catch (System.Xml.XmlException) { document = NewDocument(); }
		XElement? props = document.Root!.Elements("Item").Where(e => (string?)e.Attribute("class") == "UserGameSettings")
			.Elements("Properties").FirstOrDefault();
		if (props is null)
			document.Root.Add(new XElement("Item", new XAttribute("class", "UserGameSettings"), props = new XElement("Properties")));
		var (width, height) = FullscreenSize(settings);
		Set(props, "int", "FullscreenWidth", width.ToString());
		Set(props, "int", "FullscreenHeight", height.ToString());
		// An unlisted value such as 2 is written as 0.
		Set(props, "int", "Antialiasing", (AntialiasingChoices.Contains(settings.Antialiasing) ? settings.Antialiasing : AntialiasingChoices[0]).ToString());
		Set(props, "string", "Shadows", ShadowChoices.Contains(settings.Shadows) ? settings.Shadows : ShadowChoices[0]);
		// Overwrites the file; other Items and properties loaded from it are kept.
		document.Save(path);
	}

	static XDocument NewDocument() =>
		new(new XElement("roblox",
			new XAttribute(XNamespace.Xmlns + "xmime", "http://www.w3.org/2005/05/xmlmime"),
			new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"),
			new XAttribute(XName.Get("noNamespaceSchemaLocation", "http://www.w3.org/2001/XMLSchema-instance"), "http://www.roblox.com/roblox.xsd"),
			new XAttribute("version", 4),
			new XElement("External", "null"), new XElement("External", "nil")));
}
