/*
 * Builds one SoftwareInventory snapshot from the registry without throwing. Read opens the
 * Uninstall key in three roots (HKLM 64-bit view, HKLM 32-bit view, HKCU) and collects an entry
 * for each subkey. It then deduplicates the entries and probes the VC++ runtime key for two views
 * and three architectures. Failures on one subkey or root set Partial and are skipped instead of
 * aborting. ReadOk is true when at least one Uninstall root opened.
 */
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>
/// Reads the Uninstall keys (HKLM 64/32-bit views, HKCU) and the VC++ runtime keys.
/// All exceptions are local to an item — nothing bubbles to the caller.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class SoftwareInventoryReader
{
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// The trailing backslash lets ReadVc append the lowercased arch name, e.g. CpuArch.X64 gives
    /// "...\Runtimes\x64".
    /// </summary>
    private const string VcPath = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\";

    public static SoftwareInventory Read()
    {
        var inv = new SoftwareInventory();
        try
        {
            // Counts roots whose Uninstall key opened without throwing; a missing key adds 0.
            var okRoots = 0;
            okRoots += ReadUninstall(inv, RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM64");
            okRoots += ReadUninstall(inv, RegistryHive.LocalMachine, RegistryView.Registry32, "HKLM32");
            okRoots += ReadUninstall(inv, RegistryHive.CurrentUser, RegistryView.Registry64, "HKCU");
            // Runs after all three roots, so copies seen through more than one root are merged in
            // one pass.
            inv.Uninstall = Inventory.InventoryMerge.Dedup(inv.Uninstall);

            // Six probes in total; each present key adds one entry, tagged with its view.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                foreach (var a in new[] { CpuArch.X64, CpuArch.X86, CpuArch.Arm64 })
                    ReadVc(inv, view, a);

            inv.ReadOk = okRoots > 0;
            // A root-specific ReadError set by ReadUninstall is kept over the generic partial
            // message; with no readable root it is replaced.
            if (!inv.ReadOk) inv.ReadError = "no uninstall key readable";
            else if (inv.Partial && inv.ReadError.Length == 0) inv.ReadError = "some uninstall keys unreadable";
        }
        catch (Exception ex)
        {
            // Last guard: any exception escaping the steps above marks the whole read as failed.
            inv.ReadOk = false;
            inv.ReadError = ex.GetType().Name + ": " + ex.Message;
        }
        return inv;
    }

    private static int ReadUninstall(SoftwareInventory inv, RegistryHive hive, RegistryView view, string source)
    {
        try
        {
            using var b = RegistryKey.OpenBaseKey(hive, view);
            using var key = b.OpenSubKey(UninstallPath);
            if (key == null) return 0; // absence ≠ Partial
            foreach (var name in key.GetSubKeyNames())
            {
                try
                {
                    using var sub = key.OpenSubKey(name);
                    // A subkey that cannot be opened after enumeration is skipped and marks the
                    // read as Partial.
                    if (sub == null) { inv.Partial = true; continue; }
                    inv.Uninstall.Add(new UninstallEntry
                    {
                        KeyName = name,
                        DisplayName = Str(sub, "DisplayName"),
                        DisplayVersion = Str(sub, "DisplayVersion"),
                        Publisher = Str(sub, "Publisher"),
                        SystemComponent = Int(sub, "SystemComponent") == 1,
                        Source = source,
                    });
                }
                catch (Exception ex) when (IsAccessError(ex) || ex is IOException) { inv.Partial = true; }
                catch { inv.Partial = true; }
            }
            // Returns 1 even when some subkeys failed; those are reflected only in Partial.
            return 1;
        }
        catch (Exception ex)
        {
            inv.Partial = true;
            // When several roots fail, only the last root's error name is kept.
            inv.ReadError = source + ": " + ex.GetType().Name;
            return 0;
        }
    }

    private static void ReadVc(SoftwareInventory inv, RegistryView view, CpuArch arch)
    {
        try
        {
            using var b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var key = b.OpenSubKey(VcPath + arch.ToString().ToLowerInvariant());
            if (key == null) return;
            var version = Str(key, "Version");
            // Without a Version string, the version is built from the numeric parts, e.g. 14, 38,
            // 33135, 0 gives "14.38.33135.0"; missing parts read as 0.
            if (version.Length == 0 && key.GetValue("Major") != null)
                version = $"{Int(key, "Major")}.{Int(key, "Minor")}.{Int(key, "Bld")}.{Int(key, "Rbld")}";
            inv.VcRuntimes.Add(new VcRuntimeEntry
            {
                Arch = arch,
                Installed = Int(key, "Installed") == 1,
                Version = version,
                Source = view == RegistryView.Registry32 ? "HKLM32" : "HKLM64",
            });
        }
        catch (Exception ex) when (IsAccessError(ex)) { inv.Partial = true; }
        catch { /* absent/odd — ignore */ }
    }

    private static bool IsAccessError(Exception ex)
        => ex is SecurityException || ex is UnauthorizedAccessException;

    /// <summary>
    /// Non-string or absent values give "".
    /// </summary>
    private static string Str(RegistryKey k, string n) => (k.GetValue(n) as string)?.Trim() ?? "";
    /// <summary>
    /// Accepts DWORD, QWORD or numeric string values; anything else, or unparsable text, reads as
    /// 0.
    /// </summary>
    private static long Int(RegistryKey k, string n) => k.GetValue(n) switch
    {
        int i => i,
        long l => l,
        string s => long.TryParse(s, out var v) ? v : 0,
        _ => 0,
    };
}
