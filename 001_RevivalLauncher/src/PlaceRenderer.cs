using System;

namespace RevivalLauncher;

public static partial class PlaceRenderer {
    private static (double, double, double, double) CameraFor(string rbxlPath) => throw new NotImplementedException("issue 11");
}
