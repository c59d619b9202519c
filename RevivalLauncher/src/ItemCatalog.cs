// Catalogue listing for the avatar editor: legacyblox/charcustom/<kind>/*.rbxm,
// with an optional first-line display name and a thumbnail PNG.
namespace RevivalLauncher;

/// <summary>
/// Builds avatar-editor item lists from the .rbxm files in one kind's folder.
/// </summary>
public static class ItemCatalog
{
	public sealed record Item(string Kind, string Name, string DisplayName, string Description, string? Thumbnail);

	/// <summary>
	/// Returns an empty list when the folder is missing, and skips files whose names fail
	/// Appearance.IsItemName.
	/// </summary>
	public static IList<Item> List(LauncherSettings settings, ClientProfile client, string kind)
	{
		var root = Path.Combine(settings.ClientFolder(client), "content", "legacyblox", "charcustom", kind);
		if (!Directory.Exists(root))
			return new List<Item>();
		var items = new List<Item>();
		foreach (var file in Directory.EnumerateFiles(root, "*.rbxm").Order(StringComparer.OrdinalIgnoreCase))
		{
			var name = Path.GetFileNameWithoutExtension(file);
			if (!Appearance.IsItemName(name))
				continue;
			// For example, "Red_Hat" shows as "Red Hat" unless the .txt file has a non-blank first
			// line.
			var display = name.Replace('_', ' ');
			var description = "";
			var infoFile = Path.ChangeExtension(file, ".txt");
			if (File.Exists(infoFile))
			{
				var lines = File.ReadAllLines(infoFile);
				if (lines.Length > 0 && lines[0].Trim().Length > 0)
					display = lines[0].Trim();
				// The lines after the first are joined with single spaces to form the description.
				description = string.Join(" ", lines.Skip(1)).Trim();
			}
			var thumb = Path.ChangeExtension(file, ".png");
			// Thumbnail is null when no PNG with the same name exists.
			items.Add(new Item(kind, name, display, description, File.Exists(thumb) ? thumb : null));
		}
		return items;
	}
}
