/*
 * Decides whether an application is installed, and at what version, by one of several declared
 * methods: Add/Remove Programs uninstall entries, MSI upgrade codes, a Squirrel folder, a file's
 * version resource, or Appx packages. Each probe returns a ProbeAnswer: a version, NotFound, or
 * Unreadable. Exceptions are logged through Diag.Silent and mapped to Unreadable, so a failure to
 * read is never reported as absent. InnoUninstall is Arp restricted to a single key name.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Trust;

namespace SysInfoWpf.Services;

internal sealed class WindowsDeclaredDetectionProbe : IDeclaredDetectionProbe
{
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// Searched in this order, and the first match wins, so a machine-wide entry takes precedence
    /// over a per-user one.
    /// </summary>
    private static readonly (RegistryHive Hive, RegistryView View)[] Views =
    {
        (RegistryHive.LocalMachine, RegistryView.Registry64),
        (RegistryHive.LocalMachine, RegistryView.Registry32),
        (RegistryHive.CurrentUser, RegistryView.Registry64),
    };

    public ProbeAnswer Arp(string displayName, string publisher, string keyName)
    {
        // Set once any Uninstall key has opened; it separates "looked and found nothing" from
        // "could not look at all".
        var anyKey = false;
        foreach (var (hive, view) in Views)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var uninst = baseKey.OpenSubKey(UninstallPath);
                if (uninst == null) continue;
                anyKey = true;

                // When a key name is given, only that subkey is opened directly; otherwise every
                // subkey is enumerated.
                var subKeys = keyName.Length > 0 ? new[] { keyName } : uninst.GetSubKeyNames();
                foreach (var sub in subKeys)
                {
                    using var k = uninst.OpenSubKey(sub);
                    if (k == null) continue;

                    var name = k.GetValue("DisplayName") as string ?? "";
                    var pub = k.GetValue("Publisher") as string ?? "";
                    // Entries with no DisplayName are skipped before name matching runs.
                    if (name.Length == 0) continue;
                    if (!DeclaredDetection.ArpNameMatches(name, displayName)) continue;
                    // The publisher test is a case-insensitive substring match, and an empty
                    // publisher skips it.
                    if (publisher.Length > 0
                        && pub.IndexOf(publisher, StringComparison.OrdinalIgnoreCase) < 0) continue;

                    var ver = k.GetValue("DisplayVersion") as string ?? "";
                    // The version is trimmed, and a missing DisplayVersion produces
                    // ProbeAnswer.At("").
                    var answer = ProbeAnswer.At(ver.Trim());
                    // PerUser is true only when the match came from the CurrentUser view.
                    answer.PerUser = hive == RegistryHive.CurrentUser;
                    answer.Name = name;
                    return answer;
                }
            }
            catch (Exception ex)
            {
                // A failure in one view is logged and the loop moves on to the next view; anyKey
                // stays true if the key had already opened.
                Diag.Silent("DeclaredDetection.Arp", ex);
            }
        }
        // Hive unreadable on every branch is not the same as "not installed" — unknown stays unknown.
        return anyKey ? ProbeAnswer.NotFound : ProbeAnswer.Unreadable;
    }

    public ProbeAnswer InnoUninstall(string appId)
        => Arp("", "", appId + "_is1");

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiEnumRelatedProducts(
        string upgradeCode, uint reserved, uint index, StringBuilder productCode);

    [DllImport("msi.dll", CharSet = CharSet.Unicode)]
    private static extern uint MsiGetProductInfo(string product, string property, StringBuilder value, ref uint len);

    public ProbeAnswer MsiUpgradeCode(string upgradeCode)
    {
        try
        {
            string version = null;
            // Inspects at most 64 related products and stops early when MSI reports that there are
            // no more items.
            for (uint i = 0; i < 64; i++)
            {
                // Capacity of 39 fits a braced 38-character product code GUID plus the terminator.
                var code = new StringBuilder(39);
                const uint ERROR_NO_MORE_ITEMS = 259;
                var rc = MsiEnumRelatedProducts(upgradeCode, 0, i, code);
                if (rc == ERROR_NO_MORE_ITEMS) break;
                // Any other error partway through returns the best version found so far, or
                // Unreadable if there is none yet.
                if (rc != 0) return version != null ? ProbeAnswer.At(version) : ProbeAnswer.Unreadable;

                uint len = 64;
                var vb = new StringBuilder((int)len);
                // If the version lookup fails, v becomes "", which still becomes the current
                // version when nothing earlier was recorded.
                var v = MsiGetProductInfo(code.ToString(), "VersionString", vb, ref len) == 0 ? vb.ToString() : "";
                // Keeps the highest version according to CompareVersion across all related
                // products.
                if (version == null || SoftwareCenterPlanner.CompareVersion(v, version) > 0)
                    version = v;
            }
            // No related products at all gives NotFound.
            return version != null ? ProbeAnswer.At(version) : ProbeAnswer.NotFound;
        }
        catch (Exception ex)
        {
            Diag.Silent("DeclaredDetection.Msi", ex);
            return ProbeAnswer.Unreadable;
        }
    }

    public ProbeAnswer Squirrel(string folder)
    {
        try
        {
            var lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var root = Path.Combine(lad, folder);
            // Both the folder and its Update.exe must exist; otherwise the result is NotFound.
            if (!Directory.Exists(root)) return ProbeAnswer.NotFound;
            if (!System.IO.File.Exists(Path.Combine(root, "Update.exe"))) return ProbeAnswer.NotFound;

            // Highest version THIS root installed decides — never another vendor's.
            var vers = Directory.GetDirectories(root, "app-*")
                .Select(d => Path.GetFileName(d).Substring(4))
                .OrderByDescending(x => x, Comparer<string>.Create(SoftwareCenterPlanner.CompareVersion))
                .ToList();
            return ProbeAnswer.At(vers.FirstOrDefault() ?? "");
        }
        catch (Exception ex)
        {
            Diag.Silent("DeclaredDetection.Squirrel", ex);
            return ProbeAnswer.Unreadable;
        }
    }

    public ProbeAnswer File(string root, string relativePath)
    {
        try
        {
            // Maps the root token to a known folder; any unrecognised token yields null and then
            // Unreadable.
            var base_ = root switch
            {
                "programfiles" => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "programfilesx86" => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "localappdata" => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "programdata" => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                _ => null,
            };
            if (base_ == null) return ProbeAnswer.Unreadable;
            var full = Path.GetFullPath(Path.Combine(base_, relativePath));
            // GetFullPath resolves ".." first. The trailing backslash stops a sibling folder such
            // as "C:\Program Files Extra" from passing as inside "C:\Program Files".
            if (!full.StartsWith(base_.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                // path escape — an asserted path with .. must not read outside the root
                return ProbeAnswer.Unreadable;
            if (!System.IO.File.Exists(full)) return ProbeAnswer.NotFound;
            var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(full);
            // Prefers ProductVersion, then FileVersion, then "".
            return ProbeAnswer.At(vi.ProductVersion ?? vi.FileVersion ?? "");
        }
        catch (Exception ex)
        {
            Diag.Silent("DeclaredDetection.File", ex);
            return ProbeAnswer.Unreadable;
        }
    }

    public ProbeAnswer Appx(string packageName)
    {
        Windows.Management.Deployment.PackageManager pm;
        try
        {
            // If PackageManager cannot be created, the result is Unreadable rather than NotFound.
            pm = new Windows.Management.Deployment.PackageManager();
        }
        catch (Exception ex)
        {
            Diag.Silent("DeclaredDetection.Appx", ex);
            return ProbeAnswer.Unreadable;
        }
        var packages = new List<(string, string)>();
        // When elevated, the all-users query is tried first; if it fails, the code falls back to
        // the current-user query, where an empty user id means the current user.
        if (ElevationService.IsElevated
            && Sta(() => pm.FindPackages(), packageName, out packages))
            return DeclaredDetection.PickAppx(packages, packageName);

        return Sta(() => pm.FindPackagesForUser(string.Empty), packageName, out packages)
            ? DeclaredDetection.PickAppx(packages, packageName)
            : ProbeAnswer.Unreadable;
    }

    private bool Sta(Func<IEnumerable<Windows.ApplicationModel.Package>> find, string packageName,
        out List<(string id, string version)> list)
    {
        list = new List<(string, string)>();
        try
        {
            var result = find();
            foreach (var p in result)
            {
                try
                {
                    var id = p.Id;
                    if (!string.Equals(id.Name, packageName, StringComparison.OrdinalIgnoreCase)) continue;
                    var v = id.Version;
                    list.Add((id.Name, $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}"));
                }
                catch (Exception ex) { Diag.Silent("DeclaredDetection.Appx.pkg", ex); }
            }
            // Returns true even when the list is empty; PickAppx then decides what that means.
            return true;
        }
        catch (Exception ex)
        {
            Diag.Silent("DeclaredDetection.Appx", ex);
            return false;
        }
    }
}
