/*
 * Shows a settings row that lets the user stop the screen from changing its own brightness. The
 * row is a three-column grid with an icon, a column of title, description and status text, and a
 * toggle. On load, ReloadAsync reads the current state on a worker thread. A click runs
 * ToggleAsync, which checks for admin rights and calls ScreenDimmingService on a background
 * thread. It then shows the outcome in a message line and re-reads the real state so the switch
 * matches what actually changed. The _busy flag and disabling the switch keep one change running
 * at a time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using SysInfoWpf.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>
/// Công tắc ON/OFF: TẮT màn hình tự sáng/tối đi (thao tác thật nằm ở ScreenDimmingService).
/// </summary>
public sealed class ScreenDimSwitch : Grid
{
    /// <summary>
    /// Picks English or Vietnamese at call time, so text set in the constructor keeps the language
    /// that was active when the control was built.
    /// </summary>
    static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;
    private readonly ToggleButton _sw;
    private readonly TextBlock _status, _msg;
    /// <summary>
    /// Set for the length of a ToggleAsync run; a click that arrives while it is set is undone
    /// instead of starting a second change.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Builds the small secondary text used by the description, status and message lines; the
    /// foreground is a resource reference, so it follows theme brush changes.
    /// </summary>
    static TextBlock Muted(double top)
    {
        var t = new TextBlock
        {
            FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, top, 0, 0),
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        return t;
    }

    public ScreenDimSwitch()
    {
        _sw = new ToggleButton { VerticalAlignment = VerticalAlignment.Center };
        _status = Muted(6);
        _msg = Muted(6);

        // Column 0 holds the icon, column 1 the text, which takes the remaining width, and column
        // 2 the switch.
        ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        // Ô icon
        var icoBox = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top,
            Child = new Image { Source = Icons.Get("disp"), Width = 22, Height = 22, Stretch = System.Windows.Media.Stretch.Uniform },
        };
        icoBox.SetResourceReference(Border.BackgroundProperty, "Surface2Brush");
        icoBox.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        Children.Add(icoBox);

        var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
        txt.Children.Add(new TextBlock { Text = L("Tắt tự đổi độ sáng màn hình", "Disable Automatic Screen Brightness"), FontSize = 14, FontWeight = FontWeights.SemiBold });
        var desc = Muted(2);
        desc.Text = L("Bật = màn hình không tự sáng / tối nữa (theo ánh sáng phòng, theo nền sáng / tối, Intel DPST, AMD Vari-Bright, khi Tiết kiệm pin). Cần quyền Admin; DPST / Vari-Bright cần khởi động lại máy.", "On = the screen stops brightening / dimming on its own (room light, light / dark content, Intel DPST, AMD Vari-Bright, Energy Saver). Needs Admin; DPST / Vari-Bright need a restart.");
        txt.Children.Add(desc);
        txt.Children.Add(_status);
        txt.Children.Add(_msg);
        // The message line stays hidden until Show is first called.
        _msg.Visibility = Visibility.Collapsed;
        SetColumn(txt, 1);
        Children.Add(txt);

        // Công tắc — Style Switch toàn app.
        _sw.SetResourceReference(FrameworkElement.StyleProperty, "Switch");
        AutomationProperties.SetName(_sw, L("Tắt tự đổi độ sáng màn hình", "Disable Automatic Screen Brightness"));

        _sw.Click += async (_, __) => await ToggleAsync();
        SetColumn(_sw, 2);
        Children.Add(_sw);

        // The state is read on every Loaded, so the switch is refreshed each time the control is
        // attached to the tree again.
        Loaded += async (_, __) => await ReloadAsync();
    }

    /// <summary>Đọc trạng thái thật và cập nhật ON/OFF hiển thị.</summary>
    public async Task ReloadAsync()
    {
        // Status and RestartPending are both read on a thread-pool thread; the await resumes on
        // the UI thread before the controls are touched.
        var st = await Task.Run(() => (ScreenDimmingService.Status(), ScreenDimmingService.RestartPending));
        var rows = st.Item1;
        var restart = st.Item2;
        // Only supported rows count, both for the status text and for the switch state.
        var on = rows.Where(r => r.supported).ToList();
        _status.Text = string.Join("\n", on.Select(r => r.off ? L("✓ " + r.label + ": đã tắt", "✓ " + r.labelEn + ": off") : L("• " + r.label + ": đang bật", "• " + r.labelEn + ": on")))
                       + (restart ? "\n" + L("⟳ Chờ khởi động lại máy để Intel DPST / AMD Vari-Bright có hiệu lực.", "⟳ Restart the PC for Intel DPST / AMD Vari-Bright to take effect.") : "");
        // ON only when every supported item is off: for example, two supported rows with one still
        // on give OFF. With no supported rows, All returns true, so the switch shows ON.
        _sw.IsChecked = on.All(r => r.off);
    }

    private async Task ToggleAsync()
    {
        // By the time Click runs, the ToggleButton has already flipped IsChecked, so the new value
        // is the requested action: checked means disable.
        bool disable = _sw.IsChecked == true;
        // Each early exit flips IsChecked back so the switch never shows a state that was not
        // applied.
        if (_busy) { _sw.IsChecked = !disable; return; }
        if (!ElevationService.RequireAdmin())
        { _sw.IsChecked = !disable; Show("Tính năng này cần quyền Quản trị — bấm nút 'Khởi động lại với quyền Admin' ở banner trên cùng.", false); return; }
        _busy = true; _sw.IsEnabled = false;
        try
        {
            // Runs the service call off the UI thread: checked calls TurnAllOff, unchecked calls
            // TurnOn.
            var res = await Task.Run(() => disable ? ScreenDimmingService.TurnAllOff() : ScreenDimmingService.TurnOn());
            // A null Error counts as success; any error text is appended after the warning prefix.
            bool ok = res.Error == null;
            string msg = !ok
                ? L("⚠ Chưa đổi hết được: " + res.Error, "⚠ Could not change everything: " + res.Error)
                : (disable ? L("✓ Đã tắt tự đổi độ sáng màn hình.", "✓ Automatic screen brightness disabled.") : L("✓ Đã bật lại tự đổi độ sáng màn hình.", "✓ Automatic screen brightness re-enabled."));
            if (ok && res.RestartRecommended) msg += "\n" + L("Khởi động lại máy để có hiệu lực hết.", "Restart the PC for all changes to take effect.");
            // The hint about panel-level dimming is added only after a successful disable.
            if (ok && disable) msg += "\n" + L("Nếu vẫn còn sáng tối: đó là CABC trong tấm nền, chỉ tắt được trong BIOS hoặc phần mềm hãng (nếu có).", "If it still dims: that is CABC inside the panel, only switchable in BIOS or the vendor app (if any).");
            Show(msg, ok);
        }
        catch (Exception ex) { Diag.Silent("ScreenDimSwitch", ex); Show(L("⚠ Lỗi: " + ex.Message, "⚠ Error: " + ex.Message), false); }
        finally { _busy = false; _sw.IsEnabled = true; }
        // Runs after finally, also after an exception, so the switch and status lines are rebuilt
        // from the real state rather than the attempted one.
        await ReloadAsync();
    }

    private void Show(string msg, bool ok)
    {
        _msg.Text = msg;
        // The colour follows the result: OkBrush on success, WarnBrush otherwise.
        _msg.SetResourceReference(TextBlock.ForegroundProperty, ok ? "OkBrush" : "WarnBrush");
        _msg.Visibility = Visibility.Visible;
    }
}
