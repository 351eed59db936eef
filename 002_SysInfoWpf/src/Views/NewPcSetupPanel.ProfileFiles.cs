/*
 * Builds the New PC Setup plan summary column and moves a plan in and out of .qa98settings files.
 * PaintSidePlan rebuilds the column from the host's selected items only when a signature of them
 * changes, groups the rows by plan group and can add an extra Office row; SideRow draws each row,
 * with a remove button that deselects the item and resyncs. Export turns the selected tasks into a
 * Profile, packs it with a preferences snapshot and writes it to a file. Import opens such a file,
 * takes its New PC profile, copies it into the library when no profile of that name exists, and
 * starts the run. Drag-and-drop and pending runs from ProfileService lead into the same import and
 * open paths, and Busy blocks export and import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.BrowserExt;
using SysInfoWpf.Services.NewPc;
using SysInfoWpf.Services.Prefs;
using SysInfoWpf.Services.Profiles;
using SysInfoWpf.Services.SettingsFile;
using SysInfoWpf.Services.Wizard;
using SymbolRegular = Wpf.Ui.Controls.SymbolRegular;

namespace SysInfoWpf.Views
{
    // New PC Setup panel: the plan summary column and the profile file import/export.
    internal sealed partial class NewPcSetupPanel : UserControl, IWizardFlow
    {
        // ---- the plan summary column: what runs, by category, Office included ----

        void PaintSidePlan()
        {
            // The column shows only on the Pick step; a null Host also hides it.
            bool show = Host != null && Host.Step == WizardStep.Pick;
            _side.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (!show) return;
            var selectedItems = Host.Items.Where(i => i.Selected).ToList();
            // Office gets its own row only when it is planned and no selected item is already
            // tagged with _officeTask, so it is never listed twice.
            bool officeRow = OfficePlanned && !selectedItems.Any(i => i.Tag == _officeTask);
            // The signature holds everything the column draws: Busy (which decides whether remove
            // buttons appear), the Office row, and each item's id, title, sub, enabled and pick
            // flags, e.g. "False|True|chrome:Chrome::True:False". When nothing has changed, the
            // existing children are kept instead of being rebuilt.
            string sig = Busy + "|" + officeRow + "|" + string.Join(",", selectedItems.Select(i => i.Id + ":" + i.Title + ":" + i.Sub + ":" + i.Enabled + ":" + i.Pick));
            if (sig == _sideSig) return;
            _sideSig = sig;
            // Clearing happens only after the signature check, so an unchanged plan keeps its
            // controls.
            _side.Children.Clear();

            // The count includes the Office row, e.g. 3 selected items plus Office gives 4 in the
            // badge.
            int count = selectedItems.Count + (officeRow ? 1 : 0);
            var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            head.Children.Add(new TextBlock
            {
                Text = L("Kế hoạch", "Plan"), FontSize = 18,
                FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center
            });
            if (count > 0)
            {
                var badge = new Border
                {
                    Child = new TextBlock
                    {
                        Text = count.ToString(), FontSize = 13, FontWeight = FontWeights.Bold,
                        Foreground = System.Windows.Media.Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center
                    },
                    CornerRadius = new CornerRadius(11), MinWidth = 24, Padding = new Thickness(8, 1, 8, 2),
                    Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
                };
                badge.SetResourceReference(Border.BackgroundProperty, "HubAccentBrush");
                badge.Cursor = System.Windows.Input.Cursors.Hand;
                badge.ToolTip = L("Xem và bỏ mục đã chọn", "See and remove the picked items");
                // Clicking the badge opens the cart, anchored on the badge.
                badge.MouseLeftButtonUp += (_, _) => OpenCart(badge);
                head.Children.Add(badge);
            }
            _side.Children.Add(head);
            // The hint about green tags appears only when at least one selected item is a pick.
            if (count > 0 && selectedItems.Any(i => i.Pick))
                _side.Children.Add(Note(L("Mục có nhãn xanh là gợi ý của tác giả. Bỏ hoặc thêm tùy ý.",
                                          "Items with a green tag are the author's picks. Remove or add as you like."), 12.5));
            // The English accessible name uses the singular only for exactly one item.
            AutomationProperties.SetName(_side, L($"Kế hoạch, {count} mục", count == 1 ? "Plan, 1 item" : $"Plan, {count} items"));

            // An empty plan shows a hint and returns before the group headers and the safety box.
            if (count == 0)
            {
                _side.Children.Add(Note(L("Chưa chọn việc nào. Bấm vào thẻ để thêm vào kế hoạch.",
                                          "Nothing selected yet. Click a card to add it to the plan."), 13));
                return;
            }

            // Group by the engine's own plan-group classification (NewPcPlanGroups.GroupOf);
            // groups iterate in plan-group order, never by label.
            var rows = selectedItems.Select(i => (
                group: i.Tag is NewPcTask t ? NewPcPlanGroups.GroupOf(t) : NewPcPlanGroup.Apps, item: (PickCardItem?)i)).ToList();
            // The Office row has a null item and goes into the Apps group; SideRow treats null as
            // the Office row.
            if (officeRow) rows.Add((NewPcPlanGroup.Apps, null));
            // GroupBy keeps rows in selection order within each group, so the appended Office row
            // comes last among Software.
            foreach (var g in rows.GroupBy(r => r.group).OrderBy(g => g.Key))
            {
                // The group icon is not used in this column; only the two labels are.
                var (groupVi, groupEn, _) = GroupName(g.Key);
                var header = new TextBlock { Text = L(groupVi, groupEn), FontSize = 12.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 2) };
                header.SetResourceReference(TextBlock.ForegroundProperty, "HubSubTextBrush");
                _side.Children.Add(header);
                foreach (var row in g) _side.Children.Add(SideRow(row.item));
            }
            // The safety box is added once, after all groups.
            var safety = WizardLook.InfoBox(L("An toàn", "Safety"),
                L("QA98 không tự khởi động lại máy. Đóng cửa sổ giữa chừng thì mục chưa chạy được giữ lại, mở lại là chạy tiếp được.",
                  "QA98 never restarts the PC on its own. If you close the window midway, unfinished items are kept and you can continue when you reopen it."));
            safety.Margin = new Thickness(0, 14, 0, 0);
            _side.Children.Add(safety);
        }

        /// <summary>
        /// Draws one plan row; a null item means the Office row, which takes its title from
        /// _officeTask and its logo and icon from ChipOffice.
        /// </summary>
        FrameworkElement SideRow(PickCardItem? it)
        {
            string title = it?.Title ?? L(_officeTask.Vi, _officeTask.En);
            string sub = it?.Sub ?? "";
            var row = new DockPanel();

            // The remove button appears only for a real, enabled item while nothing runs; the
            // Office row never gets one.
            if (it != null && it.Enabled && !Busy)
            {
                string reject = L("Bỏ chọn " + title, "Deselect " + title);
                var rm = new Button
                {
                    Content = "✕", Padding = new Thickness(9, 3, 9, 4),
                    MinHeight = 0, VerticalAlignment = VerticalAlignment.Center, ToolTip = reject,
                    Margin = new Thickness(8, 0, 0, 0)
                };
                rm.SetResourceReference(FrameworkElement.StyleProperty, "HubBtnSoft");
                AutomationProperties.SetName(rm, reject);
                // Clearing Selected and syncing changes the selection, so the next PaintSidePlan
                // sees a different signature and rebuilds the column.
                rm.Click += (_, __) => { it.Selected = false; SyncFromItems(); QueueRefresh(); };
                // The button and logo are added before the text because a DockPanel's last child
                // fills the rest of the space, which lets the title trim with an ellipsis.
                DockPanel.SetDock(rm, Dock.Right);
                row.Children.Add(rm);
            }

            Border logo = IconSquare(PickCard.Logo(it?.Id ?? ChipOffice, title,
                it != null ? it.Icon : KindIcon(ChipOffice), BtnH));
            logo.Margin = new Thickness(0, 0, 12, 0);
            logo.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(logo, Dock.Left);
            row.Children.Add(logo);

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            // An empty sub adds no second line, so the row stays one line tall.
            if (sub.Length > 0)
            {
                var subTb = new TextBlock { Text = sub, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis };
                subTb.SetResourceReference(TextBlock.ForegroundProperty, "HubSubTextBrush");
                text.Children.Add(subTb);
            }
            if (it?.Pick ?? false)
                text.Children.Add(PickCard.PickPill(HorizontalAlignment.Left));
            row.Children.Add(text);

            // The bottom border draws a dividing line under every row.
            var cellBorder = new Border
            {
                Child = row, Padding = new Thickness(0, 7, 0, 7),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            cellBorder.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            return cellBorder;
        }

        /// <summary>An image logo gets the soft padded accent square; any other logo is returned unchanged.</summary>
        static Border IconSquare(Border logo)
        {
            if (!(logo.Child is System.Windows.Controls.Image)) return logo;
            // Padding and corner radius scale with the logo width, e.g. a width of 40 gives
            // padding 8 and radius round(10.8) = 11.
            logo.Padding = new Thickness(Math.Round(logo.Width * 0.20));
            logo.BorderThickness = new Thickness(1);
            logo.CornerRadius = new CornerRadius(Math.Round(logo.Width * 0.27));
            logo.SetResourceReference(Border.BackgroundProperty, "HubAccentSoftBrush");
            logo.SetResourceReference(Border.BorderBrushProperty, "HubInfoBorderBrush");
            return logo;
        }

        /// <summary>
        /// Any group not listed, including values added later, falls through to the Windows
        /// settings label and icon.
        /// </summary>
        static (string vi, string en, SymbolRegular icon) GroupName(NewPcPlanGroup g) => g switch
        {
            NewPcPlanGroup.DiskUpdate => ("Ổ đĩa & cập nhật", "Drive & updates", SymbolRegular.HardDrive24),
            NewPcPlanGroup.Libraries => ("Thư viện Visual C++ / .NET", "Visual C++ / .NET libraries", SymbolRegular.CodeCircle24),
            NewPcPlanGroup.Apps => ("Phần mềm", "Software", SymbolRegular.Apps24),
            _ => ("Thiết lập Windows", "Windows settings", SymbolRegular.Settings24),
        };

        // ---- the profile file: export/import the confirmed plan as a .qa98settings package ----

        static string ProfileFileFilter =>
            L("Hồ sơ cài đặt QA98 (*.qa98settings)|*.qa98settings",
              "QA98 settings profile (*.qa98settings)|*.qa98settings");

        /// <summary>Where import/export dialogs open: next to the portable data, else MyDocuments.</summary>
        static string ProfileFileDir()
        {
            // A null PortableData path moves on to MyDocuments.
            string dir = AppPaths.PortableData;
            if (dir != null) return dir;
            // If the folder lookup throws, an empty string is returned and the dialog falls back
            // to its own default folder.
            try { return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); }
            catch (Exception) { return ""; }
        }

        /// <summary>Export the confirmed plan as a .qa98settings package: ask a name, pick the file,
        /// write it; any failure toasts the reason.</summary>
        void ExportProfileFile()
        {
            // Export silently does nothing while a run is in progress.
            if (Busy) return;
            // A task counts as exportable when it is selected and not a group header, or when
            // ProfilePlanLogic treats it as a met toggle.
            if (!Tasks.Any(t => (t.Selected && !t.IsGroup) || ProfilePlanLogic.IsMetToggle(t)))
            { Say("Chưa chọn mục nào để xuất hồ sơ.", "Nothing is selected to export."); return; }
            // The default profile name is swapped for a generic suggestion so it is not exported
            // under the default name.
            string suggested = CurrentProfileName == DefaultProfileName
                ? L("Hồ sơ máy mới", "New PC profile") : CurrentProfileName;
            string entered = ProfileLibraryWindow.AskName(Hub, L("Xuất hồ sơ", "Export profile"), suggested);
            // A cancelled or blank name stops the export before any file dialog opens.
            if (string.IsNullOrWhiteSpace(entered)) return;
            // The profile is built from the trimmed name, an empty description, a UTC timestamp
            // and the advanced ordering from _customOrder, _order and _rules.
            Profile prof = ProfilePlanLogic.FromTasks(Tasks, entered.Trim(), description: "", DateTime.UtcNow,
                ProfilePlanLogic.AdvancedOf(_customOrder, _order, _rules));
            // The built profile is checked again, because tasks that passed the first check can
            // still give no software, no settings and no Office.
            if (prof.Software.Count + prof.Settings.Count == 0 && prof.Office == null)
            { Say("Chưa chọn mục nào để xuất hồ sơ.", "Nothing is selected to export."); return; }
            var dlg = new SaveFileDialog
            {
                Title = L("Xuất hồ sơ Thiết lập máy mới", "Export New PC Setup profile"),
                Filter = ProfileFileFilter,
                DefaultExt = ".qa98settings",
                FileName = NewPcProfileFile.SuggestedFileName(DateTime.Now),
                InitialDirectory = ProfileFileDir(), AddExtension = true, OverwritePrompt = true
            };
            // Cancelling the save dialog returns without writing anything.
            if (!dlg.ShowDialog(Hub).GetValueOrDefault()) return;
            var sf = SettingsFileApp.Service;
            // The package carries the profile together with a preferences snapshot, the machine
            // tag, the app version and a UTC time.
            var model = NewPcProfileFile.Build(prof, sf.Prefs.Snapshot(),
                AppPaths.MachineTag, sf.AppVersion, DateTime.UtcNow);
            // WriteFile returns null on success; otherwise it returns a pair of Vietnamese and
            // English reasons, shown in the toast.
            var err = SettingsFileService.WriteFile(dlg.FileName, model);
            string file = Path.GetFileName(dlg.FileName);
            string counts = ProfileUi.Counts(prof);
            if (err != null)
                Say("Không xuất được hồ sơ: " + err.Value.Item1, "Could not export the profile: " + err.Value.Item2);
            else
                Say($"Đã xuất hồ sơ \"{prof.Name}\" ra tệp {file}: {counts}. " +
                    "Trên máy khác: Bộ thiết lập đã lưu › Nhập hồ sơ…",
                    $"Exported profile \"{prof.Name}\" to {file}: {counts}. " +
                    "On the other PC: Saved setups › Import profile…");
        }

        /// <summary>Import a .qa98settings package picked through a file dialog.</summary>
        void ImportProfileFile()
        {
            // Unlike export, a busy import tells the user why nothing happens.
            if (Busy)
            { Say("Đang chạy thiết lập — mở hồ sơ sau khi chạy xong.", "Setup is running — open the profile after it finishes."); return; }
            var dlg = new OpenFileDialog
            {
                Title = L("Nhập hồ sơ Thiết lập máy mới", "Import New PC Setup profile"),
                Filter = ProfileFileFilter,
                InitialDirectory = ProfileFileDir()
            };
            if (dlg.ShowDialog(Hub).GetValueOrDefault()) ImportProfileFrom(dlg.FileName);
        }

        /// <summary>Open a .qa98settings file, keep its New PC plan, save a copy to the profile library
        /// when no profile of that name is there yet (a copy failure never blocks), note the browser
        /// extensions that were dropped, then start the plan.</summary>
        void ImportProfileFrom(string path)
        {
            // Busy is checked again here because drag-and-drop calls this method directly, without
            // going through the dialog.
            if (Busy)
            { Say("Đang chạy thiết lập — mở hồ sơ sau khi chạy xong.", "Setup is running — open the profile after it finishes."); return; }
            var opened = SettingsFileService.Open(path);
            // Any non-default status or a missing model is reported with the service's own reason
            // text.
            if (opened.Status != default || opened.Model == null)
            {
                AppDialog.Show(Hub, L("Không mở được hồ sơ: " + opened.ReasonVi, "Could not open the profile: " + opened.ReasonEn),
                    Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Profile prof = NewPcProfileFile.Pick(opened.Model);
            if (prof == null)
            {
                // A null profile is either a New PC group listed in BadGroups, shown as damaged,
                // or a file with no such profile at all.
                bool damaged = opened.Model.BadGroups.Contains("newpc");
                AppDialog.Show(Hub, damaged
                        ? L("Phần Thiết lập máy mới trong tệp bị hỏng (mã kiểm không khớp).", "The New PC Setup part of the file is damaged (checksum mismatch).")
                        : L("Tệp không có hồ sơ Thiết lập máy mới.", "The file has no New PC Setup profile."),
                    Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // libraryPath stays null when the library copy throws; the run still starts without
            // it.
            string libraryPath = null;
            try
            {
                string target = ProfileService.LibraryPath(prof.Name);
                // An existing library profile of the same name is not overwritten, yet libraryPath
                // still points to that existing file.
                if (!File.Exists(target))
                {
                    // EnsureLibrary logs and swallows its own errors; if the folder is still
                    // missing, Save throws and the catch below logs it.
                    EnsureLibrary();
                    ProfileService.Save(prof, target);
                }
                libraryPath = target;
            }
            catch (Exception ex) { Diag.Silent("Profile.import.save", ex); }
            // The dropped count is the total minus the accepted records, e.g. 5 extensions with 3
            // accepted gives 2.
            int dropped = (prof.BrowserExtensions?.Count ?? 0)
                - NewPcBrowserExt.AcceptRecords(prof.BrowserExtensions, BextWebConfig).Count;
            // The note is cleared when nothing was dropped, so an older note does not carry over
            // into this run.
            _profileNote = dropped <= 0
                ? null
                : ($"Bỏ {dropped} tiện ích ngoài danh mục không hợp lệ hoặc bị chặn trên bản QA98 này.",
                   $"Skipped {dropped} out-of-catalog extension(s) that are invalid or blocked on this QA98 version.");
            StartProfileAsync(new ProfileService.PendingRun(prof, libraryPath, false));
        }

        /// <summary>Profile drop target and pending-run pickup: a dropped .qa98settings file is imported,
        /// a dropped .json profile is opened; a pending run starts once the panel is loaded.</summary>
        void AttachProfile()
        {
            // Only the preview events are handled, so the panel sees file drops before its child
            // controls do.
            AllowDrop = true;
            PreviewDragOver += (_, e) =>
            {
                // Copy is offered only when exactly one .json or .qa98settings file is dragged;
                // other drags keep the default handling.
                if (DroppedJson(e) != null)
                {
                    e.Effects = DragDropEffects.Copy;
                    e.Handled = true;
                }
            };
            PreviewDrop += (_, e) =>
            {
                string dropped = DroppedJson(e);
                if (dropped == null) return;
                e.Handled = true;
                // A .qa98settings package goes through import; a .json file goes through
                // OpenProfileFile.
                if (dropped.EndsWith(".qa98settings", StringComparison.OrdinalIgnoreCase))
                {
                    ImportProfileFrom(dropped);
                    return;
                }
                OpenProfileFile(dropped);
            };
            Loaded += (_, __) =>
            {
                // A pending run is taken when the panel loads, and BeginInvoke starts it only
                // after the Loaded handler has returned.
                var run = ProfileService.TakePending();
                if (run != null)
                    Dispatcher.BeginInvoke(new Action(() => StartProfileAsync(run)));
            };
            Closed += (_, __) =>
            {
                // Closing the panel clears ActiveJobSource only when a profile run exists.
                if (_profileRun != null) ProfileService.ActiveJobSource = null;
            };
        }

        /// <summary>
        /// Before the panel is loaded this does nothing, and the pending run stays in place for the
        /// Loaded handler to take.
        /// </summary>
        internal void TakePendingProfile()
        {
            if (!IsLoaded) return;
            var run = ProfileService.TakePending();
            if (run != null)
                Dispatcher.BeginInvoke(new Action(() => StartProfileAsync(run)));
        }

        /// <summary>The single dropped .json or .qa98settings file, else null.</summary>
        static string DroppedJson(DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
            // Drops of several files, or data that is not a string array, are rejected.
            if (!(e.Data.GetData(DataFormats.FileDrop) is string[] files) || files.Length != 1) return null;
            string file = files[0];
            return file.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                || file.EndsWith(".qa98settings", StringComparison.OrdinalIgnoreCase) ? file : null;
        }

        /// <summary>Ask a profile name and return its library path; null when cancelled or when the
        /// user declines to replace an existing profile of that name.</summary>
        string AskSavePath(string title, string suggested, out string name)
        {
            // The name is returned through the out parameter even when the method returns null.
            name = ProfileLibraryWindow.AskName(Hub, title, suggested);
            if (string.IsNullOrWhiteSpace(name)) return null;
            ProfileService.LibraryFiles();
            string target = ProfileService.LibraryPath(name);
            // When the profile already exists, any answer other than Yes cancels and returns null.
            if (File.Exists(target) && AppDialog.Show(Hub,
                    L("Đã có hồ sơ tên \"" + name + "\". Ghi đè?", "A profile named \"" + name + "\" already exists. Replace it?"),
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return null;
            return target;
        }

        /// <summary>
        /// Creates the library folder and returns its path, or logs the error and returns an empty
        /// string.
        /// </summary>
        static string EnsureLibrary()
        {
            try
            {
                Directory.CreateDirectory(ProfileService.LibraryDir);
                return ProfileService.LibraryDir;
            }
            catch (Exception ex)
            {
                Diag.Silent("Profile.libdir", ex);
                return "";
            }
        }

        /// <summary>Fills the profile menu: the current-profile explanation, then the save/open/library
        /// and import/export actions.</summary>
        void ProfileMenu(ContextMenu menu)
        {
            // The explanation comes first as a muted, wrapping item that cannot be clicked and
            // does not close the menu.
            var (explainVi, explainEn) = SaveExplain(CurrentProfileDisplay);
            var explain = new TextBlock { Text = L(explainVi, explainEn), TextWrapping = TextWrapping.Wrap, MaxWidth = 420, FontSize = 12 };
            explain.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            menu.Items.Add(new MenuItem { Header = explain, StaysOpenOnClick = true, IsHitTestVisible = false });
            menu.Items.Add(new Separator());
            Mi(menu, L("Lưu thành bộ mới…", "Save as a new setup…"), SaveAsProfile);
            // The async create is started without being awaited; the discard only drops its task.
            Mi(menu, L("Tạo từ máy này…", "Create from this PC…"), () => _ = CreateFromMachineSafeAsync());
            Mi(menu, L("Mở tệp thiết lập…", "Open setup file…"), OpenProfileDialog);
            // Choosing a profile in the library window goes to OpenProfileFile, the same path as a
            // dropped .json file.
            Mi(menu, L("Xem các bộ đã lưu…", "View saved setups…"), () => ProfileLibraryWindow.Show(Hub, OpenProfileFile));
            menu.Items.Add(new Separator());
            // Import and export come after a second separator, apart from the library actions.
            Mi(menu, L("Nhập hồ sơ…", "Import profile…"), ImportProfileFile);
            Mi(menu, L("Xuất hồ sơ…", "Export profile…"), ExportProfileFile);
        }
    }
}
