/*
 * Handles three jobs for the Office tools window: opening the folder where Office keeps unsaved or
 * autosaved files, listing Office add-ins and switching them on or off through their LoadBehavior
 * registry value, and building the uninstall page that runs inside a WizardHost. The uninstall
 * path runs in this order. BuildUninstallTab creates the service and controls, and ShowUninstall
 * reveals the page. FillUninstallList feeds the picker from _inventory. BuildUnReview stores the
 * picked rows, PaintUnPlan asks the service for a plan, and PaintUnReview decides whether the
 * review step may go on. The fields _unPicked, _unPlan, _unRunnable and _addinSync carry state
 * between these handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using SysInfoWpf.Controls.Wizard;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Office;
using SysInfoWpf.Services.Wizard;

namespace SysInfoWpf.Views;

internal sealed partial class OfficeManagerWindow : Window
{
    // --- Unsaved documents (Tools tab) ---

    private void OpenUnsaved()
    {
        // Each recovery folder is paired with its count of non-.tmp files, and a folder that does
        // not exist counts as 0. Only folders with at least one file are kept, in the order
        // RecoveryDirs returns them.
        var found = OfficeToolsLogic.RecoveryDirs(LocalData, RoamingData)
            .Select(d => (Dir: d, Count: Directory.Exists(d) ? SafeCount(d) : 0))
            .Where(x => x.Count > 0)
            .ToList();
        // When no folder holds a file, the message points the user to Word's own recovery command
        // instead of opening an empty folder.
        if (found.Count == 0)
        {
            ToolsSay("Không có tài liệu chưa lưu nào. Trong Word: Tệp > Thông tin > Quản lý tài liệu > Khôi phục tài liệu chưa lưu.",
                     "No unsaved documents found. In Word: File > Info > Manage Document > Recover Unsaved Documents.", _ok);
            return;
        }

        try
        {
            // Explorer opens only the first folder that has files. The path is wrapped in quotes
            // so a folder name with spaces reaches explorer as a single argument.
            var psi = new ProcessStartInfo("explorer.exe", "\"" + found[0].Dir + "\"") { UseShellExecute = true };
            // With shell execute, Process.Start can return null, so the null-conditional Dispose
            // covers that case. Disposing only releases the process handle and does not wait for
            // Explorer.
            Process.Start(psi)?.Dispose();
            // The total adds up every folder found, so it can be larger than what the opened
            // folder shows. For example, folders with 3 and 2 files report "Found 5" but open only
            // the first.
            int total = found.Sum(x => x.Count);
            ToolsSay($"Tìm thấy {total} tệp chưa lưu / tự lưu, đã mở {found[0].Dir}. Mở tệp bằng Word / Excel rồi Lưu thành.",
                     $"Found {total} unsaved / autosaved files and opened {found[0].Dir}. Open a file in Word / Excel, then Save As.", _ok);
        }
        catch (Exception ex)
        {
            Diag.Log("OfficeTools", "Warn", "unsaved", ex);
            ToolsSay("Không mở được: " + Err(ex), "Could not open: " + Err(ex), _err);
        }
    }

    /// <summary>
    /// Counts files in the top level of the folder only and ignores .tmp in any letter case, so
    /// a.asd, b.TMP and c.wbk give 2. Any exception, such as access denied or the folder vanishing
    /// after the Exists check, returns 0 so that folder is simply skipped.
    /// </summary>
    private static int SafeCount(string dir)
    {
        try
        {
            return Directory.EnumerateFiles(dir, "*", SearchOption.TopDirectoryOnly)
                            .Count(f => !f.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            Diag.Silent("OfficeTools.unsaved.count", ex);
            return 0;
        }
    }

    // --- Add-ins (Tools tab) ---

    private void FillAddins()
    {
        // The list is rebuilt from scratch on every call, so calling again does not duplicate
        // rows.
        _addinList.Children.Clear();
        // Each app gets three places to look: its root under the current user, the same root under
        // the local machine, and the local machine root with WOW6432Node inserted after
        // "Software\\".
        var where = new List<(RegistryKey, string, string)>();
        foreach (string app in OfficeToolsLogic.AddinApps)
        {
            string root = OfficeToolsLogic.AddinRoot(app);
            where.Add((Registry.CurrentUser, root, app));
            where.Add((Registry.LocalMachine, root, app));
            where.Add((Registry.LocalMachine, root.Replace("Software\\", "Software\\WOW6432Node\\"), app));   // 32-bit add-ins
        }

        int shown = 0;
        // Each location is read on its own. A failure in one is logged silently and the loop moves
        // on to the next, so one unreadable hive cannot empty the whole list.
        foreach ((RegistryKey hive, string path, string app) in where)
        {
            try
            {
                using RegistryKey key = hive.OpenSubKey(path);
                // A missing key just means that app has no add-ins registered in that hive.
                if (key == null)
                {
                    continue;
                }

                foreach (string sub in key.GetSubKeyNames())
                {
                    using RegistryKey item = key.OpenSubKey(sub);
                    // Subkeys whose LoadBehavior is missing or not stored as an integer are left
                    // out. The pattern also covers a subkey that could not be opened, because item
                    // is then null.
                    if (item?.GetValue("LoadBehavior") is not int load)
                    {
                        continue;
                    }

                    string friendly = item.GetValue("FriendlyName") as string;
                    // FriendlyName is shown unless it is empty or starts with "@". In those cases
                    // the subkey name is shown instead.
                    string name = !string.IsNullOrEmpty(friendly) && !friendly.StartsWith("@") ? friendly : sub;
                    // The switch starts in the state AddinOn reads from the current LoadBehavior
                    // value.
                    var sw = Switch(new CheckBox { Content = app + " · " + name, IsChecked = OfficeToolsLogic.AddinOn(load), Margin = new Thickness(0, 4, 0, 4) });
                    // The full key path and hive are copied into locals, so each switch's handlers
                    // write to their own add-in's key.
                    string full = path + "\\" + sub;
                    RegistryKey hive2 = hive;
                    // Checking and unchecking both go to SetAddin, which receives the state the
                    // user asked for.
                    sw.Checked += (_, _) => SetAddin(hive2, full, true, sw, name);
                    sw.Unchecked += (_, _) => SetAddin(hive2, full, false, sw, name);

                    _addinList.Children.Add(sw);
                    shown++;
                }
            }
            catch (Exception ex) { Diag.Silent("OfficeTools.addins.read", ex); }
        }

        // The placeholder appears only when no location produced a single add-in row.
        if (shown == 0)
        {
            _addinList.Children.Add(Text(L("Không thấy add-in nào của Word, Excel, PowerPoint, Outlook trên máy.", "No Word, Excel, PowerPoint or Outlook add-ins found on this PC."), _sub, 13, default));
        }
    }

    /// <summary>
    /// Reads LoadBehavior again at click time, lets OfficeToolsLogic.AddinSet derive the new value,
    /// and writes it back. On failure it puts the switch back the way it was.
    /// </summary>
    private void SetAddin(RegistryKey hive, string path, bool on, CheckBox sw, string name)
    {
        // _addinSync is true only while the catch block below reverts the switch. Without this
        // guard, that revert would fire Checked or Unchecked and try the same failing write again.
        if (_addinSync)
        {
            return;
        }

        try
        {
            using RegistryKey key = hive.OpenSubKey(path, writable: true)
                                    ?? throw new IOException(path);   // vanished between read and write
            // A missing or non-integer current value is treated as 0 before AddinSet works on it.
            int load = key.GetValue("LoadBehavior") is int current ? current : 0;
            key.SetValue("LoadBehavior", OfficeToolsLogic.AddinSet(load, on), RegistryValueKind.DWord);
            CardSay(null, on ? L("Đã bật add-in " + name + ". Mở lại ứng dụng để áp dụng.", "Add-in " + name + " turned on. Reopen the app to apply.")
                             : L("Đã tắt add-in " + name + ". Mở lại ứng dụng để áp dụng.", "Add-in " + name + " turned off. Reopen the app to apply."), _ok);
        }
        catch (Exception ex)
        {
            Diag.Log("OfficeTools", "Warn", "addin " + path, ex);
            // Snap the switch back without re-firing SetAddin.
            _addinSync = true;
            sw.IsChecked = !on;
            _addinSync = false;
            // Access-denied and security exceptions get a message asking the user to run the app
            // as administrator. Any other error shows its own text.
            bool machine = ex is UnauthorizedAccessException or SecurityException;
            CardSay(null, machine ? L("Add-in " + name + " cài cho cả máy — cần chạy EVVOVO bằng quyền quản trị để đổi.", "Add-in " + name + " is installed for all users — run EVVOVO as administrator to change it.")
                                  : L("Không đổi được add-in " + name + ": " + Err(ex), "Could not change add-in " + name + ": " + Err(ex)), _warn);
        }
    }

    // --- Uninstall tab ---

    private void BuildUninstallTab()
    {
        // The "as" cast gives null if the deploy service does not implement IOdtProvider. In that
        // case, or without an InventoryReader, _uninstaller stays null and the list shows
        // NotReadyText.
        IOdtProvider odt = new OfficeDeployService(_detector) as IOdtProvider;
        if (InventoryReader != null && odt != null)
        {
            _uninstaller = new OfficeUninstallService(InventoryReader, odt);
        }

        _modeStd.Content = L("A. Gỡ thông thường (khuyên dùng)", "A. Standard uninstall (recommended)");
        _modeDeep.Content = L("B. Gỡ sạch toàn bộ Office (tự động)", "B. Remove all of Office (automatic)");
        // Restores the saved mode. Any stored value other than "deep", including none, selects the
        // standard mode.
        bool deep = Prefs.Get<string>("office.un_mode", "std") == "deep";
        _modeDeep.IsChecked = deep;
        _modeStd.IsChecked = !deep;

        // The shared GroupName makes the two buttons exclude each other. The Checked handlers are
        // attached only after IsChecked was restored above, so restoring the mode neither writes
        // the preference nor repaints the plan.
        foreach (RadioButton rb in new[] { _modeStd, _modeDeep })
        {
            rb.GroupName = "evvovo-office-unmode";
            rb.Foreground = _fg;
            rb.Margin = new Thickness(0, 3, 0, 3);
            // Only the newly checked button fires Checked. It saves the mode now in effect and
            // rebuilds the plan, because the plan depends on the mode.
            rb.Checked += (_, _) => { Prefs.Set("office.un_mode", UnMode == OfficeUninstallMode.DeepOfficial ? "deep" : "std"); PaintUnPlan(); };
        }

        var confirmBody = new StackPanel();
        confirmBody.Children.Add(Text(L("Điều khoản gỡ sạch", "Full removal terms"), _fg, 13.5, new Thickness(0, 0, 0, 4), FontWeights.SemiBold));
        confirmBody.Children.Add(Text(L(
            "1. EVVOVO tải công cụ gỡ chính thức từ máy chủ Microsoft, kiểm chữ ký số Microsoft rồi chạy ẩn trên máy này. Công cụ này thuộc Microsoft và dùng theo Điều khoản cấp phép phần mềm của Microsoft.\n" +
            "2. Gỡ MỌI bản Office Click-to-Run trên máy (Microsoft 365, Office 2016 – 2024, Visio, Project, gói ngôn ngữ), không chỉ mục đã chọn. Bản MSI / Microsoft Store gỡ bằng bộ gỡ chính thức của nó. Gỡ xong, EVVOVO dọn thư mục Office còn sót, shortcut ngoài Desktop / Start Menu và khóa Click-to-Run (thư mục, shortcut vào Thùng rác; registry được sao lưu trước).\n" +
            "3. Ứng dụng Office đang mở phải được đóng trước. Có thể cần khởi động lại máy.\n" +
            "4. Không xóa tài liệu, email, OneDrive. Giấy phép Office gắn với tài khoản Microsoft của bạn: cài lại và đăng nhập là dùng tiếp. EVVOVO không cung cấp, không đổi, không kích hoạt giấy phép.\n" +
            "5. Thiết lập riêng của Office có thể mất. Hãy tự sao lưu trước: tệp dữ liệu Outlook (.pst), mẫu tài liệu (Normal.dotm), chữ ký email, add-in.",
            "1. EVVOVO downloads the official removal tool from Microsoft's servers, checks its Microsoft signature and runs it in the background on this PC. The tool belongs to Microsoft and is used under the Microsoft Software License Terms.\n" +
            "2. Removes EVERY Click-to-Run Office on this PC (Microsoft 365, Office 2016 – 2024, Visio, Project, language packs), not only the selected items. MSI / Microsoft Store versions are removed with their own official uninstaller. Afterwards EVVOVO cleans leftover Office folders, Desktop / Start Menu shortcuts and Click-to-Run keys (folders and shortcuts go to the Recycle Bin; registry is backed up first).\n" +
            "3. Open Office apps must be closed first. A restart may be required.\n" +
            "4. Documents, email and OneDrive are not deleted. Your Office license belongs to your Microsoft account: reinstall and sign in to keep using it. EVVOVO does not provide, change or activate licenses.\n" +
            "5. Custom Office settings may be lost. Back up first: Outlook data files (.pst), document templates (Normal.dotm), email signatures, add-ins."), _fg, 12.5, default));
        // The .pst warning sits inside the terms box. FillUninstallList fills in its text and sets
        // its visibility.
        confirmBody.Children.Add(Styled(_deepPst, _warn));
        _deepPst.Margin = new Thickness(0, 6, 0, 0);
        _deepConfirm.Content = new TextBlock { Text = L("Tôi đã đọc, đồng ý các điều khoản trên và đã sao lưu dữ liệu cần giữ", "I have read and agree to the terms above and have backed up what I need"), TextWrapping = TextWrapping.Wrap, Foreground = _fg };
        _deepConfirm.Margin = new Thickness(0, 8, 0, 0);
        // Ticking or unticking the agreement re-evaluates whether the review step may continue.
        _deepConfirm.Checked += (_, _) => PaintUnReview();
        _deepConfirm.Unchecked += (_, _) => PaintUnReview();
        confirmBody.Children.Add(_deepConfirm);
        // The bordered terms box is visible only in deep mode. PaintUnReview toggles it.
        _deepWarn.Child = confirmBody;
        _deepWarn.BorderBrush = _warn;
        _deepWarn.BorderThickness = new Thickness(1);
        _deepWarn.CornerRadius = new CornerRadius(6);
        _deepWarn.Padding = new Thickness(12, 8, 12, 8);
        _deepWarn.Margin = new Thickness(0, 6, 0, 0);

        StackPanel modeBody = new StackPanel();
        modeBody.Children.Add(Card(L("Chế độ gỡ", "Removal mode"), _modeStd, _modeDeep, _deepWarn));
        modeBody.Children.Add(Card(L("Kế hoạch gỡ", "Removal plan"), _planList));
        // The mode and plan cards are kept in _unOptions, and BuildUnReview places them in the
        // review page's options area.
        _unOptions = modeBody;

        _unHost = new WizardHost(new UninstallFlow(this));
        _unHost.Steps.SetNames(L("1 Chọn bản cần gỡ", "1 Pick what to remove"), L("2 Xem lại và đồng ý", "2 Review and accept"), L("3 Đang gỡ", "3 Removing"));
        // Hides the container two levels above the wizard's own search box, which removes that
        // search area from this page.
        if (_unHost.Search.Parent is FrameworkElement searchRow && searchRow.Parent is FrameworkElement searchArea)
        {
            searchArea.Visibility = Visibility.Collapsed;   // the picker's own search box is enough — no second one above it
        }

        _unHost.Review.AgreeChanged += PaintUnReview;
        // When a run ends, the tabs and the Back button are unlocked again, and the inventory and
        // detection are refreshed so the page reflects what was removed.
        _unHost.RunFinished += () => { LockTabs(false); _btnUnBack.IsEnabled = true; PaintTools(false); LoadInventoryAsync(true); DetectAsync(); };

        // Back calls ShowUninstall(false), which does nothing while a run is in progress.
        _btnUnBack = Btn(L("‹ Công cụ Office", "‹ Office tools"), _card, _line, (_, _) => ShowUninstall(false));
        _btnUnBack.Margin = new Thickness(0, 0, 14, 0);
        _btnUnBack.VerticalAlignment = VerticalAlignment.Top;
        var unHeader = new StackPanel();
        unHeader.Children.Add(Text(L("Gỡ cài đặt Office", "Uninstall Office"), _fg, 17, new Thickness(0), FontWeights.SemiBold));
        unHeader.Children.Add(Text(L(
            "EVVOVO tự gỡ ngay trong phần mềm bằng phương thức chính thức: công cụ gỡ của Microsoft, bộ gỡ do bộ cài đăng ký với Windows, hoặc gỡ gói Microsoft Store. EVVOVO không cam kết giữ nguyên mọi thiết lập của Office, và gỡ Office không phải là xóa dữ liệu an toàn.",
            "EVVOVO removes Office right inside the app with official methods: Microsoft's removal tool, the uninstaller registered with Windows, or removing the Microsoft Store package. EVVOVO does not promise to keep every Office setting, and uninstalling Office is not secure data erasure."), _sub, 12.5, new Thickness(0, 2, 0, 0)));
        unHeader.Children.Add(Styled(_unListInfo, _warn));
        _unListInfo.Margin = new Thickness(0, 4, 0, 0);

        var header = new DockPanel { Margin = new Thickness(0, 8, 0, 10) };
        DockPanel.SetDock(_btnUnBack, Dock.Left);
        header.Children.Add(_btnUnBack);
        header.Children.Add(unHeader);

        var form = new Border { Child = _unHost, BorderBrush = _line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), ClipToBounds = true };
        // The page starts collapsed and appears only through ShowUninstall(true).
        var page = new DockPanel { Visibility = Visibility.Collapsed };
        DockPanel.SetDock(header, Dock.Top);
        page.Children.Add(header);
        page.Children.Add(form);
        _unPage = page;
        // The initial fill happens before any inventory exists, so at first the list shows either
        // the not-ready text or the reading message.
        FillUninstallList();
    }

    /// <summary>Show or hide the uninstall page over the tools form. Hiding a running wizard is ignored. Showing it
    /// while not running re-enters at step 1 with a fresh list.</summary>
    private void ShowUninstall(bool on)
    {
        if (!on && _unHost.IsRunning)
        {
            return;
        }

        _toolsScroll.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        _unPage.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // This tests the step, not IsRunning. While the host is on the Run step, the page is shown
        // as it is, without going back to step 1 or refilling the list.
        if (on && _unHost.Step != WizardStep.Run)
        {
            _unHost.GoTo(WizardStep.Pick);
            FillUninstallList();
        }
    }

    /// <summary>Picker rows for the current inventory. Tag = OfficeInstalledProduct.</summary>
    private IReadOnlyList<PickCardItem> UninstallItems()
    {
        // Rows exist only once both the uninstall service and an inventory are present.
        if (_uninstaller == null || _inventory == null)
        {
            return Array.Empty<PickCardItem>();
        }

        // Segoe MDL2 trash glyph.
        ImageSource icon = BadgeImage("\uE74D", "#EF4444", "#B91C1C", "Segoe MDL2 Assets");
        // The Id joins name, version, platform and source with "|", and the selection is matched
        // by it across refreshes. Sub keeps only the non-empty parts, so version "16.0", an empty
        // platform and source text "MSI" give "16.0 · MSI".
        var items = _inventory.Products.Select(p => new PickCardItem
        {
            Id = $"{p.DisplayName}|{p.Version}|{p.Platform}|{p.Source}",
            Title = p.DisplayName,
            Tag = p,
            Icon = icon,
            Sub = string.Join(" · ", new[] { p.Version, p.Platform, SourceText(p.Source) }.Where(x => x.Length > 0)),
            Badge = p.LooksBroken ? L("Hỏng / cài dở", "Broken / incomplete") : "",
        }).ToList();
        return items;
    }

    private void FillUninstallList()
    {
        if (_unHost == null)
        {
            return;
        }

        // Takes one snapshot of _inventory, so every check below reads the same object even if the
        // field is replaced.
        OfficeInventory inv = _inventory;
        var info = new List<string>();
        // The messages can add up. An inventory with a read error and no products shows both
        // lines.
        if (_uninstaller == null)
        {
            info.Add(NotReadyText());
        }
        else if (inv == null)
        {
            info.Add(L("Đang đọc Office trên máy…", "Reading Office on this PC…"));
        }
        else
        {
            if (inv.Error.Length > 0)
            {
                info.Add(L("Lỗi khi đọc: " + inv.Error, "Read error: " + inv.Error));
            }

            if (inv.Products.Count == 0)
            {
                info.Add(L("Không tìm thấy Microsoft Office trên máy.", "No Microsoft Office found on this PC."));
            }

            if (inv.RunningApps.Count > 0)
            {
                info.Add(L("Office đang mở: " + string.Join(", ", inv.RunningApps) + ". Hãy lưu và đóng trước khi gỡ.", "Office is running: " + string.Join(", ", inv.RunningApps) + ". Save your work and close it before removing."));
            }
        }

        // The lines are joined with newlines, and the block is hidden when there is nothing to
        // say.
        _unListInfo.Text = string.Join("\n", info);
        _unListInfo.Visibility = info.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _deepPst.Text = inv != null && inv.PstFilesFound
            ? L("Máy này có tệp dữ liệu Outlook (.pst / .ost) trong hồ sơ người dùng — hãy sao lưu trước.", "This PC has Outlook data files (.pst / .ost) in the user profile — back them up first.")
            : "";
        _deepPst.Visibility = _deepPst.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The info text and the .pst warning are refreshed even during a run, but the picker rows
        // are not touched while one is in progress.
        if (_unHost.IsRunning)
        {
            return;   // the running phase owns the page; inventory may still refresh its pre-run info text
        }

        IReadOnlyList<PickCardItem> items = UninstallItems();
        // Rows whose Id was selected before stay selected after a refresh. A product whose name,
        // version, platform or source changed gets a new Id and comes back unselected.
        foreach (PickCardItem it in items)
        {
            it.Selected = _unHost.State.Selected.Contains(it.Id);
        }

        _unHost.SetItems(items);
        if (_unHost.Step == WizardStep.Review)
        {
            _unHost.GoTo(WizardStep.Review);   // step 2 reviews the new inventory basket
        }

        // The empty-state text is the first info line when there is one, otherwise the plain "no
        // Office found" message.
        if (items.Count == 0)
        {
            _unHost.Cards.ShowEmpty(true, info.Count > 0 ? info[0] : L("Không tìm thấy Microsoft Office trên máy.", "No Microsoft Office found on this PC."));
        }
    }

    /// <summary>
    /// The mode depends only on the deep radio button. Anything other than a definite check means
    /// Standard.
    /// </summary>
    private OfficeUninstallMode UnMode => _modeDeep.IsChecked == true ? OfficeUninstallMode.DeepOfficial : OfficeUninstallMode.Standard;

    /// <summary>Review-step terms + the removal plan for the picked items.</summary>
    private void BuildUnReview(ReviewPage page, IReadOnlyList<PickCardItem> picked)
    {
        // Keeps a copy of the picked rows for PaintUnPlan. It also clears the deep-mode agreement,
        // so the user has to accept it again each time the review step is built.
        _unPicked = picked.ToList();
        _deepConfirm.IsChecked = false;
        page.OptionsHost.Content = _unOptions;
        page.TermsHost.Content = Text(L("Chỉ gỡ bằng phương thức chính thức trong kế hoạch bên trên. Tài liệu, email, OneDrive không bị xóa.",
                                        "Removes only with the official methods in the plan above. Documents, email and OneDrive are not deleted."), _sub, 12.5, new Thickness(0, 0, 0, 8));
        PaintUnPlan();
    }

    /// <summary>Removal-plan display: "{name} — {method}".</summary>
    private void PaintUnPlan()
    {
        _planList.Children.Clear();
        // Every Tag was set to an OfficeInstalledProduct in UninstallItems, so the cast gets back
        // the products to plan for.
        var picked = _unPicked.Select(p => (OfficeInstalledProduct)p.Tag).ToList();
        OfficeUninstallMode mode = UnMode;
        IReadOnlyList<OfficeUninstallPlanItem> plan = Array.Empty<OfficeUninstallPlanItem>();
        // The plan stays empty when there is no service or nothing is picked. An exception from
        // Plan is logged and also leaves the plan empty, instead of breaking the review page.
        if (_uninstaller != null && picked.Count > 0)
        {
            try { plan = _uninstaller.Plan(mode, picked); }
            catch (Exception ex) { Diag.Log("Office", "Error", "Uninstall.Plan", ex); }
        }

        _planList.Children.Add(Text(mode == OfficeUninstallMode.DeepOfficial
            ? L("Chế độ: B. Gỡ sạch toàn bộ Office (tự động)", "Mode: B. Remove all of Office (automatic)")
            : L("Chế độ: A. Gỡ thông thường", "Mode: A. Standard uninstall"), _fg, 13, new Thickness(0, 0, 0, 6), FontWeights.SemiBold));
        foreach (OfficeUninstallPlanItem pi in plan)
        {
            string name = pi.Product?.DisplayName ?? "";
            _planList.Children.Add(Text("• " + name + "   —   " + MethodText(pi.Method), _fg, 13, new Thickness(0, 4, 0, 0), FontWeights.SemiBold));
            // Shows the explanation in the current language. Items without one get only the name
            // and method line.
            string explain = Pick(pi.ExplainVi, pi.ExplainEn);
            if (explain.Length > 0)
            {
                _planList.Children.Add(Text(explain, _sub, 12.5, new Thickness(14, 2, 0, 0)));
            }
        }

        _unPlan = plan;
        // The plan can run if at least one item has a method other than NotSupported. An empty
        // plan therefore cannot run and shows the warning below.
        _unRunnable = plan.Any(i => i.Method != OfficeUninstallMethod.NotSupported);
        if (!_unRunnable)
        {
            _planList.Children.Add(Text(L("Không lập được kế hoạch gỡ cho các mục đã chọn.", "Could not build a removal plan for the selected items."), _warn, 13, new Thickness(0, 6, 0, 0)));
        }

        // The review state is repainted last, after _unRunnable has been updated for the new plan.
        PaintUnReview();
    }

    private void PaintUnReview()
    {
        // The terms box follows the current mode, so switching back to standard hides it right
        // away.
        bool deep = UnMode == OfficeUninstallMode.DeepOfficial;
        _deepWarn.Visibility = deep ? Visibility.Visible : Visibility.Collapsed;
        // The review is marked as able to proceed only when the plan can run and, in deep mode,
        // the agreement box is ticked. In standard mode the agreement box does not matter.
        _unHost?.Review.Paint(_unRunnable && (!deep || _deepConfirm.IsChecked == true));
    }
}
