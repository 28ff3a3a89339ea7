using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;

using Process = System.Diagnostics.Process;

namespace AirFlyout.Services;

/// <summary>
/// Resolves whether the host process is MSIX-packaged. Anything that self-updates
/// MUST no-op when running under MSIX — Windows updates the app itself via the Store.
/// </summary>
public static class AppEnvironment
{
    /// <summary>The Microsoft Store ProductId for AirFlyout. Used to build the
    /// in-app deep-link for review prompts and to compose the canonical Store URL.</summary>
    public const string StoreProductId = "YOUR_STORE_PRODUCT_ID";

    /// <summary>Pre-built <c>ms-windows-store://</c> URI that opens the AirFlyout
    /// Store review page.</summary>
    public const string StoreReviewUri = "ms-windows-store://review/?ProductId=" + StoreProductId;

    /// <summary>Public Store listing URL (https).</summary>
    public const string StoreListingUrl = "https://apps.microsoft.com/detail/" + StoreProductId;

    /// <summary>True when the current process has a resolvable package family name.
    /// Both the Store MSIX and locally-built MSIX produce <c>true</c>; only unpackaged
    /// builds return false.</summary>
    public static bool IsPackagedMsix => PackagedLazy.Value;

    /// <summary>Alias used to gate Store-only behaviour; currently identical to
    /// <see cref="IsPackagedMsix"/>.</summary>
    public static bool IsStoreBuild => StoreLazy.Value;

    /// <summary>
    /// Returns a stable per-Windows-user identifier safe for embedding in Local\ kernel-object
    /// names (mutex, named event). Falls back to "CurrentUser" when the SID is unavailable.
    /// </summary>
    public static string UserScopeId => UserScopeIdLazy.Value;

    /// <summary>
    /// The Local\ prefix scopes the name to the sign-in session, and the user SID keeps two users
    /// in the same session from sharing one instance.
    /// </summary>
    public static string SingleInstanceMutexName => $"Local\\AirFlyout_{UserScopeId}_Mutex";

    public static string SingleInstanceEventName => $"Local\\AirFlyout_{UserScopeId}_Activate";

    /// <summary>
    /// True when this process was launched by Windows at user sign-in via the declared
    /// <c>StartupTask</c> (packaged builds) or with the <c>--startup</c> argument.
    /// </summary>
    public static bool IsLaunchedByStartupTask(string[] args)
    {
        // A null args array is allowed and falls through to the activation check.
        if (args is not null && args.Any(a => string.Equals(a, "--startup", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // GetActivatedEventArgs needs package identity, so unpackaged builds can only be detected
        // through the argument.
        if (!IsPackagedMsix)
        {
            return false;
        }

        try
        {
            // Any failure reading activation args counts as an ordinary launch, never a startup
            // launch.
            var activation = AppInstance.GetActivatedEventArgs();
            return activation?.Kind == ActivationKind.StartupTask;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Removes <c>.old</c> / <c>.new</c> siblings left next to a portable binary by the
    /// rename-swap dance. No-op for MSIX builds (which can't write next to the EXE).
    /// </summary>
    public static void CleanupStaleUpdateFiles()
    {
        if (IsPackagedMsix)
        {
            return;
        }

        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe))
            {
                return;
            }

            // For C:\Apps\AirFlyout.exe these are C:\Apps\AirFlyout.exe.old and
            // C:\Apps\AirFlyout.exe.new.
            var old = exe + ".old";
            var candidate = exe + ".new";
            if (File.Exists(old))
            {
                try { File.Delete(old); } catch { /* in use */ }
            }
            if (File.Exists(candidate))
            {
                try { File.Delete(candidate); } catch { /* in use */ }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each value is computed once, on first access, and then cached for the life of the process.
    /// </summary>
    private static readonly Lazy<bool> PackagedLazy = new(DetectIsPackagedMsix);
    private static readonly Lazy<bool> StoreLazy = new(DetectIsStoreBuild);
    private static readonly Lazy<string> UserScopeIdLazy = new(ResolveUserScopeId);

    /// <summary>
    /// APPMODEL_ERROR_NO_PACKAGE, the return code for a process without package identity.
    /// </summary>
    private const int AppModelErrorNoPackage = 15700;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, char[]? packageFullName);

    private static bool DetectIsPackagedMsix()
    {
        try
        {
            var length = 0;
            // The call is made with a zero length and no buffer. A packaged process reports a
            // buffer-size error and sets length, while an unpackaged one returns 15700.
            var rc = GetCurrentPackageFullName(ref length, null);
            return rc != AppModelErrorNoPackage && length > 0;
        }
        catch
        {
            // Any P/Invoke failure is treated as unpackaged.
            return false;
        }
    }

    private static bool DetectIsStoreBuild() => IsPackagedMsix;

    private static string ResolveUserScopeId()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var sid = identity.User?.Value;
            if (!string.IsNullOrWhiteSpace(sid))
            {
                // A backslash is the kernel namespace separator, so it must not appear after
                // Local\ in an object name.
                return sid.Replace('\\', '_').Replace('/', '_');
            }
        }
        catch
        {
        }
        return "CurrentUser";
    }
}
