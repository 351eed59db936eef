/*
 * Builds and drives the Office wizard's screens. ShowResult turns an OfficeRunResult into result
 * lines, an error box, stage marks, button styles and a status line. Show switches the visible
 * page, the focus and the status text for each wizard step. Small factory helpers build the text
 * blocks, cards, buttons and brushes used across the window. DetachContent moves the window's
 * content out for hosting elsewhere, hides the tab strip and reports selection changes through
 * SectionChanged. ShowSection switches sections from outside unless tools are busy, and
 * StartReadsAsync starts detection and inventory reads once, on the detached content's Loaded
 * event.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;


using System.Windows.Markup;
namespace SysInfoWpf.Views;
          internal sealed partial class OfficeManagerWindow : Window
        {
        private void ShowResult(Services.Office.OfficeRunResult r)
        {
            // The panel is cleared first so that lines from an earlier run never pile up when
            // results are shown again after a retry.
            _resultLines.Children.Clear();
            Line(L("Đã tải bộ cài", "Downloaded"), r.Downloaded);
            // An empty OfflineFolder means no offline package was made. When a folder is given,
            // install instructions replace the "Installed" line, because a download-only run
            // installs nothing.
            var offlineReady = r.OfflineFolder.Length > 0;
            if (offlineReady)
                _resultLines.Children.Add(Text(
                    L("Bộ cài offline: " + r.OfflineFolder + "\nĐể cài: mở thư mục này, chạy với quyền quản trị: setup.exe /configure configuration.xml",
                      "Offline installer: " + r.OfflineFolder + "\nTo install: open this folder and run as administrator: setup.exe /configure configuration.xml"),
                    _fg, 13.5, new Thickness(0, 3, 0, 3)));
            else
            {
                Line(L("Đã cài đặt", "Installed"), r.Installed);
            }
            // App verification is listed only after an install. Missing apps are joined with
            // AppName, for example "missing: OneNote, PowerPoint".
            if (r.Installed)
            {
                Line(L("Đủ ứng dụng đã chọn", "All selected apps present"), r.AppsVerified,
                     r.MissingApps.Count > 0 ? L("thiếu: " + string.Join(", ", r.MissingApps.Select(AppName)),
                        "missing: " + string.Join(", ", r.MissingApps.Select(AppName))) : "");
            }
            // Only ActivatedPerMicrosoft gets the _ok brush; every other license state, including
            // Error, uses the normal foreground.
            var lic = Text(L("Giấy phép (theo Microsoft báo): " + LicenseText(r.License),
                            "License (as reported by Microsoft): " + LicenseText(r.License)),
                           r.License == Services.Office.OfficeLicenseState.ActivatedPerMicrosoft ? _ok : _fg,
                           13.5, new Thickness(0, 3, 0, 3));
            _resultLines.Children.Add(lic);
            if (r.RebootRequired)
                _resultLines.Children.Add(Text(L("Cần khởi động lại máy để hoàn tất.", "Restart the PC to finish."),
                                               _warn, 13.5, new Thickness(0, 3, 0, 3)));
            // ExitCode is nullable, and the line appears only when setup reported a code.
            if (r.ExitCode is int ec)
                _resultLines.Children.Add(Text(
                    L($"Mã thoát của setup: {ec}", $"Setup exit code: {ec}"),
                    _sub, 12, new Thickness(0, 3, 0, 3)));

            var failed = r.Error != Services.Office.OfficeErrorCode.None;
            _errBox.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
            // canRetry stays false on success; only the error catalog entry for a failure can turn
            // it on.
            var canRetry = false;
            if (failed)
            {
                var info = Services.Office.OfficeErrorCatalog.Describe(r.Error);
                _errTitle.Text = L($"[{info.Id}] {info.TitleVi}", $"[{info.Id}] {info.TitleEn}");
                var causeText = Pick(info.CauseVi, info.CauseEn);
                // When both _failDetail and the catalog cause are non-empty, they are joined with
                // a newline. Otherwise plain concatenation yields whichever one exists, or an
                // empty string that SetOpt then hides. Example: detail "disk full" and cause ""
                // give "disk full".
                SetOpt(_errCause, _failDetail.Length > 0 && causeText.Length > 0
                    ? _failDetail + "\n" + causeText
                    : _failDetail + causeText,
 L("Nguyên nhân", "Cause"));
                SetOpt(_errFix, Pick(info.FixVi, info.FixEn), L("Cách sửa", "How to fix"));
                canRetry = info.CanRetry;
            }

            if (r.Installed && _desktopLnk.IsChecked == true)
            {
                AddDesktopShortcutsLine();
            }

            _btnWord.Visibility = r.Installed && FindWord() != null ? Visibility.Visible : Visibility.Collapsed;
            // On success every stage is repainted as Done. On failure only the row of the stage
            // current at that moment gets a cross and the error brush, and other rows keep their
            // paint. TryGetValue quietly skips a stage that has no row.
            if (!failed)
            {
                _stage = Services.Office.OfficeStage.Done;
                foreach (var s in Stages) PaintStage(s);
            }
            else if (_stageRows.TryGetValue(_stage, out var row))
            {
                row.Text = "✗  " + StageName(_stage);
                row.Foreground = _err;
            }
            // The bar leaves indeterminate mode but keeps its last value on failure, so it is full
            // only for a successful run.
            _bar3.IsIndeterminate = false;
            if (!failed) _bar3.Value = 100;
            // Show resets the status foreground to _sub and, for Result, keeps the old text. That
            // is why the status text and colour are set after this call.
            Show(Services.Office.OfficeWizardStep.Result);
            _runPage.Retry.Visibility = canRetry ? Visibility.Visible : Visibility.Collapsed;
            // Retry and Done swap styles, so the main style marks Retry when a retry is possible
            // and Done otherwise.
            _runPage.Retry.SetResourceReference(StyleProperty, canRetry ? "HubBtnMain" : "HubBtnSoft");
            _runPage.Done.SetResourceReference(StyleProperty, canRetry ? "HubBtnSoft" : "HubBtnMain");
            // Precedence matters: Cancelled also counts as failed (Error is not None), so it must
            // be tested first. Next come other failures, then a ready offline package, then a
            // finished install.
            _status.Text = r.Error == Services.Office.OfficeErrorCode.Cancelled ? L("Đã hủy.", "Cancelled.")
                         : failed ? L("Chưa hoàn tất — xem lỗi bên trên.", "Not completed — see the error above.")
                         : offlineReady ? L("Đã tải xong bộ cài offline.", "The offline installer is ready.")
                         : L("Đã chạy xong. Hãy mở Word và tự đăng nhập tài khoản Microsoft có giấy phép của bạn.",
                             "Finished. Open Word and sign in with your own licensed Microsoft account.");
            _status.Foreground = failed ? _warn : _ok;
        }
        /// <summary>
        /// Adds one check or cross row. The extra text is shown in parentheses only when non-empty,
        /// for example "✗  Installed: No" in the warning brush when yes is false.
        /// </summary>
        private void Line(string label, bool yes, string extra = "")
        {
            var mark = yes ? L("Có", "Yes") : L("Không", "No");
            var tail = extra.Length > 0 ? $"{label}: {mark} ({extra})" : label + ": " + mark;
            _resultLines.Children.Add(Text((yes ? "✓  " : "✗  ") + tail, yes ? _ok : _warn, 13.5, new Thickness(0, 3, 0, 3)));
        }
        /// <summary>
        /// An empty value both clears the text and collapses the block, so no bare label such as
        /// "Cause:" is ever shown.
        /// </summary>
        private static void SetOpt(TextBlock t, string value, string label)
        {
            t.Text = value.Length > 0 ? label + ": " + value : "";
            t.Visibility = value.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Any state not listed here, including values added later, falls to the "unknown" wording.
        /// </summary>
        private static string LicenseText(Services.Office.OfficeLicenseState s) => s switch
        {
            Services.Office.OfficeLicenseState.NotInstalled => L("chưa có Office", "Office not installed"),
            Services.Office.OfficeLicenseState.NotSignedIn => L("chưa đăng nhập tài khoản Microsoft", "not signed in to a Microsoft account"),
            Services.Office.OfficeLicenseState.NeedsActivation => L("cần kích hoạt bằng giấy phép của bạn", "needs activation with your license"),
            Services.Office.OfficeLicenseState.ActivatedPerMicrosoft => L("Microsoft báo đã kích hoạt", "Microsoft reports activated"),
            Services.Office.OfficeLicenseState.Error => L("không đọc được", "could not be read"),
            _ => L("chưa rõ", "unknown"),
        };
        /// <summary>
        /// The App Paths registry value is read first. It may be wrapped in quotes, so they are
        /// trimmed before the existence check and again for the return value. Any registry
        /// exception is swallowed, and the fixed Office16 path is then tried under Program Files
        /// and then Program Files (x86). Returns null when nothing exists on disk.
        /// </summary>
        private static string? FindWord()
        {
            try
            {
                using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Winword.exe");
                if (k?.GetValue("") is string v && File.Exists(v.Trim('"'))) return v.Trim('"');
            }
            catch { }

            foreach (var root in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                var p = Path.Combine(Environment.GetFolderPath(root), "Microsoft Office", "root", "Office16", "WINWORD.EXE");
                if (File.Exists(p)) return p;
            }
            return null;
        }
        /// <summary>
        /// Failures are reported through _status instead of being thrown, both when Word is not
        /// found and when the process fails to start.
        /// </summary>
        private void OpenWord()
        {
            var exe = FindWord();
            if (exe == null)
            {
                _status.Text = L("Không tìm thấy Word trên máy.", "Word was not found on this PC.");
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _status.Text = L("Không mở được Word: " + Services.Diag.UserReason(ex),
                                 "Could not open Word: " + Services.Diag.UserReason(ex));
            }
        }
        /// <summary>
        /// True while the wizard is on the Running step or _unHost reports a run. A null _unHost
        /// counts as not running.
        /// </summary>
        private bool Busy => _step == Services.Office.OfficeWizardStep.Running || _unHost?.IsRunning == true;

        /// <summary>
        /// When locked, only the selected tab stays enabled so the user cannot switch away mid-run.
        /// Unlocking enables every tab.
        /// </summary>
        private void LockTabs(bool locked)
        {
            foreach (TabItem item in _tabs.Items)
                item.IsEnabled = !locked || ReferenceEquals(item, _tabs.SelectedItem);
        }

        /// <summary>
        /// Horizontal scrolling is disabled so content wraps to the available width. The right
        /// padding keeps content clear of the vertical bar.
        /// </summary>
        private static ScrollViewer Scroll(UIElement content) => new()
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 4, 0),
        };

        /// <summary>
        /// Hides the card grid's own scrollbar and forwards wheel turns to the ScrollViewer that
        /// Find returns for the grid, so the page keeps scrolling when the pointer is over the
        /// cards. While keyboard focus is inside the grid, the event is left alone. Delta is
        /// subtracted: a Delta of 120 at offset 300 moves the outer view to 180.
        /// </summary>
        private static void PassWheel(SysInfoWpf.Controls.Wizard.PickCardGrid g)
        {
            g.Scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            g.Scroll.PreviewMouseWheel += (_, e) =>
            {
                if (g.IsKeyboardFocusWithin) return;
                e.Handled = true;
                var outer = OfficeManagerWindow.Find<ScrollViewer>(g);
                outer?.ScrollToVerticalOffset(outer.VerticalOffset - e.Delta);
            };
        }

        /// <summary>
        /// Mutates and returns the same element so it can be used inline while building layouts.
        /// </summary>
        private static FrameworkElement Sized(FrameworkElement f, double w)
        {
            f.Width = w;
            f.VerticalAlignment = VerticalAlignment.Center;
            return f;
        }

        /// <summary>
        /// _step is stored first, before anything else reads it, since Busy and later code depend
        /// on the current step. Refresh runs only for steps ordered before Running.
        /// </summary>
        private void Show(Services.Office.OfficeWizardStep step)
        {
            _step = step;
            _pickPage.Visibility = step == Services.Office.OfficeWizardStep.Pick
                ? Visibility.Visible : Visibility.Collapsed;
            _review.Visibility = step == Services.Office.OfficeWizardStep.Review
                ? Visibility.Visible : Visibility.Collapsed;
            // The `>=` relies on enum order, so the run page also stays visible on the Result
            // step.
            _runPage.Visibility = step >= Services.Office.OfficeWizardStep.Running ? Visibility.Visible : Visibility.Collapsed;
            // The step indicator is hidden only on Pick when a plan already exists.
            _steps.Visibility = step == Services.Office.OfficeWizardStep.Pick && _plan != null
                ? Visibility.Collapsed : Visibility.Visible;
            _steps.Paint(Services.Office.OfficeWizardLogic.Index(step));
            _pResult.Visibility = step == Services.Office.OfficeWizardStep.Result ? Visibility.Visible : Visibility.Collapsed;
            _runPage.Stop.Visibility = step == Services.Office.OfficeWizardStep.Running ? Visibility.Visible : Visibility.Collapsed;
            if (step != Services.Office.OfficeWizardStep.Result)
                _runPage.Retry.Visibility = Visibility.Collapsed;
            _runPage.Done.IsEnabled = step != Services.Office.OfficeWizardStep.Running;
            _runPage.Done.ToolTip = step == Services.Office.OfficeWizardStep.Running
                ? SysInfoWpf.Controls.Wizard.WizardText.DoneBusyTip : null;
            _runPage.Title.Text = step == Services.Office.OfficeWizardStep.Running
                ? (_request?.DownloadOnly == true ? L("Đang tải Office", "Downloading Office") : L("Đang cài Office", "Installing Office"))
                : L("Kết quả", "Result");
            Cursor = step == Services.Office.OfficeWizardStep.Running ? System.Windows.Input.Cursors.AppStarting : null;
            if (step < Services.Office.OfficeWizardStep.Running) Refresh();
            _status.Foreground = _sub;
            // The default arm keeps the existing text, which ShowResult overwrites for the Result
            // step.
            _status.Text = step switch
            {
                Services.Office.OfficeWizardStep.Pick => L("Bước 1/3: chọn bản Office, ngôn ngữ và ứng dụng rồi bấm Cài ngay (hoặc Xem lại & tuỳ chọn).",
                                                 "Step 1/3: choose the edition, language and apps, then press Install Now (or Review & Options)."),
                Services.Office.OfficeWizardStep.Review => L("Bước 2/3: xem lại tuỳ chọn, tick đồng ý rồi bấm Cài đặt.",
                                                 "Step 2/3: review the options, tick to accept, then press Install."),
                Services.Office.OfficeWizardStep.Running => L("Đang chạy… cửa sổ vẫn dùng được, có thể bấm Hủy.",
                                                 "Running… the window stays usable; you can press Cancel."),
                _ => _status.Text,
            };
            Control focus = step == Services.Office.OfficeWizardStep.Pick ? _bar.Primary
                          : step == Services.Office.OfficeWizardStep.Review ? _review.Agree
                          : step == Services.Office.OfficeWizardStep.Running ? _runPage.Stop
                          : _runPage.Done;
            // Focus is deferred to Loaded priority so that newly shown controls have been laid
            // out. It is skipped if the target is hidden or disabled, for example when Retry is
            // collapsed.
            Dispatcher.BeginInvoke(() => { if (focus.IsVisible && focus.IsEnabled) focus.Focus(); },
                System.Windows.Threading.DispatcherPriority.Loaded);
        }
        /// <summary>
        /// Done and any unlisted stage fall to the "Done" name.
        /// </summary>
        private static string StageName(Services.Office.OfficeStage s) => s switch
        {
            Services.Office.OfficeStage.CheckSystem => L("Kiểm tra máy", "Check system"),
            Services.Office.OfficeStage.CheckOffice => L("Kiểm tra Office hiện có", "Check existing Office"),
            Services.Office.OfficeStage.VerifyConfig => L("Kiểm tra cấu hình", "Verify configuration"),
            Services.Office.OfficeStage.DownloadOdt => L("Chuẩn bị công cụ cài của Microsoft", "Prepare Microsoft's setup tool"),
            Services.Office.OfficeStage.DownloadOffice => L("Tải bộ cài Office", "Download Office"),
            Services.Office.OfficeStage.Install => L("Cài đặt", "Install"),
            Services.Office.OfficeStage.Verify => L("Xác minh", "Verify"),
            _ => L("Hoàn tất", "Done"),
        };

        /// <summary>
        /// Only three apps get an explicit display name; all others use the enum member name.
        /// </summary>
        private static string AppName(Services.Office.OfficeApp a) => a switch
        {
            Services.Office.OfficeApp.OneNote => "OneNote",
            Services.Office.OfficeApp.PowerPoint => "PowerPoint",
            Services.Office.OfficeApp.OneDrive => "OneDrive",
            _ => a.ToString(),
        };

        /// <summary>
        /// Returns a glyph letter and two colour strings per app. Unlisted apps fall to the default
        /// tuple.
        /// </summary>
        private static (string Glyph, string C1, string C2) AppBrand(Services.Office.OfficeApp a) => a switch
        {
            Services.Office.OfficeApp.Word => ("W", "#2B7CD3", "#185ABD"),
            Services.Office.OfficeApp.Excel => ("X", "#21A366", "#107C41"),
            Services.Office.OfficeApp.PowerPoint => ("P", "#ED6C47", "#C43E1C"),
            Services.Office.OfficeApp.Outlook => ("O", "#28A8EA", "#0F6CBD"),
            Services.Office.OfficeApp.OneNote => ("N", "#CA64EA", "#7719AA"),
            Services.Office.OfficeApp.Access => ("A", "#C94F60", "#A4373A"),
            Services.Office.OfficeApp.Publisher => ("P", "#1A9BA1", "#077568"),
            Services.Office.OfficeApp.Teams => ("T", "#7B83EB", "#5B5FC7"),
            _ => ("D", "#28A8EA", "#0364B8"),
        };


        /// <summary>
        /// A null Vietnamese text becomes empty. An empty or null English text falls back to the
        /// Vietnamese text, so the English view still shows something.
        /// </summary>
        private static string Pick(string? vi, string? en)
            => L(vi ?? "", string.IsNullOrEmpty(en) ? vi ?? "" : en);

        /// <summary>
        /// The title is added first, then the children in the order given, all inside one bordered
        /// stack.
        /// </summary>
        private Border Card(string title, params UIElement[] children)
        {
            var stack = new StackPanel();
            stack.Children.Add(Text(title, _fg, 16, new Thickness(0, 0, 0, 10), FontWeights.SemiBold));
            foreach (var c in children) stack.Children.Add(c);
            return new Border
            {
                Background = _card,
                BorderBrush = _line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(20, 16, 20, 18),
                Margin = new Thickness(0, 0, 0, 14),
                Child = stack
            };
        }

        /// <summary>
        /// Wrapping is always on, and the weight defaults to Normal when none is passed.
        /// </summary>
        private static TextBlock Text(string s, Brush fg, double size, Thickness margin = default, FontWeight? weight = null) =>
            new()
            {
                Text = s,
                Foreground = fg,
                FontSize = size,
                Margin = margin,
                FontWeight = weight ?? FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap
            };

        /// <summary>
        /// Changes the given TextBlock in place and returns it for chaining.
        /// </summary>
        private static TextBlock Styled(TextBlock t, Brush fg)
        {
            t.Foreground = fg;
            t.TextWrapping = TextWrapping.Wrap;
            t.FontSize = 13;
            return t;
        }

        private static ComboBoxItem Item(string text, object tag) => new()
        {
            Content = text,
            Tag = tag
        };

        /// <summary>
        /// The label's foreground is bound to the button's own Foreground, so colour changes from
        /// the HubBtnMain style reach the text inside the TextBlock.
        /// </summary>
        private Button Primary(string text, RoutedEventHandler click)
        {
            var b = new Button { Margin = new Thickness(8, 0, 0, 0) };
            b.SetResourceReference(StyleProperty, "HubBtnMain");
            var label = new TextBlock { Text = text };
            label.SetBinding(TextBlock.ForegroundProperty,
                new System.Windows.Data.Binding("Foreground") { Source = b });
            b.Content = label;
            b.Click += click;
            return b;
        }

        /// <summary>
        /// Uses the HubBtnSoft style with a hand cursor, and wires the click handler before
        /// returning.
        /// </summary>
        private Button Btn(string text, Brush bg, Brush border, RoutedEventHandler click)
        {
            var b = new Button { Content = text, Margin = new Thickness(8, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand };
            b.SetResourceReference(StyleProperty, "HubBtnSoft");
            b.Click += click;
            return b;
        }

        /// <summary>
        /// ColorConverter throws on text it cannot parse, so callers must pass a valid colour
        /// string.
        /// </summary>
        private static SolidColorBrush B(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

        internal event Action<int>? SectionChanged;

        /// <summary>
        /// Out-of-range indexes and the already selected index are ignored. While tools are busy,
        /// the selection is kept and SectionChanged is raised with the current index, letting the
        /// host move its own selector back.
        /// </summary>
        internal void ShowSection(int index)
        {
            if (index < 0 || index >= _tabs.Items.Count || _tabs.SelectedIndex == index) return;

            if (ToolsBusy)
            {
                SectionChanged?.Invoke(_tabs.SelectedIndex);
                return;
            }

            _tabs.SelectedIndex = index;
        }

        /// <summary>
        /// The flag is set before the reads start, so later Loaded events, which WPF can raise
        /// again when content is re-parented, return at once. The returned task completes when both
        /// reads finish.
        /// </summary>
        private Task StartReadsAsync()
        {
            if (_readsStarted) return Task.CompletedTask;
            _readsStarted = true;
            return Task.WhenAll(DetectAsync(), LoadInventoryAsync(false));
        }

        internal bool IsBusy => ToolsBusy;

        /// <summary>
        /// The content is taken from the window and Content is cleared, since a WPF element can
        /// have only one logical parent. The close button and row-0 TextBlocks in the root grid are
        /// hidden, and the foreground is set so it is inherited in the new host.
        /// </summary>
        internal FrameworkElement DetachContent()
        {
            var inner = (FrameworkElement)Content!;
            Content = null;
            _btnClose.Visibility = Visibility.Collapsed;
            TextElement.SetForeground(inner, _fg);
            if (inner is Grid grid)
            {
                foreach (UIElement child in grid.Children)
                    if (Grid.GetRow(child) == 0 && child is TextBlock) child.Visibility = Visibility.Collapsed;
                grid.Margin = new Thickness(16, 0, 16, 12);
            }
            // The replacement template gives the tab panel zero height and hides it, so sections
            // change only through ShowSection. PART_SelectedContentHost is the named part
            // TabControl uses to present the selected content.
            _tabs.Template = (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate TargetType='TabControl' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
                "<Grid><TabPanel IsItemsHost='True' Height='0' Visibility='Hidden'/>" +
                "<ContentPresenter x:Name='PART_SelectedContentHost' ContentSource='SelectedContent' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'/></Grid>" +
                "</ControlTemplate>");
            _tabs.SelectionChanged += (_, e) =>
            {
                // SelectionChanged bubbles up from nested selectors such as combo boxes, so only
                // events raised by _tabs itself are forwarded.
                if (!ReferenceEquals(e.OriginalSource, _tabs)) return;
                SectionChanged?.Invoke(_tabs.SelectedIndex);
            };
            inner.Loaded += async (_, __) => await StartReadsAsync();
            return inner;
        }

        /// <summary>
        /// Null when _detector does not implement IOfficeInventoryReader.
        /// </summary>
        private Services.Office.IOfficeInventoryReader? InventoryReader
            => _detector as Services.Office.IOfficeInventoryReader;
    }
