using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Services.Profiles;

namespace SysInfoWpf.Services.NewPc;

/// <summary>
/// New PC Setup's "Browser extensions" group — a section alongside Tinh chỉnh / Ứng dụng: one header
/// ("Tiện ích trình duyệt" / "Browser extensions") carrying the group verb, with one child per extension in the
/// APPROVED catalog (<see cref="BrowserExtCatalog"/>, id <c>bext:&lt;catalog id&gt;</c>) or picked from a Chrome Web
/// Store search. Ticking the group header ticks every child that defaults to install; on run, each selected child
/// writes EVVOVO's per-browser install force-list value into the chosen Chrome / Edge that doesn't have it yet.
///
/// Ids and defaults, detection (pure lookups over the browser states), task construction, search results,
/// per-profile records for web picks, target-browser narrowing and the install verb all live here.
/// </summary>
public static class NewPcBrowserExt
{
    /// <summary>
    /// Prefix is this id plus a colon, so the header's own id never passes the child-prefix checks.
    /// </summary>
    public const string GroupId = "bext";
    public const string Prefix = "bext:";
    /// <summary>
    /// The header takes this order and catalog children take OrderBase + 1 + index, so they sort
    /// right after it. Web picks take whatever order the caller passes.
    /// </summary>
    public const int OrderBase = 9000; // catalog order; kids follow
    /// <summary>Child ID prefix for an extension NOT from the EVVOVO catalog — a CWS search pick or a profile
    /// record.</summary>
    public const string WebIdPrefix = "cws-";
    /// <summary>Per-child option holding a web child's Chrome Web Store icon URL.</summary>
    public const string IconOpt = "cws_icon";
    /// <summary>Per-child hint: 1 = the web entry is not reviewed (not curated), 0 = curated.</summary>
    public const string UnrevOpt = "cws_unrev";
    /// <summary>Per-group choice of target browser(s) ("chrome"/"edge"/"both"); absent = the default target.
    /// See <see cref="BrowserExtTarget"/>; pairs with <see cref="TargetVerKey"/>.</summary>
    public const string TargetKey = "target";
    /// <summary>Schema-version option (absent = v1): a v1 "both" is upgraded once to Chrome-only
    /// (see <see cref="MigrateDefaultTarget"/>).</summary>
    public const string TargetVerKey = "target_v";

    private static (string Vi, string En) Bi(string vi, string en) => (vi, en);

    // ---- ids & defaults -------------------------------------------------------------------------------
    /// <summary>The child task id for a catalog extension.</summary>
    public static string TaskId(BrowserExtension e) => Prefix + e?.Id;

    /// <summary>The catalog extension id a child task id refers to; empty for anything that isn't a child id.</summary>
    public static string ExtId(NewPcTask t) =>
        t != null && t.Id.StartsWith(Prefix, StringComparison.Ordinal) ? t.Id[Prefix.Length..] : "";

    /// <summary>The group header — one checkbox that lights/clears the whole group. Default selected when ANY
    /// child defaults to install.</summary>
    public static NewPcTask Group(bool anyDefault) => new()
    {
        Id = GroupId,
        Vi = "Tiện ích trình duyệt",
        En = "Browser extensions",
        SubVi = "Chrome / Edge · cài từ cửa hàng chính thức, trình duyệt hỏi bật ở lần mở tới",
        SubEn = "Chrome / Edge · from the official store, the browser asks to enable it on next launch",
        IconKey = "browserext",
        Tab = NewPcTab.BrowserExt,
        Stage = NewPcStage.App,
        Order = OrderBase,
        IsGroup = true,
        DefaultSelected = anyDefault,
    };

    /// <summary>One child — an approved-catalog extension, defaulting to the catalog's New PC default.</summary>
    public static NewPcTask Child(BrowserExtension e, int index) => new()
    {
        Id = TaskId(e), Vi = e.Name, En = e.NameFor(true),
        // Publisher, when present, is a prefix ahead of the one-line description.
        SubVi = e.Publisher.Length > 0 ? e.Publisher + " · " + e.DescriptionVi : e.DescriptionVi,
        SubEn = e.Publisher.Length > 0 ? e.Publisher + " · " + e.DescriptionEn : e.DescriptionEn,
        IconKey = "browserext",
        Tab = NewPcTab.BrowserExt, Stage = NewPcStage.App,
        Order = OrderBase + 1 + index, ParentId = GroupId,
        DefaultSelected = e.NewPcDefault,
    };

    // ---- detection ------------------------------------------------------------------------------------
    /// <summary>The base state from the per-browser states — pure. Present when installed everywhere; otherwise
    /// Pending, with a "no matching browser" line when no browser can take the extension.</summary>
    public static (NewPcState State, string Vi, string En) BaseState(
        IReadOnlyDictionary<BrowserKind, ExtBrowserState> states)
    {
        // This is checked first, so an extension installed in every browser reports Present ahead
        // of the no-browser line.
        if (BrowserExtLogic.PresentEverywhere(states))
            return (NewPcState.Present, "", "");
        // A null or empty dictionary gets the no-browser line. Any state other than NoBrowser or
        // Unsupported means some browser could still take the extension.
        if (states == null || !states.Values.Any(s => s != ExtBrowserState.NoBrowser && s != ExtBrowserState.Unsupported))
            return (NewPcState.Pending, "máy chưa có Chrome / Edge hợp với tiện ích này — sẽ dò lại lúc chạy",
                "no matching Chrome / Edge on this PC yet — checked again when running");
        return (NewPcState.Pending, "", "");
    }

    // ---- search results --------------------------------------------------------------------
    public static bool IsChild(NewPcTask t) =>
        t is { IsGroup: false } && t.Id.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>CWS search-picked (non-catalog) extension.</summary>
    public static bool IsWeb(BrowserExtension e) => e != null && e.Id.StartsWith(WebIdPrefix, StringComparison.Ordinal);

    /// <summary>True when a child <see cref="NewPcTask"/> names a CWS search-only extension.</summary>
    public static bool IsWeb(NewPcTask t) => IsChild(t) && ExtId(t).StartsWith(WebIdPrefix, StringComparison.Ordinal);

    /// <summary>Catalog-only match for a Chrome extension id.</summary>
    public static BrowserExtension CatalogMatch(IEnumerable<BrowserExtension> catalog, string chromeId)
    {
        // An empty query returns no match, so entries with an empty ChromeId are never matched.
        if (string.IsNullOrEmpty(chromeId)) return null;
        // Web picks are excluded, so only a real catalog entry can match. A null catalog gives no
        // match, and the id comparison is case-sensitive.
        return (catalog ?? Enumerable.Empty<BrowserExtension>()).FirstOrDefault(e =>
            e != null && !IsWeb(e) &&
            string.Equals(e.ChromeId, chromeId, StringComparison.Ordinal));
    }

    /// <summary>One CWS search hit as a child. Not a catalog default, but picking it selects it right away and
    /// marks it touched.</summary>
    public static (BrowserExtension ext, NewPcTask child) WebChild(ExtWebItem it, int order)
    {
        // When the hit cannot become an extension, both halves of the pair are null, so callers
        // must check before use.
        BrowserExtension e = ExtWebSearchLogic.ToExtension(it);
        if (e == null) return (null, null);
        // The false/true argument picks the Vietnamese or the English wording of the rating and
        // user-count line.
        string unrev = ExtWebSearchLogic.Stats(it.Rating, it.Users, false), unrevEn = ExtWebSearchLogic.Stats(it.Rating, it.Users, true);
        var child = new NewPcTask
        {
            Id = TaskId(e), Vi = e.Name, En = e.NameFor(true),
            SubVi = (it.Curated ? "Chrome Web Store" : "Chrome Web Store · chưa qua EVVOVO duyệt"),
            SubEn = (it.Curated ? "Chrome Web Store" : "Chrome Web Store · not reviewed by EVVOVO"),
            IconKey = "browserext", Tab = NewPcTab.BrowserExt, Stage = NewPcStage.App,
            Order = order, ParentId = GroupId,
            DefaultSelected = false,
        };
        // The stats suffix is added only when there is one, so curated hits with no stats keep the
        // bare store label.
        if (unrev.Length > 0) { child.SubVi += " · " + unrev; child.SubEn += " · " + unrevEn; }
        // The icon option is written only for a store icon URL; otherwise it is left absent.
        if (ExtWebSearchLogic.IsStoreIcon(it.IconUrl)) child.Options[IconOpt] = it.IconUrl;
        // This is always written, so ToRecord can tell a curated pick ("0") from an unreviewed
        // one.
        child.Options[UnrevOpt] = it.Curated ? "0" : "1";
        // DefaultSelected stays false. The selection comes from the pick itself, and Touched marks
        // it as a staff choice.
        child.Selected = true;
        child.Touched = child.DefaultsApplied = true;
        return (e, child);
    }

    /// <summary>The two per-child CWS options (icon / unreviewed flag).</summary>
    public static bool IsWebOption(string key) => key == IconOpt || key == UnrevOpt;

    /// <summary>The profile record for one CWS child (null for non-web or bad id).</summary>
    public static ProfileBrowserExt ToRecord(NewPcTask t)
    {
        if (!IsWeb(t)) return null;
        // IsWeb has already confirmed the prefix, so stripping it leaves the bare Chrome id. That
        // id is then validated.
        string id = ExtId(t).Substring(WebIdPrefix.Length);
        if (!BrowserExtensionParser.IsExtensionId(id)) return null;
        // The icon is checked again on the way out, and a missing or non-"0" flag records the pick
        // as unreviewed.
        return new ProfileBrowserExt
        {
            ChromeId = id,
            Name = t.Vi ?? "",
            Icon = t.Options.TryGetValue(IconOpt, out var i) && ExtWebSearchLogic.IsStoreIcon(i) ? i : "",
            Unreviewed = !t.Options.TryGetValue(UnrevOpt, out var u) || u != "0",
        };
    }

    /// <summary>Record → <see cref="ExtWebItem"/> replay row: id/name/icon/curated; invalid, blocked or duplicate
    /// ids and block-word hits are skipped, names are stripped of control characters and capped at 120 chars,
    /// and at most 200 rows are returned.</summary>
    public static List<ExtWebItem> AcceptRecords(IEnumerable<ProfileBrowserExt> records, BrowserExtSearchConfig cfg)
    {
        // A null config behaves as Off.
        cfg ??= BrowserExtSearchConfig.Off;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var items = new List<ExtWebItem>();
        foreach (var r in records ?? Enumerable.Empty<ProfileBrowserExt>())
        {
            string id = (r?.ChromeId ?? "").Trim();
            // Duplicates are caught before the block-word test. If the first record for an id is
            // dropped for a block word, later records with that id are dropped too.
            if (!BrowserExtensionParser.IsExtensionId(id) || cfg.BlockIds.Contains(id) || !seen.Add(id)) continue;
            // Control characters are removed before trimming and before the 120-char cap.
            string name = new string((r.Name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
            if (name.Length > 120) name = name.Substring(0, 120);
            // Block words are matched ordinally against the lower-cased name, so they only hit
            // when stored in lower case.
            string low = name.ToLowerInvariant();
            if (cfg.BlockWords.Any(w => low.Contains(w, StringComparison.Ordinal))) continue;
            items.Add(new ExtWebItem
            {
                Id = id,
                Name = name.Length > 0 ? name : id,
                IconUrl = ExtWebSearchLogic.IsStoreIcon(r.Icon) ? r.Icon : "",
                Curated = !r.Unreviewed,
            });
            // The cap counts accepted rows, not input records.
            if (items.Count >= 200) break;
        }
        return items;
    }

    /// <summary>Each <b>new</b> child (id not in <paramref name="seen"/>) gets its catalog default stamped —
    /// selected when it defaults to install and isn't already Present or Unsupported — then every child id in
    /// <paramref name="tasks"/> is added to the returned set (the caller's write-back). A seen child keeps
    /// whatever staff set it to, and a child that vanished from the list is dropped so it re-defaults if it ever
    /// comes back. Also stamps <see cref="NewPcTask.DefaultsApplied"/> on the new children.</summary>
    public static HashSet<string> ApplyNewDefaults(IEnumerable<NewPcTask> tasks, ICollection<string> seen)
    {
        // Ids compare case-insensitively here. The prior set is a copy, so the caller's collection
        // is not changed.
        var prior = new HashSet<string>(seen ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // The result starts from every earlier id, so ids seen before stay in it even when absent
        // from tasks.
        var next = new HashSet<string>(prior, StringComparer.OrdinalIgnoreCase);
        foreach (var t in (tasks ?? Enumerable.Empty<NewPcTask>()).Where(IsChild))
        {
            next.Add(t.Id);
            if (!prior.Contains(t.Id))
            {
                // A new child with DefaultSelected false always ends up cleared here, whatever it
                // was set to before.
                t.Selected = t.DefaultSelected && t.State is not (NewPcState.Present or NewPcState.Unsupported);
                t.DefaultsApplied = true;
            }
        }
        return next;
    }

    // ---- group toggle — shared by the Case screen and the pkg customizer, kept HERE so the two toggles
    //      cannot drift apart ----
    /// <summary>The group-header tick lights/clears every child. A child only comes ON when it defaults to
    /// install AND is plannable. Every child is marked Touched so recompute won't overwrite this override.</summary>
    public static void SetGroup(IEnumerable<NewPcTask> kids, bool on)
    {
        foreach (var kid in kids ?? Enumerable.Empty<NewPcTask>())
        {
            // Turning off clears every child. Turning on lights only children that default to
            // install and are plannable. Children with DefaultSelected false end up off either
            // way.
            kid.Selected = on && kid.DefaultSelected && kid.Plannable;
            // Touched is set in both directions, so a clear is kept as firmly as a tick.
            kid.Touched = true;
        }
    }

    // ---- inventory collapse ---------------------------------------------------------------------
    /// <summary>How many inventory rows the selected <paramref name="tasks"/> show: every selected non-group task
    /// outside the group, plus one row for all selected children together.</summary>
    public static int CountCollapsed(IEnumerable<NewPcTask> tasks)
    {
        // Group headers never count. Example: 3 selected ordinary tasks and 4 selected children
        // give 3 + 1 = 4 rows.
        var kept = (tasks ?? Enumerable.Empty<NewPcTask>()).Where(t => t != null && t.Selected && !t.IsGroup).ToList();
        return kept.Count(t => !IsChild(t)) + (kept.Any(IsChild) ? 1 : 0);
    }

    // ---- per-profile cross-browser targeting -----------------------------------------------
    /// <summary>Pure — the ZIP tri-state's base: installed, update available, or Pending (EVVOVO unpacks the
    /// personal build, the staff load it in the browser).</summary>
    public static (NewPcState State, string Vi, string En) ZipBaseState(ExtZipState s) => s switch
    {
        ExtZipState.Installed => (NewPcState.Present, "", ""),
        ExtZipState.UpdateAvailable => (NewPcState.UpdateAvailable, "có bản mới", "update available"),
        _ => (NewPcState.Pending, "bản cá nhân (ZIP) — EVVOVO giải nén, bạn tự tải vào trình duyệt",
            "personal build (ZIP) — EVVOVO unpacks it, you load it in the browser")};

    /// <summary>Pure — upgrades a v1 profile's stored target once (absent <see cref="TargetVerKey"/> = predates
    /// the schema): a stored "both" becomes Chrome-only and the version is stamped. Returns whether the
    /// dictionary changed.</summary>
    public static bool MigrateDefaultTarget(IDictionary<string, string> opts)
    {
        // && binds tighter than ||, so this returns early only for a null dictionary or a version
        // already equal to "2". Any other stored version is migrated.
        if (opts == null || opts.TryGetValue(TargetVerKey, out var v) && v == "2") return false;
        // The version is stamped even when no target is stored, so the first call on such a
        // dictionary reports a change.
        opts[TargetVerKey] = "2";
        if (opts.TryGetValue(TargetKey, out var s) && BrowserExtTarget.Parse(s).GetValueOrDefault() == ExtTarget.Both)
            opts[TargetKey] = BrowserExtTarget.ToKey(ExtTarget.Chrome);
        return true;
    }

    /// <summary>The selected browsers' states, dropping the rest — so <see cref="BaseState"/> / <see cref="Run"/>
    /// read one place and can't disagree. null target = all browsers.</summary>
    public static IReadOnlyDictionary<BrowserKind, ExtBrowserState> ForTarget(
        BrowserExtension e, IReadOnlyDictionary<BrowserKind, ExtBrowserState> states, ExtTarget? target)
    {
        // With no target, or null states, the input dictionary itself is returned, not a copy.
        if (target is not { } tgt || states == null) return states;
        var keep = BrowserExtTarget.Targets(e, tgt);
        return states.Where(kv => keep.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    /// <summary>ONE place the target is read from a task: stored pick (<see cref="TargetKey"/>), parsed and
    /// passed through <see cref="BrowserExtTarget.Normalize"/> with the browsers present.</summary>
    public static ExtTarget TargetOf(NewPcTask t, string progId, IEnumerable<BrowserKind> present) =>
        BrowserExtTarget.Normalize(t != null && t.Options.TryGetValue(TargetKey, out var v)
            ? BrowserExtTarget.Parse(v) : null, progId, present);

    // ---- client verb ----------------------------------------------------------------------------------
    /// <summary>The idempotent verb: write EVVOVO's per-browser force-list value(s) into every targeted browser
    /// where the extension is not installed yet, then report the result. <paramref name="target"/> NARROWS which
    /// browsers the child acts on (null = all).</summary>
    public static NewPcResult Run(BrowserExtension e, BrowserExtSnapshot snap, IExtRegistry reg, ExtTarget? target = null)
    {
        if (e == null) return new NewPcResult(NewPcState.Unsupported,
            "Tiện ích không còn trong danh mục đã duyệt.", "The extension is no longer in the approved catalog.");
        var states = ForTarget(e, snap.StatesOf(e.Id), target);
        // Browsers are walked in the snapshot's fixed order. Only NotInstalled ones are written,
        // so a rerun leaves installed browsers alone.
        var targets = BrowserExtSnapshot.Browsers.Where(b => states.TryGetValue(b, out var s) && s == ExtBrowserState.NotInstalled).ToList();
        // With nothing to write, the result is Present when installed everywhere, or NeedsAction
        // naming the supported browsers.
        if (targets.Count == 0)
            return BrowserExtLogic.PresentEverywhere(states)
                ? new NewPcResult(NewPcState.Present, "", "")
                : new NewPcResult(NewPcState.NeedsAction, NoBrowserText(e).Vi, NoBrowserText(e).En);
        try
        {
            BrowserExtLogic.Apply(reg, BrowserExtLogic.InstallWrites(e, targets, snap.Is64));
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or System.IO.IOException)
        {
            return new NewPcResult(NewPcState.Failed, "Không ghi được khoá cài tiện ích (cần quyền quản trị).",
                "Could not write the extension install key (administrator rights needed).");
        }
        // The notice names only the browsers written in this run.
        var notice = InstalledNotice(targets);
        return new NewPcResult(NewPcState.Success, notice.Vi, notice.En);
    }

    /// <summary>A personal (ZIP) build: downloaded, checked and unpacked into its own folder as the
    /// install hub does (<see cref="ExtZipGuide.InstallAsync"/>); the staff then load that folder in
    /// the browser.</summary>
    public static async System.Threading.Tasks.Task<NewPcResult> RunZipAsync(BrowserExtension e)
    {
        var r = await ExtZipGuide.InstallAsync(e);
        return r.Ok
            ? new NewPcResult(NewPcState.Success, "đã giải nén vào " + r.Folder + " — tải vào trình duyệt bằng \"Tải tiện ích đã giải nén\"",
                "unpacked to " + r.Folder + " — load it in the browser with \"Load unpacked\"")
            : new NewPcResult(NewPcState.Failed, r.Vi, r.En);
    }

    /// <summary>The notice <see cref="Run"/> leaves behind for THESE target browsers: on next launch the browser
    /// asks to enable the extension. Returns (vi, en).</summary>
    public static (string Vi, string En) InstalledNotice(IReadOnlyCollection<BrowserKind> targets)
    {
        string names = BrowserNames(targets);
        return Bi("Lần mở " + names + " tới, trình duyệt sẽ hỏi bật tiện ích — bấm Bật tiện ích.",
            "Next time you open " + names + ", the browser will ask to enable the extension — click Enable extension.");
    }

    /// <summary>"Máy chưa có …" — names every browser the extension supports.</summary>
    public static (string Vi, string En) NoBrowserText(BrowserExtension e)
    {
        // A null extension supports nothing, and BrowserNames then falls back to "Chrome / Edge".
        string names = BrowserNames(BrowserExtSnapshot.Browsers.Where(b => e != null && e.Supports(b)).ToList());
        return Bi("Máy chưa có " + names + " — cài trình duyệt rồi chạy lại.",
            names + " is not on this PC — install the browser and run again.");
    }

    /// <summary>"Chrome" / "Edge" / "Chrome / Edge" in enum order — the wording the install verdicts use.</summary>
    public static string BrowserNames(IEnumerable<BrowserKind> list)
    {
        // Duplicates are dropped and the list is sorted by enum value. Example: [Edge, Chrome,
        // Edge] gives "Chrome / Edge". Any kind other than Chrome is labelled "Edge".
        var ordered = (list ?? Enumerable.Empty<BrowserKind>()).Distinct().OrderBy(b => b).ToList();
        return ordered.Count == 0 ? "Chrome / Edge" : string.Join(" / ", ordered.Select(b => b == BrowserKind.Chrome ? "Chrome" : "Edge"));
    }
}
