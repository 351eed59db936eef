using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services.SoftwareCenter.Trust;

/// <summary>
/// The answer of one probe.
/// </summary>
public sealed class ProbeAnswer
{
    public bool Found;
    /// <summary>False = "I could not read it". Never collapsed into "I read it and there is nothing".</summary>
    public bool ReadOk = true;
    public string Version = "";
    public string Name = "";
    public bool PerUser;

    /// <summary>
    /// NotFound keeps ReadOk true: the source was read and held nothing. Unreadable means the read
    /// itself failed.
    /// </summary>
    public static ProbeAnswer NotFound => new() { Found = false };
    public static ProbeAnswer Unreadable => new() { ReadOk = false };
    public static ProbeAnswer At(string version) => new() { Found = true, Version = version ?? "" };
}

/// <summary>
/// The ways to ask "is it installed" that the catalog is allowed to name.
/// </summary>
public interface IDeclaredDetectionProbe
{
    /// <summary>
    /// Uninstall-list match on DisplayName, gated by publisher.
    /// </summary>
    ProbeAnswer Arp(string displayName, string publisher, string keyName);

    /// <summary>
    /// Installed product registered under this MSI UpgradeCode.
    /// </summary>
    ProbeAnswer MsiUpgradeCode(string upgradeCode);

    /// <summary>Inno Setup uninstall key {AppID}_is1.</summary>
    ProbeAnswer InnoUninstall(string appId);

    /// <summary>%LOCALAPPDATA%\&lt;Folder&gt;\current — per-user, catches an app that registered nothing at all.</summary>
    ProbeAnswer Squirrel(string folder);

    /// <summary>Product file under <paramref name="root"/> (ProgramFiles | ProgramFilesX86 | LocalAppData).</summary>
    ProbeAnswer File(string root, string relativePath);

    /// <summary>
    /// Registered Appx of <paramref name="packageName"/> for the running user.
    /// Default: "can't read" — an implementation that does not support it gets
    /// an honest absence instead of a false "already installed".
    /// </summary>
    public ProbeAnswer Appx(string packageName) => ProbeAnswer.Unreadable;
}

public static class DeclaredDetection
{
    /// <summary>
    /// True when the registry name starts with the wanted name and the match
    /// ends at a token boundary. Comparison is case-insensitive; an empty
    /// wanted name matches anything.
    /// </summary>
    public static bool ArpNameMatches(string registryName, string wanted)
    {
        var name = (registryName ?? "").Trim();
        var w = (wanted ?? "").Trim();
        if (w.Length == 0) return true;
        if (!name.StartsWith(w, StringComparison.OrdinalIgnoreCase)) return false;
        // "Foo" names "Foo 2" but not "Foobar": the rest has to start a new token.
        return name.Length == w.Length
               || !char.IsLetterOrDigit(name[w.Length])       // next char starts a new token
               || !char.IsLetterOrDigit(w[^1]);               // wanted itself ends on a separator
    }

    /// <summary>
    /// Exact (case-insensitive) package name match; the highest version wins.
    /// A null list means the source could not be read.
    /// </summary>
    public static ProbeAnswer PickAppx(IEnumerable<(string Name, string Version)> packages, string packageName)
    {
        // A null list means the source could not be read, so it maps to Unreadable rather than
        // NotFound.
        if (packages == null) return ProbeAnswer.Unreadable;
        string best = null;
        foreach (var (name, version) in packages)
        {
            if (!string.Equals((name ?? "").Trim(), (packageName ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) continue;
            // On equal versions the first package seen is kept.
            if (best != null && SoftwareCenterPlanner.CompareVersion(version ?? "", best) <= 0) continue;
            best = version ?? "";
        }
        return best != null ? ProbeAnswer.At(best) : ProbeAnswer.NotFound;
    }

    /// <summary>
    /// File and any unlisted type share rank 5. OrderBy is stable, so signals of equal rank keep
    /// their catalog order.
    /// </summary>
    private static int Rank(DetectionType t) => t switch
    {
        DetectionType.Arp => 0, DetectionType.Unins => 1, DetectionType.MsiUpgradeCode => 2,
        DetectionType.Appx => 3, DetectionType.Squirrel => 4, _ => 5
    };

    /// <summary>
    /// Signals are tried in rank order: uninstall entry, Inno uninstall key,
    /// MSI upgrade code, Appx, Squirrel, then files. The first hit decides.
    /// Any unreadable source downgrades NotInstalled to Unknown.
    /// </summary>
    public static SoftwareDetectResult Evaluate(
        IReadOnlyList<DetectionSignal> signals, string catalogVersion, IDeclaredDetectionProbe probe)
    {
        var result = new SoftwareDetectResult();
        // With nothing to check, the result keeps its default state and only the tech line is set.
        if (signals == null || signals.Count == 0 || probe == null)
        {
            result.TechLine = "no declared detection";
            return result;
        }
        var unknown = false;
        foreach (var sig in signals.OrderBy(s => Rank(s.Type)))
        {
            ProbeAnswer a;
            try
            {
                // A null answer and a throwing probe both count as unreadable.
                a = sig.Type switch
                {
                    DetectionType.Arp => probe.Arp(sig.DisplayName, sig.Publisher, sig.Key),
                    DetectionType.Unins => probe.InnoUninstall(sig.AppId),
                    DetectionType.MsiUpgradeCode => probe.MsiUpgradeCode(sig.UpgradeCode),
                    DetectionType.Squirrel => probe.Squirrel(sig.Folder),
                    DetectionType.Appx => probe.Appx(sig.PackageName),
                    _ => probe.File(sig.Root, sig.Path)
                } ?? ProbeAnswer.Unreadable;
            }
            catch (Exception) { a = ProbeAnswer.Unreadable; }

            // An unreadable source does not stop the search, because a later signal may still find
            // the app.
            if (!a.ReadOk) { unknown = true; continue; }
            if (!a.Found) continue;

            result.MatchedBy = "declared:" + sig.Type;
            result.InstalledVersion = a.Version;
            result.MatchedName = a.Name ?? "";
            // Squirrel and LocalAppData files are per-user by where they live, whatever the probe
            // reports.
            result.PerUser = a.PerUser || sig.Type == DetectionType.Squirrel
                             || (sig.Type == DetectionType.File && string.Equals(sig.Root, "localappdata", StringComparison.OrdinalIgnoreCase));

            // Below the declared minimum version the app needs an update,
            // whatever the catalog version says.
            if (sig.MinVersion.Length > 0 && a.Version.Length > 0
                && SoftwareCenterPlanner.CompareVersion(a.Version, sig.MinVersion) < 0)
                result.State = SoftwareInstallState.UpdateAvailable;
            else
                // No version read, or no catalog version: nothing to compare against.
                result.State = a.Version.Length == 0 || string.IsNullOrEmpty(catalogVersion)
                    ? SoftwareInstallState.Installed
                    : SoftwareCenterPlanner.CompareVersion(a.Version, catalogVersion) switch
                    {
                        < 0 => SoftwareInstallState.UpdateAvailable,
                        > 0 => SoftwareInstallState.Newer,
                        _ => SoftwareInstallState.Installed
                    };
            // The first signal that finds the app decides. Later signals are not consulted.
            return result;
        }

        // Unreadable sources only matter when nothing was found. In that case the answer is
        // Unknown rather than NotInstalled.
        result.State = unknown ? SoftwareInstallState.Unknown : SoftwareInstallState.NotInstalled;
        result.TechLine = unknown ? "declared: some sources unreadable" : "declared: not found";
        return result;
    }
}
