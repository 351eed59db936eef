/*
 * Builds and runs the tray settings page. On the first load it fills every text, switch, combo
 * box, per-slot icon card, preset button and preview from AppSettings, and each user edit writes
 * straight back into AppSettings and redraws the previews. The _init flag marks control updates
 * made by code, so the change handlers they trigger do not write values back, while _dirty and
 * _built decide when the whole page is rebuilt. Language and AppSettings.Changed notifications are
 * received only while the control is loaded. Settings changes are batched onto the dispatcher and
 * applied by comparing controls with stored values, rebuilding only what differs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;
using Drawing = System.Drawing;

namespace SysInfoWpf.Views;

/// <summary>
/// Cài đặt khay hệ thống: công tắc tổng, các mục hiện trên thanh tác vụ (kéo ⋮⋮ để đổi thứ tự),
/// kiểu pin, tốc độ mạng, mẫu nhanh, chữ &amp; màu, cách hoạt động, tùy biến từng biểu tượng (6 ô),
/// ghim biểu tượng và xuất / nhập thiết kế.
/// UI chỉ dựng khi control đã nằm trong cây (Loaded); sự kiện đổi ngôn ngữ / đổi cài đặt chỉ được
/// đăng ký khi control ở trong cây và được gỡ ra khi rời cây.
/// </summary>
public partial class TraySettingsPanel : System.Windows.Controls.UserControl
{
    /// <summary>
    /// _init is true while code fills or resets controls, and every save path returns early when it
    /// is set. _built records that the page has been built at least once. _dirty starts true so the
    /// first Loaded builds the page. _hooked records whether the app-wide event handlers are
    /// attached.
    /// </summary>
    private bool _init, _built, _dirty = true, _hooked;
    /// <summary>
    /// Status messages from the pin button and from design import, export, image or preset actions.
    /// They are kept in fields so a rebuild after a language change shows them again instead of the
    /// default help text.
    /// </summary>
    private string? _pinNote, _designNote;
    /// <summary>
    /// Set while a settings sync is queued on the dispatcher, so a burst of Changed notifications
    /// produces a single SyncTrayFromSettings call.
    /// </summary>
    private bool _syncQueued;
    /// <summary>
    /// The row that currently shows the drop line. Together with _dropLower, it lets ShowDropMarker
    /// skip redrawing when the pointer stays in the same half of the same row.
    /// </summary>
    private DockPanel? _dropRow;
    private DropLineAdorner? _dropAdorner;
    /// <summary>
    /// True when the drop line is drawn at the bottom edge of _dropRow, meaning the dragged item
    /// would land after that row.
    /// </summary>
    private bool _dropLower;
    /// <summary>
    /// Each taskbar item row's metric paired with its switch, in display order. RefreshQuickToggles
    /// uses it to detect reordering and to resync switch states without rebuilding.
    /// </summary>
    private readonly List<(TrayMetric m, CheckBox chk)> _quick = new();

    public TraySettingsPanel()
    {
        InitializeComponent();

        // CHỈ hook sự kiện app-global khi control hiện diện trong cây; rời cây → trả lại hook.
        Loaded += (_, _) =>
        {
            // Loaded can fire again each time the control re-enters the visual tree. The flag
            // keeps the handlers from being attached twice, which would run every language or
            // settings refresh twice.
            if (!_hooked)
            {
                _hooked = true;
                // These are static events, so while attached they keep this panel reachable.
                // Detaching them in Unloaded lets a removed panel be released.
                LanguageManager.LanguageChanged += OnLanguageChanged;
                AppSettings.Changed += OnAppSettingsChanged;
            }
            // Notifications are not received while the panel is out of the tree. A panel that was
            // built before is therefore marked dirty so the rebuild reloads everything from the
            // current settings.
            if (_built) _dirty = true;
            EnsureBuilt();
        };
        Unloaded += (_, _) =>
        {
            if (!_hooked) return;
            _hooked = false;
            LanguageManager.LanguageChanged -= OnLanguageChanged;
            AppSettings.Changed -= OnAppSettingsChanged;
            // A drag interrupted by the control leaving the tree can leave an adorner behind, so
            // it is removed here.
            ClearDropMarker();
        };
    }

    /// <summary>
    /// Rebuilds only when something marked the page stale and the control is actually loaded. When
    /// it is not loaded, _dirty stays set and the next Loaded does the work. _dirty is cleared
    /// before ApplyTrayTexts, so a rebuild requested during it is not lost.
    /// </summary>
    private void EnsureBuilt()
    {
        if (!_dirty || !IsLoaded) return;
        _dirty = false;
        _built = true;
        ApplyTrayTexts();
    }

    /// <summary>
    /// The rebuild is posted rather than run inline, so it happens on the UI thread after the code
    /// raising the language change has finished.
    /// </summary>
    private void OnLanguageChanged()
    {
        Post(() =>
        {
            _dirty = true;
            EnsureBuilt();
        });
    }

        /// <summary>
        /// Queues the action asynchronously on this control's dispatcher. If queuing itself throws,
        /// the exception goes to Diag.Silent with a tag instead of propagating into whoever raised
        /// the event.
        /// </summary>
        private void Post(System.Action a)
        {
            try { Dispatcher.BeginInvoke(a); }
            catch (Exception ex) { Diag.Silent("TraySettingsPanel.Post", ex); }
        }

        /// <summary>
        /// The window hosting the panel, used as owner for dialogs and popups. It is null while the
        /// control is not inside a window.
        /// </summary>
        private Window? Host => Window.GetWindow(this);

        /// <summary>
        /// Chooses between the Vietnamese and English text from the current language setting at
        /// call time, so texts built earlier keep their language until the next rebuild.
        /// </summary>
        private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

        /// <summary>
        /// Full rebuild of the page in the current language. Static texts come first, then the item
        /// list, global controls, icon cards, preset buttons, pin note and finally the preview. The
        /// preview is last because it updates the per-card thumbnails that BuildTrayIconCards
        /// creates.
        /// </summary>
        private void ApplyTrayTexts()
        {
            TxtTrayTitle.Text = L("Khay hệ thống", "System tray");
            TxtTraySub.Text = L("Cách nhanh nhất: bật công tắc, chọn 1 Mẫu nhanh là xong. Các phần thu gọn bên dưới chỉ dành cho ai muốn tự chỉnh.", "Quickest way: turn the switch on and pick a Quick preset. The collapsed sections below are only for fine-tuning.");
            TxtGrpPresets.Text = L("Mẫu nhanh - bấm 1 lần là xong", "Quick presets - one click");
            TxtGrpQuick.Text = L("Hiện gì trên thanh tác vụ? - gạt để bật / tắt", "What to show on the taskbar? - flip to turn on / off");
            BtnTrayFactory.Content = L("↺  Khôi phục mặc định", "↺  Restore defaults");
            SetSwitchText(TxtTrayFactoryTitle, TxtTrayFactoryDesc,
                L("Khôi phục cài đặt gốc", "Restore factory settings"),
                L("Mặc định bật: Lịch âm + Pin và % pin + Tốc độ mạng ↑/↓; tắt các mục khác, đưa thứ tự / chữ / màu / vị trí về mặc định.", "Default enabled: Lunar calendar + Battery & % + Network speed ↑/↓; turns other items off and resets order / text / colour / position."));
            // The item rows are created in code with localized labels, so they are rebuilt on
            // every language change, not only once.
            BuildQuickToggles();
            TxtGrpTaskbar.Text = L("Kiểu hiển thị pin", "Battery display style");
            TxtTrayBatDesc.Text = L("Pin + số % như Windows 11, nằm thẳng trên thanh tác vụ.", "Windows 11-style battery + %, right on the taskbar.");
            SetSwitchText(TxtNetWidgetTitle, TxtNetWidgetDesc,
                L("Tốc độ mạng ↑ / ↓", "Network speed ↑ / ↓"),
                L("2 dòng tải lên / tải xuống hiện thẳng trên thanh tác vụ, cập nhật mỗi giây.", "Upload / download shown on two lines on the taskbar, updated every second."));
            // Set directly rather than through LoadTrayGlobals. ChkNetWidget_Click runs only on a
            // user click, so this assignment does not write back.
            ChkNetWidget.IsChecked = AppSettings.NetWidgetEnabled;
            TxtTaskbarHint.Text = L("Pin + % và tốc độ mạng nằm chung MỘT khung, luôn dính sát nút ^ của khay hệ thống và căn giữa thanh tác vụ (tự theo khi khay co giãn / đổi DPI). Lăn chuột để đổi cỡ, chuột phải để mở menu.", "Battery + % and network speed share ONE block that always sits right next to the ^ tray button, vertically centred (it follows tray resizing / DPI changes). Wheel to resize, right-click for the menu.");
            TxtGrpBehavior.Text = L("Cách hoạt động", "Behaviour");
            TxtGrpAdvanced.Text = L("Nâng cao: ghim biểu tượng, xuất / nhập thiết kế", "Advanced: pin icons, export / import design");
            SetSwitchText(TxtTrayPinTitle, TxtTrayPinRowDesc,
                L("Đưa biểu tượng ra khỏi nút ^", "Move icons out of the ^ overflow"),
                L("Biểu tượng nằm trong nút ^ thì bấm nút bên cạnh để ghim ra thanh tác vụ (Windows 11).", "If icons are hidden in the ^ overflow, press the button to pin them to the taskbar (Windows 11)."));
            TxtTrayDesignTitle.Text = L("Thiết kế riêng", "Your own design");
            // A design status message, if one exists, takes priority over the default help text,
            // so a language switch does not erase the last import or export result.
            if (string.IsNullOrEmpty(_designNote))
                TxtTrayDesignNote.Text = L("Kiểu \"Ảnh của bạn\": tải ảnh PNG / JPG / ICO làm nền biểu tượng. Xuất thiết kế ra tệp .qa98tray để dùng lại hoặc gửi cho máy khác.", "\"Your own image\" style: upload a PNG / JPG / ICO as the icon background. Export the design to a .qa98tray file to reuse it or share it.");
            BtnTrayExport.Content = L("Xuất thiết kế...", "Export design...");
            BtnTrayImport.Content = L("Nhập thiết kế...", "Import design...");
            TxtTrayMasterTitle.Text = L("Hiện biểu tượng ở khay hệ thống", "Show tray icons");
            TxtTrayMasterTitle.ToolTip = L("Mặc định bật ngay khi mở EVVOVO. Tắt để ẩn mọi biểu tượng số liệu.", "On by default when EVVOVO starts. Turn off to hide all metric icons.");
            BtnTrayPin.Content = L("Ghim ra thanh tác vụ", "Pin to taskbar");
            TxtGrpIcons.Text = L("Tùy chỉnh từng biểu tượng trên khay (6 ô)", "Customize each tray icon (6 slots)");
            TxtColOn.Text = L("Bật", "On");
            TxtColKind.Text = L("Kiểu", "Style");
            TxtColM1.Text = L("Thông số", "Value");
            TxtColM2.Text = L("Thông số 2", "Value 2");
            TxtColBg.Text = L("Nền / Ảnh", "Background / Image");
            TxtColShow.Text = L("Xem", "View");
            TxtGrpText.Text = L("Chữ & màu", "Text & colour");
            TxtTrayFontTitle.Text = L("Phông chữ", "Font");
            CboTrayFont.ToolTip = L("Tahoma sắc nét nhất ở cỡ rất nhỏ; Bahnschrift Condensed hẹp nên số cao hơn.", "Tahoma is the crispest at tiny sizes; Bahnschrift Condensed is narrow so digits are taller.");
            TxtTraySizeTitle.Text = L("Cỡ chữ trên biểu tượng", "Icon text size");
            TxtTrayBatTitle.Text = L("Pin", "Battery");
            CboTraySize.ToolTip = L("\"Lớn nhất\" = chữ lấp đầy ô biểu tượng.", "\"Maximum\" = digits fill the icon cell.");
            TxtTrayColorTitle.Text = L("Màu số", "Number color");
            CboTrayColor.ToolTip = L("Ngưỡng: tải CPU / GPU ≥ 60 % cam, ≥ 85 % đỏ · CPU ≥ 70 / 85 °C · GPU ≥ 75 / 87 °C · RAM ≥ 70 / 90 % · pin < 30 / 15 %. Download xanh ngọc, Upload cam.", "Thresholds: CPU / GPU load ≥ 60 % orange, ≥ 85 % red · CPU ≥ 70 / 85 °C · GPU ≥ 75 / 87 °C · RAM ≥ 70 / 90 % · battery < 30 / 15 %. Download cyan, upload orange.");
            TxtTraySpeedTitle.Text = L("Tốc độ mạng", "Network speed");
            CboTraySpeed.ToolTip = L("Mbps = megabit/giây, như nhà mạng công bố (100 Mbps ≈ 12,5 MB/s). Biểu tượng chỉ vẽ con số cho to; đơn vị đầy đủ xem ở tooltip.", "Mbps = megabits per second, as ISPs advertise (100 Mbps ≈ 12.5 MB/s). Icons draw just the number so it stays big; the full unit is in the tooltip.");
            TxtTrayRefreshTitle.Text = L("Cập nhật mỗi", "Refresh every");
            CboTrayRefresh.ToolTip = L("0,5 - 1 giây: tốc độ mạng gần như thời gian thực. Pin còn cập nhật ngay khi cắm / rút sạc.", "0.5 - 1 s: near real-time network speed. Battery also updates instantly on plug / unplug.");
            SetSwitchText(TxtMinTrayTitle, TxtMinTrayDesc,
                L("Bấm nút X: tắt phần mềm, chỉ giữ khay hệ thống (ít RAM nhất)", "Close button (X): exit the app, keep only the tray (lowest RAM)"),
                L("Bật (mặc định): bấm X đóng toàn bộ EVVOVO, chỉ còn khay chạy trong tiến trình nhẹ; bấm vào khay để mở lại. Muốn thoát hẳn thì chuột phải biểu tượng → Thoát. Tắt: bấm X thoát hẳn, mất cả khay.", "On (default): X closes all of EVVOVO and only the tray keeps running in a light process; click the tray to reopen. To exit completely, right-click the icon → Exit. Off: X exits completely, tray included."));
            SetSwitchText(TxtTrayAutoPinTitle, TxtTrayAutoPinDesc,
                L("Luôn hiện biểu tượng trên thanh tác vụ (Windows 11)", "Always show icons on the taskbar (Windows 11)"),
                L("Biểu tượng nằm thẳng cạnh đồng hồ, không bị giấu trong nút ^.", "Icons sit right next to the clock instead of hiding in the ^ overflow."));
            SetSwitchText(TxtTrayUnitsTitle, TxtTrayUnitsDesc,
                L("Hiện ký hiệu đơn vị (°, %, G, W) khi biểu tượng đủ lớn", "Show unit symbols (°, %, G, W) when icons are big enough"),
                L("Biểu tượng 16 - 20 px luôn chỉ vẽ con số cho to. Mạng: Download màu xanh ngọc, Upload màu cam.", "16 - 20 px icons always draw just the number so it stays big. Network: download cyan, upload orange."));
            SetSwitchText(TxtTrayDockLeftTitle, TxtTrayDockLeftDesc,
                L("Khung khay luôn nằm bên trái (Windows 11)", "Always keep the tray strip on the left (Windows 11)"),
                L("Tắt (mặc định): khung nằm bên phải, sát khay; chỉ khi không đủ chỗ mới sang trái. Bật: luôn ở vùng trống bên trái nút Start (thanh tác vụ căn giữa).", "Off (default): the strip sits on the right, next to the tray, and moves left only when there is no room. On: always in the free space left of Start (centered taskbar)."));
            SetSwitchText(TxtTraySingleTitle, TxtTraySingleDesc,
                L("Bấm 1 lần vào biểu tượng để mở EVVOVO", "Single-click an icon to open EVVOVO"),
                L("Tắt: phải bấm đúp như mặc định của Windows.", "Off: double-click like the Windows default."));
            SetSwitchText(TxtTrayTooltipTitle, TxtTrayTooltipDesc,
                L("Rê chuột vào 1 biểu tượng thấy đủ mọi thông số", "Hover one icon to see every value"),
                L("Tắt: mỗi biểu tượng chỉ hiện thông số của chính nó.", "Off: each icon only shows its own values."));
            TxtTraySizeHint.Text = L("Windows cố định cỡ ô biểu tượng khay (16 px ở 100 %, 20 px ở 125 %, 24 px ở 150 %). Số to nhất: \"Ô màu + số to\" hoặc \"Luân phiên 2 số to\". \"Chữ 2 dòng\" chỉ nên dùng khi tỉ lệ hiển thị từ 150 %.", "Windows fixes the tray icon cell (16 px at 100 %, 20 px at 125 %, 24 px at 150 %). Biggest digits: \"Color tile\" or \"Alternate 2 big values\". Use \"Text, 2 lines\" only at 150 % display scale or more.");
            // The mock taskbar clock shows the time at rebuild, in 24-hour and day/month/year form
            // through the invariant culture, whatever the UI language. It is not updated
            // afterwards.
            var now = DateTime.Now;
            TxtMockTimeDark.Text = TxtMockTimeLight.Text = now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            TxtMockDateDark.Text = TxtMockDateLight.Text = now.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            // Fills the global switches and combos before the icon cards are built, so both
            // reflect the same snapshot of AppSettings.
            LoadTrayGlobals();
            BuildTrayIconCards();
            BuildPresetButtons();
            RefreshPinNote();
            RenderTrayPreview();
        }

        /// <summary>Đặt nhãn + mô tả cho một dòng công tắc.</summary>
        private static void SetSwitchText(System.Windows.Controls.TextBlock title, System.Windows.Controls.TextBlock desc,
            string text, string description)
        {
            // Title and description are set together so a switch row never shows text from two
            // languages.
            title.Text = text;
            desc.Text = description;
        }

        /// <summary>
        /// The pin button is shown only when TrayPin reports support. The description uses the last
        /// pin result if there is one, otherwise the help text for the supported or unsupported
        /// case.
        /// </summary>
        private void RefreshPinNote()
        {
            var ok = TrayPin.Supported;
            BtnTrayPin.Visibility = ok ? Visibility.Visible : Visibility.Collapsed;
            BtnTrayPin.ToolTip = L("Đưa mọi biểu tượng của EVVOVO ra thẳng thanh tác vụ (không nằm trong nút ^).", "Move all EVVOVO icons out of the ^ overflow onto the taskbar.");
            TxtTrayPinDesc.Text = !string.IsNullOrEmpty(_pinNote) ? _pinNote
                : (ok ? L("Xem trước phóng to 2 lần với số mẫu. Biểu tượng vẫn nằm trong nút ^ thì bấm \"Ghim ra thanh tác vụ\".", "Preview at 2x zoom with sample values. If icons are still in the ^ overflow, press \"Pin to taskbar\".")
                      : L("Xem trước phóng to 2 lần. Windows 10 không cho phần mềm tự ghim: kéo biểu tượng từ nút ^ thả ra thanh tác vụ (1 lần).", "Preview at 2x zoom. Windows 10 doesn't let apps pin icons: drag them from the ^ overflow onto the taskbar (once)."));
        }

        private void BtnTrayPin_Click(object sender, RoutedEventArgs e)
        {
            // PinNow returns how many icons it pinned. For example, 1 gives "Pinned 1 icon to the
            // taskbar.", 3 gives "Pinned 3 icons…", and 0 means nothing needed pinning, which
            // gives the "already pinned" text.
            var done = SystemTrayService.PinNow();
            _pinNote = done > 0 ? L($"Đã ghim {done} biểu tượng ra thanh tác vụ.", $"Pinned {done} {(done == 1 ? "icon" : "icons")} to the taskbar.")
                                : L("Mọi biểu tượng của EVVOVO đã được ghim (biểu tượng vừa bật sẽ được ghim sau vài giây).", "All EVVOVO icons are already pinned (newly enabled icons get pinned within seconds).");
            RefreshPinNote();
        }

        // ==================== CÀI ĐẶT TỔNG ====================

        /// <summary>Điền công tắc/combo tổng từ AppSettings.</summary>
        /// <remarks>Đổ lại ComboBox kích SelectionChanged, nên luôn chạy dưới `_init = true` và khôi
        /// phục `_init` cũ trong finally, để không lưu ngược lại AppSettings.</remarks>
        private void LoadTrayGlobals()
        {
            // The previous value is saved and restored rather than cleared, because
            // SyncTrayFromSettings and Import call this while _init may already be set by the
            // caller.
            var prevLoad = _init;
            _init = true;
            try
            {
                ChkTrayMaster.IsChecked = AppSettings.TrayEnabled;
                ChkTrayUnits.IsChecked = AppSettings.TrayShowUnits;
                ChkTrayAutoPin.IsChecked = AppSettings.TrayAutoPin;
                ChkTraySingle.IsChecked = AppSettings.TraySingleClick;
                ChkTrayDockLeft.IsChecked = AppSettings.TrayDockLeft;
                ChkTrayTooltip.IsChecked = AppSettings.TrayTooltipAll;
                ChkMinTray.IsChecked = AppSettings.MinimizeToTray;
                // Each Fill clears and re-creates the items and preselects the stored value. The
                // labels are therefore re-localized on every rebuild.
                Fill(CboTrayFont, AppSettings.TrayFont,
                    (TrayFont.Tahoma, L("Tahoma (rõ nhất)", "Tahoma (clearest)")), (TrayFont.SegoeUi, L("Segoe UI", "Segoe UI")),
                    (TrayFont.Bahnschrift, L("Bahnschrift (chữ hẹp)", "Bahnschrift (narrow)")), (TrayFont.Consolas, "Consolas"),
                    (TrayFont.Arial, "Arial"));
                Fill(CboTraySize, AppSettings.TrayTextSize,
                    (TrayTextSize.Normal, L("Thường", "Normal")), (TrayTextSize.Large, L("Lớn", "Large")),
                    (TrayTextSize.Max, L("Rất lớn (mặc định)", "Maximum (default)")));
                // Chỉ 2 kiểu pin: Windows = pin kèm số % (mặc định), Block = khối màu số to.
                Fill(CboTrayBattery, AppSettings.TrayBatteryStyle,
                    (TrayBatteryStyle.Windows, L("Pin kiểu Windows + số % LÀ MỘT KHỐI, dính sát nút ^ (mặc định)", "Windows-style battery + % as ONE unit, docked next to the ^ button (default)")),
                    (TrayBatteryStyle.Block, L("Khối màu số to (kiểu cũ)", "Colour block, big number (classic)")));
                // The color combo encodes two settings in one string tag: "T" stands for threshold
                // colouring, otherwise "F:" is followed by the fixed color enum name, such as
                // "F:Cyan". SaveTrayGlobals and GlobalsDiffer use the same encoding.
                var colorKey = AppSettings.TrayColorMode == TrayColorMode.Threshold ? "T" : "F:" + AppSettings.TrayFixedColor;
                Fill(CboTrayColor, colorKey,
                    ("T", L("Tự đổi theo mức (xanh/cam/đỏ)", "By level (green/orange/red)")),
                    ("F:" + TrayFixedColor.Auto, L("Trắng / Đen", "White / Black")),
                    ("F:" + TrayFixedColor.Cyan, L("Xanh ngọc", "Cyan")),
                    ("F:" + TrayFixedColor.Green, L("Xanh lá", "Green")),
                    ("F:" + TrayFixedColor.Yellow, L("Vàng", "Yellow")),
                    ("F:" + TrayFixedColor.Orange, L("Cam", "Orange")),
                    ("F:" + TrayFixedColor.Pink, L("Hồng", "Pink")),
                    ("F:" + TrayFixedColor.Blue, L("Xanh dương", "Blue")));
                // The tag true means speeds in megabits per second, false means megabytes per
                // second.
                Fill(CboTraySpeed, AppSettings.TraySpeedBits,
                    (true, L("Mbps (mặc định)", "Mbps (default)")), (false, "MB/s"));
                // Tags are refresh intervals in milliseconds. A stored value not in this list,
                // such as 1500, selects the first item, 500, as Fill's fallback.
                Fill(CboTrayRefresh, AppSettings.TrayRefreshMs,
                    (500, L("0,5 giây (thời gian thực)", "0.5 s (real time)")), (1000, L("1 giây (mặc định)", "1 s (default)")),
                    (2000, L("2 giây", "2 s")), (3000, L("3 giây", "3 s")),
                    (5000, L("5 giây (tiết kiệm pin)", "5 s (saves battery)")));
            }
            catch (Exception ex) { Diag.Silent("TraySettingsPanel.LoadTrayGlobals", ex); }
            finally { _init = prevLoad; }
        }

        /// <summary>Đổ ComboBox theo cặp (giá trị, nhãn); chọn sẵn giá trị hiện tại.</summary>
        private static void Fill<T>(System.Windows.Controls.ComboBox cbo, T selected, params (T value, string label)[] items)
        {
            // Items carry their value in Tag so TryTag can read it back typed. Selection compares
            // with object.Equals, so boxed enums, ints, bools and strings match by value only when
            // the stored value has the same type as the tag.
            cbo.Items.Clear();
            foreach (var it in items)
            {
                var item = new System.Windows.Controls.ComboBoxItem { Content = it.label, Tag = it.value };
                cbo.Items.Add(item);
                if (Equals(it.value, selected)) cbo.SelectedItem = item;
            }
            // With no matching value, the first item is selected so the combo never shows blank.
            // An empty item list leaves SelectedIndex at -1.
            if (cbo.SelectedIndex < 0 && cbo.Items.Count > 0) cbo.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns false when nothing is selected or the selected tag is of another type, for
        /// example an int tag read as bool. Callers then keep the stored setting unchanged.
        /// </summary>
        private static bool TryTag<T>(System.Windows.Controls.ComboBox cbo, out T value)
        {
            if (cbo.SelectedItem is System.Windows.Controls.ComboBoxItem { Tag: T t })
            { value = t; return true; }
            value = default!;
            return false;
        }

        /// <summary>SelectionChanged của combo tổng: chỉ lưu khi KHÔNG phải đang đổ combo
        /// (<see cref="_init"/>), nếu không LoadTrayGlobals refill kích SelectionChanged → lưu
        /// AppSettings → Changed → LoadTrayGlobals lại = vòng đệ quy vô hạn.</summary>
        private void TrayGlobalCombo_Changed(object sender, SelectionChangedEventArgs e) => SaveTrayGlobals();
        /// <summary>
        /// Shared handler for the global switches. It goes through the same guarded SaveTrayGlobals
        /// as the combos.
        /// </summary>
        private void TrayGlobal_Changed(object sender, RoutedEventArgs e) => SaveTrayGlobals();

        /// <summary>Bật / tắt khung tốc độ mạng trên thanh tác vụ.</summary>
        private void ChkNetWidget_Click(object sender, RoutedEventArgs e)
        {
            // Writes this one setting directly. It is outside SaveTrayGlobals, so it is not
            // blocked by _init or _built and changes no other setting.
            AppSettings.NetWidgetEnabled = ChkNetWidget.IsChecked == true;
        }

        private void SaveTrayGlobals()
        {
            // Returns while controls are being filled by code and before the first build.
            // Otherwise change events raised during InitializeComponent would store the XAML
            // defaults over the real settings.
            if (_init || !_built) return;
            try
            {
                // Every global setting is written on each call, not only the one the user touched.
                // Any Changed notifications this raises are batched by OnAppSettingsChanged into
                // one sync.
                AppSettings.TrayEnabled = ChkTrayMaster.IsChecked == true;
                AppSettings.TrayShowUnits = ChkTrayUnits.IsChecked == true;
                AppSettings.TrayAutoPin = ChkTrayAutoPin.IsChecked == true;
                AppSettings.TraySingleClick = ChkTraySingle.IsChecked == true;
                AppSettings.TrayDockLeft = ChkTrayDockLeft.IsChecked == true;
                AppSettings.TrayTooltipAll = ChkTrayTooltip.IsChecked == true;
                AppSettings.MinimizeToTray = ChkMinTray.IsChecked == true;
                // Each combo is saved only when its tag reads as the expected type. An empty or
                // unexpected selection leaves that setting untouched.
                if (TryTag<TrayFont>(CboTrayFont, out var font)) AppSettings.TrayFont = font;
                if (TryTag<TrayTextSize>(CboTraySize, out var size)) AppSettings.TrayTextSize = size;
                if (TryTag<TrayBatteryStyle>(CboTrayBattery, out var bat)) AppSettings.TrayBatteryStyle = bat;
                if (TryTag<bool>(CboTraySpeed, out var bpp)) AppSettings.TraySpeedBits = bpp;
                if (TryTag<int>(CboTrayRefresh, out var refresh)) AppSettings.TrayRefreshMs = refresh;
                if (TryTag<string>(CboTrayColor, out var key))
                {
                    if (key == "T") AppSettings.TrayColorMode = TrayColorMode.Threshold;
                    else
                    {
                        // Strips the two-character "F:" prefix, so "F:Pink" parses "Pink". A name
                        // that fails to parse falls back to Auto, as ParseEnum is given that
                        // default.
                        AppSettings.TrayFixedColor = AppSettings.ParseEnum(key[2..], TrayFixedColor.Auto);
                        AppSettings.TrayColorMode = TrayColorMode.Fixed;
                    }
                }
                // Promotion runs on a pool thread and is not awaited, so the UI does not wait on
                // it. It runs only when auto-pin is on after this save.
                if (AppSettings.TrayAutoPin) _ = Task.Run(() => TrayPin.PromoteOwnIcons(false));
            }
            catch (Exception ex) { Diag.Silent("TraySettingsPanel.SaveTrayGlobals", ex); }
            // Runs after the try block, so the preview is redrawn even if one of the writes threw.
            RenderTrayPreview();
        }

        // ==================== THẺ TỪNG BIỂU TƯỢNG ====================

        private static Grid NewIconGrid()
        {
            // Each card row builds its own grid with identical column definitions: number, switch,
            // style, first metric, second metric, background or image button, thumbnail. This
            // makes the columns line up across all six rows.
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.35, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.95, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            return g;
        }

        /// <summary>
        /// Thirty fractions from 0 to 1 used as history for the Graph style in previews. The count
        /// matches the "last 30 samples" described in the style tooltip.
        /// </summary>
        private static readonly float[] SampleHist = { .10f, .14f, .12f, .25f, .40f, .33f, .52f, .47f, .61f, .58f, .72f, .66f, .80f, .74f, .62f, .68f, .55f, .60f, .78f, .86f, .70f, .64f, .75f, .90f, .82f, .77f, .69f, .84f, .92f, .88f };

        /// <summary>
        /// One card per tray icon slot, indexed like AppSettings.GetTrayIcon. Entries stay null
        /// until BuildTrayIconCards runs, which is why the methods that use them check for null.
        /// </summary>
        private readonly IconCard[] _cards = new IconCard[6];

        /// <summary>Dựng 6 thẻ tùy biến, mỗi thẻ một ô biểu tượng khay.</summary>
        private void BuildTrayIconCards()
        {
            // The whole build runs under _init, and the previous value is restored afterwards, so
            // a rebuild started from PickImage, a preset or a sync never writes settings back.
            var prev = _init;
            _init = true;
            try
            {
                // The old rows are discarded. Each _cards entry is replaced below by a new
                // IconCard for the same index.
                PanelTrayIcons.Children.Clear();
                for (int i = 0; i < _cards.Length; i++)
                {
                    // Copied per iteration because a for-loop variable is shared by all
                    // iterations. The event lambdas below need their own slot index.
                    int idx = i;
                    var s = AppSettings.GetTrayIcon(i);
                    var card = new IconCard();
                    var border = new Border { Padding = new Thickness(0, 6, 0, 6) };
                    // Every row except the last gets a bottom divider line.
                    if (i < _cards.Length - 1)
                    { border.BorderThickness = new Thickness(0, 0, 0, 1); border.SetResourceReference(Border.BorderBrushProperty, "LineBrush"); }
                    var grid = NewIconGrid();
                    card.Num = new TextBlock { Text = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), FontWeight = FontWeights.Bold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
                    card.Num.SetResourceReference(TextBlock.ForegroundProperty, "AccentDarkBrush");
                    card.Chk = new CheckBox { Style = (Style)FindResource("Switch"), IsChecked = s.Enabled, HorizontalAlignment = HorizontalAlignment.Left };
                    AutomationProperties.SetName(card.Chk, L($"Bật ô {i + 1}", $"Enable slot {i + 1}"));
                    card.Kind = new System.Windows.Controls.ComboBox { Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, MaxDropDownHeight = 420 };
                    Fill(card.Kind, s.Kind, TrayMetricReader.KindOrder.Select(k => (k, TrayMetricReader.KindLabel(k))).ToArray());
                    card.Kind.ToolTip = L("Ô màu / Luân phiên: số to nhất · Thanh mức, Vòng tròn: thêm mức % · Biểu đồ: 30 giây gần nhất (hợp tốc độ mạng) · Ảnh của bạn: tải ảnh nền riêng.", "Color tile / Alternate: biggest digits · Bar, Gauge: add a level meter · Graph: last 30 samples (great for network speed) · Your own image: upload a background.");
                    card.LastKind = s.Kind;
                    card.M1 = MetricCombo(s.Metric1);
                    // When no second metric is stored, the combo shows DefaultPartner of the first
                    // metric. ReadCard stores that value on the next save of a style with two
                    // values.
                    card.M2 = MetricCombo(s.Metric2 == TrayMetric.None ? TrayMetricReader.DefaultPartner(s.Metric1) : s.Metric2);
                    card.Bg = new System.Windows.Controls.ComboBox { Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
                    Fill(card.Bg, s.Background, (TrayBackground.None, L("Trong suốt", "None")), (TrayBackground.Dark, L("Ô tối", "Dark tile")), (TrayBackground.Light, L("Ô sáng", "Light tile")));
                    // The image button sits in the same grid cell as the background combo.
                    // UpdateCardLayout makes at most one of them visible.
                    card.Pick = new System.Windows.Controls.Button { Content = L("Chọn ảnh...", "Choose image..."), Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch, ToolTip = L("PNG / JPG / BMP / GIF / ICO tối đa 8 MB; ảnh được cắt vuông ở giữa.", "PNG / JPG / BMP / GIF / ICO up to 8 MB; the image is center-cropped to a square.") };
                    var thumb = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(6), HorizontalAlignment = HorizontalAlignment.Center, Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x1F, 0x1F)) };
                    card.Preview = new System.Windows.Controls.Image { Width = 32, Height = 32, Stretch = Stretch.Uniform, SnapsToDevicePixels = true };
                    // Nearest-neighbour scaling keeps the tiny tray bitmap's pixels sharp instead
                    // of blurred in the 32 px thumbnail.
                    RenderOptions.SetBitmapScalingMode(card.Preview, BitmapScalingMode.NearestNeighbor);
                    thumb.Child = card.Preview;

                    Place(grid, card.Num, 0, 0); Place(grid, card.Chk, 0, 1); Place(grid, card.Kind, 0, 2);
                    Place(grid, card.M1, 0, 3); Place(grid, card.M2, 0, 4); Place(grid, card.Bg, 0, 5); Place(grid, card.Pick, 0, 5);
                    Place(grid, thumb, 0, 6);

                    border.Child = grid;
                    PanelTrayIcons.Children.Add(border);
                    card.Row = grid;
                    _cards[i] = card;
                    // Handlers are attached only after Fill has selected the initial items, so
                    // building the card does not trigger a save.
                    card.Chk.Click += (_, _) => SaveIcon(idx);
                    // A style change goes through KindChanged, which may open the image picker
                    // before anything is saved.
                    card.Kind.SelectionChanged += (_, _) => KindChanged(idx);
                    card.Pick.Click += (_, _) => PickImage(idx);
                    card.M1.SelectionChanged += (_, _) => SaveIcon(idx);
                    card.M2.SelectionChanged += (_, _) => SaveIcon(idx);
                    card.Bg.SelectionChanged += (_, _) => SaveIcon(idx);
                    // Called after the card is stored in _cards, because UpdateCardLayout reads
                    // the controls from there.
                    UpdateCardLayout(i, s);
                }
            }
            catch (Exception ex) { Diag.Silent("TraySettingsPanel.BuildTrayIconCards", ex); }
            finally { _init = prev; }
        }

        private static System.Windows.Controls.ComboBox MetricCombo(TrayMetric selected)
        {
            // Lists every metric in TrayMetricReader.MetricOrder with its label and preselects the
            // given metric.
            var cbo = new System.Windows.Controls.ComboBox { Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, MaxDropDownHeight = 420 };
            Fill(cbo, selected, TrayMetricReader.MetricOrder.Select(m => (m, TrayMetricReader.Label(m))).ToArray());
            return cbo;
        }

        private static void Place(Grid g, UIElement e, int row, int col)
        {
            // All rows use row 0 because each card has its own single-row grid.
            Grid.SetRow(e, row); Grid.SetColumn(e, col); g.Children.Add(e);
        }

        /// <summary>Hiện combo chỉ số đúng theo kiểu: Pin không dùng chỉ số, kiểu có 2 chỉ số mới hiện
        /// Thông số 2; Nền chỉ cho kiểu chữ, nút ảnh chỉ cho "Ảnh của bạn".</summary>
        private void UpdateCardLayout(int i, TrayIconSlot s)
        {
            if (_cards[i] == null) return;
            // The Battery style shows no metric choice, so the first metric combo is hidden but
            // keeps its column width.
            var batteryish = s.Kind == TrayIconKind.Battery;
            _cards[i].M1.Visibility = batteryish ? Visibility.Hidden : Visibility.Visible;
            _cards[i].M2.Visibility = s.HasMetric2 ? Visibility.Visible : Visibility.Hidden;
            // For example, Text1 or Text2 shows the background combo, Custom shows the image
            // button, and other styles such as Graph show neither, which the check below turns
            // into a Hidden placeholder.
            _cards[i].Bg.Visibility = (s.Kind == TrayIconKind.Text1 || s.Kind == TrayIconKind.Text2)
                ? Visibility.Visible : Visibility.Collapsed;
            _cards[i].Pick.Visibility = s.Kind == TrayIconKind.Custom ? Visibility.Visible : Visibility.Collapsed;
            // The button text says whether the slot already has an image.
            _cards[i].Pick.Content = string.IsNullOrEmpty(s.CustomImage) ? L("Chọn ảnh...", "Choose image...") : L("Đổi ảnh...", "Change image...");
            // Không có Nền lẫn nút ảnh: vẫn giữ chỗ cột để các hàng thẳng nhau.
            if (_cards[i].Bg.Visibility != Visibility.Visible && _cards[i].Pick.Visibility != Visibility.Visible)
                _cards[i].Bg.Visibility = Visibility.Hidden;
            // Ô tắt: mờ đi thay vì ẩn, để gạt bật lại ngay.
            var enabledOpacity = s.Enabled ? 1.0 : 0.5;
            // Disabled slots are drawn at half opacity instead of being hidden.
            _cards[i].Kind.Opacity = _cards[i].M1.Opacity = _cards[i].M2.Opacity = _cards[i].Bg.Opacity = _cards[i].Pick.Opacity = enabledOpacity;
            // Number and switch share a tooltip such as "Icon 3:  " followed by the slot
            // description. Battery slots add a note that the icon hides on machines without a
            // battery.
            _cards[i].Chk.ToolTip = _cards[i].Num.ToolTip = "Icon " + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":  " + TrayMetricReader.Describe(s) +
                (batteryish ? L("  (máy không có pin thì biểu tượng tự ẩn)", "  (hidden automatically on machines without a battery)") : "");
        }

        /// <summary>Đọc cấu hình ô <paramref name="i"/> từ các control của thẻ.</summary>
        private TrayIconSlot ReadCard(int i)
        {
            // Starts from the stored slot so fields without controls on the card, such as
            // CustomImage, carry over unchanged. The card controls then override the rest.
            var c = _cards[i];
            var s = AppSettings.GetTrayIcon(i);
            s.Enabled = c.Chk.IsChecked == true;
            if (TryTag<TrayIconKind>(c.Kind, out var k)) s.Kind = k;
            if (TryTag<TrayMetric>(c.M1, out var m1)) s.Metric1 = m1;
            if (TryTag<TrayMetric>(c.M2, out var m2)) s.Metric2 = m2;
            // Normalises the second metric. Styles with one value store None, and a duplicate is
            // replaced: Metric1 CpuLoad with Metric2 CpuLoad becomes DefaultPartner(CpuLoad).
            if (!s.HasMetric2) s.Metric2 = TrayMetric.None;
            else if (s.Metric2 == s.Metric1) s.Metric2 = TrayMetricReader.DefaultPartner(s.Metric1);
            if (TryTag<TrayBackground>(c.Bg, out var bg)) s.Background = bg;
            // The Battery style always stores BatteryPercent as its metric, whatever the hidden
            // first combo shows.
            if (s.Kind == TrayIconKind.Battery) s.Metric1 = TrayMetric.BatteryPercent;
            return s;
        }

        private void SaveIcon(int i)
        {
            // Skips changes made by code and slots whose card is not built yet.
            if (_init || _cards[i] == null) return;
            try
            {
                var s = ReadCard(i);
                // Bật một ô thì bật luôn công tắc tổng để biểu tượng hiện ngay.
                if (s.Enabled && !AppSettings.TrayEnabled)
                { AppSettings.TrayEnabled = true; _init = true; ChkTrayMaster.IsChecked = true; _init = false; }
                // The slot is saved before LastKind is updated, so KindChanged can still revert to
                // the last saved style.
                AppSettings.SetTrayIcon(i, s);
                _cards[i].LastKind = s.Kind;
                // The layout is refreshed from the normalised slot, so hiding or showing the
                // combos follows what was actually stored.
                UpdateCardLayout(i, s);
            }
            catch (Exception ex) { Diag.Silent("TraySettingsPanel.SaveIcon", ex); }
            // Redraws outside the try block, so the preview updates even when the save failed.
            RenderTrayPreview();
        }

        /// <summary>
        /// Only a switch to Custom on a slot that has no image yet is intercepted. Every other
        /// style change is saved directly.
        /// </summary>
        private void KindChanged(int i)
        {
            if (_init || _cards[i] == null) return;
            var c = _cards[i];
            if (TryTag<TrayIconKind>(c.Kind, out var k) && k == TrayIconKind.Custom
                && string.IsNullOrEmpty(AppSettings.GetTrayIcon(i).CustomImage))
            {
                // Đổi sang "Ảnh của bạn" mà chưa có ảnh → mở chọn ảnh ngay; hủy thì về kiểu cũ.
                if (!PickImage(i))
                {
                    // The revert runs under _init, so selecting the old item does not re-enter
                    // KindChanged or save anything.
                    _init = true;
                    foreach (System.Windows.Controls.ComboBoxItem it in c.Kind.Items)
                    {
                        // The previous style is found by comparing each item's tag with LastKind,
                        // the style of the last save.
                        if (it.Tag is TrayIconKind v && v == c.LastKind) { c.Kind.SelectedItem = it; break; }
                    }
                    _init = false;
                }
                // Both outcomes return without SaveIcon. A successful pick has already saved the
                // slot and rebuilt the cards, and a cancel has restored the old style.
                return;
            }
            SaveIcon(i);
        }

        /// <summary>Hộp thoại chọn ảnh cho ô <paramref name="i"/>; ảnh hợp lệ thì lưu vào ô đó. Trả
        /// false nếu người dùng hủy hoặc ảnh không đọc được (khi đó giữ nguyên dữ liệu cũ).</summary>
        private bool PickImage(int i)
        {
            try
            {
                // Only one existing file can be chosen. The filter lists the image types the
                // tooltip promises.
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = L("Chọn ảnh cho biểu tượng ", "Choose an image for icon ") + (i + 1).ToString(CultureInfo.InvariantCulture),
                    Filter = L("Ảnh", "Images") + " (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.ico)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.ico",
                    CheckFileExists = true, Multiselect = false
                };
                // ShowDialog returns null or false when the dialog is closed without a file, and
                // that counts as a cancel.
                if (dlg.ShowDialog(Host) != true) return false;
                // ImportImage returns the stored file reference for slot i, or null with an error
                // text that is shown as the design note.
                var file = TrayDesignStore.ImportImage(i, dlg.FileName, out var err);
                if (file == null) { SetDesignNote("⚠ " + err); return false; }
                // Ảnh chọn ở ô nào thì ghi vào đúng ô đó.
                var s = ReadCard(i);
                s.Kind = TrayIconKind.Custom;
                s.CustomImage = file;
                s.Enabled = true;
                // The master switch is turned on so the new icon actually appears in the tray.
                if (!AppSettings.TrayEnabled) AppSettings.TrayEnabled = true;
                AppSettings.SetTrayIcon(i, s);
                // Called after the slot points at the new file, so an image the slot used before
                // counts as unused.
                TrayDesignStore.CleanupUnused();
                SetDesignNote(L("✔ Đã đặt ảnh cho biểu tượng ", "✔ Image set for icon ") + (i + 1).ToString(CultureInfo.InvariantCulture) + ".");
                // Full rebuild so the card shows the Custom style and the "Change image..." label.
                // The rebuild runs under _init, so it does not save again.
                BuildTrayIconCards();
                RenderTrayPreview();
                return true;
            }
            catch (Exception ex) { Diag.Silent("TraySettingsPanel.PickImage", ex); return false; }
        }

        /// <summary>
        /// Stores the note as well as showing it, so ApplyTrayTexts keeps it across a language
        /// change.
        /// </summary>
        private void SetDesignNote(string text)
        {
            _designNote = text;
            TxtTrayDesignNote.Text = text;
        }

        // ==================== MẪU NHANH + XUẤT / NHẬP THIẾT KẾ ====================

        private static string PresetShortName(TrayPreset p) => p switch
        {
            TrayPreset.Network => L("Mạng realtime", "Live network"),
            TrayPreset.Performance => L("Hiệu năng", "Performance"),
            TrayPreset.Compact => L("Gọn - luân phiên", "Compact"),
            TrayPreset.Gauges => L("Vòng tròn", "Gauges"),
            TrayPreset.Full => L("Đầy đủ 6 biểu tượng", "All 6 icons"),
            _ => L("Mặc định", "Default")
        };

        /// <summary>
        /// Creates one button per TrayPreset value in the enum's declaration order. Each button's
        /// thumbnail is built from the preset's own slots.
        /// </summary>
        private void BuildPresetButtons()
        {
            try
            {
                PanelPresets.Children.Clear();
                foreach (TrayPreset p in Enum.GetValues(typeof(TrayPreset)))
                {
                    var pp = p;
                    // Thu nhỏ các biểu tượng bật trong mẫu → ảnh xem trước của nút.
                    var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
                    // Only slots enabled in the preset are drawn, with the same sample readings as
                    // the main preview, at 1.5 times their pixel size.
                    foreach (var slot in TrayIconSlot.Preset(p))
                    {
                        if (!slot.Enabled) continue;
                        // The GDI bitmap is disposed at the end of each iteration. ToSource has
                        // already copied its pixels into a frozen image.
                        using var bmp = RenderSlot(slot, false);
                        var img = new System.Windows.Controls.Image
                        {
                            Source = ToSource(bmp), Width = bmp.Width * 1.5, Height = bmp.Height * 1.5,
                            Margin = new Thickness(2, 0, 2, 0), Stretch = Stretch.Uniform, SnapsToDevicePixels = true
                        };
                        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
                        row.Children.Add(img);
                    }
                    var thumb = new System.Windows.Controls.Border
                    {
                        Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x1F, 0x1F)), CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(6, 5, 6, 5), Child = row
                    };
                    var label = new System.Windows.Controls.TextBlock { Text = PresetShortName(p), FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
                    var stack = new System.Windows.Controls.StackPanel { Children = { thumb, label } };
                    // The button shows the short name, and the tooltip gives TrayMetricReader's
                    // full preset label.
                    var btn = new System.Windows.Controls.Button { Content = stack, Padding = new Thickness(8, 8, 8, 6), Margin = new Thickness(0, 0, 8, 8), MinWidth = 120, ToolTip = TrayMetricReader.PresetLabel(p), Cursor = System.Windows.Input.Cursors.Hand };
                    btn.Click += (_, _) =>
                    {
                        // Applying a preset overwrites the stored slots, then removes images no
                        // longer referenced and rebuilds the cards and preview from the new
                        // settings.
                        AppSettings.ApplyTrayPreset(pp);
                        TrayDesignStore.CleanupUnused(); // dọn các ảnh không còn dùng sau khi áp mẫu
                        SetDesignNote(L("✔ Đã áp mẫu \"" , "✔ Applied preset \"") + PresetShortName(pp) + "\".");
                        // Áp mẫu luôn hiện khay: bật công tắc tổng mà không kích lưu lại.
                        var prev = _init; _init = true; ChkTrayMaster.IsChecked = true; _init = prev;
                        BuildTrayIconCards(); RenderTrayPreview();
                    };
                    PanelPresets.Children.Add(btn);
                }
            }
            catch (Exception ex) { Diag.Silent("TraySettingsPanel.BuildPresets", ex); }
        }

        private void BtnTrayExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The suggested file name ends with the current time in year, month, day,
                // underscore, hour and minute order via the invariant culture, so it looks the
                // same in both languages.
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = L("Xuất thiết kế khay hệ thống", "Export tray design"),
                    Filter = L("Thiết kế khay EVVOVO", "EVVOVO tray design") + " (*.qa98tray)|*.qa98tray",
                    FileName = "EVVOVO_KhayHeThong_" + DateTime.Now.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture) + ".qa98tray",
                    AddExtension = true, DefaultExt = ".qa98tray"
                };
                if (dlg.ShowDialog(Host) != true) return;
                // Export reports success as a bool. On failure its error text is shown in the
                // design note after a warning sign.
                SetDesignNote(TrayDesignStore.Export(dlg.FileName, out var err)
                    ? L("✔ Đã xuất: ", "✔ Exported: ") + Path.GetFileName(dlg.FileName)
                    : L("⚠ Không xuất được: ", "⚠ Export failed: ") + err);
            }
            catch (Exception ex) { Diag.Silent("TraySettingsPanel.Export", ex); }
        }

        private void BtnTrayImport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = L("Nhập thiết kế khay hệ thống", "Import tray design"),
                    Filter = L("Thiết kế khay EVVOVO", "EVVOVO tray design") + " (*.qa98tray)|*.qa98tray", CheckFileExists = true
                };
                if (dlg.ShowDialog(Host) != true) return;
                // On failure nothing is reloaded, and only the error text is shown.
                if (TrayDesignStore.Import(dlg.FileName, out var err))
                {
                    // Nhập xong thì bảo đảm khay hiện biểu tượng.
                    AppSettings.EnsureStartupTrayIcons(true);
                    SetDesignNote(L("✔ Đã nhập: ", "✔ Imported: ") + Path.GetFileName(dlg.FileName));
                    // Globals, cards and preview are all reloaded, so every control reflects the
                    // imported values instead of the ones shown before the import.
                    LoadTrayGlobals(); BuildTrayIconCards(); RenderTrayPreview();
                }
                else SetDesignNote(L("⚠ Không nhập được: ", "⚠ Import failed: ") + err);
            }
            catch (Exception ex) { Diag.Silent("TraySettingsPanel.Import", ex); }
        }

        // ==================== ĐỒNG BỘ TỪ CÀI ĐẶT ====================

        /// <summary>AppSettings đổi → gom lại, đồng bộ controls của khay một lần trên dispatcher.</summary>
        private void OnAppSettingsChanged()
        {
            // A sync is already pending and will read the latest settings when it runs, so later
            // notifications are dropped.
            if (_syncQueued) return;
            _syncQueued = true;
            Post(() =>
            {
                // The flag is cleared before the sync runs, so a change raised during the sync
                // queues one more pass.
                _syncQueued = false;
                SyncTrayFromSettings();
            });
        }

        private void SyncTrayFromSettings()
        {
            // Returns when not loaded or not yet built. Loaded sets _dirty and rebuilds from
            // current settings, so nothing is lost.
            if (!IsLoaded || !_built) return;
            // Everything below changes controls by code, so _init blocks the save handlers. The
            // previous value is restored instead of cleared.
            var prev = _init;
            _init = true;
            try
            {
                // Each switch is assigned only when it differs, so unchanged switches raise no
                // Checked or Unchecked events.
                if ((ChkTrayMaster.IsChecked == true) != AppSettings.TrayEnabled)
                    ChkTrayMaster.IsChecked = AppSettings.TrayEnabled;
                if ((ChkMinTray.IsChecked == true) != AppSettings.MinimizeToTray)
                    ChkMinTray.IsChecked = AppSettings.MinimizeToTray;
                if ((ChkNetWidget.IsChecked == true) != AppSettings.NetWidgetEnabled)
                    ChkNetWidget.IsChecked = AppSettings.NetWidgetEnabled;
                // Rebuilds the item list if the taskbar order changed, otherwise only resyncs the
                // switches.
                RefreshQuickToggles();
                // Refilling recreates the ComboBox items, so it only happens when one of the
                // compared combos or switches no longer matches the stored value.
                if (GlobalsDiffer()) LoadTrayGlobals();
                // Thẻ nào khác cài đặt đã lưu thì dựng lại cả bộ thẻ; không thì chỉ cập nhật bố cục.
                bool cardsDiffer = false;
                // Compares each card's current controls, read through ReadCard, with the stored
                // slot. The first mismatch stops the loop.
                for (int k = 0; k < _cards.Length && !cardsDiffer; k++)
                    if (_cards[k] != null && !SameCard(ReadCard(k), AppSettings.GetTrayIcon(k))) cardsDiffer = true;
                // One differing card rebuilds all six. When all match, only visibility, opacity
                // and tooltips are refreshed.
                if (cardsDiffer)
                    BuildTrayIconCards();
                else
                    for (int k = 0; k < _cards.Length; k++)
                        if (_cards[k] != null) UpdateCardLayout(k, AppSettings.GetTrayIcon(k));
            }
            catch (Exception ex) { Diag.Silent("TraySettingsPanel.SyncTray", ex); }
            finally { _init = prev; }
            // The preview is redrawn after every sync, even when the try block threw.
            RenderTrayPreview();
        }

        private bool GlobalsDiffer()
        {
            // A combo with no readable tag counts as different, so it gets refilled.
            if (!TryTag<bool>(CboTraySpeed, out var bpp) || bpp != AppSettings.TraySpeedBits) return true;
            if (!TryTag<int>(CboTrayRefresh, out var rf) || rf != AppSettings.TrayRefreshMs) return true;
            // The master and close-button switches are left out here because SyncTrayFromSettings
            // updates them individually.
            if ((ChkTrayUnits.IsChecked == true) != AppSettings.TrayShowUnits
                || (ChkTrayAutoPin.IsChecked == true) != AppSettings.TrayAutoPin
                || (ChkTraySingle.IsChecked == true) != AppSettings.TraySingleClick
                || (ChkTrayDockLeft.IsChecked == true) != AppSettings.TrayDockLeft
                || (ChkTrayTooltip.IsChecked == true) != AppSettings.TrayTooltipAll) return true;
            // Builds the color key the same way as LoadTrayGlobals, such as "T" or "F:Orange", and
            // compares it as a string with the combo's tag.
            var colorKey = AppSettings.TrayColorMode == TrayColorMode.Threshold ? "T" : "F:" + AppSettings.TrayFixedColor;
            if (!TryTag<string>(CboTrayColor, out var ck) || ck != colorKey) return true;
            return !TryTag<TrayTextSize>(CboTraySize, out var size) || size != AppSettings.TrayTextSize
                || !TryTag<TrayBatteryStyle>(CboTrayBattery, out var bat) || bat != AppSettings.TrayBatteryStyle
                || !TryTag<TrayFont>(CboTrayFont, out var font) || font != AppSettings.TrayFont;
        }

        private static bool SameCard(TrayIconSlot a, TrayIconSlot b)
        {
            // A null slot on either side is treated as different, which forces a rebuild in
            // SyncTrayFromSettings.
            if (a == null || b == null) return false;
            if (a.Enabled != b.Enabled || a.Kind != b.Kind || a.Metric1 != b.Metric1) return false;
            // The second metric matters only for styles that show one, and only the first slot's
            // style decides this.
            if (a.HasMetric2 && a.Metric2 != b.Metric2) return false;
            // Background is compared only for the text styles, the only ones that show it. For
            // example, two Graph slots differing only in Background count as the same.
            if (a.Kind == TrayIconKind.Text1 || a.Kind == TrayIconKind.Text2)
            {
                if (a.Background != b.Background) return false;
            }
            // A null image path equals an empty one, and other paths are compared exactly,
            // including case.
            return string.Equals(a.CustomImage ?? "", b.CustomImage ?? "", StringComparison.Ordinal);
        }

        // ==================== XEM TRƯỚC ====================

        private void RenderTrayPreview()
        {
            try
            {
                // Both strips are rebuilt from scratch: one on a dark mock taskbar, one on a light
                // one.
                PreviewDark.Children.Clear();
                PreviewLight.Children.Clear();
                // With the master switch off, both strips stay empty, but the per-card thumbnails
                // below are still refreshed.
                var on = AppSettings.TrayEnabled;
                // Hai ô đặc biệt (lịch âm + tốc độ mạng 2 dòng): hiện ở ĐẦU thanh xem trước khi bật.
                if (on && AppSettings.IsTrayItemShown(TrayMetric.LunarDate))
                { PreviewDark.Children.Add(LunarPreview(false)); PreviewLight.Children.Add(LunarPreview(true)); }
                if (on && AppSettings.IsTrayItemShown(TrayMetric.NetTotal))
                { PreviewDark.Children.Add(NetPreview(false)); PreviewLight.Children.Add(NetPreview(true)); }
                // Slots are added in index order after the special tiles. Each enabled slot is
                // drawn three times: card thumbnail, dark strip and light strip.
                for (int i = 0; i < _cards.Length; i++)
                {
                    var s = AppSettings.GetTrayIcon(i);
                    if (_cards[i] != null)
                    {
                        using var prev = RenderSlot(s, false);
                        _cards[i].Preview.Source = ToSource(prev);
                        // Disabled slots get a dimmed thumbnail at 0.45 opacity.
                        _cards[i].Preview.Opacity = s.Enabled ? 1.0 : 0.45;
                    }
                    if (!on || !s.Enabled) continue;
                    using (var dark = RenderSlot(s, false))
                        PreviewDark.Children.Add(PreviewImage(dark));
                    using (var light = RenderSlot(s, true))
                        PreviewLight.Children.Add(PreviewImage(light));
                }
            }
            catch (Exception ex) { Diag.Silent("TraySettingsPanel.TrayPreview", ex); }
        }

        /// <summary>Ô tốc độ mạng 2 dòng cho thanh xem trước — cùng quy tắc Mbps/MB/s với khay hệ thống.</summary>
        private static FrameworkElement NetPreview(bool light)
        {
            // Sample speeds match Sample(): 5.4 up and 96 down in megabits, or 0.7 and 12 in
            // megabytes.
            var bits = AppSettings.TraySpeedBits;
            // Near-black text on the light strip, near-white on the dark strip.
            var fg = new SolidColorBrush(light ? Color.FromRgb(27, 27, 27) : Color.FromRgb(242, 242, 242));
            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            // Decimals use LanguageManager.Culture, so the separator follows the selected
            // language, for example "5,4" or "5.4".
            var c = LanguageManager.Culture;
            panel.Children.Add(new TextBlock { Text = "↑ " + (bits ? (5.4).ToString("0.0", c) + " Mb/s" : (0.7).ToString("0.0", c) + " MB/s"), FontSize = 10, Foreground = fg, HorizontalAlignment = HorizontalAlignment.Right });
            panel.Children.Add(new TextBlock { Text = "↓ " + (bits ? "96 Mb/s" : "12 MB/s"), FontSize = 10, Foreground = fg, HorizontalAlignment = HorizontalAlignment.Right });
            return panel;
        }

        /// <summary>Ô ngày âm cho thanh xem trước; đánh dấu ngày mùng 1 / rằm hoặc ngày lễ. Bấm để mở lịch.</summary>
        private FrameworkElement LunarPreview(bool light)
        {
            var lunar = VietLunarCalendar.ToLunar(DateTime.Today);
            // A day is highlighted when it is the first or fifteenth lunar day or when Holidays
            // returns any entry for today.
            var marked = VietLunarCalendar.IsNewOrFullMoonDay(lunar) || VietLunarCalendar.Holidays(DateTime.Today, lunar).Count > 0;
            var tile = new TrayMetricBadge(L("Âm lịch", "Lunar"), "30/12")
            {
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), Cursor = System.Windows.Input.Cursors.Hand
            };
            var (lunarTop, lunarBottom) = VietLunarCalendar.TrayLines(lunar, AppSettings.TrayLunarFormat, LanguageManager.IsEnglish);
            // SetLines replaces the badge text with the real lunar lines. Highlight 1 marks the
            // day, -1 leaves it plain, and the size follows the network widget size setting.
            tile.SetLines(lunarTop, lunarBottom, marked ? 1 : -1, light, AppSettings.NetWidgetSize);
            tile.ToolTip = VietLunarCalendar.Describe(DateTime.Today, LanguageManager.IsEnglish);
            // Clicking the tile opens the lunar calendar window, owned by this panel's window.
            tile.MouseLeftButtonUp += (_, _) => LunarCalendarWindow.ShowFor(Host);
            return tile;
        }

        /// <summary>Vẽ ô mẫu bằng cùng trình dựng với biểu tượng khay thật.</summary>
        private static Drawing.Bitmap RenderSlot(TrayIconSlot s, bool light)
        {
            // The Battery style is always drawn at a fixed level of 76 through the battery
            // renderer. Every other style goes through TrayIconRenderer.Face.
            if (s.Kind == TrayIconKind.Battery)
                return TrayIconRenderer.DrawBattery(76, true, light,
                    TrayIconRenderer.BatteryLevelColor(76, true, WindowsBatteryLevels.Defaults));
            var v1 = Sample(s.Metric1);
            // The second value is built only for styles that show one, and Graph also receives
            // SampleHist.
            var v2 = s.HasMetric2 ? Sample(s.Metric2) : null;
            return TrayIconRenderer.Face(s, v1, v2, s.Kind == TrayIconKind.Graph ? SampleHist : null, light).Draw();
        }

        private static TrayMetricValue Sample(TrayMetric m)
        {
            // Sample values are fixed, but read the current unit and speed settings, so toggling
            // either changes the preview.
            var units = AppSettings.TrayShowUnits;
            var bits = AppSettings.TraySpeedBits;
            string Unit(string x) => units ? x : "";
            // Level selects the threshold colour: 0 normal, 1 warning, 2 critical, -1 for metrics
            // without thresholds. Frac is the 0 to 1 fill used by the bar and gauge styles.
            TrayMetricValue Make(string shortText, int level, double raw, float frac, string prefix = "") => new() { Short = shortText, Level = level, Raw = raw, Frac = frac, Metric = m, Prefix = prefix };
            // Levels follow the thresholds in the color tooltip: CPU 72 °C is at or above 70, so
            // level 1; GPU 88 °C is at or above 87, so level 2; battery 26 % is below 30, so level
            // 1.
            return m switch
            {
                TrayMetric.CpuLoad => Make("37" + Unit("%"), 0, 37, .37f, ""),
                TrayMetric.CpuTemp => Make("72" + Unit("°"), 1, 72, .60f, ""),
                TrayMetric.CpuClock => Make("3.4" + Unit("G"), -1, 3.4, .68f, ""),
                TrayMetric.CpuPower => Make("28" + Unit("W"), 0, 28, .50f, ""),
                TrayMetric.GpuLoad => Make("21" + Unit("%"), 0, 21, .21f, ""),
                TrayMetric.NpuLoad => Make("12" + Unit("%"), 0, 12, .12f, ""),
                TrayMetric.GpuTemp => Make("88" + Unit("°"), 2, 88, .83f, ""),
                TrayMetric.DiskTemp => Make("41" + Unit("°"), 0, 41, .16f, ""),
                TrayMetric.RamUsage => Make("64" + Unit("%"), 0, 64, .64f, ""),
                TrayMetric.RamUsedGb => Make("9.8" + Unit("G"), 0, 9.8, .61f, ""),
                TrayMetric.RamFree => Make("5.8" + Unit("G"), 0, 5.8, .36f, ""),
                TrayMetric.NetDown => Make(bits ? "96" : "12", -1, bits ? 96 : 12, .88f, TrayMetricReader.Arrow("↓")),
                TrayMetric.NetUp => Make(bits ? "5.4" : "0.7", -1, bits ? 5.4 : 0.7, .30f, TrayMetricReader.Arrow("↑")),
                TrayMetric.NetTotal => Make(bits ? "101" : "13", -1, bits ? 101 : 13, .90f, TrayMetricReader.Arrow("⇅")),
                TrayMetric.DiskRead => Make("12", -1, 12, .50f, TrayMetricReader.Arrow("R")),
                TrayMetric.DiskWrite => Make("3.4", -1, 3.4, .20f, TrayMetricReader.Arrow("W")),
                TrayMetric.BatteryPercent => Make("26" + Unit("%"), 1, 26, .26f, ""),
                TrayMetric.BatteryPower => Make("14" + Unit("W"), 0, 14, .50f, ""),
                TrayMetric.BatteryTime => Make("2:35", 0, 155, .50f, ""),
                TrayMetric.FanRpm => Make("2.4" + Unit("k"), -1, 2400, .60f, ""),
                TrayMetric.Clock => Make(DateTime.Now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture), -1, double.NaN, -1, ""),
                _ => Make("--", -1, double.NaN, -1, ""),
            };
        }

        // ==================== DÙNG CHUNG ====================

        private static System.Windows.Media.Imaging.BitmapImage ToSource(Drawing.Bitmap bmp)
        {
            var src = new System.Windows.Media.Imaging.BitmapImage();
            // The bitmap is encoded as PNG to keep its transparency. OnLoad decodes it inside
            // EndInit, so the stream can be disposed right after.
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;
                src.BeginInit();
                src.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                src.StreamSource = ms;
                src.EndInit();
            }
            // Freezing makes the image immutable, so WPF never needs to write to it later and it
            // can be shared.
            src.Freeze();
            return src;
        }

        private static System.Windows.Controls.Image PreviewImage(Drawing.Bitmap bmp)
        {
            // Doubles the bitmap's pixel size, and nearest-neighbour scaling keeps each pixel as a
            // crisp 2×2 block.
            var img = new System.Windows.Controls.Image
            {
                Source = ToSource(bmp), Width = bmp.Width * 2, Height = bmp.Height * 2, // phóng to để dễ thấy
                Margin = new Thickness(0, 0, 8, 0), Stretch = Stretch.Uniform,
                SnapsToDevicePixels = true, VerticalAlignment = VerticalAlignment.Center
            };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
            return img;
        }

        // ==================== MỤC MUỐN HIỆN (mỗi dòng 1 công tắc) ====================

        /// <summary>Danh sách mục hiện trên thanh tác vụ: mỗi dòng có tay kéo ⋮⋮, biểu tượng, tên + mô tả,
        /// nút "Tùy chỉnh" và công tắc; sắp theo thứ tự trên thanh tác vụ.</summary>
        private void BuildQuickToggles()
        {
            // Clearing _quick with the rows keeps it in step with the rebuilt list.
            // RefreshQuickToggles compares against it.
            _quick.Clear();
            QuickToggles.Children.Clear();
            (TrayMetric m, string key, string vi, string en, string dVi, string dEn)[] items =
            {
                (TrayMetric.BatteryPercent, "bat", "Pin và % pin",
                    "Battery and %",
                    "Biểu tượng pin như Windows 11 kèm số %. Máy bàn không có pin thì tự ẩn.",
                    "Windows 11-style battery with %. Hidden on desktops without a battery."),
                (TrayMetric.DiskTemp, "disk", "Nhiệt độ ổ cứng",
                    "Drive temperature",
                    "Ổ nóng nhất trong máy (°C), đọc từ S.M.A.R.T của ổ.",
                    "Hottest drive in the PC (°C), read from the drive's S.M.A.R.T."),
                (TrayMetric.NetTotal, "net", "Tốc độ mạng ↑ / ↓",
                    "Network speed ↑ / ↓",
                    "2 dòng tải lên / tải xuống ngay trên thanh tác vụ.",
                    "Upload / download on two lines right on the taskbar."),
                (TrayMetric.CpuTemp, "temp", "Nhiệt độ CPU",
                    "CPU temperature",
                    "Độ nóng của chip xử lý (°C).",
                    "Processor temperature (°C)."),
                (TrayMetric.CpuLoad, "cpu", "CPU đang dùng (%)",
                    "CPU usage (%)",
                    "Chip xử lý đang làm việc bao nhiêu phần trăm.",
                    "How busy the processor is."),
                (TrayMetric.RamUsage, "ram", "RAM đang dùng (%)",
                    "RAM usage (%)",
                    "Bộ nhớ RAM đã dùng bao nhiêu phần trăm.",
                    "How much memory is in use."),
                (TrayMetric.GpuTemp, "gpu", "Nhiệt độ card đồ họa",
                    "Graphics card temperature",
                    "Độ nóng của GPU (°C).",
                    "GPU temperature (°C)."),
                (TrayMetric.LunarDate, "moon", "Lịch âm",
                    "Lunar calendar",
                    "Ngày âm lịch Việt Nam (VD 26 hoặc 26/9). Bấm vào ô để xem lịch tháng, Can Chi, tiết khí, ngày lễ.",
                    "Vietnamese lunar date (e.g. 26 or 26/9). Click the cell for the month calendar, stem-branch names, solar terms and holidays."),
                (TrayMetric.Weather, "sun", "Thời tiết và chất lượng không khí",
                    "Weather and air quality",
                    "Nhiệt độ (°C) và chỉ số AQI nơi bạn ở, cùng nguồn với thẻ thời tiết của Lịch âm. Bấm vào ô để xem chi tiết.",
                    "Temperature (°C) and AQI where you are, from the same source as the lunar calendar's weather card. Click the cell for details.")
            };

            // Sắp theo thứ tự TRÊN THANH TÁC VỤ: dòng đầu = NGOÀI CÙNG BÊN PHẢI (sát khay).
            var order = TrayDockLayout.Parse(AppSettings.TrayDock).Select(i => i.Key).ToList();
            // Metrics missing from the layout sort to 999, after all listed ones. OrderBy is
            // stable, so they keep their table order: for example, layout NetTotal, BatteryPercent
            // puts network first, battery second, then the rest as listed.
            items = items.OrderBy(x =>
            {
                int idx = order.IndexOf(x.m.ToString());
                return idx >= 0 ? idx : 999;
            }).ToArray();

            // The hint is a TextBlock, not a DockPanel, so drop handling leaves it out when
            // counting rows.
            var hint = new System.Windows.Controls.TextBlock
            {
                FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4),
                Text = L("Thứ tự trên thanh tác vụ: hàng TRÊN CÙNG nằm ngoài cùng BÊN PHẢI (sát nút ^). Giữ ⋮⋮ rồi kéo lên / xuống để đổi chỗ.",
                         "Taskbar order: the TOP row sits at the far RIGHT (next to ^). Hold ⋮⋮ and drag up / down to reorder.")
            };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            QuickToggles.Children.Add(hint);

            // TryFindResource returns null when a style is missing, in which case the default look
            // is used instead of throwing.
            var checkStyle = TryFindResource("Switch") as Style;
            var iconSlot = TryFindResource("RowIcon") as Style;
            for (int qi = 0; qi < items.Length; qi++)
            {
                var (m, key, vi, en, dVi, dEn) = items[qi];
                var chk = new System.Windows.Controls.CheckBox { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsChecked = AppSettings.IsTrayItemShown(m) };
                AutomationProperties.SetName(chk, L(vi, en));
                if (checkStyle != null) chk.Style = checkStyle;
                // Bắt sự kiện CLICK (thao tác của người dùng) thay vì Checked (chạy cả lúc tải).
                chk.Click += (_, _) =>
                {
                    var want = chk.IsChecked == true;
                    // SetTrayItemShown returns false when the item is refused. Then the switch is
                    // reset and the user is told to free a slot.
                    if (!AppSettings.SetTrayItemShown(m, want))
                    {
                        chk.IsChecked = false; // đã đủ 6 biểu tượng
                        AppDialog.Show(Host, L("Đã dùng đủ 6 biểu tượng trên khay. Hãy tắt bớt 1 mục rồi bật lại mục này.", "All 6 tray icons are in use. Turn one item off, then turn this one on."),
                            AppTelemetryService.DefaultAppName, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                };
                // Biểu tượng của mục.
                var iconImage = new System.Windows.Controls.Image { Width = 20, Height = 20, Source = Icons.Get(key) };
                var iconCell = new System.Windows.Controls.Border { Style = iconSlot, Child = iconImage };
                var titleTxt = new System.Windows.Controls.TextBlock { FontSize = 13.8, FontWeight = FontWeights.SemiBold, Text = L(vi, en) };
                titleTxt.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                var descTxt = new System.Windows.Controls.TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Text = L(dVi, dEn), Margin = new Thickness(0, 1.5, 0, 0) };
                descTxt.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                // Copies used by both popup triggers, so each row opens its own metric with its
                // own title.
                var popIconKey = key;
                var popTitle = L(vi, en);
                // Nút "Tùy chỉnh" mở popup cỡ / kiểu hiển thị / vị trí của mục.
                var customLabel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                customLabel.Children.Add(new System.Windows.Controls.Image { Width = 14, Height = 14, Margin = new Thickness(0, 0, 6, 0), Source = Icons.Get("gear"), VerticalAlignment = VerticalAlignment.Center });
                customLabel.Children.Add(new System.Windows.Controls.TextBlock { Text = L("Tùy chỉnh", "Customize"), VerticalAlignment = VerticalAlignment.Center });
                var customBtn = new System.Windows.Controls.Button { Content = customLabel, Padding = new Thickness(11, 5, 11, 5), Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = L("Kích cỡ, kiểu hiển thị, vị trí...", "Size, style, position...") };
                customBtn.Click += (_, _) => TrayItemPopup.Open(Host, m, popIconKey, popTitle);
                AutomationProperties.SetName(customBtn, L("Tùy chỉnh: " + popTitle, "Customize: " + popTitle));
                // Mục dock (trừ Lịch âm) không có popup tùy chỉnh.
                bool singleMetric = AppSettings.IsDockMetric(m) && m != TrayMetric.LunarDate;
                // When there is no popup, the "Customize" button is collapsed and the text panel
                // below gets no click handler and keeps the arrow cursor.
                if (singleMetric) customBtn.Visibility = Visibility.Collapsed;
                var handle = new TextBlock
                {
                    Text = "⋮⋮",                                                               //drag vertical bar
                    FontSize = 16, FontWeight = FontWeights.Bold, Width = 22,
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center,
                    Cursor = System.Windows.Input.Cursors.SizeNS, Background = System.Windows.Media.Brushes.Transparent,
                    ToolTip = L("Giữ chuột và kéo lên / xuống để đổi thứ tự trên thanh tác vụ", "Hold and drag up / down to reorder on the taskbar")
                };
                handle.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

                // The row accepts drops, and its Tag holds the metric so the drop handler can find
                // each row's position.
                var row = new DockPanel
                {
                    Margin = new Thickness(0, 4, 0, 4), Background = System.Windows.Media.Brushes.Transparent,
                    AllowDrop = true, Tag = m
                };
                // Docked items are laid out in insertion order: switch and button at the right,
                // handle and icon at the left. The text panel added last fills the remaining
                // middle.
                DockPanel.SetDock(chk, Dock.Right);
                DockPanel.SetDock(customBtn, Dock.Right);
                DockPanel.SetDock(handle, Dock.Left);
                DockPanel.SetDock(iconCell, Dock.Left);
                row.Children.Add(chk);
                row.Children.Add(customBtn);
                row.Children.Add(handle);
                row.Children.Add(iconCell);
                var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { titleTxt, descTxt }, Cursor = singleMetric ? (System.Windows.Input.Cursors.Arrow) : System.Windows.Input.Cursors.Hand, Background = System.Windows.Media.Brushes.Transparent, Margin = new Thickness(0, 4, 0, 4) };
                if (!singleMetric)
                    textPanel.MouseLeftButtonUp += (_, _) => TrayItemPopup.Open(Host, m, popIconKey, popTitle);
                row.Children.Add(textPanel);

                // KÉO ĐỔI THỨ TỰ biểu tượng trên khay bằng ⋮⋮; dòng được nhận biết qua row.Tag (metric).
                handle.MouseMove += (_, ev) =>
                {
                    // A drag starts only while the left button is held during a mouse move over
                    // the handle.
                    if (ev.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
                    row.Opacity = .5;
                    // DoDragDrop blocks until the drop or cancel. The finally block restores full
                    // opacity however the drag ends. The payload is the metric name under a
                    // private format.
                    try { DragDrop.DoDragDrop(row, new DataObject("QA98TrayRow", m.ToString()), DragDropEffects.Move); }
                    finally { row.Opacity = 1; }
                };
                row.DragOver += (_, ev) =>
                {
                    // Only this list's row format is accepted. The pointer's half of the row
                    // chooses whether the line is drawn above or below.
                    ev.Effects = ev.Data.GetDataPresent("QA98TrayRow") ? DragDropEffects.Move : DragDropEffects.None;
                    bool lower = ev.GetPosition(row).Y > row.ActualHeight / 2;
                    ShowDropMarker(row, lower);
                    ev.Handled = true;
                };
                // DragLeave also fires when the pointer moves onto a child of the same row. The
                // next DragOver draws the line again.
                row.DragLeave += (_, _) => ClearDropMarker();
                row.Drop += (_, ev) =>
                {
                    ClearDropMarker();
                    // A drop without the private format, or with a name that is not a metric, is
                    // ignored.
                    if (ev.Data.GetData("QA98TrayRow") is not string dragName) return;
                    TrayMetric dragged;
                    if (!Enum.TryParse<TrayMetric>(dragName, out dragged)) return;
                    var rows = QuickToggles.Children.OfType<DockPanel>().ToList();
                    int from = rows.FindIndex(r =>
                    {
                        if (r.Tag is TrayMetric tm) return tm == dragged;
                        return false;
                    });
                    // The target index counts rows only. Dropping on the lower half means after
                    // that row. For example, with A, B, C, D, dragging A (0) onto C's lower half
                    // gives 3.
                    int to = rows.IndexOf(row) + (ev.GetPosition(row).Y > row.ActualHeight / 2 ? 1 : 0);
                    if (from < 0) return;
                    // The dragged row's removal shifts the later rows up by one. In the example 3
                    // becomes 2, so the order becomes B, C, A, D. Dropping onto its own row's
                    // upper half leaves to equal to from, which does nothing.
                    if (to > from) to--;
                    if (to == from) return;
                    // The move is stored first, and then the list is rebuilt from the new dock
                    // layout.
                    AppSettings.MoveTrayItem(dragged, to);
                    BuildQuickToggles();
                    ev.Handled = true;
                };
                QuickToggles.Children.Add(row);
                _quick.Add((m, chk));
            }
        }


        /// <summary>Vẽ vạch chỉ vị trí thả (trên/dưới dòng đang rê) bằng adorner.</summary>
        private void ShowDropMarker(DockPanel row, bool lower)
        {
            // DragOver fires repeatedly. Returning when the row and half are unchanged avoids
            // removing and re-adding the same adorner.
            if (ReferenceEquals(_dropRow, row) && _dropLower == lower && _dropAdorner != null) return;
            ClearDropMarker();
            // An element outside any adorner layer gets no marker, and the state stays cleared.
            var layer = AdornerLayer.GetAdornerLayer(row);
            if (layer == null) return;
            _dropRow = row;
            _dropLower = lower;
            // Falls back to a fixed blue when the theme has no accent brush.
            var brush = TryFindResource("AccentBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.DodgerBlue;
            layer.Add(_dropAdorner = new DropLineAdorner(row, lower, brush));
        }

        /// <summary>Adorner vẽ 1 vạch ngang ở mép trên HOẶC dưới của phần tử.</summary>
        private sealed class DropLineAdorner : System.Windows.Documents.Adorner
        {
            private readonly bool _lower;
            private readonly System.Windows.Media.Brush _brush;
            /// <summary>
            /// Hit testing is off so the line never takes drag events away from the row beneath it.
            /// </summary>
            public DropLineAdorner(System.Windows.UIElement el, bool lower, System.Windows.Media.Brush brush)
                : base(el) { _lower = lower; _brush = brush; IsHitTestVisible = false; }
            protected override void OnRender(System.Windows.Media.DrawingContext dc)
            {
                var r = new System.Windows.Rect(AdornedElement.RenderSize);
                // The 3 px pen is centred on y, so an inset of 1.5 keeps the whole line inside the
                // row: for a 40 px row it is drawn at 1.5 or 38.5.
                double y = _lower ? r.Bottom - 1.5 : r.Top + 1.5;
                dc.DrawLine(new System.Windows.Media.Pen(_brush, 3), new System.Windows.Point(r.Left, y), new System.Windows.Point(r.Right, y));
            }
        }

        /// <summary>Các control của một thẻ biểu tượng.</summary>
        private sealed class IconCard
        {
            public CheckBox Chk = null!;
            public System.Windows.Controls.ComboBox Kind = null!;
            public System.Windows.Controls.ComboBox M1 = null!;
            public System.Windows.Controls.ComboBox M2 = null!;
            public System.Windows.Controls.ComboBox Bg = null!;
            public System.Windows.Controls.Button Pick = null!;
            /// <summary>
            /// The style stored by the last successful save, which KindChanged restores when the
            /// image picker is cancelled.
            /// </summary>
            public TrayIconKind LastKind;
            public System.Windows.Controls.Image Preview = null!;
            public FrameworkElement Row = null!;
            public TextBlock Num = null!;
        }

        /// <summary>Xóa vạch (gọi khi rời dòng / thả / rời cây).</summary>
        private void ClearDropMarker()
        {
            // The adorner layer is looked up again from the row, and the null-conditional skips
            // removal when the row has already left its layer.
            if (_dropRow != null && _dropAdorner != null)
                AdornerLayer.GetAdornerLayer(_dropRow)?.Remove(_dropAdorner);
            // Both fields are reset even when nothing was removed, so the next ShowDropMarker
            // always starts clean.
            _dropAdorner = null; _dropRow = null;
        }

        /// <summary>Đồng bộ công tắc các mục từ AppSettings; thứ tự đã đổi thì dựng lại cả danh sách.</summary>
        private void RefreshQuickToggles()
        {
            var layout = TrayDockLayout.Parse(AppSettings.TrayDock);
            // Only layout entries that have a row here are kept, so metrics listed in the dock
            // layout but not shown in this list do not force a rebuild.
            var desiredKeys = layout.Select(i => i.Key).Where(k => _quick.Any(q => q.m.ToString() == k)).ToList();
            var currentKeys = _quick.Select(q => q.m.ToString()).ToList();
            // Any difference in order rebuilds the whole list, which also reads every switch
            // state, so nothing further is needed.
            if (!desiredKeys.SequenceEqual(currentKeys)) { BuildQuickToggles(); return; }
            foreach (var (m, chk) in _quick)
            {
                bool want = AppSettings.IsTrayItemShown(m);
                // Switches are assigned only when they differ. Setting IsChecked from code does
                // not raise Click, so this never calls SetTrayItemShown.
                if (chk.IsChecked == true != want) chk.IsChecked = want;
            }
        }

        private void BtnTrayFactory_Click(object sender, RoutedEventArgs e)
        {
            // Only an explicit Yes continues. Any other answer leaves the settings untouched.
            if (AppDialog.Show(Host, L("Khôi phục cài đặt mặc định của khay hệ thống?\n\nSẽ bật Pin và % pin + Tốc độ mạng ↑/↓ + Lịch âm (phải → trái); tắt các mục khác.", "Restore tray factory settings?\n\nBattery % + Network speed ↑/↓ + Lunar calendar (right → left) will be enabled; other items will be turned off."), AppTelemetryService.DefaultAppName, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // No control is refreshed here. The page updates through OnAppSettingsChanged if the
            // reset raises AppSettings.Changed.
            AppSettings.ResetTrayToFactory();
        }
}
