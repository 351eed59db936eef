/*
 * A modal window that walks a technician through the check steps of a session, recording a verdict
 * and notes for each step, and persists the session through FullCheckStore. The current session
 * object is the shared state: ShowSession binds it to the controls, StepList_SelectionChanged
 * fills the detail pane from the selected step, and SyncFromUi copies edited text back before each
 * save. Saves happen on each verdict, on Save, before a new session or a history entry replaces
 * the current one, and when the window closes. Two flags silence the selection handlers while the
 * code itself repopulates the step list or the history combo. Battery health is taken only from an
 * existing cache and compared with the newest earlier session that has the same device label.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Views.Controls;

namespace SysInfoWpf.Views;

public partial class FullCheckWindow : Window
{
    /// <summary>
    /// Replaced as a whole on New, history open and Delete, and each replacement is followed by
    /// ShowSession so the controls never show a stale session.
    /// </summary>
    private FullCheckSession _session;
    /// <summary>
    /// Set while the code rebinds the list or fills the detail pane, so notes in NotesBox are not
    /// written into a step they do not belong to.
    /// </summary>
    private bool _selectionBusy;
    /// <summary>
    /// Set while the history combo is repopulated, so clearing and resetting its selection does not
    /// open a session.
    /// </summary>
    private bool _loadingHistory;

    public FullCheckWindow()
    {
        InitializeComponent();
        DialogSizing.ClampMaxSize(this);
        _session = FullCheckService.CreateSession();
        ShowSession();
        ReloadHistory();
        // Saving on close stores edits without a Save click; if saving throws, a warning is shown
        // and the window still closes because the handler never cancels the event.
        Closing += (s, e) =>
        {
            try { StoreCurrent(); }
            catch (Exception ex)
            {
                AppDialog.Show(this, L("Không lưu được lịch sử kiểm tra: ", "Could not save the check history: ") + Diag.UserReason(ex), "QA98", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
    }

    private void ShowSession()
    {
        // The busy flag stops the rebind from writing the old NotesBox text into a step; it is
        // cleared before SelectedIndex is set so the handler does fill the pane for the first
        // step.
        _selectionBusy = true;
        DeviceBox.Text = _session.DeviceLabel;
        TechnicianBox.Text = _session.Technician;
        // Clearing ItemsSource first makes the list rebuild its rows even when the same collection
        // is assigned again.
        StepList.ItemsSource = null;
        StepList.ItemsSource = _session.Steps;
        _selectionBusy = false;
        StepList.SelectedIndex = 0;
        RefreshSummary();
        RefreshBatteryTrend();
    }

    private FullCheckStep? Selected => StepList.SelectedItem as FullCheckStep;

    private void StoreSelectedNotes()
    {
        // A null text box value is stored as an empty string.
        if (Selected != null && !_selectionBusy) Selected.Notes = NotesBox.Text ?? "";
    }

    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    public static void Open(Window owner)
    {
        // Any exception while building or showing the window is reported against the owner instead
        // of propagating.
        try { new FullCheckWindow { Owner = owner }.ShowDialog(); }
        catch (Exception ex)
        {
            AppDialog.Show(owner, L("Không mở được Kiểm tra tổng th\u1EC3: ",
                "Could not open Full Check: ") + Diag.UserReason(ex),
                "QA98", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SyncFromUi()
    {
        // The selected step's notes are otherwise written only on focus loss or a selection
        // change, so they are taken here before anything is saved.
        StoreSelectedNotes();
        _session.DeviceLabel = DeviceBox.Text;
        _session.Technician = TechnicianBox.Text;
        CaptureBatteryFromExistingCache();
    }

    private void StoreCurrent()
    {
        // Exceptions from the store propagate; each caller reports them in its own way. The trend
        // is refreshed after saving so the lookup sees the stored state.
        SyncFromUi();
        FullCheckStore.Save(_session);
        RefreshBatteryTrend();
        var timestamp = DateTime.Now.ToString("HH:mm:ss");
        TxtSaveInfo.Text = L("\u0110ã l\u01b0u trên máy l\u00fac ", "Saved on this PC at ") + timestamp + L(". Không \u0111\u1ed3ng b\u1ed9 lên m\u00e1y ch\u1ee7.", ". Not synced to the server.");
    }

    // Uses only an already available cache from the Battery page. This avoids a
    // Save click starting a long-running battery query or changing verdict flow.
    private void CaptureBatteryFromExistingCache()
    {
        var battery = BatteryService.Latest;
        // Relative capacities or zero values skip the capture and leave any earlier BatteryHealth
        // on the session as it was.
        if (battery == null || !battery.HasBattery || battery.CapacityRelative || battery.DesignedMWh <= 0 || battery.FullChargedMWh <= 0) return;
        var health = 100.0 * battery.FullChargedMWh / battery.DesignedMWh;
        // Example: 42500 of 50000 mWh gives 85.0 and is kept; 80000 of 50000 gives 160 and is
        // discarded.
        if (health is < 1 or > 150) return;

        // Each valid capture replaces the previous record, so CapturedAt follows the most recent
        // save that found a usable cache.
        _session.BatteryHealth = new BatteryHealthRecord
        {
            CapturedAt = DateTimeOffset.UtcNow,
            DesignedMWh = battery.DesignedMWh,
            FullChargedMWh = battery.FullChargedMWh,
            CycleCount = battery.CycleCount
        };
    }

    private void RefreshBatteryTrend()
    {
        var current = _session.BatteryHealth;
        if (current == null)
        {
            TxtBatteryTrend.Text = L("S\u1EE9c khỏe pin: chưa có s\u1ed1 \u0111o h\u1ee3p lệ. M\u00e1y bàn ho\u1eb7c thi\u1ebft bị không c\u00f4ng b\u1ed1 d\u1eef liệu sẽ \u0111\u1ec3 tr\u1ed1ng.", "Battery health: no valid reading. Left blank on desktops or devices that do not report it.");
            return;
        }

        var currentText = current.HealthPercent.ToString("0.0");
        var text = L($"Dung lượng pin: {currentText}% thiết kế ({current.FullChargedMWh} / {current.DesignedMWh} mWh).",
                      $"Battery capacity: {currentText}% of design ({current.FullChargedMWh} / {current.DesignedMWh} mWh).");

        var device = (_session.DeviceLabel ?? "").Trim();
        // A blank label or the generic "Laptop / PC" label is not compared with other sessions.
        if (device.Length > 0 && device != "Laptop / PC")
        {
            // Candidates are the sessions returned by Recent(35), without the current session's
            // Id, with a label equal after trimming and ignoring case, and with a reading; the one
            // with the latest CapturedAt wins.
            var previous = FullCheckStore.Recent(35)
                .Where(s => s.Id != _session.Id &&
                            string.Equals(s.DeviceLabel?.Trim(), device, StringComparison.OrdinalIgnoreCase) &&
                            s.BatteryHealth != null)
                .OrderByDescending(s => s.BatteryHealth!.CapturedAt)
                .FirstOrDefault();
            if (previous?.BatteryHealth != null)
            {
                // Example: 85.04 now against 87.0 before gives -1.96, rounded to -2.0 and shown as
                // "-2.0"; a rise of 1.2 shows as "+1.2", and no change as "+0.0".
                var delta = Math.Round(current.HealthPercent - previous.BatteryHealth.HealthPercent, 1);
                var signed = delta >= 0 ? "+" + delta.ToString("0.0") : delta.ToString("0.0");
                text += L($" So với phiên trước: {signed} \u0111iểm % (cùng nhãn máy).",
                           $" Versus previous session: {signed} percentage points (same device label).");
            }
        }

        TxtBatteryTrend.Text = text + L(" S\u1ed1 \u0111o không t\u1ef1 quyết \u0111\u1ecbnh k\u1ebft qu\u1ea3 kiểm tra.",
                                          " The reading does not decide the check result.");
    }

    private void ReloadHistory()
    {
        _loadingHistory = true;
        try
        {
            HistoryCombo.ItemsSource = null;
            // A failed read is shown in the status line instead of thrown, so callers continue;
            // the finally block clears the flag in both cases.
            HistoryCombo.ItemsSource = FullCheckStore.Recent(25);
            HistoryCombo.SelectedIndex = -1;
        }
        catch (Exception ex) { TxtSaveInfo.Text = L("Không \u0111\u1ecdc \u0111\u01b0\u1ee3c lịch sử: ", "Could not read the history: ") + Diag.UserReason(ex); }
        finally { _loadingHistory = false; }
    }

    private void StepList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_selectionBusy) return;
        // Selected already points to the new step here, so the step being left is taken from
        // RemovedItems and its notes are saved before NotesBox is overwritten.
        if (e.RemovedItems.Count > 0 && e.RemovedItems[0] is FullCheckStep removed) removed.Notes = NotesBox.Text ?? "";
        _selectionBusy = true;
        var step = Selected;
        TxtCategory.Text = step == null ? L("HẠNG MỤC", "ITEM") : LanguageManager.Translate(step.Category).ToUpperInvariant();
        TxtTitle.Text = step == null ? L("Chọn hạng mục kiểm tra", "Select a check item") : step.Title;
        TxtGuidance.Text = step == null ? "" : step.Guidance;
        // Example: the third of 12 steps shows "03 / 12".
        TxtStepIndex.Text = step == null ? "" : $"{StepList.SelectedIndex + 1:00} / {_session.Steps.Count}";
        NotesBox.Text = step?.Notes ?? "";
        UpdateAdvice(step);
        _selectionBusy = false;
    }

    private void SetVerdict(CheckVerdict verdict)
    {
        var step = Selected;
        if (step == null) return;
        // Notes are stored first so the save below includes them.
        StoreSelectedNotes();
        step.Verdict = verdict;
        UpdateAdvice(step);
        // A save failure only reaches the status line; the new verdict stays set in memory.
        try { StoreCurrent(); }
        catch (Exception ex) { TxtSaveInfo.Text = L("Lỗi lưu: ", "Save error: ") + Diag.UserReason(ex); }
        // The index is captured and restored around the refresh so the same step stays selected
        // while the rows redraw with the new verdict.
        var current = StepList.SelectedIndex;
        StepList.Items.Refresh();
        StepList.SelectedIndex = current;
        RefreshSummary();
    }

    private void UpdateAdvice(FullCheckStep? step)
    {
        // The advice panel appears only for a Failed verdict, with text looked up by the step's
        // Id.
        var show = step != null && step.Verdict == CheckVerdict.Failed;
        AdviceBorder.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        TxtAdvice.Text = show ? FullCheckService.RecommendationFor(step!.Id) : "";
    }

    private void RefreshSummary()
    {
        // An empty step list shows 0 here, while the hero card below shows 100 for the same case.
        // Example: 3 of 12 finished gives 25.
        Progress.Value = _session.Steps.Count == 0 ? 0 : _session.Finished * 100.0 / _session.Steps.Count;
        var finished = _session.Finished;
        var total = _session.Steps.Count;
        var passed = _session.Passed;
        var failed = _session.Failed;
        var pending = total - finished;
        TxtLeftProgress.Text = L($"{finished} / {total} hạng m\u1ee5c \u0111\u00e3 \u0111\u00e1nh gi\u00e1",
                                  $"{finished} / {total} items rated");
        if (HeroFullCheck != null)
        {
            HeroFullCheck.Kind = HeroKitHelper.KindFromProgress(finished, total, failed);
            HeroFullCheck.LiveText = L($"TRỰC TIẾP · {finished} / {total} hạng mục",
                                        $"LIVE · {finished} / {total} items");
            HeroFullCheck.StatusLine = L($"{finished} / {total} hạng mục đã đánh giá · Đạt: {passed} · Cần xử lý: {failed}",
                                          $"{finished} / {total} items rated · Passed: {passed} · Needs attention: {failed}");
            HeroFullCheck.Percent = total == 0 ? 100.0 : finished * 100.0 / total;
        }
        TxtSummary.Text = L($"Đạt: {passed}   ·   C\u1ea7n xử lý: {failed}   ·   Chưa \u0111\u00e1nh gi\u00e1: {pending}",
                             $"Passed: {passed}   ·   Needs attention: {failed}   ·   Not rated: {pending}");
    }

    private void Pass_Click(object sender, RoutedEventArgs e) => SetVerdict(CheckVerdict.Passed);
    private void Fail_Click(object sender, RoutedEventArgs e) => SetVerdict(CheckVerdict.Failed);
    private void Skip_Click(object sender, RoutedEventArgs e) => SetVerdict(CheckVerdict.Skipped);
    private void Reset_Click(object sender, RoutedEventArgs e) => SetVerdict(CheckVerdict.Pending);
    /// <summary>
    /// Both buttons stop at the ends of the list instead of wrapping.
    /// </summary>
    private void Prev_Click(object sender, RoutedEventArgs e) { if (StepList.SelectedIndex > 0) StepList.SelectedIndex--; }
    private void Next_Click(object sender, RoutedEventArgs e) { if (StepList.SelectedIndex < StepList.Items.Count - 1) StepList.SelectedIndex++; }
    /// <summary>
    /// Saving notes on focus loss keeps typed text when the next action is a button click or
    /// closing the window.
    /// </summary>
    private void NotesBox_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e) => StoreSelectedNotes();

    private void BtnNew_Click(object sender, RoutedEventArgs e)
    {
        if (AppDialog.Show(this, L("Tạo phiên mới? Phiên hiện tại sẽ được lưu vào lịch sử.", "Start a new session? The current session will be saved to history."),
                L("QA98 - Phiên mới", "QA98 - New Session"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            // The current session is replaced only after a successful save; if saving throws, it
            // stays loaded.
            StoreCurrent();
            _session = FullCheckService.CreateSession();
            ShowSession();
            ReloadHistory();
        }
        catch (Exception ex) { AppDialog.Show(this, Diag.UserReason(ex), L("Không lưu được phiên", "Could Not Save Session"), MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void HistoryCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingHistory || HistoryCombo.SelectedItem is not FullCheckSession selected) return;
        try
        {
            // The current session is saved before it is swapped out, so unsaved edits are kept.
            StoreCurrent();
            // The list's copy can be older than the stored file (the current session included),
            // so the session is read back from the store.
            _session = FullCheckStore.Recent(int.MaxValue).Find(s => s.Id == selected.Id) ?? selected;
            ShowSession();
            var stamp = selected.StartedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
            TxtSaveInfo.Text = L($"Đã mở lịch sử {stamp}.", $"Opened history from {stamp}.");
        }
        catch (Exception ex) { AppDialog.Show(this, L("Không mở \u0111\u01b0\u1ee3c phiên: ", "Could not open the session: ") + Diag.UserReason(ex), "QA98", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (AppDialog.Show(this, L("Xóa vĩnh viễn phiên kiểm tra đang xem khỏi máy? Hành động này không thể hoàn tác.",
                    "Permanently delete the session you are viewing from this PC? This cannot be undone."),
                L("QA98 - Xóa lịch sử", "QA98 - Delete History"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // The viewed session is removed by Id; the fresh session that replaces it is not
            // stored until a later save.
            FullCheckStore.Delete(_session.Id);
            _session = FullCheckService.CreateSession();
            ShowSession();
            ReloadHistory();
            TxtSaveInfo.Text = L("Đã xóa phiên khỏi lịch sử máy này.", "Session deleted from this PC's history.");
        }
        catch (Exception ex) { AppDialog.Show(this, L("Không xóa được phiên: ", "Could not delete the session: ") + Diag.UserReason(ex), "QA98", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Reloading after the save lets the combo list the session just stored.
        try { StoreCurrent(); ReloadHistory(); }
        catch (Exception ex) { AppDialog.Show(this, L("Lưu thất bại: ", "Save failed: ") + Diag.UserReason(ex), "QA98", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// These tests run modally, and their results are not written into the session by this window.
    /// </summary>
    private void Screen_Click(object sender, RoutedEventArgs e) { new DisplayTestWindow(0) { Owner = this }.ShowDialog(); }
    private void Keyboard_Click(object sender, RoutedEventArgs e) { new KeyboardTestWindow { Owner = this }.ShowDialog(); }

    private void Camera_Click(object sender, RoutedEventArgs e)
    {
        // Shell execution hands the camera URI scheme to Windows; a failure is shown as an
        // information dialog.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("microsoft.windows.camera:") { UseShellExecute = true }); }
        catch (Exception ex) { AppDialog.Show(this, L("Không mở được Camera của Windows: ", "Could not open Windows Camera: ") + Diag.UserReason(ex), "QA98", MessageBoxButton.OK, MessageBoxImage.Information); }
    }
}
