/*
 * Holds a process-wide cache of Store package scope info keyed by package full name, and turns
 * that info into the localized text shown for rows, removal previews, source filters and run
 * summaries. ScanScript is a PowerShell one-liner whose compressed JSON output carries the fields
 * each scope entry is read from; Put stores an entry, Get finds it again by full name, and Clear
 * drops every entry. Put and Get never remove anything, so an entry stays until Clear runs. Each
 * text helper only formats its input and executes nothing.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services.Bloat;

/// <summary>
/// Account/provisioning scope of Store packages: the scan script, a lookup by full name,
/// and the text shown for rows, previews and run summaries.
/// </summary>
public static class BloatScopePlan
{
    /// <summary>
    /// The ignore-case comparer lets a lookup with different casing hit the same entry, and the
    /// concurrent dictionary lets Put and Get run on different threads without a lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, AppxScopeInfo> ByFullName =
        new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The all-users count is only queried when the current identity is in the Administrator role,
    /// so without Admin every row gets AllUsersCount -1. ProvisionKnown is true only when the
    /// provisioned list is non-empty, so a failed query and an empty list both read as unknown.
    /// Current-user rows skip non-removable, framework and System-signed packages. A
    /// provisioned-only row is added for each provisioned DisplayName this account lacks; its count
    /// sums installed users across every version with that name, and its location is the parent of
    /// the expanded provisioned path.
    /// </summary>
    public const string ScanScript =
        "$ErrorActionPreference='SilentlyContinue'; [Console]::OutputEncoding=[Text.Encoding]::UTF8; " +
        "$prov=@(); try { $prov=@(Get-AppxProvisionedPackage -Online -ErrorAction Stop) } catch { }; " +
        "$known = $prov.Count -gt 0; " +
        "$adm = ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator); " +
        "$all=@{}; $allN=@{}; $allKnown=$false; " +
        "if ($adm) { try { foreach ($q in @(Get-AppxPackage -AllUsers -ErrorAction Stop)) { $c=@($q.PackageUserInformation | Where-Object { \"$($_.InstallState)\" -eq 'Installed' }).Count; $all[$q.PackageFullName]=$c; $allN[$q.Name]=[int]$allN[$q.Name]+$c }; $allKnown=$true } catch { } }; " +
        "$cur=@(Get-AppxPackage); $mine=@{}; foreach ($q in $cur) { $mine[$q.Name]=1 }; " +
        "$rows=@($cur | Where-Object { $_.NonRemovable -eq $false -and $_.IsFramework -eq $false -and \"$($_.SignatureKind)\" -ne 'System' } | ForEach-Object { $n=$_.Name; $f=$_.PackageFullName; $pn=@($prov | Where-Object { $_.DisplayName -eq $n } | ForEach-Object { $_.PackageName }); " +
        "[pscustomobject]@{ Name=$n; PackageFullName=$f; PackageFamilyName=$_.PackageFamilyName; Version=\"$($_.Version)\"; Publisher=$_.Publisher; InstallLocation=$_.InstallLocation; " +
        "Provisioned=($pn.Count -gt 0); ProvisionKnown=$known; ProvNames=($pn -join '|'); ProvisionedOnly=$false; AllUsersCount=$(if ($allKnown -and $all.ContainsKey($f)) { [int]$all[$f] } else { -1 }) } }); " +
        // provisioned-only: a package prepared for new accounts but not installed for this account.
        "$rows += @($prov | Where-Object { $_.DisplayName -and -not $mine.ContainsKey($_.DisplayName) } | ForEach-Object { " +
        "$loc=''; try { $loc=Split-Path -Parent ([Environment]::ExpandEnvironmentVariables(\"$($_.InstallLocation)\")) } catch { }; " +
        "[pscustomobject]@{ Name=$_.DisplayName; PackageFullName=$_.PackageName; PackageFamilyName=''; Version=\"$($_.Version)\"; Publisher=''; InstallLocation=$loc; " +
        "Provisioned=$true; ProvisionKnown=$true; ProvNames=$_.PackageName; ProvisionedOnly=$true; AllUsersCount=$(if ($allKnown) { [int]$allN[$_.DisplayName] } else { -1 }) } }); " +
        "$rows | ConvertTo-Json -Compress";

    /// <summary>
    /// The language is checked on every call, so text follows whatever language is active when it
    /// is built.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    public static void Clear()
    {
        ByFullName.Clear();
    }

    public static void Put(AppxScopeInfo info)
    {
        // A null entry or a blank full name is ignored; a full name differing only in case
        // overwrites the earlier entry.
        if (!string.IsNullOrWhiteSpace(info?.FullName)) ByFullName[info.FullName] = info;
    }

    public static AppxScopeInfo? Get(string fullName)
    {
        // A blank name returns null without touching the cache.
        return !string.IsNullOrWhiteSpace(fullName) &&
               ByFullName.TryGetValue(fullName, out var i) ? i : null;
    }

    /// <summary>The '|'-separated provisioned-name string built by ScanScript, split off.</summary>
    public static IReadOnlyList<string> SplitNames(string joined)
    {
        // Pieces are trimmed, empties dropped and case-insensitive duplicates removed keeping the
        // first; for example "A| a |B||" gives ["A", "B"].
        return (joined ?? "").Split('|').Select(s => s.Trim())
            .Where(s => s.Length > 0).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
    }

    // --------------------------- Presentation (rows + preview) ---------------------------

    public static string RowText(AppxScopeInfo? i)
    {
        if (i is null) return "";
        if (i.ProvisionedOnly)
        {
            // A negative AllUsersInstalled is the -1 the scan writes when the count could not be
            // read without Admin.
            return i.AllUsersInstalled >= 0
                ? L($"Phạm vi: chỉ cấp sẵn cho tài khoản mới, chưa cài cho tài khoản này · đang cài ở {i.AllUsersInstalled} tài khoản khác",
                    $"Scope: provisioned for new accounts only, not installed for this account · installed for {i.AllUsersInstalled} other accounts")
                : L("Phạm vi: chỉ cấp sẵn cho tài khoản mới, chưa cài cho tài khoản này · số tài khoản: cần Admin để đọc",
                    "Scope: provisioned for new accounts only, not installed for this account · accounts: needs Admin to read");
        }
        var accounts = i.AllUsersInstalled < 0
            ? L("số tài khoản: cần Admin để đọc", "accounts: needs Admin to read")
            : L($"đang cài ở {i.AllUsersInstalled} tài khoản", $"installed for {i.AllUsersInstalled} accounts");
        // An unreadable provisioned list wins over the Provisioned flag, so no yes or no is
        // claimed when it is unknown.
        var prov = !i.ProvisionKnown
            ? L("cấp sẵn: không đọc được", "provisioned: unreadable")
            : (i.Provisioned ? L("cấp sẵn cho tài khoản mới: có", "provisioned for new accounts: yes")
                             : L("cấp sẵn cho tài khoản mới: không", "provisioned for new accounts: no"));
        return L("Phạm vi: tài khoản này · " + accounts + " · " + prov,
                 "Scope: this account · " + accounts + " · " + prov);
    }

    public static List<string> PreviewLines(AppxScopeInfo? i, AppRestoreLogic.AppxScope scope)
    {
        var lines = new List<string>();
        if (i is null) return lines;
        if (i.ProvisionedOnly)
        {
            // A this-account-only removal has nothing to remove for a package installed only as a
            // provisioned package, so the preview reports a skip and stops.
            if (scope == AppRestoreLogic.AppxScope.ThisUserOnly)
            {
                lines.Add(L("Bỏ qua: " + i.FullName + " chỉ là gói cấp sẵn, chưa cài cho tài khoản này — bật \"mọi tài khoản + cấp sẵn\" để gỡ",
                    "Skipped: " + i.FullName + " is only provisioned, not installed for this account — turn on \"all accounts + provisioned\" to remove it"));
                return lines;
            }
            lines.Add(L("Bỏ gói cấp sẵn: " + i.FullName + " (tài khoản mới sẽ không còn ứng dụng này)",
                "Remove provisioned package: " + i.FullName + " (new accounts will no longer get this app)"));
            // The extra line appears only when at least one other account has it; zero or the
            // unknown -1 adds nothing.
            if (i.AllUsersInstalled > 0)
                lines.Add(L($"Gỡ cho {i.AllUsersInstalled} tài khoản khác đang cài",
                    $"Remove for {i.AllUsersInstalled} other accounts that have it"));
            return lines;
        }
        if (scope == AppRestoreLogic.AppxScope.ThisUserOnly)
        {
            lines.Add(L("Gỡ cho tài khoản này: " + i.FullName,
                "Remove for this account: " + i.FullName));
            // For current-user rows the scan's count includes this account, so the others number
            // one less: a count of 3 shows "Kept: 2 other accounts", while 1 or the unknown -1
            // adds no line.
            if (i.AllUsersInstalled > 1)
                lines.Add(L($"Giữ nguyên: {i.AllUsersInstalled - 1} tài khoản khác",
                    $"Kept: {i.AllUsersInstalled - 1} other accounts"));
            if (i.Provisioned)
                lines.Add(L("Giữ nguyên gói cấp sẵn: " + string.Join(", ", i.ProvisionedNames),
                    "Kept provisioned package: " + string.Join(", ", i.ProvisionedNames)));
        }
        else
        {
            // All-accounts scope lists the account count when known and falls back to a wording
            // without a number when it is -1.
            lines.Add(i.AllUsersInstalled < 0
                ? L("Gỡ cho mọi tài khoản: " + i.FullName + " (chưa đọc được số tài khoản)",
                    "Remove for all accounts: " + i.FullName + " (account count unknown)")
                : L($"Gỡ cho mọi tài khoản: {i.FullName} ({i.AllUsersInstalled} tài khoản)",
                    $"Remove for all accounts: {i.FullName} ({i.AllUsersInstalled} accounts)"));
            // With an unreadable provisioned list the preview still says removal will be tried by
            // package name instead of claiming there is nothing to remove.
            lines.Add(!i.ProvisionKnown
                ? L("Gói cấp sẵn: không đọc được danh sách — sẽ thử bỏ theo tên gói",
                    "Provisioned package: list unreadable — will try to remove by package name")
                : (i.Provisioned
                    ? L("Bỏ gói cấp sẵn: " + string.Join(", ", i.ProvisionedNames),
                        "Remove provisioned package: " + string.Join(", ", i.ProvisionedNames))
                    : L("Không có gói cấp sẵn để bỏ", "No provisioned package to remove")));
        }
        return lines;
    }

    public static string PreviewBlock(IEnumerable<AppxScopeInfo?> infos, AppRestoreLogic.AppxScope scope, int max = 6)
    {
        // Null entries are dropped before counting, so they neither show nor count toward the
        // "more packages" line.
        var list = infos.Where(x => x != null).ToList();
        if (list.Count == 0) return "";
        var b = new List<string>();
        foreach (var x in list.Take(max))
        {
            // Each package gets a bullet with its preview lines indented three spaces beneath it.
            b.Add("• " + x!.Name);
            b.AddRange(PreviewLines(x, scope).Select(l => "   " + l));
        }
        // Only the first max packages are expanded; for example 9 packages with the default 6 show
        // six entries and then "… and 3 more packages".
        if (list.Count > max) b.Add(L($"… và {list.Count - max} gói khác", $"… and {list.Count - max} more packages"));
        return string.Join("\n", b);
    }

    // ---- Browse source filter (tab state only, removes nothing) ----

    public static bool MatchSource(bool isAppx, AppxScopeInfo? i, BloatSource s) => s switch
    {
        BloatSource.All => true,
        BloatSource.Win32 => !isAppx,
        // unknown provisioning is never claimed as "provisioned"
        BloatSource.Provisioned => isAppx && i != null && i.Provisioned,
        // "current user" means not provisioned; a package with unknown scope counts here too
        BloatSource.CurrentUserOnly => isAppx && (i == null || !i.Provisioned),
        BloatSource.OtherAccounts => isAppx && i != null && i.AllUsersInstalled > 1,
        _ => true,
    };

    /// <summary>
    /// Any value without its own label, All included, falls back to the all-sources label.
    /// </summary>
    public static string SourceName(BloatSource s) => s switch
    {
        BloatSource.Provisioned => L("Gói Store cấp sẵn (Windows / hãng máy)", "Store packages provisioned (Windows / OEM)"),
        BloatSource.CurrentUserOnly => L("Gói Store chỉ của tài khoản này", "Store packages for this account only"),
        BloatSource.OtherAccounts => L("Gói Store có ở tài khoản khác", "Store packages also on other accounts"),
        BloatSource.Win32 => L("Ứng dụng Win32 / MSI", "Win32 / MSI apps"),
        _ => L("Mọi nguồn cài", "All install sources"),
    };

    // ---- Per-run result summary ----

    /// <summary>Removed/skipped/failed counts with the names in each group, localized.
    /// Read-only helper: executes nothing.</summary>
    public static string Summary(IEnumerable<(string Name, BloatRunResult Result)> items)
    {
        // The input is materialized once because it is counted three times and scanned again for
        // names.
        var list = items.ToList();
        string Names(BloatRunResult r)
        {
            var n = list.Where(x => x.Result == r).Select(x => x.Name).ToList();
            // At most eight names are joined per group, with an ellipsis when there are more; 10
            // failures list the first eight and then "…".
            return n.Count == 0 ? "" : string.Join(", ", n.Take(8)) + (n.Count > 8 ? "…" : "");
        }
        // Only Applied, Skipped and Failed are counted; any other result value appears in no group
        // and no total.
        var rem = list.Count(x => x.Result == BloatRunResult.Applied);
        var skip = list.Count(x => x.Result == BloatRunResult.Skipped);
        var fail = list.Count(x => x.Result == BloatRunResult.Failed);
        // The totals line is always present, so an empty input still yields a summary reading 0 ·
        // 0 · 0.
        var lines = new List<string> { L($"Kết quả lượt gỡ: {rem} đã gỡ · {skip} bỏ qua · {fail} lỗi / chưa xác minh", $"Uninstall result: {rem} removed · {skip} skipped · {fail} failed / unverified") };
        if (rem > 0) lines.Add(L("Đã gỡ: " + Names(BloatRunResult.Applied), "Removed: " + Names(BloatRunResult.Applied)));
        if (skip > 0) lines.Add(L("Bỏ qua: " + Names(BloatRunResult.Skipped), "Skipped: " + Names(BloatRunResult.Skipped)));
        if (fail > 0) lines.Add(L("Lỗi / chưa xác minh: " + Names(BloatRunResult.Failed), "Failed / unverified: " + Names(BloatRunResult.Failed)));
        return string.Join("\n", lines);
    }
}
