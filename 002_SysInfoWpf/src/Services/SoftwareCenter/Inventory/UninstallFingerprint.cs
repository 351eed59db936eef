using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace SysInfoWpf.Services.SoftwareCenter.Inventory;

/// <summary>
/// Structural fingerprint of the inventory sources (cheap), shared by the
/// on-disk installed-list cache and the in-memory SoftwareInventory snapshot.
/// Built from RegQueryInfoKeyW subkey counts and last-write times; no values
/// are read.
/// </summary>
[SupportedOSPlatform("windows")]
public static class UninstallFingerprint
{
    /// <summary>
    /// Read under both 64- and 32-bit HKLM views and under HKCU.
    /// </summary>
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    // Present-only marker — the repository is never enumerated (the heavy part).
    private const string AppxRepo = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

    /// <summary>Reuse only if every source reads identically. Empty when the fingerprint cannot be built.</summary>
    public static string Compute()
    {
        // Any failure gives "", which CanReuse refuses, so the list is read again.
        try
        {
            var sb = new System.Text.StringBuilder();
            // Compared as an exact string, so changing the order or the separators makes every
            // saved entry miss once.
            sb.Append(Part(RegistryHive.LocalMachine, RegistryView.Registry64, Uninstall, deep: true)).Append('|');
            sb.Append(Part(RegistryHive.LocalMachine, RegistryView.Registry32, Uninstall, deep: true)).Append('|');
            sb.Append(Part(RegistryHive.CurrentUser, RegistryView.Registry64, Uninstall, deep: true)).Append('|');
            // The Appx repository is not deep: only its own subkey count and last-write time are
            // used.
            sb.Append(Part(RegistryHive.CurrentUser, RegistryView.Registry64, AppxRepo, deep: false));
            return sb.ToString();
        }
        catch (Exception) { return ""; }
    }

    /// <remarks>
    /// Direct subkey count and last-write time of the key. deep=true adds the
    /// newest last-write time among its direct subkeys, so a change inside one
    /// entry still alters the stamp.
    /// </remarks>
    private static string Part(RegistryHive hive, RegistryView view, string path, bool deep)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var k = baseKey.OpenSubKey(path);
            // "-" for a missing key and "x" for an unreadable one. A key appearing or turning
            // unreadable therefore still changes the string.
            if (k == null) return "-";

            if (!Info(k.Handle, out var subKeys, out var lastWrite)) return "x";

            // Stays 0 when not deep or when no child could be read.
            long childMax = 0;
            if (deep)
            {
                // A child that vanishes mid-scan is skipped. The parent's subkey count already
                // reflects the change.
                foreach (var name in k.GetSubKeyNames())
                {
                    try
                    {
                        using var c = k.OpenSubKey(name);
                        if (c == null) continue;
                        if (Info(c.Handle, out _, out var childTime))
                            if (childTime > childMax) childMax = childTime;
                    }
                    catch (Exception) { /* concurrent teardown */ }
                }
            }
            // Example shape: "312:<filetime>:<filetime>", with both times as raw 64-bit FILETIME
            // values.
            return subKeys + ":" + lastWrite + ":" + childMax;
        }
        catch (Exception) { return "x"; }
    }

    /// <summary>
    /// Zero is ERROR_SUCCESS. Outputs that are not needed are passed as null pointers.
    /// </summary>
    private static bool Info(Microsoft.Win32.SafeHandles.SafeRegistryHandle h, out uint subKeys, out long lastWrite)
        => RegQueryInfoKeyW(h, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
               out subKeys, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
               out lastWrite) == 0;

    [DllImport("advapi32.dll", EntryPoint = "RegQueryInfoKeyW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int RegQueryInfoKeyW(
        Microsoft.Win32.SafeHandles.SafeRegistryHandle hKey,
        IntPtr lpClass, IntPtr lpcchClass, IntPtr lpReserved,
        out uint lpcSubKeys, IntPtr lpcbMaxSubKeyLen, IntPtr lpcbMaxClassLen,
        IntPtr lpcValues, IntPtr lpcbMaxValueNameLen, IntPtr lpcbMaxValueLen,
        IntPtr lpcbSecurityDescriptor, out long lpftLastWriteTime);
}
