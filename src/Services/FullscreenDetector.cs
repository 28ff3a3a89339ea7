using System.Diagnostics;

namespace AirFlyout.Services;

/// <summary>
/// Tells whether the foreground window fills a monitor, and which fullscreen rule then applies
/// to the HUD.
/// </summary>
public static class FullscreenDetector
{
    private const int WS_CAPTION = 0x00C00000;
    private const int QUNS_RUNNING_D3D_FULL_SCREEN = 3;

    // Process names of the browsers MediaService.IsBrowserSourceApp knows, and VLC. Matched
    // whole: its substring test would also take games such as "StarCraft" for the Arc browser.
    private static readonly HashSet<string> AlwaysVisibleApps = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome", "msedge", "brave", "opera", "firefox", "vivaldi", "chromium", "arc", "vlc"
    };

    /// <summary>Process name of the foreground window, without ".exe"; null when there is none.</summary>
    public static string? GetForegroundProcessName()
    {
        var hwnd = NativeMethods.GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return null;
        NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
        if (pid == 0) return null;
        try
        {
            using var p = Process.GetProcessById((int)pid);
            return p.ProcessName;
        }
        catch { return null; }
    }

    /// <summary>
    /// How the foreground window fills the given monitor: exclusive Direct3D when the shell says
    /// so, borderless when a window without a caption covers the whole monitor, else None. The
    /// desktop and the taskbar never count.
    /// </summary>
    public static FullscreenKind Detect(IntPtr monitor)
    {
        var hwnd = NativeMethods.GetForegroundWindow();
        if (hwnd == IntPtr.Zero || monitor == IntPtr.Zero
            || NativeMethods.MonitorFromWindow(hwnd, NativeMethods.MONITOR_DEFAULTTONULL) != monitor)
            return FullscreenKind.None;
        if (NativeMethods.GetWindowClassName(hwnd) is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd")
            return FullscreenKind.None;

        if (NativeMethods.SHQueryUserNotificationState(out int state) == 0 && state == QUNS_RUNNING_D3D_FULL_SCREEN)
            return FullscreenKind.ExclusiveD3D;

        var info = new NativeMethods.MONITORINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.MONITORINFO>() };
        if (!NativeMethods.GetMonitorInfo(monitor, ref info) || !NativeMethods.GetWindowRect(hwnd, out var r))
            return FullscreenKind.None;
        var m = info.rcMonitor;
        // A maximized window over an auto-hidden taskbar also covers the monitor, but keeps its caption.
        bool covers = r.Left <= m.Left && r.Top <= m.Top && r.Right >= m.Right && r.Bottom >= m.Bottom;
        bool captioned = (NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_STYLE) & WS_CAPTION) == WS_CAPTION;
        return covers && !captioned ? FullscreenKind.BorderlessFullscreen : FullscreenKind.None;
    }

    /// <summary>The rule for the foreground app under the fullscreen state <paramref name="kind"/>.</summary>
    public static FullscreenAppRule ResolveRule(FullscreenKind kind, bool hideInFullscreen, bool enableGameMiniPill,
        Dictionary<string, FullscreenAppRule> rules) =>
        ResolveRule(kind, hideInFullscreen, enableGameMiniPill, rules,
            kind == FullscreenKind.None ? null : GetForegroundProcessName());

    /// <summary>
    /// In order: no fullscreen shows; a per-app rule other than Inherit wins (process name,
    /// ignoring case); browsers and VLC stay visible; borderless fullscreen with the mini pill
    /// enabled gives MiniPill; then Hide if hideInFullscreen; else AlwaysShow.
    /// </summary>
    internal static FullscreenAppRule ResolveRule(FullscreenKind kind, bool hideInFullscreen, bool enableGameMiniPill,
        Dictionary<string, FullscreenAppRule> rules, string? processName)
    {
        if (kind == FullscreenKind.None) return FullscreenAppRule.AlwaysShow;
        if (!string.IsNullOrEmpty(processName))
        {
            foreach (var (name, rule) in rules)
                if (rule != FullscreenAppRule.Inherit && string.Equals(name, processName, StringComparison.OrdinalIgnoreCase))
                    return rule;
            if (AlwaysVisibleApps.Contains(processName)) return FullscreenAppRule.AlwaysShow;
        }
        if (kind == FullscreenKind.BorderlessFullscreen && enableGameMiniPill) return FullscreenAppRule.MiniPill;
        return hideInFullscreen ? FullscreenAppRule.Hide : FullscreenAppRule.AlwaysShow;
    }
}
