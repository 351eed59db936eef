using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SysInfoWpf.Services;
using SysInfoWpf.Services.SoftwareCenter;

namespace SysInfoWpf.Views;

// What the New-PC wizard (NewPcSetupPanel) reads from the hub: its catalog items are keyed by
// winget id, the key the wizard's tasks carry ("wingetId").
internal sealed partial class InstallHubWindow : Window
{
    /// <summary>The wizard's key of a hub item: its approved winget id (direct version's id next),
    /// else the catalog id.</summary>
    private static string NewPcKey(AppItem a) =>
        a.Catalog?.ApprovedWinget?.WingetId is { Length: > 0 } w ? w
        : a.Catalog?.DirectVersion?.WingetId is { Length: > 0 } d ? d
        : a.Package?.WingetId is { Length: > 0 } p ? p
        : a.Id ?? "";

    /// <summary>The catalog item for a wizard key (winget id or catalog id); null when the catalog
    /// has none.</summary>
    private AppItem? HubItem(string? id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        return _apps.FirstOrDefault(a => a.Catalog != null && string.Equals(NewPcKey(a), id, StringComparison.OrdinalIgnoreCase))
            ?? _apps.FirstOrDefault(a => a.Catalog != null && string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The catalog is still loading (the wizard waits before judging "not in catalog").</summary>
    internal bool NewPcLoading => _loading;

    /// <summary>The hub is stopping its work or closing.</summary>
    internal bool Cancelled => _stopAsked || _forceClose;

    /// <summary>What the wizard shows and decides on for one package; null when not in the catalog.</summary>
    internal NewPcAppInfo? NewPcApp(string id)
    {
        var a = HubItem(id);
        if (a?.Catalog is not { } c) return null;
        var (blockVi, blockEn) = BlockReason(a) is null ? ("", "") : LanguageManager.Both(() => BlockReason(a) ?? "");
        return new NewPcAppInfo(
            NewPcKey(a),
            c.NameVi.Length > 0 ? c.NameVi : c.Name,
            c.Name,
            a.Installed,
            c.ApprovedVersion,
            a.IsInstalled,
            a.HasUpdate,
            a.CanInstall && !a.Paused,
            _hasWinget,
            a.Direct,
            c.Interactive,
            InFlight(a),
            a.Publisher,
            a.Hold,
            a.HwMismatch ? c.HwVendor : null,
            a.Paused,
            blockVi,
            blockEn,
            c.NextVersion != null,
            a.Package?.DescriptionVi ?? "",
            a.Package?.DescriptionEn ?? "");
    }

    /// <summary>Detail lines of a package for the wizard's cart; null when not in the catalog.</summary>
    internal NewPcAppDetail? NewPcDetail(string id)
    {
        var a = HubItem(id);
        if (a?.Catalog is not { } c) return null;
        var (srcVi, srcEn) = a.Direct ? ("Tải trực tiếp từ nhà phát hành (đã kiểm chữ ký)", "Direct download from the publisher (signature checked)")
            : c.Store ? ("Microsoft Store", "Microsoft Store")
            : ("winget (kho của Microsoft)", "winget (Microsoft's repository)");
        var arch = c.DirectVersion?.ArchRaw is { Length: > 0 } ar ? ar : c.ApprovedArchitecture;
        return new NewPcAppDetail(
            a.Publisher,
            a.Category,
            L(a.Package?.DescriptionVi ?? "", a.Package?.DescriptionEn ?? ""),
            srcVi, srcEn,
            (a.Package?.License ?? LicenseLabel.Unknown).ToString(),
            c.ApprovedVersion,
            arch,
            NewPcKey(a),
            (a.Site ?? "").Length > 0);
    }
}
