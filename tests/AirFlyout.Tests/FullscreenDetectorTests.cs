/*
 * Checks the order ResolveRule follows to decide how the HUD behaves while another app is
 * fullscreen. It works from the fullscreen kind, the two global settings, a per-process rule table
 * and the foreground process name.
 */
using AirFlyout.Services;
using Xunit;

namespace AirFlyout.Tests;

public class FullscreenDetectorTests
{
    /// <summary>
    /// The rows trace the order. No fullscreen always shows. A process's own rule, matched
    /// regardless of case, wins next. A process with no entry shows. An Inherit entry falls back to
    /// the global settings: with hiding off the HUD shows, and with hiding on it gets the mini pill
    /// only for borderless fullscreen with the pill enabled, otherwise it hides.
    /// </summary>
    [Theory]
    [InlineData(FullscreenKind.None, "cs2", true, true, FullscreenAppRule.AlwaysShow)]
    [InlineData(FullscreenKind.ExclusiveD3D, "CS2", true, true, FullscreenAppRule.MiniPill)]
    [InlineData(FullscreenKind.ExclusiveD3D, "vlc", false, true, FullscreenAppRule.Hide)]
    [InlineData(FullscreenKind.ExclusiveD3D, "chrome", true, true, FullscreenAppRule.AlwaysShow)]
    [InlineData(FullscreenKind.BorderlessFullscreen, "game", true, true, FullscreenAppRule.MiniPill)]
    [InlineData(FullscreenKind.BorderlessFullscreen, "game", true, false, FullscreenAppRule.Hide)]
    [InlineData(FullscreenKind.ExclusiveD3D, "game", true, true, FullscreenAppRule.Hide)]
    [InlineData(FullscreenKind.ExclusiveD3D, "game", false, true, FullscreenAppRule.AlwaysShow)]
    public void RuleFollowsItsOrder(FullscreenKind kind, string process, bool hideInFullscreen, bool miniPill, FullscreenAppRule expected)
    {
        // The cs2 and vlc entries carry their own rules, while game uses Inherit so the global
        // hide and mini-pill settings decide.
        var rules = new Dictionary<string, FullscreenAppRule>
        {
            ["cs2"] = FullscreenAppRule.MiniPill,
            ["game"] = FullscreenAppRule.Inherit,
            ["vlc"] = FullscreenAppRule.Hide
        };

        Assert.Equal(expected, FullscreenDetector.ResolveRule(kind, hideInFullscreen, miniPill, rules, process));
    }
}
