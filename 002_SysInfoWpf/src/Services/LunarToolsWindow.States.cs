/*
 * Holds small state objects for the health reminder window: each one keeps references to controls
 * it was handed together with the owning LunarToolsWindow, and exposes the event handlers that
 * those controls call. The search popup rebuilds a result list on each keystroke, and the upcoming
 * panel redraws itself on a timer tick. Quick add parses free text into a reminder, and the custom
 * form validates a draft before touching the reminder being edited. The water, daily, interval and
 * general settings objects write each control change straight into their settings object and then
 * call owner.PersistHealth, so most edits are saved the moment they happen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace SysInfoWpf.Services;

using HL = HealthLogic;

public sealed partial class LunarToolsWindow : Window
{
    private sealed partial class SearchState
    {
        /// <summary>
        /// Refresh and every handler below dereference list, box and owner, so all three must be
        /// assigned before any handler is attached.
        /// </summary>
        public ListBox list;
        public TextBox box;
        public LunarToolsWindow owner;
        public void Refresh()
        {
            // The list is rebuilt from scratch on every call, so results never pile up across
            // keystrokes.
            list.Items.Clear();
            foreach (var h in owner.SearchItems(box.Text))
            {
                var row = new StackPanel { Margin = new Thickness(2, 3, 2, 3) };
                row.Children.Add(Tb(h.Text, 14, true, "TextBrush"));
                row.Children.Add(Tb(h.Sub, 12, false, "TextMutedBrush"));
                // Tag carries the hit itself, so OpenSelected can recover it from the selected row
                // without keeping a parallel list.
                list.Items.Add(new ListBoxItem { Content = row, Tag = h });
            }
            // Preselecting the first row lets Enter open the top result straight away. With no
            // results the cleared list keeps no selection, so Enter then does nothing.
            if (list.Items.Count > 0)
            {
                list.SelectedIndex = 0;
            }
        }

        public void OpenSelected()
        {
            // The property pattern also fails on a null selection, so nothing runs when no row is
            // selected.
            if (list.SelectedItem is ListBoxItem { Tag: SearchHit h })
            {
                // The popup is closed before the hit's action runs, so that action starts with the
                // popup already dismissed.
                owner._search.IsOpen = false;
                h.Go();
            }
        }

        public void OnTextChanged(object s, System.Windows.Controls.TextChangedEventArgs e)
        {
            Refresh();
        }

        public void OnKeyDown(object s, System.Windows.Input.KeyEventArgs e)
        {
            // The index is clamped at the last row. With 3 rows and index 2, Min(2, 3) stays at 2.
            if (e.Key == System.Windows.Input.Key.Down && list.Items.Count > 0)
            {
                list.SelectedIndex = Math.Min(list.Items.Count - 1, list.SelectedIndex + 1);
                list.ScrollIntoView(list.SelectedItem);
                // Marking the key handled stops it from reaching later handlers in the route, and
                // return skips the other key checks.
                e.Handled = true;
                return;
            }
            if (e.Key == System.Windows.Input.Key.Up && list.Items.Count > 0)
            {
                // The index is clamped at the first row: from index 0, Max(0, -1) stays at 0.
                list.SelectedIndex = Math.Max(0, list.SelectedIndex - 1);
                list.ScrollIntoView(list.SelectedItem);
                e.Handled = true;
                return;
            }
            // Enter is marked handled even when the list is empty, in which case OpenSelected
            // finds no row and does nothing.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                OpenSelected();
                e.Handled = true;
                return;
            }
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Escape only closes the popup. The typed text stays until OnOpened clears it on
                // the next open.
                owner._search.IsOpen = false;
                e.Handled = true;
            }
        }

        public void OnDoubleClick(object s, System.Windows.Input.MouseButtonEventArgs e)
        {
            OpenSelected();
        }

        public void OnOpened(object s, System.EventArgs e)
        {
            // The query is reset on every open, and Refresh is called explicitly so the list is
            // rebuilt even when the text was already empty.
            box.Text = "";
            Refresh();
            // Both element focus and keyboard focus are set on box, so typing goes to the search
            // field as soon as the popup shows.
            box.Focus();
            Keyboard.Focus(box);
        }
    }
    private sealed class UpcomingState
    {
        public System.Windows.Controls.StackPanel list;
        public LunarToolsWindow owner;
        public void Refresh()
        {
            list.Children.Clear();
            // The time is captured once, so the "soon" test, the date comparisons and the
            // countdown chip all use the same instant.
            var now = DateTime.Now;
            var items = HL.Upcoming(owner.H, now, En, 6);
            // With nothing upcoming, a single hint line replaces the rows.
            if (items.Count == 0)
            {
                list.Children.Add(Tb(L("Chưa bật nhắc nào. Bật uống nước, vận động… ở dưới hoặc gõ một việc cần nhắc.", "No reminders on. Turn on water, movement… below or type something to remember."), 13, false, "TextMutedBrush"));
                return;
            }
            foreach (var u in items)
            {
                var g = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                // Each row uses three columns: an auto-sized badge, a star column for the text,
                // and an auto-sized chip, so the chip stays pinned to the right.
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // A timed entry counts as soon when it is due within 15 minutes. Past times give a
                // negative value and count too. For example, At 10:20 with now 10:10 gives 10,
                // which is soon. Entries with no At are never soon.
                bool soon = u.At.HasValue && (u.At.Value - now).TotalMinutes <= 15;
                g.Children.Add(IconBadge(u.Icon, soon ? "WarnBrush" : "AccentBrush", soon ? "WarnBgBrush" : "AccentSoftBrush", 34));
                var txt = new StackPanel { Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
                var tt = Tb(u.Title, 14, true, "TextBrush");
                // Trimming keeps a long title from pushing the chip out of its column.
                tt.TextTrimming = TextTrimming.CharacterEllipsis;
                txt.Children.Add(tt);
                txt.Children.Add(Tb(u.At.HasValue ? L($"lúc {u.At.Value:HH:mm}", $"at {u.At.Value:HH:mm}") : L($"mỗi {u.EveryMinutes} phút trong giờ làm việc", $"every {u.EveryMinutes} min during active hours"), 12, false, "TextMutedBrush"));
                Grid.SetColumn(txt, 1);
                g.Children.Add(txt);
                // The chip colour is picked in order: soon gives the warn colours, later today
                // gives ok, and another day gives muted. For example, now 22:00 with At tomorrow
                // 08:00 is not soon and the dates differ, so the chip is muted. Entries with no
                // time get a muted "repeating" chip.
                var when = u.At.HasValue ? owner.Chip(HL.Until(u.At.Value, now, En), soon ? "WarnBrush" : u.At.Value.Date == now.Date ? "OkBrush" : "TextMutedBrush", soon ? "WarnBgBrush" : u.At.Value.Date == now.Date ? "OkBgBrush" : "NaBgBrush") : owner.Chip(L("định kỳ", "repeating"), "TextMutedBrush", "NaBgBrush");
                when.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(when, 2);
                g.Children.Add(when);
                list.Children.Add(g);
            }
        }

        public void OnTick(object s, System.EventArgs e)
        {
            // Ticks that arrive while the window is hidden skip the rebuild.
            if (owner.IsVisible)
            {
                Refresh();
            }
        }

        public void OnClosed(object s, System.EventArgs e)
        {
            // The timer may never have been created, hence the null-conditional. Stopping it on
            // close ends further Refresh calls.
            owner._upcomingTimer?.Stop();
        }
    }
    private sealed class QuickAddState
    {
        public LunarToolsWindow owner;
        public System.Windows.Controls.TextBox box;
        public QuickReminderResult? parsed;
        public System.Windows.Controls.TextBlock preview;
        /// <summary>
        /// This is async void, so no caller can observe a failure. The try/catch is the only place
        /// an exception from the keyboard setup or VoiceTyping is handled.
        /// </summary>
        public async void StartVoiceInput()
        {
            try
            {
                // When En is false and ViInputLanguage returns null, a keyboard is added via
                // AddVietnameseKeyboardAsync. If one comes back, it is pinned to box with restore
                // enabled, so the earlier input language returns when focus leaves box.
                if (!En && ViInputLanguage() == null)
                {
                    var v = await owner.AddVietnameseKeyboardAsync();
                    if (v != null)
                    {
                        InputLanguageManager.SetInputLanguage(box, v);
                        InputLanguageManager.SetRestoreInputLanguage(box, true);
                    }
                }
                // Focus moves to box before the input language is switched and VoiceTyping is
                // called, so both act while box has focus.
                box.Focus();
                if (!En)
                {
                    System.Globalization.CultureInfo? c = ViInputLanguage();
                    if (c != null)
                    {
                        // The input language is switched only when ViInputLanguage finds one.
                        // Otherwise the current language is left unchanged.
                        InputLanguageManager.Current.CurrentInputLanguage = c;
                    }
                }
                LunarToolsWindow.VoiceTyping();
            }
            catch (System.Exception x)
            {
                // Failures are passed to Diag.Silent under this tag and nothing is shown to the
                // user.
                Diag.Silent("LunarTools.Mic", x);
            }
        }

        public void UpdatePreview()
        {
            // The text is parsed against the current time. The result is kept in parsed, which Add
            // then reads.
            parsed = QuickReminderParser.Parse(box.Text, DateTime.Now);
            if (parsed == null)
            {
                // Text that cannot be parsed at all blanks the preview instead of showing an
                // error.
                preview.Text = "";
                return;
            }
            // Text that parses but has neither a repeat nor a concrete time shows a warning with
            // examples, and Add will refuse it.
            if (!parsed.Repeating && !parsed.At.HasValue)
            {
                preview.SetResourceReference(TextBlock.ForegroundProperty, "WarnBrush");
                preview.Text = L("Chưa hiểu thời gian — thêm VD \"mai 8h\", \"30 phút nữa\", \"thứ 6\", \"mỗi ngày 9h\".", "No time found — add e.g. \"tomorrow 8am\", \"in 30 minutes\", \"every day 9am\".");
                return;
            }
            preview.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            CustomReminder x = parsed.ToReminder();
            // The fallback title is used only for display here. Add writes the same fallback into
            // the stored reminder.
            string t = string.IsNullOrEmpty(parsed.Title) ? L("Nhắc nhở", "Reminder") : parsed.Title;
            preview.Text = "→ " + t + " · " + LunarToolsWindow.Schedule(x);
        }

        public void Add()
        {
            // Add parses again first, so relative phrases such as "in 30 minutes" are measured
            // from the moment of adding, not from the last keystroke.
            UpdatePreview();
            // This uses the same validity test as UpdatePreview: the reminder must be repeating or
            // have a time.
            if (parsed != null && (parsed.Repeating || parsed.At.HasValue))
            {
                var r = parsed.ToReminder();
                if (string.IsNullOrEmpty(r.Title))
                {
                    r.Title = L("Nhắc nhở", "Reminder");
                }
                // The reminder is added, then persisted, then the list is redrawn, so the redrawn
                // list already includes it.
                owner.H.Custom.Add(r);
                owner.PersistHealth();
                owner.RefreshCustom();
                // The box is cleared before the confirmation is written, so any preview update
                // caused by the text change is overwritten by the success message.
                box.Text = "";
                preview.SetResourceReference(TextBlock.ForegroundProperty, "OkBrush");
                preview.Text = L("✓ Đã thêm: " + r.Title + " · " + LunarToolsWindow.Schedule(r), "✓ Added: " + r.Title + " · " + LunarToolsWindow.Schedule(r));
            }
            else
            {
                // On invalid input nothing is saved. The warning from UpdatePreview stays visible
                // and focus returns to the box.
                box.Focus();
            }
        }

        public void OnTextChanged(object s, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdatePreview();
        }

        public void OnKeyDown(object s, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Enter is marked handled before Add runs, so the key goes no further once the
                // reminder has been added.
                e.Handled = true;
                Add();
            }
        }
    }
    private sealed class CustomFormState
    {
        public string soundSel;
        public System.Collections.Generic.List<(string key, Border b)> iconBorders;
        public string icon;
        /// <summary>
        /// c is the reminder being edited. When isNew is true, Save adds it to owner.H.Custom.
        /// Otherwise it is already in that list and is updated in place.
        /// </summary>
        public CustomReminder c;
        public FrameworkElement fTimes;
        public ComboBox mode;
        public FrameworkElement fInterval;
        public FrameworkElement fOnce;
        public FrameworkElement fDays;
        public TextBox title;
        public TextBox note;
        public ComboBox interval;
        public TextBox times;
        public System.Collections.Generic.List<System.Windows.Controls.CheckBox> dayBoxes;
        public System.Windows.Controls.DatePicker onceDate;
        public ComboBox onceH;
        public ComboBox onceM;
        public System.Windows.Controls.TextBlock status;
        public bool isNew;
        public LunarToolsWindow owner;
        public void SetSound(string v)
        {
            soundSel = v;
        }

        public void HighlightIcon()
        {
            // Only the border whose key equals icon gets the accent brush, and every other border
            // gets the line brush.
            foreach ((string b, Border o) in iconBorders)
            {
                o.SetResourceReference(Border.BorderBrushProperty, b == icon ? "AccentBrush" : "LineBrush");
            }
        }

        public int IntervalDistance(int n)
        {
            // Returns how far n is from the reminder's current interval. For example, a current 45
            // and n = 60 give 15.
            return Math.Abs(n - c.IntervalMinutes);
        }

        public void UpdateMode()
        {
            // Mode indexes are 0 for fixed times, 1 for an interval and 2 for once. The day
            // checkboxes are hidden only for once.
            fTimes.Visibility = mode.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            fInterval.Visibility = mode.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            fOnce.Visibility = mode.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
            fDays.Visibility = mode.SelectedIndex == 2 ? Visibility.Collapsed : Visibility.Visible;
        }

        public void OnModeChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateMode();
        }

        public CustomReminder ReadInto(CustomReminder into)
        {
            into.Title = title.Text.Trim();
            into.Note = note.Text.Trim();
            into.Icon = icon;
            into.Sound = soundSel;
            // UseTimes is true for both the times mode and the once mode, and false only for the
            // interval mode.
            into.UseTimes = mode.SelectedIndex != 1;
            // Without an int selection the interval falls back to 60.
            into.IntervalMinutes = interval.SelectedItem is int iv ? iv : 60;
            into.Times = times.Text.Trim();
            // Days is reset before the bits are ORed in, so reusing an existing reminder does not
            // keep old days. Box i sets bit i: boxes 0 and 4 checked give 1 + 16 = 17. dayBoxes
            // needs at least 7 entries.
            into.Days = 0;
            for (int i = 0; i < 7; i++)
            {
                if (dayBoxes[i].IsChecked == true)
                {
                    into.Days |= 1 << i;
                }
            }
            // OnceAt is set only in once mode with a date picked: that date at midnight plus the
            // chosen hour and minute. The casts unbox onceH and onceM, so both need int selections
            // in that case.
            into.OnceAt = mode.SelectedIndex == 2 && onceDate.SelectedDate is DateTime d ? d.Date.AddHours((int)onceH.SelectedItem).AddMinutes((int)onceM.SelectedItem) : null;
            return into;
        }

        public void Save()
        {
            // Validation runs on a throwaway copy, so c stays untouched unless every check passes.
            var tmp = ReadInto(new CustomReminder());
            // The checks run in order and only the first failure is reported.
            if (tmp.Title.Length == 0)
            {
                status.Text = L("Nhập việc cần nhắc.", "Enter what to remember.");
                title.Focus();
            }
            else if (mode.SelectedIndex == 0 && HL.ParseTimes(tmp.Times).Count == 0)
            {
                status.Text = L("Nhập ít nhất 1 giờ, VD 9:00.", "Enter at least one time, e.g. 9:00.");
                times.Focus();
            }
            else if (mode.SelectedIndex != 2 && tmp.Days == 0)
            {
                status.Text = L("Chọn ít nhất 1 ngày.", "Pick at least one day.");
            }
            else if (mode.SelectedIndex == 2 && !(tmp.OnceAt > DateTime.Now))
            {
                status.Text = L("Chọn ngày giờ trong tương lai.", "Pick a future date and time.");
            }
            else
            {
                // The values are written into c only after validation. This update also re-enables
                // a reminder that had been switched off.
                ReadInto(c);
                c.Enabled = true;
                if (isNew)
                {
                    owner.H.Custom.Add(c);
                }
                owner.PersistHealth();
                // Clearing _customEditing, hiding the form and refreshing close the editor. Delete
                // and Cancel use the same sequence.
                owner._customEditing = null;
                owner._customForm.Visibility = Visibility.Collapsed;
                owner.RefreshCustom();
            }
        }

        public void Preview()
        {
            var tmp = ReadInto(new CustomReminder());
            // The preview card is built from the unsaved form values, so nothing is persisted.
            ReminderCard.ShowHealth(HealthKind.Custom, HL.CustomCard(tmp, En), null, owner.H.Sound, null);
        }

        public void Delete()
        {
            // Deletion needs a Yes in a confirmation owned by this window.
            if (MessageBox.Show(owner, L("Xoá \"" + c.Title + "\"?", "Delete \"" + c.Title + "\"?"), owner.Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Remove matches this reminder object by reference, then the list is saved and the
                // form closed.
                owner.H.Custom.Remove(c);
                owner.PersistHealth();
                owner._customEditing = null;
                owner._customForm.Visibility = Visibility.Collapsed;
                owner.RefreshCustom();
            }
        }

        public void Cancel()
        {
            owner._customEditing = null;
            owner._customForm.Visibility = Visibility.Collapsed;
            owner.RefreshCustom();
        }
    }
    private sealed class IconPickState
    {
        public string key;
        public LunarToolsWindow.CustomFormState form;
        public void OnClick(object s, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Each icon gets its own instance holding its key. A click records the key on the
            // shared form and redraws every border.
            form.icon = key;
            form.HighlightIcon();
        }
    }
    private sealed class WaterState
    {
        public HealthItem it;
        public System.Windows.Controls.ComboBox fh;
        public System.Windows.Controls.ComboBox fm;
        public System.Windows.Controls.ComboBox th;
        public System.Windows.Controls.ComboBox tm;
        public System.Windows.Controls.ComboBox times;
        public System.Windows.Controls.TextBlock slots;
        public LunarToolsWindow owner;
        public SelectionChangedEventHandler changedHandler;
        public void Apply(bool save)
        {
            // Hour combos hold ints, while minute combos hold strings parsed with the invariant
            // culture, so "05" becomes 5.
            it.FromHour = (int)fh.SelectedItem;
            it.FromMinute = int.Parse((string)fm.SelectedItem!, System.Globalization.CultureInfo.InvariantCulture);
            it.ToHour = (int)th.SelectedItem;
            it.ToMinute = int.Parse((string)tm.SelectedItem!, System.Globalization.CultureInfo.InvariantCulture);
            it.Times = (int)times.SelectedItem;
            // Slots are computed for today, and their count and times are shown in HH:mm.
            var s = HL.WaterSlots(it, DateTime.Today);
            slots.Text = L("Giờ uống (" + s.Count + " lần): ", "Water times (" + s.Count + "): ") + string.Join(" · ", s.Select(x => x.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)));
            // Passing false lets a caller update the slot text without writing the settings.
            if (save)
            {
                owner.PersistHealth();
            }
        }

        public void OnChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            Apply(true);
        }
        public void SetSound(string v)
        {
            it.Sound = v;
            owner.PersistHealth();
        }
    }
    private sealed class ItemState
    {
        public HealthItem it;
        public LunarToolsWindow owner;
        public int IntervalDistance(int n)
        {
            // Returns how far n is from the item's current interval, for example 90 against 60
            // gives 30.
            return Math.Abs(n - it.IntervalMinutes);
        }

        public void SetSound(string v)
        {
            it.Sound = v;
            owner.PersistHealth();
        }
    }
    private sealed class DailyTimeState
    {
        public System.Windows.Controls.ComboBox h;
        public System.Windows.Controls.ComboBox m;
        /// <summary>
        /// item supplies both the health item to change and the owner used for saving.
        /// </summary>
        public LunarToolsWindow.ItemState item;
        public void Apply()
        {
            item.it.Hour = (int)h.SelectedItem;
            // The minute is stored as a string and parsed invariantly, like the water minutes.
            item.it.Minute = int.Parse((string)m.SelectedItem!, System.Globalization.CultureInfo.InvariantCulture);
            item.owner.PersistHealth();
        }

        /// <summary>
        /// The hour and minute handlers both reapply both values, so a change to either saves the
        /// full time.
        /// </summary>
        public void OnHourChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            Apply();
        }
        public void OnMinuteChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            Apply();
        }
    }
    private sealed class EveryState
    {
        public ComboBox every;
        public LunarToolsWindow.ItemState item;
        public void OnChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The cast requires the selected item to be an int.
            item.it.IntervalMinutes = (int)every.SelectedItem;
            item.owner.PersistHealth();
        }
    }
    private sealed class GeneralState
    {
        public HealthSettings h;
        public LunarToolsWindow owner;
        public TextBlock voiceNote;
        public Button install;
        public StackPanel voiceRow;
        public ToggleButton speak;
        public ComboBox start;
        public ComboBox end;
        public void SetSound(bool v)
        {
            h.Sound = v;
            owner.PersistHealth();
        }

        public void InstallVoice()
        {
            owner.InstallVoice(voiceNote);
        }

        public void UpdateVoiceNote()
        {
            // Voice availability is checked again on every call, so the note reflects a voice
            // installed after the window opened.
            bool v = HealthSpeech.HasVoice(En);
            voiceNote.SetResourceReference(TextBlock.ForegroundProperty, v ? "OkBrush" : "WarnBrush");
            voiceNote.Text = v ? L("✓ Đã có giọng đọc tiếng Việt.", "✓ A voice is installed.") : L("Máy chưa có giọng đọc tiếng Việt. Bấm \"Cài giọng tiếng Việt\" (Windows tải về, cần quyền Admin) hoặc vào Cài đặt › Thời gian và ngôn ngữ › Giọng nói › Thêm giọng › Tiếng Việt.", "No voice for this language. Click \"Install voice\" (Windows downloads it, needs admin) or go to Settings › Time & language › Speech › Add voices.");
            // The install button disappears once a voice exists. The voice row is shown only while
            // speaking is switched on.
            install.Visibility = v ? Visibility.Collapsed : Visibility.Visible;
            voiceRow.Visibility = speak.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        public void OnVoiceCheck(object s, System.EventArgs e)
        {
            // _voiceNote may be unset, in which case the event does nothing.
            owner._voiceNote?.Invoke();
        }

        /// <summary>
        /// The toggle, the setting and the note are updated and saved first. After that, turning
        /// speaking on plays a sample phrase.
        /// </summary>
        public void SetSpeak(bool v)
        {
            speak.IsChecked = v;
            h.Speak = v;
            owner.PersistHealth();
            UpdateVoiceNote();
            if (v)
            {
                HealthSpeech.Speak(L("Đến giờ uống nước rồi.", "Time to drink some water."), En);
            }
        }

        public void OnStartChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The start and end hours are saved independently, with no check that the start comes
            // before the end.
            h.StartHour = (int)start.SelectedItem;
            owner.PersistHealth();
        }

        public void OnEndChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            h.EndHour = (int)end.SelectedItem;
            owner.PersistHealth();
        }
        public void SetAutoClose(bool v)
        {
            h.AutoClose = v;
            owner.PersistHealth();
        }

        public void SetWeekdaysOnly(bool v)
        {
            h.WeekdaysOnly = v;
            owner.PersistHealth();
        }
    }
    private sealed partial class SoundComboState
    {
        public bool filling;
        public ComboBox cb;
        public string defLabel;
        public HealthSound.Tone def;
        public string selected;
        public LunarToolsWindow owner;
        public Action<string> set;
        public bool pendingPlay;
    }
}
