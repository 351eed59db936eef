using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SysInfoWpf.Services.SoftwareCenter;

namespace SysInfoWpf.Services.Phien5;

/// <summary>Rules behind the install hub's app list: exit-code classes, winget outcome, catalog
/// package of a card, product families of registry names, chunked card loading.</summary>
internal static class HubListLogic
{
    /// <summary>Cancel exits: our own stop (1223 ERROR_CANCELLED and its HRESULT), MSI user
    /// cancel 1602, winget "install cancelled".</summary>
    public static bool IsCancelExit(int? code) => code is 1223 or 1602
        or unchecked((int)0x800704C7)
        or unchecked((int)0x8A15010C);

    /// <summary>Success that needs a restart: 3010, 1641, winget reboot-required-to-finish and
    /// "will restart to finish".</summary>
    public static bool IsRebootExit(int code) => code is 3010 or 1641
        or WingetLogic.ErrRebootRequired
        or unchecked((int)0x8A15010B);

    /// <summary>How the hub counts one winget run. <paramref name="seen"/> = the machine shows the
    /// app afterwards; it turns any non-cancel run into Done. A clean exit that is not seen is
    /// Unverified; anything else fails.</summary>
    public static WingetOutcome ClassifyWinget(bool timedOut, int exitCode, bool seen)
    {
        if (!timedOut && IsCancelExit(exitCode)) return WingetOutcome.Failed;
        if (seen) return WingetOutcome.Done;
        bool cleanExit = !timedOut && (exitCode == 0 || IsRebootExit(exitCode) || HubWorkLogic.AlreadyPresentExit(exitCode));
        return cleanExit ? WingetOutcome.Unverified : WingetOutcome.Failed;
    }

    /// <summary>The catalog package behind a card: its direct or winget package, else the package
    /// whose winget id is the card's id.</summary>
    public static SoftwarePackage? PackageFor(CatalogApp? a, SoftwareCatalog? catalog)
    {
        if (a == null) return null;
        if (a.DirectPackage != null) return a.DirectPackage;
        if (a.ApprovedWingetPackage != null) return a.ApprovedWingetPackage;
        if (catalog == null || string.IsNullOrEmpty(a.Id)) return null;
        return catalog.Packages.FirstOrDefault(p =>
            string.Equals(p.WingetId, a.Id, StringComparison.OrdinalIgnoreCase)
            || p.Versions.Any(v => string.Equals(v.WingetId, a.Id, StringComparison.OrdinalIgnoreCase)));
    }

    private static readonly Regex Noise = new(
        @"\([^)]*\)|\bv?\d+(\.\d+)+\b|\b(x64|x86|64-bit|32-bit|arm64|en-us|setup|version)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static string[] Words(string? name) =>
        Regex.Split(Noise.Replace(name ?? "", " ").ToLowerInvariant(), @"[^\p{L}\p{Nd}]+")
            .Where(w => w.Length > 0).ToArray();

    /// <summary>Two registry names of the same product line, ignoring version, architecture and
    /// bracketed notes: the shorter word list (two words at least, or one word of 4+ letters) starts
    /// the longer one. "Mozilla Firefox (x64 en-US)" ~ "Mozilla Firefox 128.0 ESR".</summary>
    public static bool SameProductFamily(string? a, string? b)
    {
        var x = Words(a); var y = Words(b);
        if (x.Length == 0 || y.Length == 0) return false;
        var (s, l) = x.Length <= y.Length ? (x, y) : (y, x);
        if (s.Length == 1 && s[0].Length < 4) return false;
        return s.SequenceEqual(l.Take(s.Length));
    }

    /// <summary>A per-user install: registered under HKCU, or installed inside the user's profile.</summary>
    public static bool IsPerUserInstall(bool currentUserHive, string? installLocation, string? home)
    {
        if (currentUserHive) return true;
        if (string.IsNullOrWhiteSpace(installLocation) || string.IsNullOrWhiteSpace(home)) return false;
        string loc = installLocation.Trim().Trim('"').TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        string h = home.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        return loc.StartsWith(h, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Load the next chunk of cards when some are left and the view is within one
    /// viewport of the end.</summary>
    public static bool NeedMore(int shown, int total, double offset, double viewport, double extent) =>
        shown < total && offset + viewport >= extent - Math.Max(viewport, 200);

    public static int NextChunkEnd(int shown, int total, int chunk) =>
        Math.Min(total, shown + Math.Max(1, chunk));
    /// <summary>Why an available update is held back instead of offered.</summary>
    public enum UpdateHold { None, PerUserCopy, MachineCopy, OtherProduct }

    /// <summary>Holds an update when the copy found is another product than the card's, or when it
    /// was installed for one user while the approved installer is machine-wide (or the reverse):
    /// updating would add a second copy instead of updating this one.</summary>
    public static UpdateHold HoldUpdate(bool perUser, InstallerType? scopeType, string? scopeKey,
        string? matchedName, string?[] names)
    {
        if (!string.IsNullOrWhiteSpace(matchedName) && !names.Any(n => SameProductFamily(n, matchedName)))
            return UpdateHold.OtherProduct;
        if (scopeType is InstallerType.MsStore) return UpdateHold.None;
        if (perUser && string.Equals(scopeKey, "machine", StringComparison.OrdinalIgnoreCase)) return UpdateHold.PerUserCopy;
        if (!perUser && string.Equals(scopeKey, "user", StringComparison.OrdinalIgnoreCase)) return UpdateHold.MachineCopy;
        return UpdateHold.None;
    }

    /// <summary>Short tag shown on the card for a held update (vi, en).</summary>
    public static (string Vi, string En) UpdateHoldText(UpdateHold h) => h switch
    {
        UpdateHold.PerUserCopy => ("Giữ bản cài riêng cho người dùng", "Per-user copy kept"),
        UpdateHold.MachineCopy => ("Giữ bản cài cho cả máy", "Machine-wide copy kept"),
        UpdateHold.OtherProduct => ("Bản trên máy là sản phẩm khác", "Installed copy is another product"),
        _ => ("", ""),
    };

    /// <summary>Why an installed app was left at its version (vi, en); plain "already installed" when not held.</summary>
    public static (string Vi, string En) HoldReason(UpdateHold? h) => h switch
    {
        UpdateHold.PerUserCopy => ("đã có — bản cài riêng cho người dùng, không cập nhật để tránh cài thêm bản cho cả máy",
                                   "present — a per-user copy; not updated to avoid adding a machine-wide copy"),
        UpdateHold.MachineCopy => ("đã có — bản cài cho cả máy, không cập nhật để tránh cài thêm bản riêng cho người dùng",
                                   "present — a machine-wide copy; not updated to avoid adding a per-user copy"),
        UpdateHold.OtherProduct => ("đã có một sản phẩm cùng tên nhưng khác dòng — giữ nguyên",
                                    "a product with a similar name but another line is installed — left as is"),
        _ => ("đã có trên máy", "already on this PC"),
    };
}

