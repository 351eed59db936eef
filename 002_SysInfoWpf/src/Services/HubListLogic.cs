using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SysInfoWpf.Services.SoftwareCenter;

namespace SysInfoWpf.Services;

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

    // ── Conflicts between the app list and the hosted Office page ─────────────────────────────

    /// <summary>One function per rule: the Office side is locked while app work runs
    /// (<paramref name="forOffice"/> true), app installs are locked while Office work runs.</summary>
    public static HubConflict Conflict(bool forOffice, bool appsBusy, bool officeBusy) =>
        forOffice ? (appsBusy ? HubConflict.AppsBusy : HubConflict.None)
                  : (officeBusy ? HubConflict.OfficeBusy : HubConflict.None);

    /// <summary>Why a catalog card can't be installed: no live catalog or an expired one, no approved
    /// version (official website only), or neither a direct package nor winget.</summary>
    public static HubBlock Block(bool remote, bool approved, bool expired, bool direct, bool hasWinget)
    {
        if (!remote || expired) return HubBlock.Expired;
        if (!approved) return HubBlock.OfficialOnly;
        if (!direct && !hasWinget) return HubBlock.NeedsWinget;
        return HubBlock.None;
    }

    /// <summary>Filter by licence label; an empty filter lets everything through.</summary>
    public static bool LicenseMatch(LicenseLabel label, ICollection<LicenseLabel>? filter) =>
        filter is null || filter.Count == 0 || filter.Contains(label);

    /// <summary>Status line of the catalog (revision, issue time, age, source) for the status bar tooltip.</summary>
    public static string CatalogLine(long revision, long issuedAt, long now, string? source, bool english)
    {
        var parts = new List<string>();
        parts.Add((english ? "Catalog rev " : "Danh mục bản ") + revision);
        if (issuedAt > 0)
        {
            var at = DateTimeOffset.FromUnixTimeSeconds(issuedAt).ToLocalTime();
            parts.Add((english ? "issued " : "phát hành ") + at.ToString("yyyy-MM-dd HH:mm"));
            var age = TimeSpan.FromSeconds(Math.Max(0, now - issuedAt));
            parts.Add(age.TotalHours < 1
                ? (english ? $"{(int)age.TotalMinutes} min ago" : $"{(int)age.TotalMinutes} phút trước")
                : age.TotalDays < 1
                    ? (english ? $"{(int)age.TotalHours} h ago" : $"{(int)age.TotalHours} giờ trước")
                    : (english ? $"{(int)age.TotalDays} d ago" : $"{(int)age.TotalDays} ngày trước"));
        }
        if (!string.IsNullOrWhiteSpace(source)) parts.Add((english ? "source: " : "nguồn: ") + source);
        return string.Join(" · ", parts);
    }

    // ── Elevation ─────────────────────────────────────────────────────────────────────────────

    private static bool IsUserScope(string? scope) => string.Equals(scope, "user", StringComparison.OrdinalIgnoreCase);
    private static bool IsMachineScope(string? scope) => string.Equals(scope, "machine", StringComparison.OrdinalIgnoreCase);

    /// <summary>How many picks install for the whole machine (each asks UAC when not elevated):
    /// not a Store app and not a per-user scope.</summary>
    public static int MachineWideCount(IEnumerable<(InstallerType? t, string sc, bool store)> keys) =>
        (keys ?? Enumerable.Empty<(InstallerType?, string, bool)>())
            .Count(k => !k.store && k.t is not InstallerType.MsStore && !IsUserScope(k.sc));

    /// <summary>The "reopen as administrator" note: not elevated and more than one UAC prompt ahead.</summary>
    public static bool ShowNotElevatedBatchWarn(bool admin, int machineWide) => !admin && machineWide >= 2;

    /// <summary>Note text for <paramref name="n"/> machine-wide installs without admin rights (vi, en).</summary>
    public static (string Vi, string En) NotElevatedBatchText(int n) =>
        ($"{n} ứng dụng cài cho cả máy: Windows sẽ hỏi quyền quản trị (UAC) cho từng ứng dụng. Mở lại EVVOVO bằng quyền quản trị để chỉ hỏi một lần.",
         $"{n} apps install for the whole PC: Windows will ask for administrator rights (UAC) for each one. Reopen EVVOVO as administrator to be asked only once.");

    /// <summary>A machine-wide MSI run without admin rights: Windows asks UAC, which may sit behind the window.</summary>
    public static bool NeedsAdminWarn(bool elevated, bool msi, string? scope) => !elevated && msi && !IsUserScope(scope);

    public static readonly (string Vi, string En) AdminWarnTitle =
        ("Windows có thể đang hỏi quyền quản trị", "Windows may be asking for administrator rights");

    public static readonly (string Vi, string En) AdminWarnBody =
        ("Trình cài cần quyền quản trị. Nếu không thấy hộp UAC, tìm nó trên thanh tác vụ rồi bấm Có.",
         "The installer needs administrator rights. If you don't see the UAC prompt, find it on the taskbar and click Yes.");

    /// <summary>An unverified install of a machine-wide app while not elevated: the check may not see it.</summary>
    public static bool UnverifiedNeedsAdmin(bool elevated, string? scope) => !elevated && IsMachineScope(scope);

    /// <summary>The "not verified" result text; without admin rights for a machine-wide app it says why.</summary>
    public static (string Vi, string En) UnverifiedMessage(bool elevated, string? scope, (string Vi, string En) normal)
    {
        if (UnverifiedNeedsAdmin(elevated, scope))
            return ("Đã chạy trình cài nhưng chưa xác minh được: ứng dụng cài cho cả máy và EVVOVO không chạy bằng quyền quản trị. Bấm \"Thử kiểm tra lại\" sau ít phút.",
                    "The installer ran but the install could not be verified: the app installs for the whole PC and EVVOVO is not running as administrator. Press \"Check again\" in a few minutes.");
        if (!string.IsNullOrEmpty(normal.Vi) || !string.IsNullOrEmpty(normal.En)) return normal;
        return ("Đã chạy trình cài nhưng chưa thấy ứng dụng trên máy", "The installer ran but the app was not found on this PC yet");
    }

    // ── Stalled progress: the installer may be showing a dialog ──────────────────────────────

    /// <summary>Seconds of unchanged progress before the "check for an installer window" hint.</summary>
    public const int DialogHintSeconds = 45;

    public static bool ShowDialogHint(TimeSpan still, bool autoOk) => autoOk && still >= TimeSpan.FromSeconds(DialogHintSeconds);

    public static readonly (string Vi, string En) DialogHintTitle =
        ("Trình cài có thể đang chờ bạn", "The installer may be waiting for you");

    public static (string Vi, string En) DialogHintBody(bool elevated) => elevated
        ? ("Tiến độ đứng yên một lúc. Kiểm tra thanh tác vụ: trình cài có thể đang mở một hộp thoại cần bấm.",
           "Progress has not moved for a while. Check the taskbar: the installer may have opened a dialog that needs a click.")
        : ("Tiến độ đứng yên một lúc. Kiểm tra thanh tác vụ: trình cài có thể đang mở một hộp thoại hoặc hộp hỏi quyền quản trị (UAC).",
           "Progress has not moved for a while. Check the taskbar: the installer may have opened a dialog or an administrator (UAC) prompt.");

    // ── Exit codes and verification ──────────────────────────────────────────────────────────

    /// <summary>Exit codes a forced winget retry can't change: reboot needed, another install
    /// running (1618), blocked by policy (1625) or unsupported platform (1633).</summary>
    public static bool NoForceRetry(int code) => IsRebootExit(code) || code is 1618 or 1625 or 1633;

    /// <summary>The installer refused because the same product is already there (fatal error 1603 or
    /// one of the "already present" codes).</summary>
    public static bool IsInstallerRefusal(int code) => code == 1603 || HubWorkLogic.AlreadyPresentExit(code);

    /// <summary>A refusal counts as done when the app, or the same product, is on the PC after all.</summary>
    public static bool RefusedButPresent(int code, bool seen, bool sameProduct) => IsInstallerRefusal(code) && (seen || sameProduct);

    public static readonly (string Vi, string En) SameProductPresentText =
        ("Máy đã có phần mềm này (trình cài báo đã có bản khác)", "This software is already on the PC (the installer reported another copy)");

    /// <summary>The exit code shown for a direct install: the installer's own, else the cancel code
    /// for a cancel or a declined UAC prompt.</summary>
    public static int? DirectExitCode(int? exit, SoftwareInstallError? error) => exit ?? error switch
    {
        SoftwareInstallError.UserCancelled => 1602,
        SoftwareInstallError.UacDeclined => 1223,
        _ => null,
    };

    /// <summary>An MSI stopped while installing may still be finishing inside Windows Installer.</summary>
    public static bool NeedsVerifyAfterKill(bool msi, bool installing, SoftwareInstallError error) =>
        msi && installing && error is SoftwareInstallError.UserCancelled or SoftwareInstallError.InstallerTimedOut;

    /// <summary>Installer kinds whose setup hands off to a child process and exits early.</summary>
    private static bool Detaches(InstallerKind k) =>
        k is InstallerKind.Burn or InstallerKind.Squirrel or InstallerKind.ClickOnce or InstallerKind.InstallShieldScript;

    /// <summary>Checks (2 s apart) after a direct install before it counts as not seen.</summary>
    public static int DetachedVerifyTries(InstallerKind k) => Detaches(k) ? 6 : 2;

    /// <summary>Late checks (5 s apart) after winget exits 0 without the app seen: at most 15 seconds.</summary>
    public static int WingetLateVerifyTries(InstallerKind k, int exitCode) => exitCode != 0 ? 0 : Detaches(k) ? 3 : 1;

    /// <summary>Seen after install: the catalog's detection rule first; the name/publisher search
    /// (<paramref name="byName"/>) only when the rule did not find it and is not an exact MSI rule.</summary>
    public static bool SeenAfterInstall(SoftwareDetectResult? byRule, DetectRule? rule, Func<bool> byName)
    {
        if (byRule != null && byRule.State is not (SoftwareInstallState.Unknown or SoftwareInstallState.NotInstalled)) return true;
        if (byRule != null && byRule.State == SoftwareInstallState.NotInstalled && rule != null && rule.MsiProductCode.Length > 0) return false;
        try { return byName?.Invoke() ?? false; }
        catch (Exception ex) { Diag.Silent("HubListLogic.SeenAfterInstall", ex); return false; }
    }

    /// <summary>An install that exited 0 but isn't seen yet while its process tree still runs:
    /// wait for it in the background instead of failing it. Never for removals.</summary>
    public static bool EnterBackgroundWait(bool removal, int? exitCode, bool seen, int alive) =>
        !removal && exitCode == 0 && !seen && alive > 0;

    public static readonly (string vi, string en) BackgroundShort = ("Đang cài nền", "Installing in background");

    public static readonly (string Vi, string En) BackgroundText =
        ("Trình cài đã thoát nhưng vẫn còn tiến trình cài chạy nền — EVVOVO sẽ kiểm tra lại khi chúng xong.",
         "The installer exited but setup processes are still running in the background — EVVOVO checks again when they finish.");

    // ── Plan size ─────────────────────────────────────────────────────────────────────────────

    /// <summary>Download size of a card's package (direct first, then winget); 0 when not given.</summary>
    public static long PlanSize(CatalogApp? c) => Math.Max(0, c?.DirectVersion?.Size ?? c?.ApprovedWinget?.Size ?? 0);

    /// <summary>Sum of the known sizes and how many packages give none.</summary>
    public static (long bytes, int unknown) DownloadTotal(IEnumerable<long> sizes)
    {
        long total = 0; int unknown = 0;
        foreach (var s in sizes ?? Enumerable.Empty<long>())
            if (s > 0) total += s; else unknown++;
        return (total, unknown);
    }

    /// <summary>The plan's download total; null (size card hidden) when no package gives a size.</summary>
    public static string? DownloadTotalText(long bytes, int unknown)
    {
        if (bytes <= 0) return null;
        var en = LanguageManager.IsEnglish;
        string size = bytes >= 1L << 30 ? $"{bytes / (double)(1L << 30):0.0} GB"
            : bytes >= 1L << 20 ? $"{bytes / (double)(1L << 20):0} MB" : $"{Math.Max(1, bytes / 1024)} KB";
        if (unknown <= 0) return "~" + size;
        return "~" + size + (en ? $" + {unknown} of unknown size" : $" + {unknown} gói chưa rõ dung lượng");
    }

    // ── Layout ────────────────────────────────────────────────────────────────────────────────

    /// <summary>The dock floats over the cards when the width left beside it is under this.</summary>
    public const double DockOverlayBelow = 560;

    public static bool DockOverlay(double spare) => spare < DockOverlayBelow;

    // ── Queue ─────────────────────────────────────────────────────────────────────────────────

    /// <summary>Runs the queue one item at a time until it is empty; an item that throws is reported
    /// to <paramref name="onError"/> and the queue goes on. <paramref name="onDone"/> runs once the
    /// queue is drained.</summary>
    public static async System.Threading.Tasks.Task DrainAsync<T>(Queue<T> queue, Func<T, System.Threading.Tasks.Task> run,
        Action<T, Exception> onError, Action? onDone = null)
    {
        try
        {
            while (queue.Count > 0)
            {
                var item = queue.Dequeue();
                try { await run(item); }
                catch (Exception ex) { onError?.Invoke(item, ex); }
            }
        }
        finally { onDone?.Invoke(); }
    }
}
