/*
 * Checks which GameFps value LauncherSettings gives for several MaxFps caps, zero among them.
 */
using RevivalLauncher;

public class LauncherSettingsTests
{
    [Theory]
    [InlineData(0, 120)]
    [InlineData(100, 80)]
    [InlineData(10, 30)]
    public void GameFpsTakesTheHighestStepUnderTheCap(int max, int fps)
    {
        Assert.Equal(fps, new LauncherSettings { MaxFps = max }.GameFps);
    }
}
