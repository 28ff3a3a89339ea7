using System.Diagnostics;
using System.Runtime.InteropServices;

namespace AirFlyout.Services;

/// <summary>
/// Installs a system-wide low-level keyboard hook. Volume keys are consumed, while media and lock
/// keys are only observed and still reach the system.
/// </summary>
public sealed class KeyboardHookService : IDisposable
{
    private nint _hookId = nint.Zero;
    /// <summary>
    /// The delegate is kept in a field so it stays alive for as long as native code holds the hook
    /// pointer to it.
    /// </summary>
    private readonly NativeMethods.LowLevelKeyboardProc _proc;
    private volatile bool _disposed;

    /// <summary>Whether the low-level hook is active. False if SetWindowsHookEx failed or after Dispose.</summary>
    public bool IsHookActive => _hookId != nint.Zero;

    /// <summary>
    /// Handlers run inside the hook callback, so keyboard input waits until they return.
    /// </summary>
    public event Action? VolumeUpPressed;
    public event Action? VolumeDownPressed;
    public event Action? VolumeMutePressed;
    public event Action<int>? MediaKeyActivity;  // fires with vkCode on key-down for play/pause, next, prev

    public event Action<int>? LockKeyPressed;   // CAPS=20, NUM=144, SCROLL=145 — fires once per physical key-down

    private bool _muteKeyHeld;
    private long _muteHeldSinceTick;

    // Keyboard auto-repeat in Win32 is ~30-33 Hz, so a physically held Caps/Num/Scroll key
    // produces ~30 DOWN messages between UPs. Without an edge check we'd fire LockKeyPressed
    // once per repeat — 30x over-firing the subscriber. Track raw held state so the rising
    // edge fires exactly once per physical press, and reset on the matching UP.
    private bool _capsHeld;
    private bool _numHeld;
    private bool _scrollHeld;

    public KeyboardHookService()
    {
        _proc = HookCallback;
        // The hook is tried first without a module handle, then once more with the main module's
        // handle. If both fail, IsHookActive stays false.
        _hookId = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, _proc, nint.Zero, 0);
        if (_hookId == nint.Zero)
        {
            using var curProcess = Process.GetCurrentProcess();
            using var curModule = curProcess.MainModule;
            var hMod = NativeMethods.GetModuleHandle(curModule?.ModuleName);
            _hookId = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL, _proc, hMod, 0);
        }
    }

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        // Exceptions must not escape the hook callback; the event is always passed on
        // to the next hook.
        try
        {
            // Negative codes and anything arriving after Dispose are passed on untouched.
            if (!_disposed && nCode >= 0)
            {
                int msg = (int)wParam;
                bool isKeyDown = msg == NativeMethods.WM_KEYDOWN || msg == NativeMethods.WM_SYSKEYDOWN;
                bool isKeyUp = msg == NativeMethods.WM_KEYUP || msg == NativeMethods.WM_SYSKEYUP;

                if (isKeyDown || isKeyUp)
                {
                    // lParam is valid only during this callback, so the struct is copied out here.
                    var kbd = Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam);
                    int vk = (int)kbd.vkCode;

                    switch (vk)
                    {
                        case NativeMethods.VK_VOLUME_UP:
                            if (isKeyDown) VolumeUpPressed?.Invoke();
                            // Returning nonzero without calling the next hook swallows both the
                            // down and the up, so the system never handles these keys. The events
                            // are raised on key-down only.
                            return (nint)1; // Suppress default OSD
                        case NativeMethods.VK_VOLUME_DOWN:
                            if (isKeyDown) VolumeDownPressed?.Invoke();
                            return (nint)1;
                        case NativeMethods.VK_VOLUME_MUTE:
                            if (isKeyDown)
                            {
                                // While the key is held, auto-repeated downs are ignored
                                // unless more than 1.5s have passed since the last accepted one.
                                long now = Environment.TickCount64;
                                if (!_muteKeyHeld || now - _muteHeldSinceTick > 1500)
                                {
                                    _muteKeyHeld = true;
                                    _muteHeldSinceTick = now;
                                    VolumeMutePressed?.Invoke();
                                }
                            }
                            else if (isKeyUp)
                            {
                                // A key-up clears the held state, so the next press fires
                                // immediately whatever the 1.5 s window.
                                _muteKeyHeld = false;
                            }
                            return (nint)1;
                    }

                    // These keys fall through to CallNextHookEx, so the system still toggles the
                    // lock and runs the media action.
                    switch (vk)
                    {
                        case NativeMethods.VK_PLAY_PAUSE:
                        case NativeMethods.VK_NEXT_TRACK:
                        case NativeMethods.VK_PREV_TRACK:
                            if (isKeyDown)
                                MediaKeyActivity?.Invoke(vk);
                            break;

                        case NativeMethods.VK_CAPITAL:
                            // An up with no recorded down only clears the flag and never raises
                            // the event.
                            if (isKeyDown && !_capsHeld)
                            {
                                _capsHeld = true;
                                LockKeyPressed?.Invoke(vk);
                            }
                            else if (isKeyUp)
                            {
                                _capsHeld = false;
                            }
                            break;
                        case NativeMethods.VK_NUMLOCK:
                            if (isKeyDown && !_numHeld)
                            {
                                _numHeld = true;
                                LockKeyPressed?.Invoke(vk);
                            }
                            else if (isKeyUp)
                            {
                                _numHeld = false;
                            }
                            break;
                        case NativeMethods.VK_SCROLL:
                            if (isKeyDown && !_scrollHeld)
                            {
                                _scrollHeld = true;
                                LockKeyPressed?.Invoke(vk);
                            }
                            else if (isKeyUp)
                            {
                                _scrollHeld = false;
                            }
                            break;
                    }
                }
            }
        }
        catch
        {
            // best-effort; pass through to next hook below
        }
        return NativeMethods.CallNextHookEx(_hookId, nCode, wParam, lParam);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before unhooking, so a callback already in progress passes the message
        // on. Repeated calls do nothing.
        _disposed = true;

        if (_hookId != nint.Zero)
        {
            NativeMethods.UnhookWindowsHookEx(_hookId);
            _hookId = nint.Zero;
        }
    }
}
