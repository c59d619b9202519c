using System;
using System.Linq;
using System.Xml.Linq;

namespace RevivalLauncher;

public static partial class PlaceRenderer {
    /// <summary>
    /// The middle of the place's parts (CFrame position, size) and how far back the camera must
    /// stand to see them all: half their diagonal over tan 35°, half the camera's 70° view, and
    /// never nearer than 10 studs.
    /// </summary>
    private static (double, double, double, double) CameraFor(string rbxlPath) {
        double[] low = { double.MaxValue, double.MaxValue, double.MaxValue };
        double[] high = { double.MinValue, double.MinValue, double.MinValue };
        string[] axes = { "X", "Y", "Z" };
        foreach (XElement properties in XDocument.Load(rbxlPath).Descendants("Properties")) {
            XElement frame = properties.Elements("CoordinateFrame").FirstOrDefault(e => (string)e.Attribute("name") == "CFrame");
            XElement size = properties.Elements("Vector3").FirstOrDefault(e => (string)e.Attribute("name") == "size");
            if (frame == null || size == null) continue;
            for (int i = 0; i < 3; i++) {
                low[i] = Math.Min(low[i], Axis(frame, axes[i]) - Axis(size, axes[i]) / 2);
                high[i] = Math.Max(high[i], Axis(frame, axes[i]) + Axis(size, axes[i]) / 2);
            }
        }
        // A place without parts is looked at from 50 studs around its origin.
        if (low[0] > high[0]) return (0, 0, 0, 50);
        double diagonal = Math.Sqrt(Enumerable.Range(0, 3).Sum(i => (high[i] - low[i]) * (high[i] - low[i])));
        return ((low[0] + high[0]) / 2, (low[1] + high[1]) / 2, (low[2] + high[2]) / 2,
            Math.Max(10, diagonal / 2 / Math.Tan(35 * Math.PI / 180)));
    }
}
