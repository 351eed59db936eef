/*
 * Decides whether a feature may be used from its shop license state, and builds the WPF elements
 * that tell the user about that state. EnsureAllowed asks ShopLicenseService for the feature's
 * state and returns true when ShopEvaluator counts it usable. Otherwise it shows either an alert
 * or a confirm dialog, and accepting the confirm leads to RecheckWithFeedback. RecheckWithFeedback
 * either attempts activation at once or opens the account window. BuildLockBanner returns an
 * inline banner for locked pages, and HookActivatedToast subscribes once to the service's
 * Activated event so that each activation posts ShowActivatedToast to the UI dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using SysInfoWpf.Views;

namespace SysInfoWpf.Services.Licensing;

public static class ShopLicenseUi
{
    /// <summary>
    /// Same character as the banner icon in BuildLockBanner, which uses the literal rather than
    /// this constant, so editing one leaves the other unchanged.
    /// </summary>
    public const string LockGlyph = "\uE72E";

    /// <summary>
    /// Plain static flag with no locking that keeps the Activated handler from being attached more
    /// than once.
    /// </summary>
    private static bool _toastHooked;

    /// <summary>
    /// Returns true only when the state is usable; every other path returns false after informing
    /// the user, including a failed dialog, so callers should run the feature only on true.
    /// </summary>
    public static bool EnsureAllowed(Window? owner, string featureId)
    {
        var svc = ShopLicenseService.Instance;
        FeatureState state;
        // If the state lookup throws, the feature is treated as Locked, so an error locks the
        // feature instead of opening it.
        try { state = svc.StateOf(featureId); }
        catch (Exception ex) { Diag.Silent("ShopUi.State", ex); state = FeatureState.Locked; }
        if (ShopEvaluator.IsUsable(state)) return true;

        // The message and display name are fetched only on the blocked path.
        var msg = svc.MessageFor(featureId);
        var feature = ShopFeatureCatalog.NameOf(featureId);
        // An owner window that is not loaded is dropped, so the dialog opens without an owner.
        if (owner is { IsLoaded: false }) owner = null;
        try
        {
            // Off gets a plain warning with no activation offer, while every other unusable state
            // gets a confirm dialog with a hint chosen by ClockRollback versus the rest.
            if (state == FeatureState.Off)
            {
                ToolsFluentDialog.ShowAlert(owner, "Tính năng tạm ngưng", feature, msg, warn: true);
            }
            else
            {
                var hint = state == FeatureState.ClockRollback
                    ? "Đồng hồ máy bị chỉnh — kết nối Internet để kiểm tra lại"
                    : "Chưa kích hoạt bản quyền — bấm Kích hoạt bản quyền để đăng nhập tài khoản EVVOVO";
                // RecheckWithFeedback is async void, so this method returns false before
                // activation completes, and the caller has to check again later.
                if (ToolsFluentDialog.ShowConfirm(owner, "Cần bản quyền EVVOVO", feature, $"{msg}\n\n{hint}", "Kích hoạt bản quyền"))
                    RecheckWithFeedback(owner, featureId);
            }
        }
        catch (Exception ex)
        {
            Diag.Silent("ShopUi.Dialog", ex);
            // Last-resort message box whose own failure is swallowed, so EnsureAllowed still
            // returns false instead of throwing.
            try { AppDialog.Show(msg, "EVVOVO — Bản quyền", MessageBoxButton.OK, MessageBoxImage.Information); } catch (Exception) { }
        }
        return false;
    }

    /// <summary>
    /// async void so it can be started from dialog and button handlers; the outer try/catch keeps
    /// any exception from escaping to the dispatcher as unhandled.
    /// </summary>
    public static async void RecheckWithFeedback(Window? owner, string? featureId = null)
    {
        try
        {
            // Checked again here because this method can be called directly, for example through a
            // banner callback, and not only from EnsureAllowed.
            if (owner is { IsLoaded: false }) owner = null;
            // A Perpetual status means activation can be attempted right away. Any other status
            // opens the account window to sign in.
            if (ShopLicenseService.Instance.Status.Kind == ShopStatusKind.Perpetual)
            {
                var ok = false;
                // ConfigureAwait(true) resumes on the UI thread, which the failure dialog below
                // needs.
                try { ok = await ShopLicenseService.Instance.TryActivateNowAsync().ConfigureAwait(true); }
                catch (Exception ex) { Diag.Silent("ShopUi.Recheck", ex); }
                // If activation returned false or threw, ok stays false and the service's
                // StatusText is shown as the reason.
                if (!ok) ToolsFluentDialog.ShowAlert(owner, "Chưa kích hoạt được", "Bản quyền EVVOVO", ShopLicenseService.Instance.StatusText, warn: true);
                return;
            }
            AccountWindow.ShowFor(owner);
        }
        catch (Exception ex) { Diag.Silent("ShopUi.Recheck", ex); }
    }

    /// <summary>Banner khóa có nút kích hoạt bản quyền.</summary>
    public static Border BuildLockBanner(FeatureState state, string message, Action? onRecheck)
    {
        // Off switches the banner to the error brushes, leaves out the hint, and hides the
        // activation button.
        var isRevoked = state == FeatureState.Off;
        var border = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0),
            SnapsToDevicePixels = true,
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Direction = 270, Opacity = 0.18 }
        };
        // Resource references instead of fixed brushes let the banner follow theme changes, so
        // these keys must resolve in the application's resources.
        border.SetResourceReference(Border.BackgroundProperty, isRevoked ? "ErrBgBrush" : "WarnBgBrush");
        border.SetResourceReference(Border.BorderBrushProperty, isRevoked ? "ErrBrush" : "WarnBrush");

        // Three columns hold the icon (auto), the text (star, so it takes the remaining width and
        // wraps), and the optional button (auto).
        var sp = new Grid();
        sp.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        sp.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        sp.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new TextBlock
        {
            Text = "\uE72E",
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 22,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty, isRevoked ? "ErrBrush" : "WarnBrush");
        sp.Children.Add(icon);

        // Off gives the suspended title, ClockRollback gives the clock title, and any other state
        // gives the license-required title.
        var title = isRevoked
            ? "Tính năng đang tạm ngưng"
            : state == FeatureState.ClockRollback ? "Đồng hồ máy bị chỉnh — trang đang khóa" : "Trang này cần bản quyền EVVOVO";
        var tb = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 14, TextWrapping = TextWrapping.Wrap };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        // The hint is empty for Off, which later skips the hint line entirely.
        var hint = isRevoked ? "" :
            state == FeatureState.ClockRollback
                ? "Đồng hồ máy bị chỉnh — kết nối Internet để kiểm tra lại"
                : "Chưa kích hoạt bản quyền — bấm Kích hoạt bản quyền để đăng nhập tài khoản EVVOVO";
        // message ?? "" keeps a null message from reaching Text.
        var sub = new TextBlock
        {
            Text = message ?? "",
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        };
        sub.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

        var center = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        center.Children.Add(tb);
        center.Children.Add(sub);
        // The hint line is skipped when it matches the message exactly, so a service message equal
        // to the rollback hint is not shown twice.
        if (hint.Length > 0 && !string.Equals(hint, message, StringComparison.Ordinal))
        {
            var subHint = new TextBlock { Text = hint, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            subHint.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            center.Children.Add(subHint);
        }
        Grid.SetColumn(center, 1);
        sp.Children.Add(center);

        // The button appears only for states other than Off and only when a callback was supplied.
        if (!isRevoked && onRecheck != null)
        {
            var btn = new Button { Content = "Kích hoạt bản quyền", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, MinHeight = 32 };
            btn.SetResourceReference(FrameworkElement.StyleProperty, "BtnMain");
            btn.Click += async (_, _) =>
            {
                // Disabling the button and changing its label block a second click while the
                // callback runs.
                btn.IsEnabled = false;
                btn.Content = "Đang mở…";
                try
                {
                    onRecheck();
                    // onRecheck runs synchronously, and the 600 ms delay keeps the button disabled
                    // briefly afterwards so a quick double click does not start it twice.
                    await System.Threading.Tasks.Task.Delay(600).ConfigureAwait(true);
                }
                catch (Exception ex) { Diag.Silent("ShopUi.BannerRecheck", ex); }
                finally
                {
                    // The finally block restores the button even if the callback threw, so the
                    // banner never stays stuck in its busy state.
                    btn.IsEnabled = true;
                    btn.Content = "Kích hoạt bản quyền";
                }
            };
            Grid.SetColumn(btn, 2);
            sp.Children.Add(btn);
        }
        border.Child = sp;
        return border;
    }

    public static void HookActivatedToast(Dispatcher ui)
    {
        // A null dispatcher returns before the flag is set, so a later call with a real dispatcher
        // can still hook the event.
        if (_toastHooked || ui == null) return;
        _toastHooked = true;
        ShopLicenseService.Instance.Activated += st =>
        {
            // BeginInvoke builds the toast on the given dispatcher's thread whatever thread raises
            // Activated, and the raiser does not wait for the window.
            try { ui.BeginInvoke(new Action(() => ShowActivatedToast(st))); }
            catch (Exception ex) { Diag.Silent("ShopUi.ToastPost", ex); }
        };
    }

    public static void ShowActivatedToast(ShopStatus st)
    {
        try
        {
            // A null status falls through to the day-count text with 0 days.
            var msg = st != null && st.Kind == ShopStatusKind.Perpetual
                ? "Đã kích hoạt bản quyền EVVOVO — dùng vĩnh viễn"
                : $"Đã kích hoạt bản quyền EVVOVO — dùng được {st?.DaysLeft ?? 0} ngày";
            // A borderless, transparent, topmost window that is not activated shows as a toast
            // without taking focus or appearing in the taskbar.
            var w = new Window
            {
                WindowStyle = WindowStyle.None, AllowsTransparency = true,
                Background = Brushes.Transparent, ShowInTaskbar = false,
                Topmost = true, ShowActivated = false, ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight, Title = "EVVOVO"
            };
            // The UiFont resource is optional; without it the window keeps the default font.
            if (Application.Current?.TryFindResource("UiFont") is FontFamily uf) w.FontFamily = uf;

            var card = new Border
            {
                CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(14),
                MaxWidth = 420,
                Effect = new DropShadowEffect { BlurRadius = 22, ShadowDepth = 4, Direction = 270, Opacity = 0.28 }
            };
            card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "OkBrush");
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var icon = new TextBlock
            {
                Text = "\uE73E", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 20, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0)
            };
            icon.SetResourceReference(TextBlock.ForegroundProperty, "OkBrush");
            var text = new TextBlock
            {
                Text = msg, FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 340
            };
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            panel.Children.Add(icon);
            panel.Children.Add(text);
            card.Child = panel;
            w.Content = card;
            w.MouseLeftButtonUp += (_, _) =>
            {
                try { w.Close(); }
                catch (Exception) { }
            };
            // The position is set in Loaded because ActualWidth and ActualHeight are known only
            // after layout; with a work area right edge of 1920 and a width of 400, Left becomes
            // 1512.
            w.Loaded += (_, _) =>
            {
                var wa = SystemParameters.WorkArea;
                w.Left = wa.Right - w.ActualWidth - 8;
                w.Top = wa.Bottom - w.ActualHeight - 8;
            };
            // The toast closes itself after 7 seconds, and Close is wrapped because a click may
            // already have closed the window.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
            timer.Tick += (_, _) => { timer.Stop(); try { w.Close(); } catch (Exception) { } };
            // Show comes before timer.Start, so the 7 seconds are counted from when the window
            // appears.
            w.Show();
            timer.Start();
        }
        catch (Exception ex) { Diag.Silent("ShopUi.Toast", ex); }
    }
}
