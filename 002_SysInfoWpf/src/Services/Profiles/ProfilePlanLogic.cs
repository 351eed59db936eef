using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.Office;
using SysInfoWpf.Services.SoftwareCenter.Install;

namespace SysInfoWpf.Services.Profiles;

/// <summary>
/// Pure logic for Profiles: building a profile from a New PC Setup plan or from the current
/// machine, and applying one to the next plan. No UI, no Win32, no singletons.
/// </summary>
public static class ProfilePlanLogic
{
    /// <summary>The Office row in a New PC plan — settings-driven, never a catalog package.</summary>
    public const string OfficeRowId = "office:manager";

    /// <summary>Prefix every profile-run install job carries in <see cref="InstallJob.Source"/>,
    /// so "loaded profile" results are counted from those jobs and nothing else.</summary>
    public const string SourcePrefix = "profile:";

    private const string PackageOptionKey = "wingetId";
    /// <summary>Retired row ids found in old profiles. They are recognised and skipped, never queued.</summary>
    public const string RetiredDriverCheckId = "driver:check";
    public const string RetiredDriverWuId = "driver:wu";

    /// <summary>Option key marking a present toggle as already met.</summary>
    public const string MetKey = "alreadyMet";

    /// <summary>
    /// Retired ids are matched case-insensitively, so old profiles in any case are skipped.
    /// </summary>
    public static bool IsRetired(string id) =>
        string.Equals(id, RetiredDriverCheckId, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(id, RetiredDriverWuId, StringComparison.OrdinalIgnoreCase);

    public static (string Vi, string En) RetiredDriverNote => Bi(
        "Kiểm tra thiếu driver đã chuyển sang Công cụ → Driver; bỏ qua mục này",
        "Driver check moved to Tools → Driver; this item is skipped");

    // Builds the bilingual VI/EN pair.
    private static (string Vi, string En) Bi(string vi, string en) => (vi, en);

    // ------------------------------------------------------------------
    // Build: New PC tasks → profile
    // ------------------------------------------------------------------

    /// <summary>True for a present toggle row that is marked with <see cref="MetKey"/>.</summary>
    public static bool IsMetToggle(NewPcTask t) =>
        t is { Toggle: true, IsGroup: false, State: NewPcState.Present } && t.Options.ContainsKey(MetKey);

    /// <summary>Which New PC Setup tasks belong to a profile — selected rows other than the Office manager row,
    /// and present toggles only when they are marked (<see cref="IsMetToggle"/>).</summary>
    private static bool InProfile(NewPcTask t) =>
        t is not null && !t.IsGroup && t.Id != OfficeRowId && (t.Toggle ? t.State == NewPcState.Present ? IsMetToggle(t) : t.Selected : t.Selected);

    /// <summary>Machine-dependent settings a profile built from a machine never saves.</summary>
    private static readonly HashSet<string> MachineExcluded = new(StringComparer.OrdinalIgnoreCase)
    {
        "bitlocker:os", "wu:block", "sys:dualboot", "tweak:hags_on",
    };

    /// <summary>Build a profile from the current New PC Setup tasks.</summary>
    public static Profile FromTasks(IEnumerable<NewPcTask> tasks, string name, string? description, DateTime nowUtc, ProfileAdvanced? advanced = null)
    {
        // A null name becomes "" and is trimmed, and a null description becomes "".
        var profile = new Profile
        {
            Name = (name ?? "").Trim(),
            Description = description ?? "",
            CreatedUtc = nowUtc,
            Advanced = advanced,
        };
        var taskList = (tasks ?? []).ToList();
        var bext = taskList.FirstOrDefault(t => t is { IsGroup: true, Id: "bext" });
        // A target is stored only when it parses, and it is written back in the form ToKey gives,
        // so an unparseable target leaves NewPcOptions unset.
        if (bext is not null && bext.Options.TryGetValue("target", out var targetKey))
        {
            var parsed = BrowserExtTarget.Parse(targetKey);
            if (parsed is { } target)
            {
                profile.NewPcOptions = new ProfileNewPcOptions { BextTarget = BrowserExtTarget.ToKey(target) };
            }
        }

        foreach (var t in taskList.Where(InProfile))
        {
            if (NewPcOffice.IsOffice(t.Id))
            {
                // The first Office row wins, and later Office rows are ignored.
                profile.Office ??= NewPcOffice.ToProfile(t.Options);
                continue;
            }

            // A package row is recorded as software only, and the continue keeps it out of
            // settings. The first row per package id wins, compared case-insensitively.
            if (t.Options.TryGetValue(PackageOptionKey, out var package) && ProfileFormat.IsPackageId(package))
            {
                if (!profile.Software.Any(s => string.Equals(s.Id, package, StringComparison.OrdinalIgnoreCase)))
                {
                    profile.Software.Add(new ProfileSoftware { Id = package, Version = ProfileFormatToken(t.Approved) });
                }
                continue;
            }

            // Ids starting with "app:" are never saved as settings, even when they pass the
            // setting-id check.
            var isPowerToggle = ProfileFormat.IsSettingId(t.Id) && !t.Id.StartsWith("app:", StringComparison.OrdinalIgnoreCase);
            if (isPowerToggle && !profile.Settings.Any(s => string.Equals(s.Id, t.Id, StringComparison.OrdinalIgnoreCase)))
            {
                var setting = new ProfileSetting { Id = t.Id };
                // The met mark and the web extension options are kept out of the setting.
                // Extension data is saved separately below.
                foreach (var (k, v) in t.Options.Where(o => ProfileFormat.IsSafeOption(o.Key, o.Value) && !string.Equals(o.Key, MetKey, StringComparison.OrdinalIgnoreCase) && !NewPcBrowserExt.IsWebOption(o.Key)))
                {
                    setting.Options[k] = v;
                }
                profile.Settings.Add(setting);
                // The row's extension config is stored as a browser extension record, deduped by ChromeId,
                // never as a setting option.
                var rec = NewPcBrowserExt.ToRecord(t);
                // The extension list is created only once a setting row is added, so a profile
                // with no such rows can keep it null.
                if (rec is not null && !(profile.BrowserExtensions ??= new() { }).Any(x => x.ChromeId == rec.ChromeId))
                {
                    profile.BrowserExtensions.Add(rec);
                }
            }
        }

        // Seal runs after every entry has been added.
        ProfileFormat.Seal(profile);
        return profile;
    }

    /// <summary>The want ("on"/"off") a present toggle on this machine is saved with, or null when it is not saved.</summary>
    public static string? MachineWant(string id, bool doOn, bool? now)
    {
        // The checks run in a fixed order: exclusions, then battery, then win:sleeps3, then
        // tweaks, then win/sys. Any other prefix, or an unknown current state, is not saved.
        if (now is null || string.IsNullOrEmpty(id) || !ProfileFormat.IsSettingId(id) || MachineExcluded.Contains(id)) { return null; }

        // Battery settings are machine-only.
        if (id.StartsWith("battery:", StringComparison.OrdinalIgnoreCase)) { return null; }

        // win:sleeps3 is only ever saved as an on request, and only when it is on.
        if (string.Equals(id, "win:sleeps3", StringComparison.OrdinalIgnoreCase))
        {
            if (!now.Value) { return null; }
            return "on";
        }

        // A tweak is saved only when the machine already matches the request.
        if (id.StartsWith("tweak:", System.StringComparison.Ordinal))
        {
            // For example, a tweak requested on with now true saves "on", but with now false it
            // saves nothing.
            if (now.Value != doOn) { return null; }
            return doOn ? "on" : "off";
        }

        if (id.StartsWith("win:", StringComparison.OrdinalIgnoreCase) || id.StartsWith("sys:", StringComparison.OrdinalIgnoreCase))
        {
            return now.Value ? "on" : "off";
        }
        return null;
    }

    /// <summary>Build a profile from the catalog apps installed here and the current state of the present toggles.</summary>
    public static Profile FromMachine(IEnumerable<(string Id, string Version)> installedCatalogApps, IEnumerable<string> unmatchedApps, string name, DateTime nowUtc, IEnumerable<(string Id, bool DoOn, bool? Now)>? toggles = null)
    {
        var profile = new Profile { Name = (name ?? "").Trim(), CreatedUtc = nowUtc };

        // Package ids are deduped case-insensitively, and the first entry's version wins.
        foreach (var (id, version) in installedCatalogApps.Where(a => ProfileFormat.IsPackageId(a.Id)).GroupBy(a => a.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
        {
            profile.Software.Add(new ProfileSoftware { Id = id, Version = ProfileFormatToken(version) });
        }

        foreach (var (id, doOn, now) in toggles ?? [])
        {
            var want = MachineWant(id, doOn, now);
            // The first toggle for an id wins, and later duplicates are dropped.
            if (want is null || profile.Settings.Any(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase))) { continue; }

            var setting = new ProfileSetting { Id = id };
            setting.Options["want"] = want;
            if (NewPcSystemLogic.FeatureOff(id))
            {
                setting.Options["sem"] = "x";
            }

            profile.Settings.Add(setting);
        }

        // Notes are trimmed, deduped case-insensitively, sorted and capped at 300. Blank names are
        // dropped.
        foreach (var note in unmatchedApps.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).Take(300))
        {
            profile.Notes.Add(note);
        }

        ProfileFormat.Seal(profile);
        return profile;
    }

    private static string ProfileFormatToken(string? v)
    {
        v = (v ?? "").Trim();
        // The version must be 1–64 chars of ASCII letters and digits, '-', '.' or '_'; anything
        // else becomes "latest". For example, " 1.2.3 " gives "1.2.3", while "", "1.0 beta" and a
        // 65-char string each give "latest".
        return v.Length > 0 && v.Length <= 64 && v.All(c => char.IsLetterOrDigit(c) && c < 128 || c is '-' or '.' or '_') ? v : "latest";
    }

    // ------------------------------------------------------------------
    // Apply: profile → the next plan
    // ------------------------------------------------------------------

    /// <summary>Profile entries the plan has no row for.</summary>
    public sealed class ApplyResult
    {
        public List<string> MissingSoftware { get; } = [];
        public List<string> MissingSettings { get; } = [];
    }

    /// <summary>Select exactly the plan's rows the profile names and copy the profile's options onto them.</summary>
    public static ApplyResult ApplyTo(Profile p, IEnumerable<NewPcTask> tasks)
    {
        // Group rows stay in the full list so the bext row can be found, but they are excluded
        // from selection.
        var all = tasks.Where(t => t is not null).ToList();
        var work = all.Where(t => !t.IsGroup).ToList();
        var result = new ApplyResult();
        // A profile with no parseable target leaves the bext row's current target untouched.
        if (BextTargetOf(p) is { } profileTarget)
        {
            var bext = all.FirstOrDefault(t => t.IsGroup && t.Id == "bext");
            if (bext is not null)
            {
                bext.Options["target"] = BrowserExtTarget.ToKey(profileTarget);
            }
        }

        // Every work row is first unselected and stripped of its met mark. Only rows the profile
        // names are then reselected, so a plan that was already loaded leaves nothing behind.
        foreach (var t in work)
        {
            t.Selected = false;
            t.Touched = true;
            t.DefaultsApplied = true;
            t.Options.Remove(MetKey);
        }

        foreach (var sw in p.Software)
        {
            var row = NewPcPlan.FindByPackage(work, sw.Id);
            if (row is null) { result.MissingSoftware.Add(sw.Id); continue; }
            // A row that passes this check is selected, but a Fix/Review row still needing action
            // stays unselected.
            row.Selected = !BlocksPostInstall(row);
        }

        foreach (var s in p.Settings)
        {
            if (IsRetired(s.Id)) { continue; }
            var id = NewPcSystemLogic.MergedId(s.Id);

            // A keep request for a row this plan has leaves that row unselected.
            if (s.Options.TryGetValue("want", out var want) && string.Equals(want, "keep", StringComparison.OrdinalIgnoreCase)
                && work.Any(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var row = work.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            // A row carrying a package id is a software row, so a setting id that lands on it
            // counts as missing and never picks up setting options.
            if (row is null || row.Options.ContainsKey(PackageOptionKey)) { result.MissingSettings.Add(s.Id); continue; }

            // Both values are captured before the profile's options are copied in, because the
            // copy can change WantOn. The first flag records that the row was selected with its
            // want off, and the second lets a change in want be detected afterwards.
            var wasSelectedOff = row.Selected && !row.WantOn;
            var wantOnBefore = row.WantOn;
            row.Selected = !BlocksPostInstall(row);
            foreach (var (k, v) in s.Options.Where(o => ProfileFormat.IsSafeOption(o.Key, o.Value) && !string.Equals(o.Key, PackageOptionKey, StringComparison.OrdinalIgnoreCase) && !string.Equals(o.Key, MetKey, StringComparison.OrdinalIgnoreCase)))
            {
                row.Options[k] = v;
            }
            // A plan value for "sem" or "want" that the profile does not carry is removed, so a
            // stale plan choice never survives the apply.
            if (!s.Options.ContainsKey("sem")) { row.Options.Remove("sem"); }
            if (!s.Options.ContainsKey("want")) { row.Options.Remove("want"); }
            // This runs after the copy and the removals, so it sees only the profile's options.
            NewPcSystemLogic.MigrateWant(row.Id, row.Options);
            // This runs after MigrateWant so that a row that was selected with its want off keeps
            // "off", whatever the profile or the migration set.
            if (wasSelectedOff) { row.Options["want"] = "off"; }
            // A present toggle whose want changed is reopened.
            if (row.Toggle && row.State == NewPcState.Present && row.WantOn != wantOnBefore)
            {
                row.Set(NewPcState.Pending, row.ReasonVi, row.ReasonEn);
            }
        }

        if (p.Office is not null)
        {
            var deploy = work.FirstOrDefault(x => string.Equals(x.Id, "office:deploy", StringComparison.OrdinalIgnoreCase));
            // The deploy row is selected only when the profile's product key is known, and no
            // stage check applies to it.
            if (deploy is not null && NewPcOffice.ProductByKey(p.Office.Product) is not null)
            {
                deploy.Selected = true;
                foreach (var (k, v) in NewPcOffice.OptionsOf(p.Office))
                {
                    deploy.Options[k] = v;
                }
            }
        }
        return result;
    }

    /// <summary>The bext target a profile carries (null for a profile saved before extension selection ⇒ leave the row alone).</summary>
    public static ExtTarget? BextTargetOf(Profile p) => BrowserExtTarget.Parse(p?.NewPcOptions?.BextTarget);

    // ------------------------------------------------------------------
    // Preview — honest per-row states
    // ------------------------------------------------------------------

    /// <summary>Counts for a profile load: named rows that will run, plus named rows already on this
    /// machine (reported as "already present", not queued).</summary>
    public static (int ToLoad, int AlreadyMet) LoadCounts(Profile? p, IEnumerable<NewPcTask> tasks)
    {
        var list = (tasks ?? []).Where(t => t is not null && !t.IsGroup).ToList();
        var rows = new HashSet<NewPcTask>();
        if (p is not null)
        {
            foreach (var sw in p.Software)
            {
                var r = NewPcPlan.FindByPackage(list, sw.Id);
                if (r is not null) { rows.Add(r); }
            }
            foreach (var s in p.Settings.Where(s => !IsRetired(s.Id)))
            {
                var id = NewPcSystemLogic.MergedId(s.Id);
                var t = list.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
                if (t is null || t.Options.ContainsKey(PackageOptionKey)) { continue; }
                rows.Add(t);
            }

            if (p.Office is not null)
            {
                var row = list.FirstOrDefault(x => string.Equals(x.Id, "office:deploy", StringComparison.OrdinalIgnoreCase));
                if (row is not null) { rows.Add(row); }
            }
        }

        // The HashSet counts a row named by both a software entry and a setting only once. Rows
        // that are unselected and not on the machine appear in neither count.
        return (rows.Count(t => t.Selected), rows.Count(t => !t.Selected && NewPcPlan.IsOnMachine(t.State)));
    }

    public readonly record struct JobCounts(int Succeeded, int Failed, int Cancelled, int Unverified, int Running, bool PendingReboot);

    /// <summary>"This was loaded: X to do, Y already present" — with <paramref name="review"/>, followed by the
    /// prompt to review and click Start.</summary>
    public static (string Vi, string En) LoadedText(string name, int toDo, int present, bool review) => review
        ? Bi($"Đã nạp hồ sơ \"{name}\": {toDo} mục cần làm, {present} đã có sẵn. Xem lại rồi bấm Bắt đầu.", $"Loaded profile \"{name}\": {toDo} to do, {present} already present. Review it, then click Start.")
        : Bi($"Đã nạp hồ sơ \"{name}\": {toDo} mục cần làm, {present} đã có sẵn.", $"Loaded profile \"{name}\": {toDo} to do, {present} already present.");

    /// <summary>The profile's saved rules as New PC rules, with ids merged and retired rows dropped.</summary>
    public static List<NewPcRule> RulesOf(ProfileAdvanced? a) => (a?.Rules ?? [])
        .Select(r => new NewPcRule
        {
            After = NewPcSystemLogic.MergedId(r.After),
            Target = NewPcSystemLogic.MergedId(r.Target),
            When = r.When == "failed" ? NewPcRuleWhen.Failed : r.When == "finished" ? NewPcRuleWhen.Finished : NewPcRuleWhen.Success,
            Action = r.Action == "skip" ? NewPcRuleAction.Skip : r.Action == "stop" ? NewPcRuleAction.Stop
                : r.Action == "turn" ? NewPcRuleAction.Turn : r.Action == "require" ? NewPcRuleAction.Require : NewPcRuleAction.RunNext,
            Value = r.Action == "turn" ? r.Value : null,
        })
        .Where(r => r.After.Length > 0 && !IsRetired(r.After) && !IsRetired(r.Target)).ToList();

    /// <summary>The saved order with ids merged and duplicates removed.</summary>
    public static List<string> OrderOf(ProfileAdvanced? a) => (a?.Order ?? [])
        .Select(NewPcSystemLogic.MergedId).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>What a save writes: the settings-plan order and rules (null when there is none, so a fresh save never invents a section).
    /// Unknown ids are dropped here.</summary>
    public static ProfileAdvanced? AdvancedOf(bool custom, IEnumerable<string>? order, IEnumerable<NewPcRule>? rules)
    {
        // A Stop rule needs no valid target and is saved with an empty one.
        var ruleList = (rules ?? [])
            .Where(r => r is not null && ProfileFormat.IsSettingId(r.After) && (r.Action == NewPcRuleAction.Stop || ProfileFormat.IsSettingId(r.Target)))
            .Select(r => new ProfileRule
            {
                After = r.After,
                Target = r.Action == NewPcRuleAction.Stop ? "" : r.Target,
                When = r.When == NewPcRuleWhen.Failed ? "failed" : r.When == NewPcRuleWhen.Finished ? "finished" : "success",
                Action = r.Action == NewPcRuleAction.Skip ? "skip" : r.Action == NewPcRuleAction.Stop ? "stop"
                    : r.Action == NewPcRuleAction.Turn ? "turn" : r.Action == NewPcRuleAction.Require ? "require" : "run",
                Value = r.Action == NewPcRuleAction.Turn ? r.Value : null,
            }).ToList();
        // Order ids are kept only for a custom order, filtered to known id shapes and capped at
        // 500.
        var orderIds = custom ? (order ?? []).Where(x => ProfileFormat.IsSettingId(x) || ProfileFormat.IsPackageId(x)).Take(500).ToList() : [];
        // A non-custom plan with no rules saves no section at all. A custom plan with an empty
        // order still saves one.
        bool defaultTable = !custom && ruleList.Count == 0;
        if (defaultTable) { return null; }
        return new ProfileAdvanced { CustomOrder = custom, Order = orderIds, Rules = ruleList };
    }

    /// <summary>A Fix/Review row still needing action (and not waiting on terms) is left unselected by a profile.</summary>
    private static bool BlocksPostInstall(NewPcTask t) => t.Stage is NewPcStage.Fix or NewPcStage.Review && t.State == NewPcState.NeedsAction && !t.AwaitingTerms;

    public static List<ProfilePreviewRow> Preview(Profile p, Func<string, ProfileAppFacts?> app, Func<string, (string Vi, string En)?> setting,
        bool online, Func<string, bool> directCached, Func<ProfileSetting, bool>? settingDone = null)
    {
        var rows = new List<ProfilePreviewRow>();
        foreach (var sw in p.Software)
        {
            var f = app(sw.Id);
            if (f is null)
            {
                rows.Add(Row("software:" + sw.Id, sw.Id, sw.Id, ProfilePreviewState.NotApplicable, Bi("không còn trong danh mục đã ký — QA98 không tự thay bằng gói khác", "no longer in the signed catalog — QA98 does not substitute another package")));
                continue;
            }

            var key = "software:" + sw.Id;
            ProfilePreviewState st;
            (string Vi, string En) why;
            // The checks run in priority order. Present wins over the missing-winget and offline
            // checks, and a direct download is judged by the cache only when offline.
            if (!f.CanInstall) { st = ProfilePreviewState.NotApplicable; why = Bi("danh mục đã hết hạn — mở lại Cài phần mềm khi có mạng", "the catalog expired — reopen Install Software when online"); }
            else if (f.Present) { st = ProfilePreviewState.Present; why = f.Installed.Length > 0 ? Bi("bản " + f.Installed, "version " + f.Installed) : Bi("", ""); }
            else if (!f.Direct && !f.HasWinget) { st = ProfilePreviewState.NotApplicable; why = Bi("máy chưa có winget", "winget is not on this PC"); }
            else if (f.Interactive) { st = ProfilePreviewState.NotApplicable; why = Bi("trình cài của hãng cần bạn thao tác — cài trong Cài phần mềm", "the publisher's installer needs your input — install it from Install Software"); }
            else if (!online && !f.Direct) { st = ProfilePreviewState.NotApplicable; why = Bi("cần mạng cho mục này (gói winget không có bản tải thẳng)", "this item needs internet (winget package without a direct download)"); }
            else if (!online && !directCached(sw.Id)) { st = ProfilePreviewState.NotApplicable; why = Bi("cần mạng cho mục này (bộ cài chưa có trong cache)", "this item needs internet (installer not in the cache)"); }
            else
            {
                st = f.HasUpdate ? ProfilePreviewState.Updatable : ProfilePreviewState.WillInstall;
                why = online ? Bi("", "") : Bi("từ cache bộ cài", "from the installer cache");
                // A saved version of "latest" never adds a note. For example, a profile saying
                // "1.2" against a catalog approving "1.3" adds a line naming both versions.
                if (sw.Version != "latest" && f.Approved.Length > 0 && !string.Equals(sw.Version, f.Approved, StringComparison.OrdinalIgnoreCase))
                {
                    why = Join(why, Bi($"danh mục đang duyệt bản {f.Approved} (hồ sơ gợi ý {sw.Version})", $"the catalog approves version {f.Approved} (profile suggests {sw.Version})"));
                }
            }
            rows.Add(Row(key, f.NameVi, f.NameEn, st, why));
        }

        if (p.Office is not null)
        {
            var product = NewPcOffice.ProductByKey(p.Office.Product);
            rows.Add(product is not null
                ? Row("office", product.NameVi, product.NameEn, ProfilePreviewState.WillInstall,
                    Bi("cài bằng Office Deployment Tool trong cùng hàng đợi. " + Profile.OfficeLicense.Vi + ".",
                       "installed with the Office Deployment Tool in the same queue. " + Profile.OfficeLicense.En + "."))
                : Row("office", "Microsoft Office", "Microsoft Office", ProfilePreviewState.NotApplicable,
                    Bi("triển khai trong Office Manager theo tùy chọn hồ sơ (cần bạn thao tác). " + Profile.OfficeLicense.Vi + ".",
                       "deploy in Office Manager with the profile's options (needs your input). " + Profile.OfficeLicense.En + ".")));
        }

        // driver:wu gets no preview row at all, while driver:check gets a not-applicable row
        // carrying the retired note.
        foreach (var s in p.Settings.Where(s => !string.Equals(s.Id, RetiredDriverWuId, StringComparison.OrdinalIgnoreCase)))
        {
            // The lookup uses the merged id, but the row key keeps the id as saved.
            var info = setting(NewPcSystemLogic.MergedId(s.Id));
            if (string.Equals(s.Id, RetiredDriverCheckId, StringComparison.OrdinalIgnoreCase))
            {
                var loadedName = Bi("Kiểm tra thiếu driver", "Check for missing drivers");
                rows.Add(Row("settings:" + s.Id, loadedName.Vi, loadedName.En, ProfilePreviewState.NotApplicable, RetiredDriverNote));
                continue;
            }
            rows.Add(info is null
                ? Row("settings:" + s.Id, s.Id, s.Id, ProfilePreviewState.NotApplicable, Bi("bản QA98 này không có mục thiết lập này", "this QA98 version does not have this setting"))
                : settingDone is not null && settingDone(s)
                    ? Row("settings:" + s.Id, info.Value.Vi, info.Value.En, ProfilePreviewState.Present, Bi("máy đã đúng như hồ sơ", "this PC already matches the profile"))
                    : Row("settings:" + s.Id, info.Value.Vi, info.Value.En, ProfilePreviewState.WillInstall, Bi("áp dụng theo thứ tự của Thiết lập máy mới", "applied in New PC Setup order")));
        }

        return rows;
    }

    /// <summary>
    /// An empty first part yields only the second. For example, ("from the installer cache", "v")
    /// gives "from the installer cache · v", and ("", "v") gives "v".
    /// </summary>
    private static (string, string) Join((string Vi, string En) a, (string Vi, string En) b) =>
        (a.Vi.Length == 0 ? b.Vi : a.Vi + " · " + b.Vi, a.En.Length == 0 ? b.En : a.En + " · " + b.En);

    private static ProfilePreviewRow Row(string key, string vi, string en, ProfilePreviewState s, (string Vi, string En) why) =>
        new(key, vi ?? "", en ?? "", s, why.Vi ?? "", why.En ?? "");

    /// <summary>The <see cref="InstallJob.Source"/> an install job carries when it came from a profile run.</summary>
    public static string JobSource(string profileName) => SourcePrefix + (profileName ?? "").Trim();

    /// <summary>The profile a job came from, or null when the job is not from a profile run.</summary>
    public static (string Vi, string En)? SourceLabel(string? source)
    {
        // The prefix match is case-sensitive, so the source name comes back exactly as written.
        // For example, "profile:Office" gives "Profile Office".
        if (source is null || !source.StartsWith(SourcePrefix, StringComparison.Ordinal)) { return null; }
        var name = source[SourcePrefix.Length..];
        return ("Hồ sơ " + name, "Profile " + name);
    }

    /// <summary>Counts for one profile run — only jobs whose Source is this profile and whose
    /// Created is at/after <paramref name="sinceUtc"/>, so older history and unrelated installs
    /// are never counted.</summary>
    public static JobCounts CountJobs(IEnumerable<InstallJob> jobs, string source, DateTime sinceUtc)
    {
        // Only an exact Source match counts, and a job created exactly at sinceUtc is included.
        // Running counts every unfinished job, whatever its state.
        var mine = jobs.Where(j => j is not null && j.Source == source && j.CreatedUtc >= sinceUtc).ToList();
        return new JobCounts(
            mine.Count(j => j.State == JobState.Done),
            mine.Count(j => j.State == JobState.Failed),
            mine.Count(j => j.State == JobState.Cancelled),
            mine.Count(j => j.State == JobState.Unverified),
            mine.Count(j => !j.Finished),
            mine.Any(j => j.PendingReboot));
    }

    /// <summary>"Software (install history): X succeeded · Y failed · Z skipped · W unverified".</summary>
    public static (string Vi, string En) JobSummary(JobCounts c) => (
        $"Phần mềm (Lịch sử cài): thành công {c.Succeeded} · lỗi {c.Failed} · bỏ qua {c.Cancelled} · chưa xác minh {c.Unverified}",
        $"Software (install history): succeeded {c.Succeeded} · failed {c.Failed} · skipped {c.Cancelled} · unverified {c.Unverified}");
}
