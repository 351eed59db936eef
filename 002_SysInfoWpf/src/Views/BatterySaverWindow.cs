/*
 * Builds in code a modal WPF dialog with three cards that read and write battery power settings
 * through BatteryPowerService: the CPU boost mode on battery and plugged in, the Energy Saver
 * auto-on threshold with a brightness option, and the low, reserve and critical battery levels.
 * Each user action goes through an Apply method. It writes on a worker thread, rereads the whole
 * state with ReloadStateAsync, rebinds every control in BindStateToUi and shows a coloured status
 * banner. While code changes controls, _suppressEvents mutes their handlers. While one apply runs,
 * _busy makes any other apply return early. A one-click button runs every step together and opens
 * a report window with one row per step.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views
{
    /// <summary>
    /// Battery Saver Pro — gộp Turbo Boost (tắt tăng tốc CPU khi dùng pin), Energy Saver
    /// (tự bật tiết kiệm pin theo %) và Bảo vệ pin yếu Sớm (báo pin yếu ở mức cao hơn, mặc 25% + tự lưu việc tắt máy / ngủ đông mức 20%).
    ///   - Phím tắt: Esc đóng
    ///   - Trạng thái: banner bo góc, màu theo kết quả (thành công/lỗi)
    /// </summary>
    public sealed class BatterySaverWindow : Window
    {
        // ── Singleton state ──
        private static BatterySaverWindow _activeInstance;

        // ── Callback ──
        private readonly Action _onAppliedCallback;

        // ── State ──
        private bool _suppressEvents;
        /// <summary>
        /// Set from the first line of each Apply method, and of the one-click run, until its
        /// finally block, so it stays true across the awaits. Any apply started in that time
        /// returns at once without writing anything, and Escape does not close the window.
        /// </summary>
        private bool _busy;

        // ── UI ──
        private Button _btnHeroOneClick;
        /// <summary>
        /// Help dots for the three cards. BindStateToUi writes a one-line summary of the live
        /// values into each dot's Value; before the first bind, that Value is not set by this
        /// window.
        /// </summary>
        private SysInfoWpf.Controls.HelpDot _helpTurbo;
        private SysInfoWpf.Controls.HelpDot _helpSaver;
        private SysInfoWpf.Controls.HelpDot _helpLowBat;

        /// <summary>
        /// Badge in the Turbo card title row. SetPillState gives it the ok brushes when the service
        /// reports the boost setting as unlocked, and the neutral brushes otherwise.
        /// </summary>
        private Border _pillRegState;
        private TextBlock _txtRegState;

        /// <summary>
        /// The switch is on when the battery boost mode is Disabled. The switch and _cbBoostDc keep
        /// each other in step through their handlers, and BindStateToUi sets both from the live
        /// state.
        /// </summary>
        private Win11ToggleSwitch _swTurboBatteryOff;
        private ComboBox _cbBoostDc;
        private ComboBox _cbBoostAc;

        /// <summary>
        /// On whenever the selected threshold is above 0. The switch and _cbSaverThreshold update
        /// each other from their handlers.
        /// </summary>
        private Win11ToggleSwitch _swEnergySaver;
        private ComboBox _cbSaverThreshold;
        private CheckBox _chkLowerBrightness;

        /// <summary>
        /// Badge and one-line status for the low-battery card. Both are rewritten on every bind,
        /// from the live low and critical levels and the critical action.
        /// </summary>
        private Border _pillLowBatState;
        private TextBlock _txtLowBatState;
        private Win11ToggleSwitch _swLowBatProtect;
        private TextBlock _txtLowBatCurrentStatus;

        // Tùy chọn nâng cao (Advanced options)
        private CheckBox _chkShowAdvancedLowBat;
        /// <summary>
        /// Collapsed panel holding the three percentage boxes. It is shown only while
        /// _chkShowAdvancedLowBat is checked, but ReadCustomPercentages reads the boxes even while
        /// the panel is hidden.
        /// </summary>
        private Border _pnlAdvancedLowBat;
        private TextBox _txtCustomLowPct;
        private TextBox _txtCustomReservePct;
        private TextBox _txtCustomCritPct;

        /// <summary>
        /// Banner in the footer, below the scroll area. It stays collapsed until the first
        /// ShowStatus call and remains visible after that.
        /// </summary>
        private Border _statusBanner;
        private TextBlock _txtStatusBanner;

        // ── Bilingual helpers ──
        private static bool IsEn => LanguageManager.IsEnglish;
        /// <summary>
        /// Picks the Vietnamese or English text from the current language flag at each call. Text
        /// set while the controls are built therefore keeps the language active at that moment,
        /// while status messages use the language active when they are shown.
        /// </summary>
        private static string L(string vi, string en) => IsEn ? en : vi;

        // ─────────────────────────── Static API ───────────────────────────

        public static void Open(Window owner = null)
        {
            // With no owner given, the application's main window is used. That is null when there
            // is no current Application, and ShowDialogOn then centres the dialog on the screen.
            var target = owner ?? Application.Current?.MainWindow;
            ShowDialogOn(target);
        }

        /// <summary>
        /// Keeps at most one window open through _activeInstance: if one is already loaded, it is
        /// restored from minimized and brought forward instead of a new one being made. onChanged
        /// goes to the constructor and runs after each apply. Any exception, including one raised
        /// while the dialog is open, is logged under a tag instead of reaching the caller.
        /// </summary>
        public static void ShowDialogOn(Window owner, Action onChanged = null)
        {
            try
            {
                if (_activeInstance != null && _activeInstance.IsLoaded)
                {
                    if (_activeInstance.WindowState == WindowState.Minimized)
                        _activeInstance.WindowState = WindowState.Normal;
                    _activeInstance.Activate();
                    _activeInstance.Focus();
                    return;
                }

                var win = new BatterySaverWindow(onChanged);

                // The owner is used only if it is loaded and visible, because WPF throws when
                // Owner is set to a window that has not been shown. Otherwise the dialog centres
                // on the screen.
                if (owner != null && owner.IsLoaded && owner.IsVisible)
                {
                    win.Owner = owner;
                    win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                else
                {
                    win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                // Registered before ShowDialog, because ShowDialog blocks until the window closes.
                // The Closed handler closes the detail host, logging any failure, and clears the
                // slot only if it still refers to this window.
                _activeInstance = win;
                win.Closed += (s, e) =>
                {
                    try { ValrolioDetailHost.Close(); }
                    catch (Exception ex) { SysInfoWpf.Services.Diag.Silent("BatterySaverWindow.CloseDetailHost", ex); }
                    if (_activeInstance == win) _activeInstance = null;
                };

                // Modal: the caller resumes only after the dialog has closed.
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                SysInfoWpf.Services.Diag.Silent("BatterySaverWindow.ShowDialogOn", ex);
            }
        }

        /// <summary>
        /// Sets the window properties, builds the whole control tree and wires the Loaded handler.
        /// The callback is stored and invoked after every apply, whether or not the write
        /// succeeded.
        /// </summary>
        public BatterySaverWindow(Action onAppliedCallback = null)
        {
            _onAppliedCallback = onAppliedCallback;

            Title = L("Tiết kiệm pin & Bảo vệ pin", "Battery Saver & Protection");
            Width = 720;
            // Height follows the content, so the window grows when the advanced panel or the
            // status banner appears. The width stays between 640 and 760, and the user cannot
            // resize the window.
            SizeToContent = SizeToContent.Height;
            MinWidth = 640;
            MaxWidth = 760;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;

            SysInfoWpf.Controls.DialogSizing.ClampMaxSize(this);

            // Uses the application's UiFont resource when it is present and is a FontFamily, and
            // otherwise a Segoe UI, Tahoma, Arial family list.
            FontFamily = Application.Current?.TryFindResource("UiFont") as FontFamily ?? new FontFamily("Segoe UI, Tahoma, Arial");
            FontSize = 13;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;

            // Resource references rather than fixed brushes, so replacing these resources, for
            // example on a theme switch, recolours the open window.
            SetResourceReference(BackgroundProperty, "HubCanvasBrush");
            SetResourceReference(ForegroundProperty, "TextBrush");

            // Chrome is applied on SourceInitialized, the first point at which the window has a
            // native handle.
            SourceInitialized += (s, e) => Win11Chrome.Apply(this);

            // ── Keyboard shortcut ──
            PreviewKeyDown += (s, e) =>
            {
                // Escape is ignored while an apply is running, so this shortcut cannot close the
                // window during a write.
                if (e.Key == Key.Escape && !_busy) { e.Handled = true; Close(); }
            };

            // The content is built here, so every control field exists before Loaded runs and
            // before any handler can fire.
            Content = BuildLayout();

            // ── Load state ──
            Loaded += async (s, e) =>
            {
                // The controls are first bound to the live state. The check below reads the switch
                // as BindStateToUi has just set it.
                await ReloadStateAsync();

                // Mặc định: nếu Turbo Boost khi dùng pin chưa bị tắt thì tự động tắt (chế độ DC = Off)
                // ngay khi mở cửa sổ mà không cần bấm gì.
                if (!_swTurboBatteryOff.IsOn)
                {
                    // Opening the window turns off boost on battery. If the live battery mode is
                    // not Disabled, the switch and the battery combo are set under suppression so
                    // that the combo's handler starts no apply of its own. The single explicit
                    // apply below then writes the battery choice together with the unchanged
                    // plugged-in choice.
                    _suppressEvents = true;
                    _swTurboBatteryOff.SetState(true);
                    SelectBoostCombo(_cbBoostDc, ProcessorBoostMode.Disabled);
                    _suppressEvents = false;
                    await ApplyTurboBoostAsync();
                }
            };
        }

        /// <summary>
        /// Two rows. The star row holds a scrollable stack of the banner and the three cards. The
        /// auto-height row is the footer, with the status banner above the buttons, so the status
        /// and Close stay visible while the cards scroll.
        /// </summary>
        private UIElement BuildLayout()
        {
            var rootGrid = new Grid();
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var scroll = new StackPanel { Margin = new Thickness(20, 18, 20, 6) };
            scroll.Children.Add(BuildTopOneClickBanner());
            scroll.Children.Add(BuildTurboCard());
            scroll.Children.Add(BuildEnergySaverCard());
            scroll.Children.Add(BuildLowBatteryCard());

            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = scroll
            };
            rootGrid.Children.Add(scrollViewer);

            var footer = new StackPanel { Margin = new Thickness(20, 8, 20, 16) };
            Grid.SetRow(footer, 1);
            rootGrid.Children.Add(footer);

            // Wraps, because failure messages append the service's error text, whose length
            // varies.
            _statusBanner = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 12),
                BorderThickness = new Thickness(1),
                Visibility = Visibility.Collapsed
            };
            _txtStatusBanner = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            _statusBanner.Child = _txtStatusBanner;
            footer.Children.Add(_statusBanner);

            footer.Children.Add(BuildFooter());

            return rootGrid;
        }

        /// <summary>
        /// Hero banner. The icon sits in column 0; the title and subtitle sit in column 1, row 0;
        /// the one-click button sits in column 1, row 1, so it lines up under the text and not
        /// under the icon.
        /// </summary>
        private UIElement BuildTopOneClickBanner()
        {
            var banner = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18, 16, 18, 16),
                Margin = new Thickness(0, 0, 0, 14),
                BorderThickness = new Thickness(1)
            };
            banner.SetResourceReference(Border.BackgroundProperty, "HubAccentSoftBrush");
            banner.SetResourceReference(Border.BorderBrushProperty, "HubInfoBorderBrush");

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Battery icon circle on left
            var iconCircle = new Border
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            iconCircle.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
            iconCircle.Child = new System.Windows.Controls.Image
            {
                Width = 24,
                Height = 24,
                Source = SysInfoWpf.Controls.Icons.Get("bat"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(iconCircle, 0);
            grid.Children.Add(iconCircle);

            // Title and subtitle texts
            var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var txtBigTitle = new TextBlock
            {
                Text = L("Tối ưu Tiết kiệm pin & Bảo vệ pin", "Battery Saver & Protection"),
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            txtBigTitle.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            titleStack.Children.Add(txtBigTitle);

            var txtBigSubtitle = new TextBlock
            {
                Text = L("Bấm nút bên dưới để tự động tắt Turbo khi dùng pin, bật Tiết kiệm pin luôn luôn và bật báo pin yếu sớm (hoặc tự gạt từng mục bên dưới).",
                         "Click the button below to disable Turbo on battery, set Energy Saver to Always, and enable early low-battery alerts (or toggle each item below)."),
                FontSize = 12.5,
                LineHeight = 18,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            };
            txtBigSubtitle.SetResourceReference(TextBlock.ForegroundProperty, "HubSubTextBrush");
            titleStack.Children.Add(txtBigSubtitle);
            Grid.SetColumn(titleStack, 1);
            grid.Children.Add(titleStack);

            // Big One-Click Button under the texts
            _btnHeroOneClick = new Button
            {
                Content = L("⚡ Tối ưu toàn bộ (1-Click)", "⚡ Optimize All (1-Click)"),
                ToolTip = L("Tự động thực hiện cả 3 mục: Tắt Turbo khi dùng pin + Bật Tiết kiệm pin Luôn luôn (100%) + Bật Cảnh báo pin yếu sớm, sau đó hiện bảng báo cáo kết quả chi tiết",
                            "Automatically apply all 3 settings and show a detailed completion report"),
                HorizontalAlignment = HorizontalAlignment.Left,
                MinWidth = 220,
                Margin = new Thickness(0, 14, 0, 0),
                Cursor = Cursors.Hand
            };
            _btnHeroOneClick.SetResourceReference(FrameworkElement.StyleProperty, "HubBtnMain");
            // Awaits the one-click run. That run disables the button and checks _busy itself, so
            // repeated clicks while it runs do nothing.
            _btnHeroOneClick.Click += async (s, e) =>
            {
                await RunOneClickAndShowPopupAsync();
            };
            Grid.SetColumn(_btnHeroOneClick, 1);
            Grid.SetRow(_btnHeroOneClick, 1);
            grid.Children.Add(_btnHeroOneClick);

            banner.Child = grid;
            return banner;
        }

        /// <summary>
        /// Turbo card: a header with the title, help dot, unlock badge and battery switch, then a
        /// divider and two combos for battery (DC) and plugged in (AC). Both combos get the same
        /// option list from CreateBoostComboBox.
        /// </summary>
        private UIElement BuildTurboCard()
        {
            var card = CreateCardContainer();
            var inner = new StackPanel();

            // Row Header (Title + toggle side-by-side)
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var leftColumn = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
            var titleRow = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var title = new TextBlock { Text = L("1. Tắt tăng tốc CPU (Turbo Boost) khi dùng pin", "1. Disable CPU Turbo Boost on battery"), FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            titleRow.Children.Add(title);
            _helpTurbo = new SysInfoWpf.Controls.HelpDot { Key = "pwr.turboboost", Margin = new Thickness(6, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            titleRow.Children.Add(_helpTurbo);
            _pillRegState = CreateBadgePill(out _txtRegState);
            titleRow.Children.Add(_pillRegState);
            leftColumn.Children.Add(titleRow);

            var expTurbo = new TextBlock
            {
                Text = L("Giữ CPU chạy ở tốc độ chuẩn khi rút sạc dùng pin để máy mát hơn và pin lâu hơn. Khi bật mục này, nếu máy chưa có sẵn tùy chọn trong Windows thì phần mềm sẽ tự cài file Reg mở khóa giúp bạn.",
                         "Keeps the CPU at base clock on battery so the laptop runs cooler and lasts longer. Automatically installs the Registry unlock if needed."),
                FontSize = 12.5,
                LineHeight = 18,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            };
            expTurbo.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            leftColumn.Children.Add(expTurbo);

            Grid.SetColumn(leftColumn, 0);
            headerGrid.Children.Add(leftColumn);

            _swTurboBatteryOff = new Win11ToggleSwitch
            {
                VerticalAlignment = VerticalAlignment.Top,
                OnText = L("Đã tắt Turbo", "Turbo OFF"),
                OffText = L("Mặc định Win", "Default (ON)")
            };
            // Only a mouse click raises Toggled; SetState is silent, so this handler runs only for
            // a user action.
            _swTurboBatteryOff.Toggled += async (isOn) =>
            {
                if (_suppressEvents) return;
                // Dùng pin: bật = chỉ huy chế độ Boost = 0 (Disabled)
                SelectBoostCombo(_cbBoostDc, isOn ? ProcessorBoostMode.Disabled : ProcessorBoostMode.Aggressive);
                // Turning the switch on selects Disabled for battery, and turning it off selects
                // Aggressive. The combo is set without suppression. If its selection actually
                // changes, the combo's own SelectionChanged handler starts the apply first and
                // sets _busy, so this await returns at the _busy check. If the combo already held
                // that mode, no selection event fires, and this call does the write.
                await ApplyTurboBoostAsync();
            };
            Grid.SetColumn(_swTurboBatteryOff, 1);
            headerGrid.Children.Add(_swTurboBatteryOff);

            inner.Children.Add(headerGrid);
            inner.Children.Add(CreateDivider());

            // Combos row (On battery / Plugged in)
            var comboGrid = new Grid();
            comboGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            comboGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            comboGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var sp1 = new StackPanel();
            sp1.Children.Add(CreateFieldLabel(L("Khi dùng pin (On battery):", "On battery:")));
            _cbBoostDc = CreateBoostComboBox();
            // Falls back to Aggressive if no item is selected. The switch follows the combo, on
            // only for Disabled, and is set under suppression. Both combos are then written
            // together.
            _cbBoostDc.SelectionChanged += async (s, e) =>
            {
                if (_suppressEvents) return;
                var mode = GetSelectedBoostMode(_cbBoostDc, ProcessorBoostMode.Aggressive);
                _suppressEvents = true;
                _swTurboBatteryOff.SetState(mode == ProcessorBoostMode.Disabled);
                _suppressEvents = false;
                await ApplyTurboBoostAsync();
            };
            sp1.Children.Add(_cbBoostDc);
            Grid.SetColumn(sp1, 0);
            comboGrid.Children.Add(sp1);

            var sp2 = new StackPanel();
            sp2.Children.Add(CreateFieldLabel(L("Khi cắm sạc (Plugged in):", "Plugged in:")));
            _cbBoostAc = CreateBoostComboBox();
            // The plugged-in combo has no switch to keep in step. Any change rewrites both modes,
            // with the battery mode taken from its combo as it stands.
            _cbBoostAc.SelectionChanged += async (s, e) =>
            {
                if (_suppressEvents) return;
                await ApplyTurboBoostAsync();
            };
            sp2.Children.Add(_cbBoostAc);
            Grid.SetColumn(sp2, 2);
            comboGrid.Children.Add(sp2);

            inner.Children.Add(comboGrid);

            card.Child = inner;
            return card;
        }

        /// <summary>
        /// Energy Saver card: a header with the title, help dot and switch, then the brightness
        /// checkbox and the threshold combo side by side, with the combo in a fixed 240-pixel
        /// column.
        /// </summary>
        private UIElement BuildEnergySaverCard()
        {
            var card = CreateCardContainer();
            var inner = new StackPanel();

            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var leftColumn = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
            var titleRow = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var title = new TextBlock { Text = L("2. Tự động bật chế độ Tiết kiệm pin của Windows", "2. Automatic Windows Energy Saver"), FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            titleRow.Children.Add(title);
            _helpSaver = new SysInfoWpf.Controls.HelpDot { Key = "pwr.energysaver", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            titleRow.Children.Add(_helpSaver);
            leftColumn.Children.Add(titleRow);

            var expSaver = new TextBlock
            {
                Text = L("Tự động giảm các ứng dụng chạy ngầm khi dùng pin. Khi gạt Bật, mặc định sẽ đặt ở mức \"Luôn luôn (100%)\" hoặc bạn tự chọn mức % pin ở hộp bên dưới.",
                         "Reduces background tasks on battery. Turning ON defaults to \"Always (100%)\", or you can choose a percentage below."),
                FontSize = 12.5,
                LineHeight = 18,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            };
            expSaver.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            leftColumn.Children.Add(expSaver);

            Grid.SetColumn(leftColumn, 0);
            headerGrid.Children.Add(leftColumn);

            _swEnergySaver = new Win11ToggleSwitch { VerticalAlignment = VerticalAlignment.Top, OnText = L("Đang bật", "Enabled"), OffText = L("Đang tắt", "Off") };
            _swEnergySaver.Toggled += async (isOn) =>
            {
                if (_suppressEvents) return;
                if (isOn)
                    SelectThresholdCombo(100); // Mặc định "Luôn luôn (100%)" khi bật
                else
                    SelectThresholdCombo(0); // Tắt hoàn toàn
                // Switching on selects the item tagged 100, meaning always, and switching off
                // selects the item tagged 0. The threshold combo's SelectionChanged handler is not
                // suppressed here, so it normally starts the apply, and this await then returns at
                // _busy. If no item carries the requested percent, SelectThresholdCombo selects
                // the first item instead.
                await ApplyEnergySaverAsync();
            };
            Grid.SetColumn(_swEnergySaver, 1);
            headerGrid.Children.Add(_swEnergySaver);

            inner.Children.Add(headerGrid);
            inner.Children.Add(CreateDivider());

            var optGrid = new Grid();
            optGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            optGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });

            _chkLowerBrightness = new CheckBox
            {
                Content = new TextBlock
                {
                    Text = L("Giảm nhẹ độ sáng màn hình khi đang tiết kiệm pin", "Lower screen brightness when using energy saver"),
                    TextWrapping = TextWrapping.Wrap
                },
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Bottom,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 7),
                Cursor = Cursors.Hand
            };
            _chkLowerBrightness.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            // Checking and unchecking both write the threshold and the brightness flag together.
            // BindStateToUi sets IsChecked under suppression, so a reload never triggers a write.
            _chkLowerBrightness.Checked += async (s, e) => { if (!_suppressEvents) await ApplyEnergySaverAsync(); };
            _chkLowerBrightness.Unchecked += async (s, e) => { if (!_suppressEvents) await ApplyEnergySaverAsync(); };
            Grid.SetColumn(_chkLowerBrightness, 0);
            optGrid.Children.Add(_chkLowerBrightness);

            var sp1 = new StackPanel();
            sp1.Children.Add(CreateFieldLabel(L("Tự động bật khi pin ở mức:", "Turn on automatically at:")));
            _cbSaverThreshold = new ComboBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center, FontSize = 13, Cursor = Cursors.Hand };
            // Each item's Tag holds the option's percent, which SelectThresholdCombo matches and
            // GetSelectedThreshold returns. The label language is fixed when the combo is built.
            foreach (var th in BatteryPowerService.EnergySaverThresholdOptions)
            {
                _cbSaverThreshold.Items.Add(new ComboBoxItem { Tag = th.Percent, Content = IsEn ? th.LabelEn : th.Label });
            }
            _cbSaverThreshold.SelectionChanged += async (s, e) =>
            {
                if (_suppressEvents) return;
                // The switch shows on for any threshold above 0: choosing an item tagged 30 turns
                // it on, and one tagged 0 turns it off. SetState raises no Toggled, and the flag
                // is set anyway around the call.
                int thr = GetSelectedThreshold();
                _suppressEvents = true;
                _swEnergySaver.SetState(thr > 0);
                _suppressEvents = false;
                await ApplyEnergySaverAsync();
            };
            sp1.Children.Add(_cbSaverThreshold);
            Grid.SetColumn(sp1, 1);
            optGrid.Children.Add(sp1);

            inner.Children.Add(optGrid);

            card.Child = inner;
            return card;
        }

        /// <summary>
        /// Low-battery card: a header with the title, help dot, state badge, explanation, live
        /// status line and switch, then a divider, the checkbox for the advanced panel, and the
        /// panel with three percentage boxes and an Apply % button.
        /// </summary>
        private UIElement BuildLowBatteryCard()
        {
            var card = CreateCardContainer();
            var inner = new StackPanel();

            // ── Title Row ──
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var leftColumn = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
            var titleRow = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var title = new TextBlock { Text = L("3. Báo pin yếu sớm & Tự tắt máy bảo vệ pin", "3. Early Low-Battery Alert & Safe Hibernate Protection"), FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            titleRow.Children.Add(title);
            _helpLowBat = new SysInfoWpf.Controls.HelpDot { Key = "pwr.lowbatprotect", Margin = new Thickness(6, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            titleRow.Children.Add(_helpLowBat);
            _pillLowBatState = CreateBadgePill(out _txtLowBatState);
            titleRow.Children.Add(_pillLowBatState);
            leftColumn.Children.Add(titleRow);

            var expLowBat = new TextBlock
            {
                Text = L("Mặc định Windows chờ pin cạn còn 10% mới báo và 5% mới tắt máy (dễ làm chai pin hoặc sập nguồn mất dữ liệu). Khi bật mục này, máy sẽ nhắc cắm sạc sớm (mặc định 25%) và tự lưu việc tắt máy an toàn (Ngủ đông ở 20%).",
                         "By default Windows waits until 10% to warn and 5% to hibernate. Enabling this warns you early (default 25%) and safely saves your work and hibernates (default 20%)."),
                FontSize = 12.5,
                LineHeight = 18,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 6)
            };
            expLowBat.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            leftColumn.Children.Add(expLowBat);

            _txtLowBatCurrentStatus = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            _txtLowBatCurrentStatus.SetResourceReference(TextBlock.ForegroundProperty, "AccentDarkBrush");
            leftColumn.Children.Add(_txtLowBatCurrentStatus);

            Grid.SetColumn(leftColumn, 0);
            headerGrid.Children.Add(leftColumn);

            _swLowBatProtect = new Win11ToggleSwitch { VerticalAlignment = VerticalAlignment.Top, OnText = L("Đang bảo vệ", "Protected"), OffText = L("Mặc định Win", "Default") };
            _swLowBatProtect.Toggled += async (isOn) =>
            {
                if (_suppressEvents) return;
                if (isOn)
                {
                    // Luôn luôn khôi phục giá trị mặc định/khuyên dùng khi BẬT (trừ khi đang mở mục tùy chỉnh nâng cao)
                    if (_chkShowAdvancedLowBat.IsChecked != true)
                    {
                        // When the switch is turned on with the advanced panel closed, the boxes
                        // are reset to 25, 24 and 20, so that earlier custom entries are not
                        // applied unseen. With the panel open, the typed values are kept.
                        _txtCustomLowPct.Text = "25";
                        _txtCustomReservePct.Text = "24";
                        _txtCustomCritPct.Text = "20";
                    }
                }
                // Switching off also reads and clamps the boxes; the service receives those values
                // with enable set to false.
                await ApplyLowBatteryProtectionAsync(isOn);
            };
            Grid.SetColumn(_swLowBatProtect, 1);
            headerGrid.Children.Add(_swLowBatProtect);

            inner.Children.Add(headerGrid);
            inner.Children.Add(CreateDivider());

            // ── Advanced Custom % Options Toggle ──
            _chkShowAdvancedLowBat = new CheckBox
            {
                Content = L("⚙ Tùy chọn nâng cao: Tự chỉnh mức % pin báo yếu & tự tắt máy", "⚙ Advanced options: Customize low-battery & hibernate percentages (%)"),
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };
            _chkShowAdvancedLowBat.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            // The panel field is assigned only after this checkbox is built, hence the null checks
            // in both visibility handlers.
            _chkShowAdvancedLowBat.Checked += (s, e) => { if (_pnlAdvancedLowBat != null) _pnlAdvancedLowBat.Visibility = Visibility.Visible; };
            _chkShowAdvancedLowBat.Unchecked += (s, e) => { if (_pnlAdvancedLowBat != null) _pnlAdvancedLowBat.Visibility = Visibility.Collapsed; };
            inner.Children.Add(_chkShowAdvancedLowBat);

            _pnlAdvancedLowBat = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed
            };
            _pnlAdvancedLowBat.SetResourceReference(Border.BackgroundProperty, "HubCanvasBrush");
            _pnlAdvancedLowBat.SetResourceReference(Border.BorderBrushProperty, "HubCardBorderBrush");

            var pctGrid = new Grid();
            pctGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pctGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            pctGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pctGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            pctGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            pctGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            pctGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Each call assigns one of the three percentage box fields through its out parameter,
            // with 25, 24 and 20 as the initial text.
            var lowCol = BuildPercentInputColumn(L("Nhắc cắm sạc (%):", "Low warning (%):"), "25", out _txtCustomLowPct);
            Grid.SetColumn(lowCol, 0);
            pctGrid.Children.Add(lowCol);

            var resCol = BuildPercentInputColumn(L("Mức dự trữ (%):", "Reserve (%):"), "24", out _txtCustomReservePct);
            Grid.SetColumn(resCol, 2);
            pctGrid.Children.Add(resCol);

            var critCol = BuildPercentInputColumn(L("Tự tắt an toàn (%):", "Safe Hibernate (%):"), "20", out _txtCustomCritPct);
            Grid.SetColumn(critCol, 4);
            pctGrid.Children.Add(critCol);

            var btnApply = new Button
            {
                Content = L("Áp dụng %", "Apply %"),
                ToolTip = L("Áp dụng ngay các mức % bạn vừa điền vào hệ thống", "Apply custom percentages now"),
                MinHeight = 32,
                Height = 32,
                Padding = new Thickness(14, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Bottom,
                Cursor = Cursors.Hand
            };
            btnApply.SetResourceReference(FrameworkElement.StyleProperty, "HubBtnMain");
            // Apply % turns the switch on silently: SetState raises no Toggled, so the box values
            // are not reset to the defaults. It then writes with enable true, using whatever is
            // typed, clamped by ReadCustomPercentages.
            btnApply.Click += async (s, e) =>
            {
                _suppressEvents = true;
                _swLowBatProtect.SetState(true);
                _suppressEvents = false;
                await ApplyLowBatteryProtectionAsync(true);
            };
            Grid.SetColumn(btnApply, 6);
            pctGrid.Children.Add(btnApply);

            _pnlAdvancedLowBat.Child = pctGrid;
            inner.Children.Add(_pnlAdvancedLowBat);

            card.Child = inner;
            return card;
        }

        /// <summary>
        /// Returns a label above a centred box with a trailing % sign. The box itself reaches the
        /// caller through textBox.
        /// </summary>
        private UIElement BuildPercentInputColumn(string labelText, string defaultVal, out TextBox textBox)
        {
            var stack = new StackPanel();
            stack.Children.Add(CreateFieldLabel(labelText));

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // MaxLength 2 limits typed values to two characters, at most 99, before
            // ReadCustomPercentages clamps them further.
            var tb = new TextBox
            {
                Text = defaultVal,
                Height = 32,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                MaxLength = 2,
                Padding = new Thickness(6, 0, 6, 0)
            };
            textBox = tb;

            // Guard: accept digits only
            textBox.PreviewTextInput += (s, e) =>
            {
                // Rejects the whole input event if any of its characters is not a digit, so typed
                // signs, spaces or letters never reach the box.
                foreach (char c in e.Text)
                {
                    if (!char.IsDigit(c))
                    {
                        e.Handled = true;
                        return;
                    }
                }
            };

            Grid.SetColumn(textBox, 0);
            grid.Children.Add(textBox);

            var txtUnit = new TextBlock
            {
                Text = "%",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 2, 0)
            };
            txtUnit.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            Grid.SetColumn(txtUnit, 1);
            grid.Children.Add(txtUnit);

            stack.Children.Add(grid);
            return stack;
        }

        /// <summary>
        /// Footer in three columns: Power Options on the left, a star spacer in the middle, and
        /// Close on the right.
        /// </summary>
        private UIElement BuildFooter()
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var btnWindowsPower = CreateSoftButton(L("⚙ Mở Power Options (Windows)", "⚙ Open Windows Power Options"), L("Mở hộp thoại Power Options của Windows để xem trực tiếp", "Open Windows Power Options dialog"));
            // Opens the Windows dialog through the service. No reload follows, so changes made
            // there appear here only after a later apply or when the window is opened again.
            btnWindowsPower.Click += (s, e) =>
            {
                BatteryPowerService.OpenWindowsPowerOptionsDialog();
            };
            Grid.SetColumn(btnWindowsPower, 0);
            grid.Children.Add(btnWindowsPower);

            var btnClose = CreateSoftButton(L("Đóng", "Close"), null);
            btnClose.MinWidth = 110;
            // Closes directly. The Closed handler set in ShowDialogOn then releases the
            // single-instance slot.
            btnClose.Click += (s, e) => Close();
            Grid.SetColumn(btnClose, 2);
            grid.Children.Add(btnClose);

            return grid;
        }

        // ─────────────────────────── Logic & UI Helpers ───────────────────────────

        private async System.Threading.Tasks.Task ReloadStateAsync()
        {
            // Reads the state on a worker thread and binds it on the UI thread, because the await
            // resumes on the dispatcher's context. A failure in either step is logged and leaves
            // the controls as they were.
            try
            {
                var st = await System.Threading.Tasks.Task.Run(() => BatteryPowerService.GetState());
                BindStateToUi(st);
            }
            catch (Exception ex)
            {
                SysInfoWpf.Services.Diag.Silent("BatterySaverWindow.ReloadState", ex);
            }
        }

        /// <summary>
        /// Pushes one BatteryPowerState into every control; a null state changes nothing. Every
        /// write happens with _suppressEvents set, and the finally block clears it even after an
        /// exception, so the combo and checkbox handlers raised by these writes return without
        /// applying.
        /// </summary>
        private void BindStateToUi(BatteryPowerState st)
        {
            if (st == null) return;
            _suppressEvents = true;
            try
            {
                // Turbo Boost section
                SetPillState(_pillRegState, _txtRegState, st.BoostSettingUnlocked,
                             L("Đã mở khóa tùy chọn trong Windows", "Unlocked in Windows"),
                             L("Mặc định Windows", "Windows Default"));

                // The switch reflects only the battery mode: it is on exactly when that mode is
                // Disabled. The plugged-in mode is shown only in its combo and the help dot.
                bool turboOffBattery = (st.BoostOnBattery == ProcessorBoostMode.Disabled);
                _swTurboBatteryOff.SetState(turboOffBattery);

                SelectBoostCombo(_cbBoostDc, st.BoostOnBattery);
                SelectBoostCombo(_cbBoostAc, st.BoostPluggedIn);

                // The help dot shows both modes by their enum names, for example battery Disabled
                // and plugged in Aggressive.
                if (_helpTurbo != null)
                    _helpTurbo.Value = L(
                        $"Khi dùng pin: {st.BoostOnBattery} · Khi cắm sạc: {st.BoostPluggedIn}",
                        $"On battery: {st.BoostOnBattery} · Plugged in: {st.BoostPluggedIn}");

                // Energy Saver section
                int thr = st.EnergySaverThresholdDc;
                // A threshold of 0 means off. For example, 20 turns the switch on, selects the
                // item tagged 20 if one exists, and gives the help dot the text for auto on at or
                // below 20%. A threshold of 100 or more reads as always on.
                _swEnergySaver.SetState(thr > 0);
                SelectThresholdCombo(thr);
                _chkLowerBrightness.IsChecked = st.LowerBrightnessOnSaver;

                if (_helpSaver != null)
                    _helpSaver.Value = thr >= 100
                        ? L("Luôn luôn bật (100%)", "Always on (100%)")
                        : thr <= 0
                            ? L("Đang tắt (0%)", "Off (0%)")
                            : L($"Tự bật khi pin ≤ {thr}%", $"Auto on at ≤ {thr}%");

                // Bảo vệ Pin yếu
                SetPillState(_pillLowBatState, _txtLowBatState, st.LowBatteryNotificationOptimized,
                             L($"Đang bảo vệ ({st.LowBatteryLevelDc}% / {st.CriticalBatteryLevelDc}%)", $"Protected ({st.LowBatteryLevelDc}% / {st.CriticalBatteryLevelDc}%)"),
                             L($"Mặc định Windows ({st.LowBatteryLevelDc}% / {st.CriticalBatteryLevelDc}%)", $"Windows Default ({st.LowBatteryLevelDc}% / {st.CriticalBatteryLevelDc}%)"));
                _swLowBatProtect.SetState(st.LowBatteryNotificationOptimized);

                // Cập nhật ô nhập liệu nâng cao lấy từ máy
                if (st.LowBatteryNotificationOptimized)
                {
                    // The boxes take the live levels only while protection is reported active.
                    // Otherwise they keep their typed or default values, so turning protection on
                    // later with the advanced panel open applies those values.
                    _txtCustomLowPct.Text = st.LowBatteryLevelDc.ToString(CultureInfo.InvariantCulture);
                    _txtCustomReservePct.Text = st.ReserveBatteryLevelDc.ToString(CultureInfo.InvariantCulture);
                    _txtCustomCritPct.Text = st.CriticalBatteryLevelDc.ToString(CultureInfo.InvariantCulture);
                }

                // Maps the battery critical action code 0 to 3 to a localized label. Any other
                // code shows the fixed text Hibernate.
                string actionText = st.CriticalBatteryActionDc switch
                {
                    0 => L("Không làm gì", "Do nothing"),
                    1 => L("Ngủ (Sleep)", "Sleep"),
                    2 => L("Lưu việc & Ngủ đông (Hibernate)", "Save work & Hibernate"),
                    3 => L("Tắt máy (Shut down)", "Shut down"),
                    _ => "Hibernate"
                };

                // The status line lists the low, reserve and critical levels and the action label
                // in either case. Only the prefix wording changes between protected and default.
                _txtLowBatCurrentStatus.Text = st.LowBatteryNotificationOptimized
                    ? L($"• Đang áp dụng: Nhắc cắm sạc lúc {st.LowBatteryLevelDc}%  |  Mức dự trữ {st.ReserveBatteryLevelDc}%  |  Tự tắt máy an toàn lúc {st.CriticalBatteryLevelDc}% ({actionText})",
                        $"• Active: Low-battery alert at {st.LowBatteryLevelDc}%  |  Reserve {st.ReserveBatteryLevelDc}%  |  Safe action at {st.CriticalBatteryLevelDc}% ({actionText})")
                    : L($"• Đang ở mặc định Windows: Nhắc cắm sạc lúc {st.LowBatteryLevelDc}%  |  Mức dự trữ {st.ReserveBatteryLevelDc}%  |  Khi cạn còn {st.CriticalBatteryLevelDc}% ({actionText})",
                        $"• Windows Default: Low-battery alert at {st.LowBatteryLevelDc}%  |  Reserve {st.ReserveBatteryLevelDc}%  |  Critical at {st.CriticalBatteryLevelDc}% ({actionText})");

                if (_helpLowBat != null)
                    _helpLowBat.Value = L(
                        $"Báo pin yếu: {st.LowBatteryLevelDc}% · Dự trữ: {st.ReserveBatteryLevelDc}% · Tự tắt an toàn: {st.CriticalBatteryLevelDc}%",
                        $"Low warning: {st.LowBatteryLevelDc}% · Reserve: {st.ReserveBatteryLevelDc}% · Safe hibernate: {st.CriticalBatteryLevelDc}%");
            }
            finally
            {
                _suppressEvents = false;
            }
        }

        /// <summary>Lấy giá trị % nhập tay, fallback về mức Windows khuyên dùng (25%, 24%, 20%) nếu ô trống/không hợp lệ.</summary>
        private (int low, int reserve, int critical) ReadCustomPercentages()
        {
            int low = int.TryParse(_txtCustomLowPct?.Text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : 25;
            int res = int.TryParse(_txtCustomReservePct?.Text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var r) ? r : 24;
            int crit = int.TryParse(_txtCustomCritPct?.Text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var c) ? c : 20;
            // Clamping keeps critical within 3 to 80, low within critical + 2 and 95, and reserve
            // within critical and low, applied in that order. Example: boxes 10, 30 and 90 give
            // critical 80, low max(82, 10) = 82 and reserve max(80, min(82, 30)) = 80, so the
            // result is (82, 80, 80). With defaults, 25, 24 and 20 pass unchanged.
            crit = Math.Max(3, Math.Min(80, crit));
            low = Math.Max(crit + 2, Math.Min(95, low));
            res = Math.Max(crit, Math.Min(low, res));
            return (low, res, crit);
        }

        /// <summary>
        /// Reads both combos, with Disabled as the battery fallback and Aggressive as the
        /// plugged-in fallback, and writes them on a worker thread. It then always reloads the
        /// state and invokes the callback before reporting, so the controls show what the system
        /// now holds even after a failed write.
        /// </summary>
        private async System.Threading.Tasks.Task ApplyTurboBoostAsync()
        {
            if (_busy) return;
            _busy = true;
            try
            {
                var dc = GetSelectedBoostMode(_cbBoostDc, ProcessorBoostMode.Disabled);
                var ac = GetSelectedBoostMode(_cbBoostAc, ProcessorBoostMode.Aggressive);

                string err = null;
                // err is assigned inside the worker lambda and read only after the await, so its
                // value is final when the message is built. A null err is appended as empty text.
                var ok = await System.Threading.Tasks.Task.Run(() => BatteryPowerService.SetProcessorBoostMode(dc, ac, out err));

                await ReloadStateAsync();
                _onAppliedCallback?.Invoke();

                if (ok)
                {
                    // The first wording is used when the battery mode's numeric value is 0;
                    // otherwise the second wording names both modes.
                    bool isOff = (uint)dc == 0;
                    ShowStatus(true, isOff
                        ? L("✓ Đã cài khóa Reg mở khóa và tắt tăng tốc CPU (Turbo Boost) khi dùng pin.", "✓ Installed Registry unlock and disabled CPU Turbo Boost on battery.")
                        : L($"✓ Đã cập nhật chế độ tăng tốc CPU: Khi dùng pin = {dc}, Khi cắm sạc = {ac}.", $"✓ Updated CPU boost mode: On battery = {dc}, Plugged in = {ac}."));
                }
                else
                {
                    // Any failure reported by the service lands here, with the service's error
                    // text appended after the fixed hint.
                    ShowStatus(false, L("⚠ Không ghi được thiết lập Turbo Boost (cần quyền Administrator). " + err, "⚠ Could not set Turbo Boost mode (Administrator privileges required). " + err));
                }
            }
            catch (Exception ex)
            {
                SysInfoWpf.Services.Diag.Silent("BatterySaverWindow.ApplyTurbo", ex);
            }
            finally { _busy = false; }
        }

        private async System.Threading.Tasks.Task ApplyEnergySaverAsync()
        {
            // Same shape as ApplyTurboBoostAsync. The threshold falls back to 100 when no item is
            // selected, and the brightness flag is true only for a checked box, not an
            // indeterminate one.
            if (_busy) return;
            _busy = true;
            try
            {
                int thr = GetSelectedThreshold();
                bool lowerBri = _chkLowerBrightness.IsChecked == true;

                string err = null;
                var ok = await System.Threading.Tasks.Task.Run(() => BatteryPowerService.SetEnergySaverThreshold(thr, lowerBri, out err));

                await ReloadStateAsync();
                _onAppliedCallback?.Invoke();

                if (ok)
                {
                    // Wording of the message: 100 or more reads as always, 0 or less as never, and
                    // anything in between as the plain percent, so 30 gives "30%".
                    string sthr = thr >= 100 ? L("Luôn luôn (100% - Khi dùng pin)", "Always (100% - On battery)") : (thr <= 0 ? L("Không bao giờ (Tắt)", "Never (Off)") : $"{thr}%");
                    ShowStatus(true, L("✓ Đã đặt chế độ tự động bật Tiết kiệm pin ở mức: " + sthr + ".", "✓ Set automatic Energy Saver threshold to: " + sthr + "."));
                }
                else
                {
                    ShowStatus(false, L("⚠ Không đặt được ngưỡng Tiết kiệm pin: " + err, "⚠ Could not set Energy Saver threshold: " + err));
                }
            }
            catch (Exception ex)
            {
                SysInfoWpf.Services.Diag.Silent("BatterySaverWindow.ApplySaver", ex);
            }
            finally { _busy = false; }
        }

        private async System.Threading.Tasks.Task ApplyLowBatteryProtectionAsync(bool enable)
        {
            // enable decides whether to apply the box values or restore the defaults. In both
            // cases the boxes are read and clamped first and passed to the service.
            if (_busy) return;
            _busy = true;
            try
            {
                var (low, res, crit) = ReadCustomPercentages();

                string err = null;
                var ok = await System.Threading.Tasks.Task.Run(() => BatteryPowerService.SetLowBatteryProtection(enable, low, res, crit, out err));

                await ReloadStateAsync();
                _onAppliedCallback?.Invoke();

                if (ok)
                {
                    // The success message repeats the clamped values actually sent, which can
                    // differ from what was typed, for example 82/80/80 for the entries 10/30/90.
                    ShowStatus(true, enable
                        ? L($"✓ Đã áp dụng bảo vệ pin yếu: Nhắc cắm sạc lúc {low}% · Dự trữ {res}% · Tự lưu việc tắt máy an toàn lúc {crit}%.", $"✓ Applied low-battery protection: Warning at {low}% · Reserve {res}% · Safe Hibernate at {crit}%.")
                        : L("✓ Đã gỡ cấu hình bảo vệ và trả về mặc định của Windows (Báo 10% / Tắt 5%).", "✓ Restored Windows default low-battery levels (10% / 5%)."));
                }
                else
                {
                    ShowStatus(false, L("⚠ Không cài được cấu hình báo pin yếu (hãy chạy với quyền Administrator). " + err, "⚠ Could not apply low-battery setting (run as Administrator). " + err));
                }
            }
            catch (Exception ex)
            {
                SysInfoWpf.Services.Diag.Silent("BatterySaverWindow.ApplyLowBat", ex);
            }
            finally { _busy = false; }
        }

        private async System.Threading.Tasks.Task RunOneClickAndShowPopupAsync()
        {
            // Checks _busy first and disables the hero button. The button's original content is
            // saved here and restored in finally, whatever the outcome.
            if (_busy) return;
            _busy = true;
            _btnHeroOneClick.IsEnabled = false;
            var oldContent = _btnHeroOneClick.Content;
            try
            {
                var (low, res, crit) = ReadCustomPercentages();
                // The language flag is captured on the UI thread and passed to the service call,
                // which runs on a worker thread.
                bool en = IsEn;

                // Hiển thị progress % trên nút Hero
                _btnHeroOneClick.Content = L("⏳ Đang tối ưu… 0%", "⏳ Optimizing… 0%");

                // Progress<int> is created on the UI thread, so its callback runs there and may
                // set the button content. Reported values are capped at 95 until the reload
                // finishes; a report of 100 shows as 95%.
                var progress = new System.Progress<int>(p =>
                {
                    var capped = Math.Min(p, 95);
                    _btnHeroOneClick.Content = L($"⏳ Đang tối ưu… {capped}%", $"⏳ Optimizing… {capped}%");
                });

                // Runs every step in one worker call. The low, reserve and critical values come
                // from the boxes, clamped exactly as on the Apply % path.
                var report = await System.Threading.Tasks.Task.Run(
                    () => BatteryPowerService.RunOneClickOptimization(low, res, crit, en, false, progress));

                // 100% is shown only after the state has been reread, and the finally block then
                // replaces it with the original label.
                await ReloadStateAsync();
                _btnHeroOneClick.Content = L("⏳ Đang tối ưu… 100%", "⏳ Optimizing… 100%");
                _onAppliedCallback?.Invoke();

                // AllSucceeded picks both the banner colour and the wording; the counts come from
                // the report. The modal report window then opens, so _busy stays set and the hero
                // button stays disabled until it closes.
                ShowStatus(report.AllSucceeded,
                    report.AllSucceeded
                        ? L($"✓ Đã hoàn tất tối ưu 1-Click ({report.SuccessCount}/{report.Steps.Count} hạng mục thành công, không có lỗi).",
                            $"✓ Completed 1-Click optimization ({report.SuccessCount}/{report.Steps.Count} steps succeeded, no errors).")
                        : L($"⚠ Đã thực hiện {report.SuccessCount}/{report.Steps.Count} hạng mục (có mục báo lỗi — xem chi tiết trong thông báo).",
                            $"⚠ Completed {report.SuccessCount}/{report.Steps.Count} steps (some steps reported errors)."));

                // Hiển thị bảng kết quả tổng kết chi tiết khi hoàn thành
                ShowOneClickResultPopup(report);
            }
            catch (Exception ex)
            {
                SysInfoWpf.Services.Diag.Silent("BatterySaverWindow.RunOneClick", ex);
            }
            finally
            {
                _btnHeroOneClick.Content = oldContent;
                _btnHeroOneClick.IsEnabled = true;
                _busy = false;
            }
        }

        private void ShowOneClickResultPopup(BatteryPowerService.OneClickOptimizationReport report)
        {
            // Builds a modal report window owned by this dialog, with the same font, text
            // rendering, theme brushes and chrome. Enter or Escape closes it, and a failure while
            // building or showing it is logged.
            try
            {
                var dlg = new Window
                {
                    Title = L("Báo cáo kết quả Tối ưu 1-Click", "1-Click Optimization Report"),
                    Width = 580,
                    MinWidth = 520,
                    SizeToContent = SizeToContent.Height,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    FontFamily = Application.Current?.TryFindResource("UiFont") as System.Windows.Media.FontFamily ?? new System.Windows.Media.FontFamily("Segoe UI, Tahoma, Arial"),
                    FontSize = 13,
                    UseLayoutRounding = true,
                    SnapsToDevicePixels = true
                };
                TextOptions.SetTextFormattingMode(dlg, TextFormattingMode.Display);
                TextOptions.SetTextRenderingMode(dlg, TextRenderingMode.ClearType);
                dlg.SetResourceReference(Control.BackgroundProperty, "HubCanvasBrush");
                dlg.SetResourceReference(Control.ForegroundProperty, "TextBrush");

                dlg.SourceInitialized += (s, e) => SysInfoWpf.Services.Win11Chrome.Apply(dlg);
                SysInfoWpf.Controls.DialogSizing.ClampMaxSize(dlg);
                dlg.PreviewKeyDown += (s, e) =>
                {
                    if (e.Key == Key.Enter || e.Key == Key.Escape)
                    {
                        e.Handled = true;
                        dlg.Close();
                    }
                };

                var root = new StackPanel { Margin = new Thickness(20, 18, 20, 6) };

                // Header Banner colored card
                var banner = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(16, 12, 16, 12),
                    Margin = new Thickness(0, 0, 0, 14),
                    BorderThickness = new Thickness(1)
                };
                // The banner and title brushes follow AllSucceeded: the ok panel brushes when
                // every step passed, the warning brushes otherwise.
                banner.SetResourceReference(Border.BackgroundProperty, report.AllSucceeded ? "HubOkPanelBg" : "WarnBgBrush");
                banner.SetResourceReference(Border.BorderBrushProperty, report.AllSucceeded ? "HubOkPanelBorderBrush" : "WarnBrush");

                var headerStack = new StackPanel();
                var headerTitle = new TextBlock
                {
                    Text = report.AllSucceeded
                        ? L($"✓ Đã thực hiện thành công {report.SuccessCount}/{report.Steps.Count} hạng mục — Không có lỗi!", $"✓ Successfully applied {report.SuccessCount}/{report.Steps.Count} items — No errors!")
                        : L($"⚠ Hoàn tất {report.SuccessCount}/{report.Steps.Count} hạng mục — Có mục gặp lỗi!", $"⚠ Completed {report.SuccessCount}/{report.Steps.Count} items — Errors detected!"),
                    FontSize = 15,
                    FontWeight = FontWeights.Bold,
                    TextWrapping = TextWrapping.Wrap
                };
                headerTitle.SetResourceReference(TextBlock.ForegroundProperty, report.AllSucceeded ? "HubPillOkFg" : "WarnBrush");
                headerStack.Children.Add(headerTitle);

                var headerSub = new TextBlock
                {
                    Text = L("Chi tiết những thay đổi phần mềm vừa thực hiện trên hệ thống của bạn:", "Detailed summary of the changes just applied to your system:"),
                    FontSize = 12.5,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                headerSub.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                headerStack.Children.Add(headerSub);
                banner.Child = headerStack;
                root.Children.Add(banner);

                // List each step result
                foreach (var step in report.Steps)
                {
                    // One card per step, in the order of report.Steps. Padding and margin are
                    // tightened from the CreateCardContainer defaults.
                    var card = CreateCardContainer();
                    card.Padding = new Thickness(16, 12, 16, 12);
                    card.Margin = new Thickness(0, 0, 0, 10);

                    var inner = new StackPanel();
                    var itemGrid = new Grid();
                    itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var title = new TextBlock
                    {
                        Text = step.Title,
                        FontSize = 13.5,
                        FontWeight = FontWeights.SemiBold,
                        TextWrapping = TextWrapping.Wrap,
                        VerticalAlignment = VerticalAlignment.Top
                    };
                    title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                    Grid.SetColumn(title, 0);
                    itemGrid.Children.Add(title);

                    var pillStatus = CreateBadgePill(out var lblStatus);
                    SetPillState(pillStatus, lblStatus, step.Success, L("✓ Thành công", "✓ Success"), L("✕ Có lỗi", "✕ Error"));
                    // SetPillState has only the ok and neutral colours, so a failed step's pill is
                    // recoloured with the error brushes afterwards.
                    if (!step.Success)
                    {
                        pillStatus.SetResourceReference(Border.BackgroundProperty, "ErrBgBrush");
                        lblStatus.SetResourceReference(TextBlock.ForegroundProperty, "ErrBrush");
                    }
                    pillStatus.Margin = new Thickness(12, 0, 0, 0);
                    pillStatus.VerticalAlignment = VerticalAlignment.Top;
                    Grid.SetColumn(pillStatus, 1);
                    itemGrid.Children.Add(pillStatus);

                    inner.Children.Add(itemGrid);

                    var txtDetail = new TextBlock
                    {
                        Text = step.ActionDone,
                        FontSize = 12.5,
                        LineHeight = 18,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 5, 0, 0)
                    };
                    txtDetail.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                    inner.Children.Add(txtDetail);

                    // The error line is added only for a failed step whose message is not blank.
                    if (!step.Success && !string.IsNullOrWhiteSpace(step.ErrorMessage))
                    {
                        var txtError = new TextBlock
                        {
                            Text = L("Chi tiết lỗi: ", "Error detail: ") + step.ErrorMessage,
                            FontSize = 12.5,
                            FontWeight = FontWeights.SemiBold,
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(0, 4, 0, 0)
                        };
                        txtError.SetResourceReference(TextBlock.ForegroundProperty, "ErrBrush");
                        inner.Children.Add(txtError);
                    }

                    card.Child = inner;
                    root.Children.Add(card);
                }

                var btnClose = new Button
                {
                    Content = L("Đã hiểu & Đóng", "OK, Close"),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    MinWidth = 140,
                    Margin = new Thickness(20, 8, 20, 16),
                    Cursor = Cursors.Hand
                };
                btnClose.SetResourceReference(FrameworkElement.StyleProperty, "HubBtnMain");
                btnClose.Click += (s, e) => dlg.Close();

                // The steps scroll in the star row while the close button sits in the auto row, so
                // the button stays reachable however many steps there are.
                var mainGrid = new Grid();
                mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var scroll = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = root
                };

                mainGrid.Children.Add(scroll);
                Grid.SetRow(btnClose, 1);
                mainGrid.Children.Add(btnClose);

                dlg.Content = mainGrid;
                // Blocks until closed; the caller's finally block, which re-enables the hero
                // button, runs only after this returns.
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                SysInfoWpf.Services.Diag.Silent("BatterySaverWindow.ShowResultPopup", ex);
            }
        }

        // ─────────────────────────── Custom Platform Component Toggle ───────────────────────────

        private sealed class Win11ToggleSwitch : Border
        {
            /// <summary>
            /// _track is the rounded background and _thumb the circle inside it. The on and off
            /// positions come from switching the thumb's horizontal alignment between Left and
            /// Right within the track's 3-pixel side padding.
            /// </summary>
            private readonly Border _track;
            private readonly System.Windows.Shapes.Ellipse _thumb;
            private readonly TextBlock _lblState;
            /// <summary>
            /// Changes only through SetState, which both the click handler and the window's code
            /// call.
            /// </summary>
            private bool _isOn;

            /// <summary>
            /// Raised only by a mouse click, with the new state. SetState never raises it, which
            /// lets the window set switches from code without extra events.
            /// </summary>
            public event Action<bool> Toggled;
            /// <summary>
            /// Read only in UpdateVisual, so a value assigned after construction appears at the
            /// next SetState or click.
            /// </summary>
            public string OnText { get; set; } = "Đang bật";
            public string OffText { get; set; } = "Đang tắt";

            public Win11ToggleSwitch()
            {
                Cursor = Cursors.Hand;
                // A transparent rather than null background makes the whole bordered area,
                // including the gap between track and label, receive mouse clicks.
                Background = Brushes.Transparent;
                Padding = new Thickness(2);
                MinWidth = 150;

                var stack = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };

                _lblState = new TextBlock
                {
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 0, 0)
                };

                _track = new Border
                {
                    Width = 44,
                    Height = 22,
                    CornerRadius = new CornerRadius(11),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(3, 0, 3, 0)
                };

                _thumb = new System.Windows.Shapes.Ellipse
                {
                    Width = 14,
                    Height = 14,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                _track.Child = _thumb;

                stack.Children.Add(_track);
                stack.Children.Add(_lblState);
                Child = stack;

                // A click flips the state, redraws it and then raises Toggled. Marking the event
                // handled stops it bubbling to parent elements.
                MouseLeftButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    SetState(!_isOn);
                    Toggled?.Invoke(_isOn);
                };

                // Draws the off state with the default texts until the first SetState.
                UpdateVisual();
            }

            public bool IsOn => _isOn;

            public void SetState(bool on)
            {
                _isOn = on;
                UpdateVisual();
            }

            /// <summary>
            /// Sets the label text and swaps the track, border, thumb and label brushes between the
            /// accent set for on and the muted set for off, by resource reference so theme changes
            /// still apply.
            /// </summary>
            private void UpdateVisual()
            {
                _lblState.Text = _isOn ? OnText : OffText;

                if (_isOn)
                {
                    _track.SetResourceReference(Border.BackgroundProperty, "HubAccentBrush");
                    _track.SetResourceReference(Border.BorderBrushProperty, "HubAccentBrush");
                    _thumb.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "CheckTickBrush");
                    _thumb.HorizontalAlignment = HorizontalAlignment.Right;
                    _lblState.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                }
                else
                {
                    _track.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
                    _track.SetResourceReference(Border.BorderBrushProperty, "TextMutedBrush");
                    _thumb.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "TextMutedBrush");
                    _thumb.HorizontalAlignment = HorizontalAlignment.Left;
                    _lblState.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                }
            }
        }

        // ─────────────────────────── Small layout helpers ───────────────────────────

        private static Button CreateSoftButton(string text, string tooltip)
        {
            // tooltip may be null, in which case the button shows no tooltip.
            var b = new Button
            {
                Content = text,
                ToolTip = tooltip,
                Margin = new Thickness(0),
                Cursor = Cursors.Hand
            };
            b.SetResourceReference(FrameworkElement.StyleProperty, "HubBtnSoft");
            return b;
        }

        /// <summary>
        /// Item text is the mode's numeric value, a dash and the localized label. Tag holds the
        /// mode enum, which SelectBoostCombo matches and GetSelectedBoostMode returns.
        /// </summary>
        private ComboBox CreateBoostComboBox()
        {
            var cb = new ComboBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center, FontSize = 13, Cursor = Cursors.Hand };
            foreach (var b in BatteryPowerService.BoostModeOptions)
            {
                cb.Items.Add(new ComboBoxItem { Tag = b.Mode, Content = $"{(uint)b.Mode} - {(IsEn ? b.LabelEn : b.Label)}" });
            }
            return cb;
        }

        /// <summary>
        /// Selects the first item whose Tag equals mode; if none matches, the first item is
        /// selected, so an unlisted mode read from the system shows as the first option. Changing
        /// SelectedIndex raises SelectionChanged, which is why callers set _suppressEvents around
        /// this.
        /// </summary>
        private static void SelectBoostCombo(ComboBox cb, ProcessorBoostMode mode)
        {
            if (cb == null) return;
            for (int i = 0; i < cb.Items.Count; i++)
            {
                if (cb.Items[i] is ComboBoxItem ci && ci.Tag is ProcessorBoostMode m && m == mode)
                {
                    cb.SelectedIndex = i;
                    return;
                }
            }
            cb.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns fallback when nothing is selected or the selected item's Tag is not a boost
        /// mode.
        /// </summary>
        private static ProcessorBoostMode GetSelectedBoostMode(ComboBox cb, ProcessorBoostMode fallback)
        {
            if (cb?.SelectedItem is ComboBoxItem ci && ci.Tag is ProcessorBoostMode m) return m;
            return fallback;
        }

        /// <summary>
        /// Same matching as SelectBoostCombo, against the integer percent in each Tag, with the
        /// same fallback to the first item.
        /// </summary>
        private void SelectThresholdCombo(int percent)
        {
            if (_cbSaverThreshold == null) return;
            for (int i = 0; i < _cbSaverThreshold.Items.Count; i++)
            {
                if (_cbSaverThreshold.Items[i] is ComboBoxItem ci && ci.Tag is int t && t == percent)
                {
                    _cbSaverThreshold.SelectedIndex = i;
                    return;
                }
            }
            _cbSaverThreshold.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns 100 when nothing is selected, which the apply and message code treat as always
        /// on.
        /// </summary>
        private int GetSelectedThreshold()
        {
            if (_cbSaverThreshold?.SelectedItem is ComboBoxItem ci && ci.Tag is int p) return p;
            return 100;
        }

        /// <summary>
        /// Shared card look with rounded corners, border and theme brushes. The report window
        /// reuses it and overrides the padding and margin.
        /// </summary>
        private static Border CreateCardContainer()
        {
            var card = new Border
            {
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(18, 14, 18, 14),
                Margin = new Thickness(0, 0, 0, 12)
            };
            card.SetResourceReference(Border.BackgroundProperty, "HubCardBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "HubCardBorderBrush");
            return card;
        }

        /// <summary>
        /// A one-pixel line in the card border brush, with 12 pixels of space above and below.
        /// </summary>
        private static Border CreateDivider()
        {
            var b = new Border { Height = 1, Margin = new Thickness(0, 12, 0, 12) };
            b.SetResourceReference(Border.BackgroundProperty, "HubCardBorderBrush");
            return b;
        }

        private static TextBlock CreateFieldLabel(string text)
        {
            var tb = new TextBlock { Text = text, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            return tb;
        }

        /// <summary>
        /// The pill has no colours or text until SetPillState is called on it.
        /// </summary>
        private static Border CreateBadgePill(out TextBlock label)
        {
            label = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold };
            var b = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(0, 2, 0, 2),
                VerticalAlignment = VerticalAlignment.Center
            };
            b.Child = label;
            return b;
        }

        /// <summary>
        /// A null pill or label is ignored. active selects the ok brushes and activeText, otherwise
        /// the neutral brushes and defaultText.
        /// </summary>
        private static void SetPillState(Border pill, TextBlock label, bool active, string activeText, string defaultText)
        {
            if (pill == null || label == null) return;
            label.Text = active ? activeText : defaultText;
            if (active)
            {
                pill.SetResourceReference(Border.BackgroundProperty, "HubPillOkBg");
                label.SetResourceReference(TextBlock.ForegroundProperty, "HubPillOkFg");
            }
            else
            {
                pill.SetResourceReference(Border.BackgroundProperty, "HubPillNeutralBg");
                label.SetResourceReference(TextBlock.ForegroundProperty, "HubPillNeutralFg");
            }
        }

        /// <summary>
        /// Replaces any previous message; ok selects the ok brushes, otherwise the error brushes.
        /// The null check covers calls made before BuildLayout has created the banner.
        /// </summary>
        private void ShowStatus(bool ok, string message)
        {
            if (_statusBanner == null || _txtStatusBanner == null) return;
            _txtStatusBanner.Text = message;
            if (ok)
            {
                _statusBanner.SetResourceReference(Border.BackgroundProperty, "OkBgBrush");
                _statusBanner.SetResourceReference(Border.BorderBrushProperty, "OkBrush");
                _txtStatusBanner.SetResourceReference(TextBlock.ForegroundProperty, "OkBrush");
            }
            else
            {
                _statusBanner.SetResourceReference(Border.BackgroundProperty, "ErrBgBrush");
                _statusBanner.SetResourceReference(Border.BorderBrushProperty, "ErrBrush");
                _txtStatusBanner.SetResourceReference(TextBlock.ForegroundProperty, "ErrBrush");
            }
            _statusBanner.Visibility = Visibility.Visible;
        }
    }
}
