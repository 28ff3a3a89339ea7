using AirFlyout.Services;
using Xunit;

namespace AirFlyout.Tests;

public class FullscreenDetectorTests
{
    [Theory]
    [InlineData(FullscreenKind.None, "cs2", true, FullscreenAppRule.AlwaysShow)]
    [InlineData(FullscreenKind.ExclusiveD3D, "CS2", true, FullscreenAppRule.MiniPill)]
    [InlineData(FullscreenKind.ExclusiveD3D, "chrome", true, FullscreenAppRule.AlwaysShow)]
    [InlineData(FullscreenKind.BorderlessFullscreen, "game", true, FullscreenAppRule.MiniPill)]
    [InlineData(FullscreenKind.ExclusiveD3D, "game", true, FullscreenAppRule.Hide)]
    [InlineData(FullscreenKind.ExclusiveD3D, "game", false, FullscreenAppRule.AlwaysShow)]
    public void RuleFollowsItsOrder(FullscreenKind kind, string process, bool hideInFullscreen, FullscreenAppRule expected)
    {
        var rules = new Dictionary<string, FullscreenAppRule>
        {
            ["cs2"] = FullscreenAppRule.MiniPill,
            ["game"] = FullscreenAppRule.Inherit
        };

        Assert.Equal(expected, FullscreenDetector.ResolveRule(kind, hideInFullscreen, enableGameMiniPill: true, rules, process));
    }
}
