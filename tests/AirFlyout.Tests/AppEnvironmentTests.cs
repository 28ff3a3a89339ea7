using AirFlyout.Services;
using Xunit;

namespace AirFlyout.Tests;

public class AppEnvironmentTests
{
    [Fact]
    public void StartupArgumentMarksAStartupTaskLaunch()
    {
        Assert.True(AppEnvironment.IsLaunchedByStartupTask(new[] { "--startup" }));
    }
}
