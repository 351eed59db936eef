/*
 * Runs the storage page of the main window. It binds the detected disks to tabs, runs the
 * read/write benchmark for the selected disk, and keeps the page current when devices are plugged
 * in or removed. BindStorage rebuilds the disk view models only when the collector hands back a
 * different drive array. It keeps any view model still benchmarking and restores earlier results
 * from _benchCache, which RunBenchAsync fills in its finally block. The _benchRunning flag allows
 * only one benchmark at a time across all disks. OnStorageDevicesChanged posts RescanStorageAsync,
 * which compares a storage signature off the UI thread, merges fresh storage rows into _all and
 * swaps prepared pages into _pageCache.
 */
using System.IO;
using System.Diagnostics.Eventing.Reader;
using System.Text.Json;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Threading;
using Microsoft.Win32;
using SysInfoWpf.Controls;
using SysInfoWpf.Models;
using SysInfoWpf.Services;
using SysInfoWpf.Views;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using FontFamily = System.Windows.Media.FontFamily;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using WpfUiButton = Wpf.Ui.Controls.Button;
using WpfUiCardAction = Wpf.Ui.Controls.CardAction;
using WpfUiFluentWindow = Wpf.Ui.Controls.FluentWindow;
using WpfUiPasswordBox = Wpf.Ui.Controls.PasswordBox;
using WpfUiTextBox = Wpf.Ui.Controls.TextBox;

namespace SysInfoWpf
{
    public partial class MainWindow
    {
        /// <summary>
        /// Safe to call repeatedly. The tabs are rebuilt only when Collector.DiskDrives returns a
        /// different array instance, but visibility and the drive-count header are refreshed on
        /// every call. A null drive array counts as empty.
        /// </summary>
        void BindStorage()
        {
            var drives = Collector.DiskDrives ?? Array.Empty<DiskDriveInfo>();
            if (!ReferenceEquals(drives, _stoSource))
            {
                _stoSource = drives;
                // The old view models are read back from the tab control so a disk that is still
                // benchmarking keeps its live view model, which RunBenchAsync is still updating,
                // instead of getting a new one. ToDictionary needs Index to be unique among
                // running view models.
                var oldBench = DiskTabs.ItemsSource as IEnumerable<DiskViewModel>;
                var running = oldBench?.Where(x => x.IsBenchmarking)
                    .ToDictionary(x => x.Index) ?? new Dictionary<int, DiskViewModel>();
                // Removes remembered results for disk indices that no longer exist. The keys are
                // copied with ToList first because a Dictionary cannot be changed while it is
                // being enumerated.
                foreach (var deadKey in _benchCache.Keys.Where(k => !drives.Any(d => d.Index == k)).ToList())
                {
                    _benchCache.Remove(deadKey);
                }

                // Each drive reuses its running view model when there is one; otherwise it gets a
                // fresh DiskViewModel.
                var list = drives
                    .Select(d => running.TryGetValue(d.Index, out var v) ? v : new DiskViewModel(d))
                    .ToList();
                foreach (var vm in list)
                {
                    // A running view model already holds live values, and restoring a memo or
                    // re-picking a volume would overwrite them mid-run.
                    if (running.ContainsKey(vm.Index))
                    {
                        continue;
                    }

                    // Kết quả đo trước của ổ, nếu có, hiện ngay khi mở trình đo.
                    if (_benchCache.TryGetValue(vm.Index, out var memo))
                    {
                        // Size and volume are restored together with the numbers, so the selection
                        // on screen matches the file size and volume those speeds were measured
                        // with.
                        vm.BenchReadSpeed = memo.Read;
                        vm.BenchWriteSpeed = memo.Write;
                        vm.BenchStatusMessage = memo.Status;
                        vm.SelectedFileSizeMB = memo.SizeMB;
                        vm.SelectedDriveLetter = memo.Drive;
                    }
                    else
                    {
                        // With no memo, picks a ready fixed volume that has room for the test file
                        // plus the default free-space margin of DiskBenchOptions. If
                        // PickBenchVolume returns null, the view model keeps its own default
                        // letter.
                        vm.SelectedDriveLetter = PickBenchVolume(vm, vm.SelectedFileSizeBytes
                            + new DiskBenchOptions().FreeSpaceMargin) ?? vm.SelectedDriveLetter;
                    }
                }

                DiskTabs.ItemsSource = list;
                // Restores the previously chosen disk by Index across rebuilds. Otherwise it falls
                // back to the first tab, or to null when there are no drives.
                DiskTabs.SelectedItem = list.FirstOrDefault(v => v.Index == _stoSelectedDisk) ?? list.FirstOrDefault();
            }
            var has = drives.Count > 0;
            DiskTabs.Visibility = drives.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            DiskDetail.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            StorageEmpty.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
            // The singular header key is used only when there is exactly one drive; the count is
            // passed as the format argument.
            TxtCount.Text = LanguageManager.T(drives.Count == 1 ? "hdr.drives.1" : "hdr.drives", drives.Count);
        }

        /// <summary>
        /// A null or foreign selection, such as while ItemsSource is being replaced, is ignored.
        /// Storing the Index lets BindStorage reselect the same disk after a rebuild.
        /// </summary>
        void DiskTabs_SelectionChanged(object? sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (DiskTabs.SelectedItem is not DiskViewModel vm)
            {
                return;
            }

            _stoSelectedDisk = vm.Index;
            // The current, worst and threshold SMART columns are shown only for disks whose view
            // model reports normalized values.
            var show = vm.ShowNormalizedColumns ? Visibility.Visible : Visibility.Collapsed;
            ColCurrent.Visibility = ColWorst.Visibility = ColThreshold.Visibility = show;
            StorageScroll.ScrollToTop();
        }

        // Chỉ bảng SMART cần chiều rộng riêng. Phần còn lại của trang vẫn do
        // ScrollViewer xử lý bình thường.
        void SmartGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Leaves the event alone if an earlier handler already consumed the wheel.
            if (e.Handled)
            {
                return;
            }

            // Marking the event handled stops the SMART grid from scrolling itself. Raising a new
            // MouseWheelEvent on StorageScroll then scrolls the whole page, so the wheel never
            // gets stuck over the grid.
            e.Handled = true;
            StorageScroll.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = sender,
            });
        }

        /// <summary>
        /// The event is always marked handled so the hyperlink never navigates on its own. Only
        /// https URIs, compared case-insensitively, are passed to LaunchBrowser.
        /// </summary>
        void SpecCheck_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            e.Handled = true;
            // A null Uri becomes an empty string, which fails the prefix test and is dropped.
            var url = e.Uri?.AbsoluteUri ?? "";
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Chạy ngoài luồng UI, không cho một lỗi hiếm gây treo trang.
            _ = Task.Run(() => LaunchBrowser(url));
        }

        /// <summary>
        /// An async void handler has no caller to observe its exceptions, so every failure is
        /// caught here and shown in the status bar.
        /// </summary>
        async void SpecCopy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A direct click gets the SpecItem from the element's own DataContext. For a menu
                // item inside a ContextMenu, it falls back to the DataContext of the element the
                // menu was opened on.
                var item = (sender as FrameworkElement)?.DataContext as SpecItem;
                if (item is null && sender is MenuItem { Parent: ContextMenu ctx })
                {
                    item = ((ctx.PlacementTarget as FrameworkElement)?.DataContext) as SpecItem;
                }
                // Missing or empty items copy nothing and show no message.
                if (item is null || item.IsEmpty)
                {
                    return;
                }

                // The status text combines the item's label with a shortened form of the value,
                // while the clipboard receives the full value.
                await CopyTextAsync(item.Value, "Đã sao chép " + item.Label + ": " + Short(item.Value));
            }
            catch (Exception ex)
            {
                TxtStatus.Text = L("Lỗi sao chép: ", "Copy failed: ") + Diag.UserReason(ex);
            }
        }

        /// <summary>
        /// All mode measures both read and write in one run.
        /// </summary>
        async void BtnRunAll_Click(object sender, RoutedEventArgs e) => await RunBenchAsync(DiskBenchMode.All);

        /// <summary>
        /// Rebuilds the info / bench / part segment switcher from scratch each time. The segment
        /// whose key equals active gets the filled look and ignores clicks. "part" opens the
        /// partition page. The other two keys set _stoBench and the static DiskViewModel.BenchTab
        /// before showing the "sto" page again.
        /// </summary>
        void BuildStoTabs(string active)
        {
            // Clearing first keeps repeated calls from stacking several pills.
            StoTabs.Children.Clear();
            // Nhóm nền trang Ổ cứng: nổi nhẹ trên nền ngoài
            var pill = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(4, 3, 4, 3),
                BorderThickness = new Thickness(1),
                SnapsToDevicePixels = true,
            };
            // Resource references, not fixed brushes, let a theme change restyle the pill without
            // a rebuild.
            pill.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
            pill.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
            var host = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            pill.Child = host;
            // Each tuple holds the key, the icon glyph, the translated label and the tooltip text.
            var items = new[]
            {
                ("info", "\uEDA2", Tr("tab.sto.info"), LanguageManager.Translate("Xem thông số kỹ thuật ổ đĩa, nhiệt độ, sức khỏe và bảng thuộc tính S.M.A.R.T.")),
                ("bench", "\uE9D9", Tr("tab.sto.bench"), LanguageManager.Translate("Đo tốc độ Đọc / Ghi tuần tự (SEQ) và ngẫu nhiên (4K) theo thời gian thực")),
                ("part", "\uE74C", Tr("tab.sto.part"), LanguageManager.Translate("Quản lý phân vùng trực quan kiểu MiniTool & Phục hồi dữ liệu chuyên sâu")),
            };
            for (var i = 0; i < items.Length; i++)
            {
                var (key, icon, text, detail) = items[i];
                var on = key == active;
                var face = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                var segIcon = new TextBlock
                {
                    Text = icon,
                    FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 13.5,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 7, 0),
                };
                var segText = new TextBlock
                {
                    Text = text,
                    FontSize = 12.8,
                    FontWeight = on ? FontWeights.Bold : FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // Tab đang chọn: chữ trắng trên nền xanh - Tab thường: màu phụ
                if (on)
                {
                    segIcon.Foreground = System.Windows.Media.Brushes.White;
                    segText.Foreground = System.Windows.Media.Brushes.White;
                }
                else
                {
                    segIcon.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                    segText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                }

                face.Children.Add(segIcon);
                face.Children.Add(segText);
                // The first segment has no left margin and later ones are spaced 3 px apart.
                var tab = new ClickableBorder
                {
                    CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(14, 6, 15, 6),
                    Margin = new Thickness(i == 0 ? 0 : 3, 0, 0, 0),
                    Child = face,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    BorderThickness = new Thickness(1),
                    ToolTip = detail,
                    SnapsToDevicePixels = true,
                };
                if (on)
                {
                    // The active fill is a fixed color, frozen so the brush is immutable and can
                    // be shared as both background and border.
                    var onFill = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0x00, 0x5F, 0xB8));
                    onFill.Freeze();
                    tab.Background = onFill;
                    tab.BorderBrush = onFill;
                }
                else
                {
                    tab.Background = System.Windows.Media.Brushes.Transparent;
                    tab.BorderBrush = System.Windows.Media.Brushes.Transparent;
                    // Hover handlers are attached only to inactive segments. Leaving resets the
                    // segment to transparent rather than restoring a resource reference.
                    tab.MouseEnter += (_, _) =>
                    {
                        tab.SetResourceReference(Border.BackgroundProperty, "GhostHoverBrush");
                        tab.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
                    };
                    tab.MouseLeave += (_, _) =>
                    {
                        tab.Background = System.Windows.Media.Brushes.Transparent;
                        tab.BorderBrush = System.Windows.Media.Brushes.Transparent;
                    };
                }

                // The handler captures k and compares it with the active key this build was made
                // for.
                var k = key;
                tab.Click += (_, _) =>
                {
                    if (k == active)
                    {
                        return;
                    }

                    if (k == "part")
                    {
                        ShowPage("part");
                        return;
                    }

                    // Both info and bench stay on the "sto" page; only the static BenchTab flag
                    // and _stoBench tell the views which one to show.
                    _stoBench = k == "bench";
                    DiskViewModel.BenchTab = _stoBench;
                    ShowPage("sto");
                };
                host.Children.Add(tab);
            }

            StoTabs.Children.Add(pill);
            // Dựng trước trang phân vùng để lần đầu mở gần như tức thì
            PartitionPage.Prefetch();
        }
        /// <summary>
        /// Opens the disk suite for the selected volume, file size and title. It is refused while
        /// any benchmark runs, with the reason written into the disk's own status.
        /// </summary>
        void BtnDiskSuite_Click(object sender, RoutedEventArgs e)
        {
            if (DiskTabs.SelectedItem is not DiskViewModel vm)
            {
                return;
            }

            if (_benchRunning || vm.IsBenchmarking)
            {
                vm.BenchStatusMessage = "Đang có lượt đo khác - chờ xong rồi bấm lại.";
                return;
            }

            DiskSuiteWindow.ShowFor(this, vm.SelectedDriveLetter, vm.SelectedFileSizeMB, vm.Title);
        }

        async void BtnRunRead_Click(object sender, RoutedEventArgs e) =>
            await RunBenchAsync(DiskBenchMode.ReadOnly);

        async void BtnRunWrite_Click(object sender, RoutedEventArgs e) =>
            await RunBenchAsync(DiskBenchMode.WriteOnly);

        /// <summary>
        /// The guards run in order: a disk must be selected and idle, no other disk may be running,
        /// a volume letter must exist, and the volume must report ready. A readiness check that
        /// throws is only logged, and the run goes ahead.
        /// </summary>
        async Task RunBenchAsync(DiskBenchMode mode)
        {
            if (DiskTabs.SelectedItem is not DiskViewModel vm || vm.IsBenchmarking)
            {
                return;
            }

            // Chạy song song trên nhiều ổ sẽ làm số đo của cả hai ổ đều sai lệch.
            if (_benchRunning)
            {
                vm.BenchStatusMessage = "Đang đo ở ổ khác - chờ xong rồi bấm lại.";
                return;
            }

            var vol = vm.SelectedDriveLetter;
            if (string.IsNullOrEmpty(vol))
            {
                vm.BenchStatusMessage = "Ổ này không có ký tự phân vùng để tạo file test.";
                return;
            }

            try
            {
                if (!new DriveInfo(vol).IsReady)
                {
                    vm.BenchStatusMessage = "Phân vùng " + vol + " chưa sẵn sàng.";
                    return;
                }
            }
            catch (Exception ex)
            {
                Diag.Silent("Kiểm tra phân vùng " + vol, ex);
            }

            // All runs both phases, ReadOnly runs only the read phase, and WriteOnly runs only the
            // write phase.
            var doRead = mode != DiskBenchMode.WriteOnly;
            var doWrite = mode != DiskBenchMode.ReadOnly;

            var options = new DiskBenchOptions
            {
                FileSizeMiB = vm.SelectedFileSizeMB,
                Mode = mode,
            };

            // Both flags are set before the first await, so a second click during the run is
            // stopped by the guards above. The token source is also kept in _benchCts while the
            // run is active.
            _benchRunning = true;
            AppTelemetryService.TrackEvent("disk_test");
            var cts = _benchCts = new CancellationTokenSource();
            vm.SelectedBenchMode = mode;
            vm.IsBenchmarking = true;
            // Only the phases that will run are reset to a dash; the other number stays from an
            // earlier run.
            if (doRead)
            {
                vm.BenchReadSpeed = "—";
            }

            if (doWrite)
            {
                vm.BenchWriteSpeed = "—";
            }

            vm.BenchStatusMessage = "Đang chuẩn bị ...";
            // Progress<T> posts its callbacks through the context captured when it was built, here
            // the UI thread. Checking IsBenchmarking makes late reports arriving after the finally
            // block harmless.
            var statusProgress = new Progress<string>(msg =>
            {
                if (vm.IsBenchmarking)
                {
                    vm.BenchStatusMessage = msg;
                }
            });

            var speedProgress = new Progress<DiskBenchProgress>(p =>
            {
                if (!vm.IsBenchmarking)
                {
                    return;
                }

                // Any phase other than "Write" is treated as read.
                var text = DiskViewModel.FormatSpeed(p.MBps);
                if (p.Phase == "Write")
                {
                    vm.BenchWriteSpeed = text;
                }
                else
                {
                    vm.BenchReadSpeed = text;
                }
            });

            try
            {
                var result = await DiskBenchmarkService.RunAsync(
                    vol, options, statusProgress, speedProgress, cts.Token);

                // Số ước tính tại lúc hoàn tất đã kém chính xác hơn số đo vừa xong.
                if (result.WriteMeasured)
                {
                    vm.BenchWriteSpeed = DiskViewModel.FormatSpeed(result.WriteMBps);
                }

                if (result.ReadMeasured)
                {
                    vm.BenchReadSpeed = DiskViewModel.FormatSpeed(result.ReadMBps);
                }

                // The label part is the combined read+write wording for All, the read wording for
                // ReadOnly and the write wording for WriteOnly. It is followed by the formatted
                // file size and the volume the service reports.
                vm.BenchStatusMessage =
                    "Đã đo xong (" + (mode == DiskBenchMode.All ? "Đọc + Ghi"
                                      : doRead ? "Đọc" : "Ghi") + ") · "
                    + DiskViewModel.FormatFileSizeMB(vm.SelectedFileSizeMB) + " · " + result.Volume;
                // Uses the values now on the view model, so after a single-phase run the other
                // speed is the one left from an earlier run.
                TxtStatus.Text = "Benchmark " + vm.TabCaption + ": đọc " + vm.BenchReadSpeed + " MB/s, ghi "
                                 + vm.BenchWriteSpeed + " MB/s";
            }
            catch (OperationCanceledException)
            {
                // On cancel, only this run's phases are blanked before the stopped message is
                // shown.
                if (doRead)
                {
                    vm.BenchReadSpeed = "—";
                }

                if (doWrite)
                {
                    vm.BenchWriteSpeed = "—";
                }

                vm.BenchStatusMessage = "Đã dừng.";
            }
            catch (DiskBenchException ex)
            {
                if (doRead)
                {
                    vm.BenchReadSpeed = "—";
                }

                if (doWrite)
                {
                    vm.BenchWriteSpeed = "—";
                }

                // A DiskBenchException message is shown unchanged and logged as a warning. Other
                // exceptions show a user-friendly reason and are logged as errors.
                vm.BenchStatusMessage = ex.Message;
                Diag.Log("Storage", "Warn", "Benchmark " + vol + ": " + ex.Message, ex);
            }
            catch (Exception ex)
            {
                if (doRead)
                {
                    vm.BenchReadSpeed = "—";
                }

                if (doWrite)
                {
                    vm.BenchWriteSpeed = "—";
                }

                vm.BenchStatusMessage = L("Không đo được: ", "Could not measure: ") + Diag.UserReason(ex);
                Diag.Log("Storage", "Error", "Benchmark " + vol + " lỗi: "
                         + Diag.Reason(ex), ex);
            }
            finally
            {
                // Lưu lại kết quả đo để rời trang vẫn hiện, mở lại không phải đo lại.
                _benchCache[vm.Index] = new BenchMemo
                {
                    Read = vm.BenchReadSpeed,
                    Write = vm.BenchWriteSpeed,
                    Status = vm.BenchStatusMessage,
                    SizeMB = vm.SelectedFileSizeMB,
                    Drive = vm.SelectedDriveLetter,
                };
                // The memo is saved before IsBenchmarking goes false, so BindStorage never sees an
                // idle disk without its latest result. Clearing the flag also mutes any late
                // progress callbacks.
                vm.IsBenchmarking = false;
                _benchRunning = false;
                // The shared field is cleared only if it still points to this run's source, then
                // the source is disposed.
                if (ReferenceEquals(_benchCts, cts))
                {
                    _benchCts = null;
                }

                cts.Dispose();
            }
        }

        // Chọn phân vùng đủ trống cho lượt đo; không đủ chỗ thì dùng phân vùng đầu hợp lệ.
        static string? PickBenchVolume(DiskViewModel vm, long needBytes)
        {
            // The fallback is the first ready fixed volume, whatever its free space; volumes that
            // are not fixed are never chosen. For example, with C: fixed and 2 GB free, D: fixed
            // and 50 GB free, and 5 GB needed, C: becomes the fallback and D: is returned. With no
            // ready fixed volume the result is null.
            string? fallback = null;
            foreach (var v in vm.Disk.DriveLetters)
            {
                try
                {
                    var di = new DriveInfo(v);
                    if (!di.IsReady || di.DriveType != DriveType.Fixed)
                    {
                        continue;
                    }

                    if (di.AvailableFreeSpace >= needBytes)
                    {
                        return v;
                    }

                    fallback ??= v;
                }
                catch (Exception ex)
                {
                    // A volume whose query throws is logged and skipped, and the loop goes on to
                    // the next letter.
                    Diag.Silent("Kiểm tra phân vùng " + v, ex);
                }
            }
            return fallback;
        }

        /// <summary>
        /// Maps a section title to an icon key: first by the SectionIcons table, then by a few
        /// fixed prefixes, then by firstRowIcon, or "info" if that is empty. All comparisons are
        /// ordinal and case-sensitive.
        /// </summary>
        static string GroupIcon(string section, string firstRowIcon)
        {
            var baseSection = section ?? "";
            var cut = baseSection.LastIndexOf("  ›  ", StringComparison.Ordinal);
            if (cut >= 0)
            {
                // The separator is five characters long, so cut + 5 keeps only the text after the
                // last one. For example, "X  ›  Ổ cứng 1" becomes "Ổ cứng 1", which matches the
                // "disk" prefix.
                baseSection = baseSection.Substring(cut + 5);
            }

            if (SectionIcons.TryGetValue(baseSection, out var icon))
            {
                return icon;
            }

            if (baseSection.StartsWith("Xung nhịp", StringComparison.Ordinal))
            {
                return "clock";
            }

            if (baseSection.StartsWith("Nhiệt độ", StringComparison.Ordinal))
            {
                return "temp";
            }

            if (baseSection.StartsWith("CPU #", StringComparison.Ordinal))
            {
                return "cpu";
            }

            if (baseSection.StartsWith("Thanh RAM", StringComparison.Ordinal))
            {
                return "ram";
            }

            if (baseSection.StartsWith("Card đồ họa", StringComparison.Ordinal))
            {
                return "gpu";
            }

            if (baseSection.StartsWith("Màn hình #", StringComparison.Ordinal))
            {
                return "disp";
            }

            if (baseSection.StartsWith("Ổ cứng", StringComparison.Ordinal))
            {
                return "disk";
            }

            return string.IsNullOrEmpty(firstRowIcon) ? "info" : firstRowIcon;
        }

        /// <summary>
        /// Cập nhật các giá trị live của những dòng đang theo dõi; lightOnly chỉ
        /// làm mới các dòng nhẹ.
        /// </summary>
        void RefreshLive(bool lightOnly = false)
        {
            // With lightOnly set, rows not marked LiveLight are skipped, giving a cheaper refresh.
            foreach (var row in _liveRows)
            {
                if (lightOnly && !row.LiveLight)
                {
                    continue;
                }

                try
                {
                    // Nguồn mới trả chuỗi rỗng là chưa có mẫu mới, không ghi đè số cũ bằng
                    // một lỗi hoặc dấu hiệu chưa sẵn sàng.
                    var value = row.Live!();
                    if (!string.IsNullOrEmpty(value))
                    {
                        row.Value = value;
                    }

                    // The state tuple supplies the state (Item1) and the tooltip (Item2). Unlike
                    // the value, these are applied even when empty.
                    if (row.LiveState is not null)
                    {
                        var st = row.LiveState();
                        row.State = st.Item1;
                        row.Tip = st.Item2;
                    }

                    if (row.LiveField is not null)
                    {
                        var f = row.LiveField();
                        if (!string.IsNullOrEmpty(f))
                        {
                            row.Field = f;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failing row is logged and the loop moves on, so one broken source does not
                    // stop the other rows from updating.
                    Diag.Log("MainWindow", "Warn", "Làm mới dòng live lỗi: " + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// A null s gives false. The match is a culture-aware, case-insensitive substring test, and
        /// an empty q matches any non-null s.
        /// </summary>
        static bool Has(string s, string q) => s is not null &&
            s.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0;

        // Nhật ký hệ thống: mỗi sự kiện đã ghi thành một dòng.
        List<InfoRow> DiagRows()
        {
            // Builds rows from a snapshot of the events, so events logged while it runs do not
            // affect the loop. Times are formatted day/month/year in 24-hour form.
            var list = new List<InfoRow>();
            var events = Diag.EventSnapshot();
            foreach (var e in events)
            {
                list.Add(new InfoRow
                {
                    Page = "diag",
                    Section = "Nhật ký hệ thống",
                    Icon = "info",
                    Field = $"[{e.Time:dd/MM/yyyy HH:mm:ss}]",
                    Value = e.Message,
                    State = "Record",
                });
            }
            return list;
        }

        // ── Sự kiện thời gian thực: khi có thiết bị USB/ổ đĩa thay đổi thì quét ngay lại
        IntPtr DeviceWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == DeviceWatcherService.WM_DEVICECHANGE)
            {
                // The event code sits in the low 16 bits of wParam.
                var evt = (int)(wParam.ToInt64() & 0xFFFF);
                var relevant = evt is
                    DeviceWatcherService.DBT_DEVICEARRIVAL or
                    DeviceWatcherService.DBT_DEVICEREMOVECOMPLETE or
                    DeviceWatcherService.DBT_DEVNODES_CHANGED;
                // Only device arrival, removal-complete and device-node changes trigger the
                // storage, GPU and page refresh requests; other codes are ignored.
                if (relevant)
                {
                    DeviceWatcherService.TriggerStorageChange();
                    DeviceWatcherService.TriggerGpuChange(1500);
                    RequestDeviceQuickRefresh();
                    RequestAutoRefresh("cắm / rút thiết bị");
                }
            }
            // Always returns zero and never sets handled, so the message still reaches any other
            // hooks and the default window procedure.
            return IntPtr.Zero;
        }

        // Cắm/rút ổ đĩa: quét lại danh sách ở nền rồi ghép dòng ổ đĩa vào bộ nhớ trang.
        // Chỉ hiện thông báo phía trên khi danh sách thực sự đổi.
        void OnStorageDevicesChanged()
        {
            // Dispatcher.BeginInvoke lets this be called from any thread. Background priority runs
            // the rescan after pending UI work, and an exception from posting is only logged.
            try { Dispatcher.BeginInvoke(new Action(() => _ = RescanStorageAsync()), System.Windows.Threading.DispatcherPriority.Background); }
            catch (Exception ex) { Diag.Silent("MainWindow.OnStorageDevicesChanged", ex); }
        }

        async Task RescanStorageAsync()
        {
            // Requests are coalesced. While a rescan runs, a new call only sets _rescanAgain, and
            // the running loop makes one more pass however many requests arrived.
            if (_rescanRunning)
            {
                _rescanAgain = true;
                return;
            }

            _rescanRunning = true;
            try
            {
                // Lượt dài sau tác nhân khác chạy xong rồi mới lên tiếp, không chồng lên.
                do
                {
                    _rescanAgain = false;
                    // Waits, polling every 400 ms, until the first full load has finished and no
                    // full load is running.
                    while (_loading || !_firstLoadDone)
                    {
                        await Task.Delay(400);
                    }

                    // The reference to _all is kept so the result can be discarded later if
                    // another refresh replaced the data in the meantime.
                    var snapshot = _all;
                    var oldSig = _storageSignature;

                    var scan = await Task.Run(() =>
                    {
                        var sig = DeviceWatcherService.ComputeStorageSignature();
                        // An unchanged signature means nothing to merge; null tells the caller to
                        // skip every UI update.
                        if (sig == oldSig)
                        {
                            return null;
                        }

                        // On the very first signature (oldSig null), neither the layout-changed
                        // event nor the sensor refresh is triggered.
                        if (oldSig is not null)
                        {
                            DeviceWatcherService.RaiseStorageLayoutChanged();
                        }

                        // Chỉ khi PHẦN CỨNG đổi (cắm/rút) mới chờ WMI và làm mới cảm biến.
                        // Lượt quét chỉ là "ổ đĩa/phân vùng đổi" (Quick Format, đổi ký tự)
                        // phần cứng vẫn y nguyên - làm mới cảm biến thì chỉ phí thời gian.
                        if (oldSig is not null && DiskPart(oldSig) != DiskPart(sig))
                        {
                            // This blocks a pool thread for up to 8 seconds waiting on the sensor
                            // refresh. A timeout is not treated as an error, and the collection
                            // continues.
                            try { App.Sensors?.RefreshStorageAsync().Wait(8_000); }
                            catch (Exception ex) { Diag.Silent("MainWindow.RefreshStorage", ex); }
                        }

                        var collected = Collector.CollectStorage();
                        var fresh = MergeStorageRows(snapshot, collected.StorageRows);
                        return new StorageRescan
                        {
                            Sig = sig,
                            Drives = collected.Drives,
                            All = fresh,
                            // Dựng sẵn các trang ở nền để mở lại trang ổ cứng không phải dựng lại.
                            Pages = PrewarmPages(fresh),
                        };
                    });

                    if (scan is not null)
                    {
                        // Một tác nhân hệ thống làm mới khác đã thay dữ liệu trong lúc
                        // quét ổ cứng: chạy thêm một lượt thay vì ghi đè kết quả mới.
                        if (_loading || !ReferenceEquals(snapshot, _all))
                        {
                            // A continue in a do-while jumps to the while test. Since _rescanAgain
                            // was just set, the loop rescans from the new _all, and because the
                            // signature was not stored, the next pass still sees the change.
                            _rescanAgain = true;
                            continue;
                        }

                        _storageSignature = scan.Sig;
                        _all = scan.All;
                        // Only the summary and storage page caches are swapped. A page that was
                        // not prepared is removed so it is rebuilt the next time it is shown.
                        foreach (var key in new[] { "sum", "sto" })
                        {
                            if (scan.Pages.TryGetValue(key, out var prepared))
                            {
                                _pageCache[key] = prepared;
                            }
                            else
                            {
                                _pageCache.Remove(key);
                            }
                        }

                        TxtStatus.Text = LanguageManager.IsEnglish
                            ? $"Drive list updated at {DateTime.Now:HH:mm:ss} ({scan.Drives.Count} {(scan.Drives.Count == 1 ? "drive" : "drives")})"
                            : $"Đã cập nhật danh sách ổ đĩa lúc {DateTime.Now:HH:mm:ss} ({scan.Drives.Count} ổ)";
                        // Redisplays only when the user is on one of the two affected pages; other
                        // pages pick up the new data when opened.
                        if (_page == "sum" || _page == "sto")
                        {
                            ShowPage(_page);
                        }
                    }
                } while (_rescanAgain);
            }
            catch (Exception ex)
            {
                Diag.Log("MainWindow", "Warn", "Cập nhật ổ đĩa sau khi cắm/rút thiết bị lỗi: " + Diag.Reason(ex), ex);
            }
            finally
            {
                // An exception ends the loop even if _rescanAgain was set. A pending request then
                // waits for the next call, which can start because the flag is cleared here.
                _rescanRunning = false;
            }
        }

        // Phần cứng (Mn#Rv) trong chữ ký - so phần này để biết có cắm/rút thật sự.
        static string? DiskPart(string? sig)
        {
            // Returns the text before the first '#', or the whole string if there is none. For
            // example, "a#b" and "a#c" give the same part, so no sensor refresh happens, while
            // "a#b" and "x#b" differ.
            if (sig is null)
            {
                return null;
            }

            var cut = sig.IndexOf('#');
            return cut < 0 ? sig : sig[..cut];
        }

        // Thay dòng ổ đĩa cũ bằng dòng mới, các trang khác giữ nguyên. Dòng ổ đĩa
        // gom liền nhau nên chỉ chèn dòng mới một lần (vào lần gặp đầu).
        static List<InfoRow> MergeStorageRows(List<InfoRow> all, List<InfoRow> fresh)
        {
            // For example, all = [cpu, stoA, stoB, ram] and fresh = [stoN] give [cpu, stoN, ram].
            // When all has no storage rows, fresh is appended at the end. The capacity is only a
            // size hint.
            var result = new List<InfoRow>(all.Count + fresh.Count);
            var inserted = false;
            foreach (var r in all)
            {
                if (Collector.IsStorageRow(r))
                {
                    if (!inserted)
                    {
                        result.AddRange(fresh);
                        inserted = true;
                    }
                }
                else
                {
                    result.Add(r);
                }
            }
            if (!inserted)
            {
                result.AddRange(fresh);
            }

            return result;
        }
    }
}
