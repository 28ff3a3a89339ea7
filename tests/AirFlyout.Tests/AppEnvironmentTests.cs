/*
 * Checks that only the startup argument marks a launch as coming from the startup task, and that
 * the update argument alone does not.
 */
using AirFlyout.Services;
using Xunit;

namespace AirFlyout.Tests;

public class AppEnvironmentTests
{
    [Theory]
    [InlineData(new[] { "--startup" }, true)]
    [InlineData(new[] { "--updated" }, false)]
    public void OnlyTheStartupArgumentMarksAStartupTaskLaunch(string[] args, bool expected)
    {
        Assert.Equal(expected, AppEnvironment.IsLaunchedByStartupTask(args));
    }
}
