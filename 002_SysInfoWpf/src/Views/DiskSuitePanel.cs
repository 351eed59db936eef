/*
 * Builds a results table for a four-test disk benchmark and runs it through
 * DiskBenchmarkService.RunSuiteAsync. The drive letter and file size come from the DiskViewModel
 * set as DataContext. The constructor lays out a caption row with All/Read/Write/Stop buttons and
 * calls Build for the grid, and the three run buttons call Run with mode "all", "read" or "write".
 * Run streams progress text into the status line and hands each finished row to ShowRow on the UI
 * thread, which finds its cells by test name in _cells. The one CancellationTokenSource in _cts is
 * shared by Run, the Stop button and the Unloaded handler.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using SysInfoWpf.Models;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views
{
    /// <summary>
    /// Benchmark chi tiết kiểu CrystalDiskMark – bốn bài chuẩn (SEQ1M Q8T1, SEQ1M Q1T1,
    /// RND4K Q32T1, RND4K Q1T1), đọc và ghi, kèm IOPS cho bài ngẫu nhiên. Dùng đúng phân vùng
    /// và dung lượng file đang chọn ở cột trái (DiskViewModel) nhưng không xáo trộn giá trị
    /// người dùng đã chọn chỉ vì đang đo.
    /// </summary>
    public sealed class DiskSuitePanel : UserControl
    {
        private readonly Grid _table;
        private readonly TextBlock _status;
        private readonly Button _start;
        private readonly Button _read;
        private readonly Button _write;
        private readonly Button _stop;
        /// <summary>
        /// Maps each test label (e.g. "RND4K Q1T1") to its four value TextBlocks, in the order read
        /// MB/s, write MB/s, read IOPS, write IOPS. ShowRow only fills a row when DiskSuiteRow.Name
        /// matches one of these keys exactly.
        /// </summary>
        private readonly Dictionary<string, TextBlock[]> _cells;
        /// <summary>
        /// Replaced at the start of each run and null before the first one, which is why Stop and
        /// Unloaded use the null-conditional call.
        /// </summary>
        private CancellationTokenSource? _cts;

        private static bool En => LanguageManager.IsEnglish;
        /// <summary>
        /// Picks the Vietnamese or English text at the moment it is called. Captions are assigned
        /// once while the control is built, so they follow the language active at that time.
        /// </summary>
        private static string L(string vi, string en) => En ? en : vi;

        public DiskSuitePanel()
        {
            // The fields are created before any layout code so that Build and the button wiring
            // below can refer to them.
            _table = new Grid();
            _status = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0),
            };
            _start = new Button { Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 6, 0) };
            _read = new Button { Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 6, 0) };
            _write = new Button { Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 0, 6, 0) };
            // Stop starts disabled and is only enabled by Run while a suite is in progress.
            _stop = new Button { Padding = new Thickness(16, 6, 16, 6), IsEnabled = false };
            _cells = new Dictionary<string, TextBlock[]>();

            var stack = new StackPanel();

            var headerRow = new DockPanel();
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Children = { _start, _read, _write, _stop } };
            // The button strip is docked right and added before the caption, so the caption fills
            // whatever width is left.
            DockPanel.SetDock(buttons, Dock.Right);
            headerRow.Children.Add(buttons);
            var header = new TextBlock
            {
                Text = L("Đo tốc độ chi tiết (4 bài chuẩn)", "Detailed benchmark (4 standard tests)"),
                FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            };
            // A resource reference rather than a fixed brush, so the caption follows theme changes
            // that swap "TextBrush".
            header.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            headerRow.Children.Add(header);
            stack.Children.Add(headerRow);

            // Build must run before the table is added, so the grid already has its rows, columns
            // and cells when it first appears.
            Build();
            _table.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(_table);

            _status.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            _status.Text = L("Dùng phân vùng và dung lượng file test chọn ở bên trái. " +
                             "Khoảng 30 giây - 2 phút; file tạm tự xóa sau khi đo.",
                             "Uses the volume and test-file size chosen on the left. " +
                             "About 30 s - 2 min; the temporary file is deleted afterwards.");
            stack.Children.Add(_status);

            Content = stack;

            _start.Content = L("All", "All");
            _read.Content = L("Read", "Read");
            _write.Content = L("Write", "Write");
            _start.ToolTip = L("Đo cả đọc và ghi", "Read + write");
            _read.ToolTip = L("Chỉ đo đọc", "Read only");
            _write.ToolTip = L("Chỉ đo ghi", "Write only");
            // The primary style is applied only if the application defines it; otherwise All keeps
            // the default button look.
            if (Application.Current?.TryFindResource("PrimaryButton") is Style primaryStyle)
            {
                _start.Style = primaryStyle;
            }
            _stop.Content = L("Dừng", "Stop");

            _start.Click += (s, e) => Run("all");
            _read.Click += (s, e) => Run("read");
            _write.Click += (s, e) => Run("write");
            // Stop only signals the token. Buttons are reset in Run's finally block once the
            // awaited suite actually ends.
            _stop.Click += (s, e) => _cts?.Cancel();
            // Cancels a running suite when the panel leaves the visual tree, so the benchmark does
            // not keep using the drive unseen.
            Unloaded += (s, e) => _cts?.Cancel();
        }

        /// <summary>
        /// Fills _table with a caption row and four test rows and registers each row's value cells
        /// in _cells. Call it only once, because it appends definitions and children instead of
        /// replacing them.
        /// </summary>
        private void Build()
        {
            string[] colHeaders =
            {
                "",
                L("Đọc (MB/s)", "Read (MB/s)"),
                L("Ghi (MB/s)", "Write (MB/s)"),
                L("Đọc (lần/giây)", "Read (IOPS)"),
                L("Ghi (lần/giây)", "Write (IOPS)")
            };
            for (int c = 0; c < colHeaders.Length; c++)
            {
                // The first column gets 1.5 star and the other four get 1 star each, so the name
                // column takes 1.5/5.5, about 27% of the width.
                _table.ColumnDefinitions.Add(new ColumnDefinition
                {
                    // Name column a touch wider so the Vietnamese caption fits one line.
                    Width = c == 0 ? new GridLength(1.5, GridUnitType.Star) : new GridLength(1, GridUnitType.Star)
                });
            }

            string[] rows = { "SEQ1M Q8T1", "SEQ1M Q1T1", "RND4K Q32T1", "RND4K Q1T1" };
            string[] rowNames =
            {
                L("File lớn, nhiều yêu cầu cùng lúc", "Large files, deep queue"),
                L("File lớn, từng yêu cầu", "Large files, single queue"),
                L("Nhiều file nhỏ cùng lúc", "Many small files at once"),
                L("File nhỏ từng cái (mở app, khởi động)", "Small files one by one (app / boot)")
            };
            // Figures are typical ranges seen on each class of drive.
            string[] rowTip =
            {
                L("ĐỌC / GHI FILE LỚN LIỀN MẠCH (khối 1 MB, 8 yêu cầu cùng lúc) - tốc độ tối đa của ổ khi chép phim, file cài đặt, giải nén.\n\nMức tham khảo phổ biến (đọc): HDD 100-250 MB/s · SSD SATA 500-560 · NVMe Gen3 2.000-3.500 · NVMe Gen4 5.000-7.400 · NVMe Gen5 10.000-14.000.",
                  "LARGE SEQUENTIAL (1 MB blocks, 8 outstanding) - top speed when copying videos, installers.\n\nTypical read: HDD 100-250 MB/s · SATA SSD 500-560 · NVMe Gen3 2,000-3,500 · Gen4 5,000-7,400 · Gen5 10,000-14,000."),
                L("ĐỌC / GHI FILE LỚN, 1 YÊU CẦU MỖI LẦN - giống chép 1 file lớn bằng File Explorer.\n\nMức tham khảo (đọc): HDD 100-200 MB/s · SSD SATA 450-530 · NVMe Gen3 1.500-2.500 · Gen4 2.500-5.000 · Gen5 4.000-8.000.",
                  "LARGE SEQUENTIAL, 1 outstanding - like copying one big file in Explorer.\n\nTypical read: HDD 100-200 · SATA 450-530 · Gen3 1,500-2,500 · Gen4 2,500-5,000 · Gen5 4,000-8,000 MB/s."),
                L("NHIỀU FILE NHỎ 4 KB CÙNG LÚC (32 yêu cầu) - khi nhiều chương trình đọc / ghi song song, cập nhật Windows, quét virus. Kèm số lần đọc / ghi mỗi giây (IOPS).\n\nMức tham khảo (đọc): HDD 1-3 MB/s · SSD SATA 200-400 · NVMe Gen3 300-700 · Gen4 500-900 · Gen5 700-1.500.",
                  "MANY SMALL 4 KB FILES AT ONCE (32 outstanding) - parallel apps, Windows Update, antivirus scans. Also IOPS.\n\nTypical read: HDD 1-3 MB/s · SATA 200-400 · Gen3 300-700 · Gen4 500-900 · Gen5 700-1,500."),
                L("FILE NHỎ 4 KB TỪNG CÁI (1 yêu cầu) - chỉ số phản ánh độ MƯỢT khi mở ứng dụng, khởi động Windows. Số này quan trọng với cảm giác dùng hằng ngày hơn các số tuần tự.\n\nMức tham khảo (đọc): HDD 0,5-1,5 MB/s · SSD SATA 25-50 · NVMe Gen3 40-70 · Gen4 60-90 · Gen5 70-100.",
                  "SMALL 4 KB FILES ONE BY ONE (1 outstanding) - reflects snappiness when opening apps and booting Windows; matters more for daily feel than sequential numbers.\n\nTypical read: HDD 0.5-1.5 MB/s · SATA 25-50 · Gen3 40-70 · Gen4 60-90 · Gen5 70-100.")
            };
            // Uses <= on purpose, giving rows.Length + 1 rows: row 0 holds the column captions and
            // rows 1-4 the tests, hence the r + 1 offsets further down.
            for (int r = 0; r <= rows.Length; r++)
            {
                _table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            for (int c = 0; c < colHeaders.Length; c++)
            {
                var h = new TextBlock
                {
                    Text = colHeaders[c], FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6),
                };
                h.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                Grid.SetColumn(h, c);
                _table.Children.Add(h);
            }

            for (int r = 0; r < rows.Length; r++)
            {
                var nameCell = new Border
                {
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 0, 6, 6),
                };
                nameCell.SetResourceReference(Border.BackgroundProperty, "AccentBrush");

                // Round badge at the right edge with "!" that explains which test the row is.
                var info = new Border
                {
                    Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                    Background = new SolidColorBrush(Color.FromArgb(85, 255, 255, 255)),
                    Cursor = Cursors.Help,
                    Child = new TextBlock
                    {
                        Text = "!", Foreground = Brushes.White, FontWeight = FontWeights.Bold,
                        FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    ToolTip = new ToolTip
                    {
                        Content = new TextBlock
                        {
                            Text = rowTip[r], TextWrapping = TextWrapping.Wrap, MaxWidth = 380,
                        },
                    },
                    VerticalAlignment = VerticalAlignment.Top,
                };
                // The tooltip opens after 100 ms and stays up to 60 s so the long reference text
                // can be read.
                ToolTipService.SetInitialShowDelay(info, 100);
                ToolTipService.SetShowDuration(info, 60000);
                var nameStack = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = rows[r], Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 13 },
                        new TextBlock { Text = rowNames[r], Foreground = Brushes.White, Opacity = 0.85, FontSize = 10.5, TextWrapping = TextWrapping.Wrap },
                    }
                };
                var nameGrid = new DockPanel();
                DockPanel.SetDock(info, Dock.Right);
                nameGrid.Children.Add(info);
                nameGrid.Children.Add(nameStack);
                nameCell.Child = nameGrid;
                Grid.SetRow(nameCell, r + 1);
                _table.Children.Add(nameCell);

                var cells = new TextBlock[4];
                // Four value cells per row, placed in grid columns 1-4 because column 0 holds the
                // name badge.
                for (int c = 0; c < 4; c++)
                {
                    var cell = new Border
                    {
                        CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 6, 10, 6),
                        Margin = new Thickness(0, 0, 6, 6), BorderThickness = new Thickness(1),
                    };
                    cell.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
                    cell.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
                    // The MB/s columns (c 0 and 1) use a larger font than the IOPS columns. Even c
                    // gets the read brush and odd c the write brush, so columns 0 and 2 are read
                    // and 1 and 3 are write.
                    var text = new TextBlock
                    {
                        Text = "—", FontSize = c < 2 ? 19 : 13.5, FontWeight = FontWeights.Bold,
                        HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                    };
                    text.SetResourceReference(TextBlock.ForegroundProperty, c % 2 == 0 ? "BenchReadBrush" : "BenchWriteBrush");
                    cell.Child = text;
                    Grid.SetRow(cell, r + 1);
                    Grid.SetColumn(cell, c + 1);
                    _table.Children.Add(cell);
                    cells[c] = text;
                }
                _cells[rows[r]] = cells;
            }
        }

        /// <summary>
        /// async void because it is a click handler. Every exception from the suite is caught
        /// below, so none escapes to the dispatcher.
        /// </summary>
        private async void Run(string mode)
        {
            // Does nothing when no DiskViewModel is attached, because there is no drive or size to
            // test.
            if (DataContext is not DiskViewModel vm)
            {
                return;
            }
            // The quick benchmark uses the same state as this suite; starting both at
            // once made them fight over the drive and swap the test file under each
            // other. One at a time, in either direction.
            if (vm.IsBenchmarking)
            {
                _status.Text = L("Đang có lượt đo nhanh - chờ xong rồi bấm lại.",
                                 "A quick test is running - wait until it finishes.");
                return;
            }
            string letter = vm.SelectedDriveLetter;
            // A size of zero or less falls back to 1024 MB. For example, SelectedFileSizeMB = 0
            // runs with a 1 GB file.
            int sizeMB = vm.SelectedFileSizeMB > 0 ? vm.SelectedFileSizeMB : 1024;
            if (string.IsNullOrWhiteSpace(letter))
            {
                _status.Text = L("Ổ này chưa có phân vùng để đặt file test.",
                                 "This drive has no volume to place the test file.");
                return;
            }

            // A new source per run, so a cancel left over from an earlier run cannot stop this
            // one.
            _cts = new CancellationTokenSource();
            // Disable only this panel's four controls, never the shared IsBenchmarking flag
            // (it would also lock the quick benchmark and the drive list).
            _read.IsEnabled = _write.IsEnabled = _start.IsEnabled = false;
            _stop.IsEnabled = true;
            // Clears every cell first so no previous figures remain. This matters in read-only or
            // write-only mode, where the other columns get no new value.
            foreach (var kv in _cells)
            {
                foreach (var cell in kv.Value)
                {
                    cell.Text = "—";
                }
            }
            // Progress<T> is created here on the UI thread, so its callbacks run on that thread
            // and may write to _status directly.
            var progress = new Progress<string>(s => _status.Text = s);
            try
            {
                // The row callback can be raised off the UI thread, so it is marshalled with
                // Dispatcher.BeginInvoke before touching the cells. The mode string tells the
                // service which half of each test to run.
                await DiskBenchmarkService.RunSuiteAsync(letter, sizeMB, progress, row => Dispatcher.BeginInvoke(() => ShowRow(row)), _cts.Token, mode);
                _status.Text = L("Xong. Số đo thật trên máy này (1 MB = 1.000.000 byte).",
                                 "Done. Real measurements on this PC (1 MB = 1,000,000 bytes).");
            }
            catch (OperationCanceledException)
            {
                _status.Text = L("Đã dừng - file tạm đã được xóa.",
                                 "Stopped - the temporary file was deleted.");
            }
            catch (System.Exception ex)
            {
                // Shows a short reason to the user and also passes the full exception to
                // Diag.Silent under the panel's name.
                _status.Text = L("Không đo được: ", "Could not measure: ") + Services.Diag.UserReason(ex);
                Services.Diag.Silent("DiskSuitePanel", ex);
            }
            finally
            {
                // Always restores the buttons, whether the run finished, was stopped or failed.
                _read.IsEnabled = _write.IsEnabled = _start.IsEnabled = true;
                _stop.IsEnabled = false;
            }
        }

        /// <summary>
        /// Writes one finished test into its row. A row whose name is not in _cells is ignored.
        /// </summary>
        private void ShowRow(DiskSuiteRow r)
        {
            if (!_cells.TryGetValue(r.Name, out var cells))
            {
                return;
            }
            cells[0].Text = r.ReadMBps > 0 ? r.ReadMBps.ToString("N2", Inv) : "—";
            cells[1].Text = r.WriteMBps > 0 ? r.WriteMBps.ToString("N2", Inv) : "—";
            // The IOPS cells depend on the MB/s value, not on the IOPS value, so a direction with
            // zero throughput shows "—" in both of its columns. For example, a write-only run
            // leaves ReadMBps at 0 and both read cells read "—".
            cells[2].Text = r.ReadMBps > 0 ? r.ReadIops.ToString("N0", Inv) : "—";
            cells[3].Text = r.WriteMBps > 0 ? r.WriteIops.ToString("N0", Inv) : "—";
        }

        /// <summary>
        /// Formats numbers the same way on every system culture. With N2, 3521.456 shows as
        /// "3,521.46", and with N0, 12346 shows as "12,346".
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
