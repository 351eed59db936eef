/*
 * Turns the New PC wizard's current selections, or what this PC has installed and set, into a
 * saved profile, and carries an opened profile through load, review and install. Both save paths
 * go through WriteProfile, which reports errors instead of throwing, so callers use the file's
 * existence to decide whether to adopt the profile. Opening checks the file and asks before
 * loading a modified profile. It then applies the plan to Tasks unless a saved run state matches,
 * waits for pending terms, records the run state and drives the wizard's Review step. _profileRun
 * and ProfileService.ActiveJobSource stay set for the run and are cleared on an error or when
 * Review is left without starting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SysInfoWpf.Services;
using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.Profiles;
using SysInfoWpf.Services.Prefs;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.Wizard;

namespace SysInfoWpf.Views;

// Profiles on the New PC wizard: save-as, "create from this PC", open,
// and the open-profile flow (review -> install -> resume).
internal sealed partial class NewPcSetupPanel
{
    /// <summary>
    /// Exceptions from the save become a status message and are not rethrown, so a caller learns of
    /// success only by checking that the file exists afterwards.
    /// </summary>
    private void WriteProfile(Profile p, string path)
    {
        try
        {
            ProfileService.Save(p, path);
            // A roaming save losing the cloud copy is never success: say so, then keep going.
            if (ProfileService.LastSyncWarning is { } warn)
                Say(warn.Item1, warn.Item2);
            else if (ProfileService.SyncStatus(p.Name) == ProfileSync.Status.Pending)
                Say($"Đã lưu hồ sơ \"{p.Name}\" vào máy này, đang đồng bộ lên tài khoản: {ProfileUi.Counts(p)}.",
                    $"Saved profile \"{p.Name}\" on this PC, syncing to your account: {ProfileUi.Counts(p)}.");
            else
                Say($"Đã lưu hồ sơ \"{p.Name}\" vào máy này: {ProfileUi.Counts(p)}.",
                    $"Saved profile \"{p.Name}\" on this PC: {ProfileUi.Counts(p)}.");
        }
        catch (Exception ex) { Say("Không lưu được hồ sơ: " + Diag.UserReason(ex), "Could not save the profile: " + Diag.UserReason(ex)); }
    }

    private void SaveAsProfile()
    {
        if (Busy) return;
        // A task counts when it is a selected non-group task or a toggle that IsMetToggle accepts;
        // the check runs before the dialog so the user is not asked for a path for nothing.
        if (!Tasks.Any(t => (t.Selected && !t.IsGroup) || ProfilePlanLogic.IsMetToggle(t)))
        { Say("Chưa chọn mục nào để lưu vào hồ sơ.", "Nothing is selected to save in the profile."); return; }
        string path = AskSavePath(L("Lưu thiết lập đang chọn", "Save current setup"),
            L("Hồ sơ mới", "New profile"), out string name);
        if (path == null) return;          // save dialog cancelled: nothing changed yet
        var p = ProfilePlanLogic.FromTasks(Tasks, name, "", DateTime.UtcNow,
            ProfilePlanLogic.AdvancedOf(_customOrder, _order, _rules));
        // Checked again after building, because the built profile can still hold no software, no
        // settings and no Office; in that case nothing is written even though a path was picked.
        if (p.Software.Count + p.Settings.Count == 0 && p.Office == null)
        { Say("Chưa chọn mục nào để lưu vào hồ sơ.", "Nothing is selected to save in the profile."); return; }
        WriteProfile(p, path);
        if (File.Exists(path))             // saved: this is now the working profile
        {
            SetCurrentProfile(p.Name);
            // The content hash of what was written is kept next to the current profile name.
            _savedSha = ProfileFormat.ContentSha256(p);
        }
    }

    private async Task CreateFromMachineSafeAsync()
    {
        // Any failure is logged and shown only while the panel is Alive; nothing propagates to the
        // awaiting caller.
        try { await CreateFromMachineAsync(); }
        catch (Exception ex)
        {
            Diag.Log("Profile", "Error", "from-machine", ex);
            if (Alive) Say("Không tạo được hồ sơ từ máy này: " + Diag.UserReason(ex),
                "Could not create a profile from this PC: " + Diag.UserReason(ex));
        }
    }

    private async Task CreateFromMachineAsync()
    {
        if (Busy) return;
        // Installed apps from the catalog's detections. Apps on the uninstall list that
        // match no catalog app become profile notes.
        var catalog = CatalogList().Select(e => Hub.NewPcApp(e.Item1)).Where(i => i != null)
            .GroupBy(i => i.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        // The catalog was deduplicated by Id, ignoring case and keeping the first entry. An app
        // counts as installed when it is present, has an update, or reports a non-empty version;
        // an unknown version is stored as "".
        var installed = catalog.Where(i => i.Present || i.HasUpdate || (i.Installed ?? "").Length > 0)
            .Select(i => (i.Id, i.Installed ?? "")).ToList();
        Say("Đang đọc danh sách ứng dụng đã cài…", "Reading installed apps…");
        // Both language names of every catalog app, without blanks, are used to drop uninstall
        // entries that already match a catalog app.
        var names = catalog.SelectMany(i => new[] { i.NameEn, i.NameVi })
            .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
        // The inventory is read off the UI thread; system components and blank names are skipped,
        // and each remaining entry is compared with every catalog name through SameApp.
        var notes = await Task.Run(() =>
            SoftwareInventoryReader.Read().Uninstall
                .Where(u => !u.SystemComponent && u.DisplayName.Length > 0
                            && !names.Any(n => SoftwareDetectLogic.SameApp(n, u.DisplayName)))
                .Select(u => u.DisplayName).ToList());

        string path = AskSavePath(L("Tạo từ máy này", "Create from this PC"),
            L("Máy này", "This PC"), out string name);
        // Cancelling clears the "Reading installed apps" status set earlier.
        if (path == null) { Say("", ""); return; }
        var p = ProfilePlanLogic.FromMachine(installed, notes, name, DateTime.UtcNow, MachineToggles());
        WriteProfile(p, path);
        // The extra summary replaces WriteProfile's message only when there are notes and the file
        // was written.
        if (p.Notes.Count > 0 && File.Exists(path))
            Say($"Đã lưu hồ sơ \"{p.Name}\": {p.Software.Count} phần mềm khớp danh mục, {p.Settings.Count} thiết lập Windows theo máy này; {p.Notes.Count} app không có trong danh mục được ghi vào phần ghi chú của hồ sơ.",
                $"Saved profile \"{p.Name}\": {p.Software.Count} apps match the catalog, {p.Settings.Count} Windows settings from this PC; {p.Notes.Count} apps not in the catalog were listed in the profile notes.");
    }

    /// <summary>
    /// Yields one (Id, DoOn, current state) tuple per non-group toggle task; the third value stays
    /// null when the toggle is blocked or its current state is unknown.
    /// </summary>
    private List<(string, bool, bool?)> MachineToggles()
    {
        var list = new List<(string, bool, bool?)>();
        foreach (var t in Tasks.Where(t => t != null && t.Toggle && !t.IsGroup))
        {
            bool? mixed = null;
            // What the PC shows now, from the toggle's parts when it has them; none while blocked.
            if (!_toggleBlock.ContainsKey(t.Id) && _now.TryGetValue(t.Id, out bool? seen) && seen != null)
                mixed = _parts.TryGetValue(t.Id, out var pp) && pp.Count > 0 ? NewPcSystemLogic.PartsNow(pp) : seen;
            list.Add((t.Id, t.DoOn, mixed));
        }
        return list;
    }

    // The panel's Open: Windows' file dialog opened to the profile library folder.
    private void OpenProfileDialog()
    {
        if (Busy) return;
        ProfileService.LibraryFiles();            // reconcile before showing the folder
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = L("Mở hồ sơ EVVOVO", "Open EVVOVO profile"),
            Filter = L("Hồ sơ EVVOVO (*.json)|*.json", "EVVOVO profile (*.json)|*.json"),
            InitialDirectory = EnsureLibrary()
        };
        // ShowDialog returns bool?, so only an explicit true opens the chosen file.
        if (dlg.ShowDialog(Hub) == true) OpenProfileFile(dlg.FileName);
    }

    private void OpenProfileFile(string path)
    {
        if (Busy) { Say("Đang chạy thiết lập — mở hồ sơ sau khi chạy xong.", "Setup is running — open the profile after it finishes."); return; }
        var opened = ProfileService.Open(path);
        // A profile that cannot run only produces a warning with the reason in both languages;
        // nothing is loaded.
        if (!opened.CanRun)
        {
            AppDialog.Show(Hub, L("Không mở được hồ sơ: " + opened.ReasonVi, "Could not open the profile: " + opened.ReasonEn),
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A profile edited after it was created loads only when the user agrees.
        if (opened.Status == ProfileOpenStatus.Modified)
        {
            // Each difference becomes a bulleted line per language, and L picks the one to show.
            string diffVi = string.Join("\n", opened.Diff.Select(d => "• " + d.Vi));
            string diffEn = string.Join("\n", opened.Diff.Select(d => "• " + d.En));
            if (AppDialog.Show(Hub, L("Hồ sơ đã bị thay đổi sau khi tạo:\n" + diffVi + "\n\nVẫn nạp hồ sơ này?",
                    "The profile was changed after it was created:\n" + diffEn + "\n\nLoad this profile anyway?"),
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
        }
        // Not awaited: StartProfileAsync catches and reports its own exceptions.
        _ = StartProfileAsync(new ProfileService.PendingRun(opened.Profile, path, false));
    }

    // The async entry point: an exception here would otherwise go unseen and leave the run
    // and its job source set.
    private async Task StartProfileAsync(ProfileService.PendingRun r)
    {
        try { await StartProfileCoreAsync(r); }
        catch (Exception ex)
        {
            Diag.Log("Profile", "Error", "start", ex);
            // The run and job source are cleared so a failed start leaves no profile marked as
            // active.
            _profileRun = null;
            ProfileService.ActiveJobSource = null;
            if (Alive) Say("Không chạy được hồ sơ: " + Diag.UserReason(ex), "Could not run the profile: " + Diag.UserReason(ex));
        }
    }

    private async Task StartProfileCoreAsync(ProfileService.PendingRun r)
    {
        if (r?.Profile == null) return;
        if (Busy) { Say("Đang chạy thiết lập — mở hồ sơ sau khi chạy xong.", "Setup is running — open the profile after it finishes."); return; }
        var p = r.Profile;
        // Resume: the saved run state matches this profile, so the plan is not applied again.
        var rs = ProfileRunState.Load(ProfileRunState.DefaultPath);
        // Resume needs the Resumed flag, a saved state that loads, and a state that Matches this
        // profile; anything else applies the plan fresh.
        bool resume = Resumed && rs != null && rs.Matches(p);

        if (!resume)
        {
            var webAdded = AddWebFromProfile(p);
            var applied = ProfilePlanLogic.ApplyTo(p, Tasks);
            // Web tasks added from the profile are selected after ApplyTo, but only those that are
            // Plannable.
            foreach (var t in webAdded.Where(t => t.Plannable)) t.Selected = true;
            // Browser-add-on target from the profile (null = no explicit steps).
            if (ProfilePlanLogic.BextTargetOf(p) is { } bt) { _bextTarget = bt; ApplyBrowserExtTarget(); }
            // Every non-group toggle is recalculated once the plan has changed the tasks.
            foreach (var t in Tasks.Where(t => t.Toggle && !t.IsGroup).ToList()) ToggleRecalc(t);
            SyncBatteryPick();           // a profile battery plan follows into the computer step
            UseAdvanced(p.Advanced);
            if (p.Name.Length > 0) SetCurrentProfile(p.Name);
            // Software the profile names but the task list lacks is added under a "Profile" group
            // and picked at once.
            if (applied.MissingSoftware.Count > 0)
            {
                var g = ProfileGroup("Hồ sơ", "Profile");
                ApplyPicked(applied.MissingSoftware.Select(id => (id, g.vi, g.en)).ToList(),
                    new HashSet<string>(applied.MissingSoftware, StringComparer.OrdinalIgnoreCase), false);
            }
            foreach (var t in Tasks) t.Touched = true;
        }
        DoRefresh();
        Say("Đang đối chiếu hồ sơ \"" + p.Name + "\" với máy này…",
            "Checking profile \"" + p.Name + "\" against this PC…");

        // Polls every 500 ms up to 120 times, about 60 seconds at most. It stops early once no
        // terms are pending and carries on even if some still are.
        for (int i = 0; i < 120 && Hub.NewPcTermsPending(TermsIds()); i++) await Task.Delay(500);
        if (!Alive) return;
        // During the wait the panel may have closed or another run started, so both are checked
        // again.
        if (Busy) { Say("Đang chạy thiết lập — mở hồ sơ sau khi chạy xong.", "Setup is running — open the profile after it finishes."); return; }
        // A declined review ends here, before any run state or job source is written.
        if (!ReviewProfile(p, r.Unattended)) { Say("Đã hủy phiên hồ sơ \"" + p.Name + "\".", "Profile session \"" + p.Name + "\" cancelled."); return; }
        _profileRun = r;
        _profileStartUtc = resume ? rs.StartedUtc : DateTime.UtcNow;   // resume keeps the original time
        ProfileService.ActiveJobSource = ProfilePlanLogic.JobSource(p.Name);
        // The saved state carries the content hash that a later resume compares through Matches.
        new ProfileRunState { ProfileName = p.Name, ProfilePath = r.Path ?? "",
            ContentSha256 = ProfileFormat.ContentSha256(p), StartedUtc = _profileStartUtc,
            Unattended = r.Unattended }.Save(ProfileRunState.DefaultPath);
        DoRefresh();

        (int apps, int settings) = ProfilePlanLogic.LoadCounts(p, Tasks);
        var (vi, en) = ProfilePlanLogic.LoadedText(p.Name, apps, settings, false);
        // The profile's review is this wizard's own Review step; when the step does not open,
        // the panel reports the loaded state.
        Host.GoTo(WizardStep.Review);
        // GoTo may not reach Review; the loaded state is then only summarised.
        if (Host.State.Step != WizardStep.Review)
        { ProfileSummary(); Say(vi, en); return; }
        // Restore an already agreed state.
        if (_profileAgreed) Host.Review.Agree.IsChecked = true;
        if (r.Unattended)
        {
            // Unattended runs press the Review step's primary button themselves; if that does not
            // make the panel Busy, the run is only summarised.
            Host.Review.Primary.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            if (!Busy) { ProfileSummary(); Say(vi, en); return; }
        }
        else
        {
            var h = ProfilePlanLogic.LoadedText(p.Name, apps, settings, true);
            Say(h.Vi, h.En);
        }
        while (Alive && !Busy && Host.State.Step == WizardStep.Review) await Task.Delay(500);
        if (!Busy)
        {
            // Review left without starting: the run ends here.
            _profileRun = null;
            ProfileService.ActiveJobSource = null;
            return;
        }
        while (Alive && Busy) await Task.Delay(500);  // installer running: leave the step alone
        // The summary is shown only if this run is still the active one, not one that replaced it
        // meanwhile.
        if (Alive && ReferenceEquals(_profileRun, r)) ProfileSummary();
    }

    private static (string vi, string en) ProfileGroup(string vi, string en) => (vi, en);

    /// <summary>
    /// Returns null when the hub does not know the id; a null Approved or Installed value becomes
    /// "".
    /// </summary>
    private ProfileAppFacts Facts(string id)
    {
        var a = Hub.NewPcApp(id);
        return a == null ? null : new ProfileAppFacts(
            a.NameVi, a.NameEn, a.CanInstall, a.HasWinget, a.Direct, a.Present, a.HasUpdate, a.Interactive,
            a.Approved ?? "", a.Installed ?? "");
    }

    private bool SettingAlreadyDone(ProfileSetting s)
    {
        // The setting's id is mapped through MergedId and matched to a non-group task, ignoring
        // case.
        var t = Tasks.FirstOrDefault(x => !x.IsGroup && string.Equals(x.Id, NewPcSystemLogic.MergedId(s.Id), StringComparison.OrdinalIgnoreCase));
        if (t == null) return false;
        // For a toggle with a "want" option and a known current value, done means they agree: want
        // "On" with the toggle now on gives true. Otherwise done falls back to the task's state
        // being Present.
        if (t.Toggle && s.Options != null && s.Options.TryGetValue("want", out string w)
            && ToggleNow(t) is { } now) return now == string.Equals(w?.ToString(), "on", StringComparison.OrdinalIgnoreCase);
        return t.State == NewPcState.Present;
    }
}
