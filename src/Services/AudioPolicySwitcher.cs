/*
 * Changes the system default playback device by creating a COM object from a fixed class ID and
 * calling SetDefaultEndpoint through the IPolicyConfig interface declared below.
 * TrySetDefaultPlaybackDevice returns false for a blank ID, a class ID that does not resolve, an
 * object that does not expose the interface, or any exception. The COM object is released on every
 * path once it has been created.
 */
using NAudio.CoreAudioApi;
using System;
using System.Runtime.InteropServices;

using Role = NAudio.CoreAudioApi.Role;

namespace AirFlyout.Services;

internal static class AudioPolicySwitcher
{
    private static readonly Guid PolicyConfigClientClsid = new("870af99c-171d-4f9e-af0d-e63df40c2bc9");

    public static bool TrySetDefaultPlaybackDevice(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return false;
        }

        object? instance = null;
        try
        {
            // CoCreateInstance via Activator.CreateInstance on a CLSID type
            var type = Type.GetTypeFromCLSID(PolicyConfigClientClsid);
            if (type is null)
            {
                return false;
            }

            instance = Activator.CreateInstance(type);
            // The pattern cast queries the object for IPolicyConfig's interface GUID, so an object
            // that does not support it ends the call here rather than throwing later.
            if (instance is not IPolicyConfig policy)
            {
                return false;
            }

            // Success on either the console or the multimedia role counts as success. For example,
            // console returning 0 and multimedia failing still yields true, and the communications
            // result never affects the outcome.
            var consoleResult = policy.SetDefaultEndpoint(deviceId, Role.Console);
            var multimediaResult = policy.SetDefaultEndpoint(deviceId, Role.Multimedia);
            _ = policy.SetDefaultEndpoint(deviceId, Role.Communications);
            return consoleResult == 0 || multimediaResult == 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Release errors are swallowed so that cleanup cannot replace the method's result with
            // an exception.
            if (instance is not null && Marshal.IsComObject(instance))
            {
                try { Marshal.ReleaseComObject(instance); } catch { }
            }
        }
    }

    // Undocumented but stable across Win10/Win11 — only the SetDefaultEndpoint methods
    // are meaningfully exercised here; the surrounding method declarations exist so the
    // vtable layout matches the CLSID_PolicyConfigClient interface.
    [ComImport]
    [Guid("f8679f50-850a-41cf-9c72-430f290290c8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPolicyConfig
    {
        [PreserveSig] int GetMixFormat(string pszDeviceName, out IntPtr ppFormat);
        [PreserveSig] int GetDeviceFormat(string pszDeviceName, bool bDefault, out IntPtr ppFormat);
        [PreserveSig] int ResetDeviceFormat(string pszDeviceName);
        [PreserveSig] int SetDeviceFormat(string pszDeviceName, IntPtr pEndpointFormat, IntPtr mixFormat);
        [PreserveSig] int GetProcessingPeriod(string pszDeviceName, bool bDefault, out long pmftDefaultPeriod, out long pmftMinimumPeriod);
        [PreserveSig] int SetProcessingPeriod(string pszDeviceName, ref long pmftPeriod);
        [PreserveSig] int GetShareMode(string pszDeviceName, out IntPtr pMode);
        [PreserveSig] int SetShareMode(string pszDeviceName, IntPtr mode);
        [PreserveSig] int GetPropertyValue(string pszDeviceName, bool bFxStore, IntPtr key, out IntPtr pv);
        [PreserveSig] int SetPropertyValue(string pszDeviceName, bool bFxStore, IntPtr key, IntPtr pv);
        /// <summary>
        /// PreserveSig returns the raw HRESULT instead of throwing, which is why callers compare
        /// the result with 0. This method's position in the declaration list fixes the slot it
        /// calls, so reordering or removing any earlier member would invoke a different method.
        /// </summary>
        [PreserveSig] int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string wszDeviceId, Role eRole);
        [PreserveSig] int SetEndpointVisibility([MarshalAs(UnmanagedType.LPWStr)] string wszDeviceId, bool bVisible);
    }
}
