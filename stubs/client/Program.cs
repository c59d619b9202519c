// Stand-in for the game client (ClientProfile.ExeName in <root>/clients/<FolderName>). It runs no Lua:
// it reads the template name and the fields from the -script text (the contract LuaScript's templates
// follow) and does the observable part of it: a host answers UDP on PORT, a join sends a hello
// from CLIENTPORT to IP:PORT, LEGACYBLOX_RENDER gets a top-down PNG of the place, -scanAssets writes the
// fittings file and ends. It prints one line per thing it did and otherwise stays up until killed.
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace StubClient;

internal static class Program
{
	private static void Main(string[] args)
	{
		string? place = null, script = null;
		for (var i = 0; i < args.Length; i++)
		{
			if (args[i] == "-script" && i + 1 < args.Length) script = args[++i];
			else if (args[i] == "-scanAssets" && i + 1 < args.Length) { Scan(args[++i]); return; }
			else place = args[i];
		}
		var template = script == null ? null : Regex.Match(script, @"-- (solo|host|join|place_render|preview|warm_render)\r?$", RegexOptions.Multiline).Groups[1].Value;
		Console.WriteLine("started: template " + (string.IsNullOrEmpty(template) ? "none" : template) + ", place " + (place ?? "none"));

		var render = Environment.GetEnvironmentVariable("LEGACYBLOX_RENDER");
		if (!string.IsNullOrEmpty(render)) Render(place, render!);
		else if (template == "place_render") Console.WriteLine("render: LEGACYBLOX_RENDER is not set, nothing written");

		if (template == "host") Host(int.Parse(Field(script!, "PORT")!, CultureInfo.InvariantCulture));
		else if (template == "join") Join(script!);
		Thread.Sleep(Timeout.Infinite);
	}

	/// <summary>
	/// An asset scan, "-scanAssets fittings,asset": writes the fittings file in the client folder
	/// naming the asset picture and its size, then ends.
	/// </summary>
	private static void Scan(string value)
	{
		var comma = value.IndexOf(',');
		var fittings = value.Substring(0, comma);
		var asset = value.Substring(comma + 1).Trim('"');
		using (var picture = new Bitmap(asset))
			new XDocument(new XElement("Fittings", new XElement("Asset",
				new XAttribute("file", asset), new XAttribute("width", picture.Width), new XAttribute("height", picture.Height)))).Save(fittings);
		Console.WriteLine("scan: wrote " + Path.GetFullPath(fittings) + " for " + asset);
	}

	/// <summary>The value of the first <c>local NAME = value</c> line, with a Lua string unquoted.</summary>
	private static string? Field(string script, string name)
	{
		var match = Regex.Match(script, @"^\s*local " + name + @"\s*=\s*(.*?)\s*$", RegexOptions.Multiline);
		if (!match.Success) return null;
		var value = match.Groups[1].Value;
		if (value.Length < 2 || value[0] != '"') return value;
		return Regex.Replace(value.Substring(1, value.Length - 2), @"\\(\d{1,3}|.)", escape => escape.Groups[1].Value switch
		{
			"n" => "\n",
			"r" => "\r",
			"t" => "\t",
			var digits when char.IsDigit(digits[0]) => ((char)int.Parse(digits, CultureInfo.InvariantCulture)).ToString(),
			var other => other,
		});
	}

	/// <summary>Binds PORT on all addresses and sends every datagram back to its sender.</summary>
	private static void Host(int port)
	{
		using var server = new UdpClient(new IPEndPoint(IPAddress.Any, port));
		Console.WriteLine("host: listening on UDP " + port);
		while (true)
		{
			var sender = new IPEndPoint(IPAddress.Any, 0);
			var data = server.Receive(ref sender);
			server.Send(data, data.Length, sender);
			Console.WriteLine("host: answered " + data.Length + " bytes from " + sender);
		}
	}

	/// <summary>Sends a hello naming the user from CLIENTPORT to IP:PORT and prints what comes back.</summary>
	private static void Join(string script)
	{
		var ip = Field(script, "IP")!;
		var port = int.Parse(Field(script, "PORT")!, CultureInfo.InvariantCulture);
		var clientPort = int.Parse(Field(script, "CLIENTPORT") ?? "0", CultureInfo.InvariantCulture);
		using var client = new UdpClient(new IPEndPoint(IPAddress.Any, clientPort));
		var hello = Encoding.UTF8.GetBytes("HELLO " + Field(script, "USERID") + " " + Field(script, "USERNAME"));
		client.Send(hello, hello.Length, ip, port);
		Console.WriteLine("join: sent hello from UDP " + ((IPEndPoint)client.Client.LocalEndPoint).Port + " to " + ip + ":" + port);
		while (true)
		{
			var sender = new IPEndPoint(IPAddress.Any, 0);
			var data = client.Receive(ref sender);
			Console.WriteLine("join: got " + data.Length + " bytes from " + sender + ": " + Encoding.UTF8.GetString(data));
		}
	}

	/// <summary>
	/// Draws the place's parts seen from above (X across, Z down, higher parts on top) and writes the
	/// PNG under a temporary name first, so a reader never sees half a file.
	/// </summary>
	private static void Render(string? place, string output)
	{
		var parts = place != null && File.Exists(place) ? Parts(place) : new List<(RectangleF Area, float Top, Color Color)>();
		var bounds = parts.Count == 0 ? new RectangleF(-50, -50, 100, 100) : parts.Select(p => p.Area).Aggregate(RectangleF.Union);
		bounds.Inflate(1, 1);
		const int width = 640, height = 400;
		var scale = Math.Min(width / bounds.Width, height / bounds.Height);
		using (var picture = new Bitmap(width, height))
		{
			using (var graphics = Graphics.FromImage(picture))
			{
				graphics.Clear(Color.FromArgb(110, 160, 220));
				graphics.TranslateTransform(width / 2f, height / 2f);
				graphics.ScaleTransform(scale, scale);
				graphics.TranslateTransform(-(bounds.Left + bounds.Width / 2), -(bounds.Top + bounds.Height / 2));
				foreach (var part in parts.OrderBy(p => p.Top))
					using (var brush = new SolidBrush(part.Color)) graphics.FillRectangle(brush, part.Area);
			}
			var temporary = output + ".part";
			picture.Save(temporary, System.Drawing.Imaging.ImageFormat.Png);
			if (File.Exists(output)) File.Delete(output);
			File.Move(temporary, output);
		}
		Console.WriteLine("render: wrote " + output + " with " + parts.Count + " parts");
	}

	/// <summary>
	/// Every item of an XML place with a CFrame and a size: its footprint on the ground, the height of
	/// its top and its colour (Color3uint8 when given, else a shade by height).
	/// </summary>
	private static List<(RectangleF Area, float Top, Color Color)> Parts(string place)
	{
		var parts = new List<(RectangleF, float, Color)>();
		XDocument document;
		try { document = XDocument.Load(place); }
		catch (System.Xml.XmlException) { Console.WriteLine("render: " + place + " is not an XML place, drawing no parts"); return parts; }
		foreach (var properties in document.Descendants("Item").Select(item => item.Element("Properties")).Where(p => p != null))
		{
			var frame = Property(properties!, "CoordinateFrame", "CFrame");
			var size = Property(properties!, "Vector3", "size");
			if (frame == null || size == null) continue;
			float Number(XElement parent, string name) => float.Parse((string?)parent.Element(name) ?? "0", CultureInfo.InvariantCulture);
			float sx = Number(size, "X"), sy = Number(size, "Y"), sz = Number(size, "Z");
			// The half extents of the rotated box along X, Y and Z.
			float Extent(string row) => (Math.Abs(Number(frame, row + "0")) * sx + Math.Abs(Number(frame, row + "1")) * sy + Math.Abs(Number(frame, row + "2")) * sz) / 2;
			bool rotated = frame.Element("R00") != null;
			float ex = rotated ? Extent("R0") : sx / 2, ey = rotated ? Extent("R1") : sy / 2, ez = rotated ? Extent("R2") : sz / 2;
			float x = Number(frame, "X"), y = Number(frame, "Y"), z = Number(frame, "Z");
			var color = Property(properties!, "Color3uint8", "Color3uint8") is { } packed
				? Color.FromArgb(unchecked((int)(uint.Parse(packed.Value, CultureInfo.InvariantCulture) | 0xFF000000)))
				: Color.FromArgb(90, (int)Math.Max(60, Math.Min(200, 130 + (y + ey) * 2)), 90);
			parts.Add((new RectangleF(x - ex, z - ez, ex * 2, ez * 2), y + ey, color));
		}
		return parts;
	}

	private static XElement? Property(XElement properties, string kind, string name) =>
		properties.Elements(kind).FirstOrDefault(e => string.Equals((string?)e.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
}
