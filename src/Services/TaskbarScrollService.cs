using System.Diagnostics;
using System.Runtime.InteropServices;

namespace AirFlyout.Services;

/// <summary>
/// While enabled, a system-wide low-level mouse hook reports wheel turns over the Windows taskbar.
/// Every wheel turn, over the taskbar or not, still reaches the system.
/// </summary>
public sealed class TaskbarScrollService : IDisposable
{
    private nint _hookId = nint.Zero;
    /// <summary>
    /// The delegate is kept in a field so it stays alive for as long as native code holds the hook
    /// pointer to it.
    /// </summary>
    private readonly NativeMethods.LowLevelMouseProc _proc;
    private volatile bool _disposed;

    /// <summary>
    /// +1 for a turn up, -1 for a turn down. Handlers run inside the hook callback, so mouse input
    /// waits until they return.
    /// </summary>
    public event Action<int>? TaskbarScrolled;

    public TaskbarScrollService()
    {
        _proc = HookCallback;
    }

    /// <summary>True installs the hook (once), false removes it.</summary>
    public void SetEnabled(bool enabled)
    {
        if (enabled && !_disposed && _hookId == nint.Zero)
        {
            // Tried first without a module handle, then with the main module's handle.
            _hookId = NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, _proc, nint.Zero, 0);
            if (_hookId == nint.Zero)
            {
                using var curProcess = Process.GetCurrentProcess();
                using var curModule = curProcess.MainModule;
                var hMod = NativeMethods.GetModuleHandle(curModule?.ModuleName);
                _hookId = NativeMethods.SetWindowsHookEx(NativeMethods.WH_MOUSE_LL, _proc, hMod, 0);
            }
        }
        else if (!enabled && _hookId != nint.Zero)
        {
            NativeMethods.UnhookWindowsHookEx(_hookId);
            _hookId = nint.Zero;
        }
    }

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        // Exceptions must not escape the hook callback; the event is always passed on.
        try
        {
            if (!_disposed && nCode >= 0 && (int)wParam == NativeMethods.WM_MOUSEWHEEL)
            {
                var info = Marshal.PtrToStructure<NativeMethods.MSLLHOOKSTRUCT>(lParam);
                short delta = (short)(info.mouseData >> 16);
                if (delta != 0 && IsTaskbar(NativeMethods.WindowFromPoint(info.pt)))
                    TaskbarScrolled?.Invoke(delta > 0 ? 1 : -1);
            }
        }
        catch
        {
            // best-effort; pass through to next hook below
        }
        return NativeMethods.CallNextHookEx(_hookId, nCode, wParam, lParam);
    }

    private static bool IsTaskbar(IntPtr hwnd)
    {
        var root = NativeMethods.GetAncestor(hwnd, NativeMethods.GA_ROOT);
        if (root == IntPtr.Zero) return false;
        return NativeMethods.GetWindowClassName(root) is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd";
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before unhooking, so a callback already in progress passes the message on.
        _disposed = true;
        SetEnabled(false);
    }
}
