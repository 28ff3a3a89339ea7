using System.Windows.Input;
using System.Windows.Interop;

namespace AirFlyout.Services;

/// <summary>
/// Registers system-wide hotkeys with RegisterHotKey on a message-only window the service owns.
/// Create it on the UI thread: WM_HOTKEY arrives through that thread's message loop.
/// </summary>
public sealed class GlobalHotkeyService : IDisposable
{
    private readonly HwndSource _source;
    private readonly HashSet<HotkeyAction> _registered = new();
    private bool _disposed;

    /// <summary>Raised on the UI thread when a registered combination is pressed.</summary>
    public event Action<HotkeyAction>? HotkeyTriggered;

    /// <summary>
    /// Action to registered for the registrations in force; empty before the first RegisterAll and
    /// after UnregisterAll.
    /// </summary>
    public IReadOnlyDictionary<HotkeyAction, bool> LastRegistrationResults { get; private set; } =
        new Dictionary<HotkeyAction, bool>();

    public GlobalHotkeyService()
    {
        _source = new HwndSource(new HwndSourceParameters("AirFlyoutHotkeys")
        {
            ParentWindow = NativeMethods.HWND_MESSAGE,
            WindowStyle = 0
        });
        _source.AddHook(WndProc);
    }

    /// <summary>
    /// Unregisters what was registered, then registers each binding with id = (int)action. False
    /// means the combination is taken by another program or the string does not parse.
    /// </summary>
    public IReadOnlyDictionary<HotkeyAction, bool> RegisterAll(IReadOnlyDictionary<HotkeyAction, string> bindings)
    {
        UnregisterAll();
        var results = new Dictionary<HotkeyAction, bool>();
        foreach (var (action, text) in bindings)
        {
            bool ok = !_disposed
                && TryParse(text, out uint modifiers, out uint vk)
                && NativeMethods.RegisterHotKey(_source.Handle, (int)action, modifiers | NativeMethods.MOD_NOREPEAT, vk);
            if (ok) _registered.Add(action);
            results[action] = ok;
        }
        LastRegistrationResults = results;
        return results;
    }

    public void UnregisterAll()
    {
        foreach (var action in _registered)
            NativeMethods.UnregisterHotKey(_source.Handle, (int)action);
        _registered.Clear();
        LastRegistrationResults = new Dictionary<HotkeyAction, bool>();
    }

    // "Ctrl+Alt+S": modifiers Ctrl, Alt, Shift, Win joined by '+', then the WPF Key name.
    private static bool TryParse(string? text, out uint modifiers, out uint vk)
    {
        modifiers = 0;
        vk = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        for (int i = 0; i < parts.Length - 1; i++)
        {
            switch (parts[i].ToLowerInvariant())
            {
                case "ctrl": modifiers |= NativeMethods.MOD_CONTROL; break;
                case "alt": modifiers |= NativeMethods.MOD_ALT; break;
                case "shift": modifiers |= NativeMethods.MOD_SHIFT; break;
                case "win": modifiers |= NativeMethods.MOD_WIN; break;
                default: return false;
            }
        }
        if (!Enum.TryParse(parts[^1], out Key key) || key == Key.None) return false;
        vk = (uint)KeyInterop.VirtualKeyFromKey(key);
        return vk != 0;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_HOTKEY && _registered.Contains((HotkeyAction)(int)wParam))
        {
            handled = true;
            HotkeyTriggered?.Invoke((HotkeyAction)(int)wParam);
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        UnregisterAll();
        _source.RemoveHook(WndProc);
        _source.Dispose();
    }
}
