/*
 * Draws a battery icon whose fill, state and label follow three dependency properties. Percentage
 * is coerced into 0–100, or -1 for unknown. Any change to Percentage, IsCharging or
 * ShowPercentageText runs Refresh, which sizes the fill columns, sets the read-only State, toggles
 * the bolt and label, and writes the percent text.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace SysInfoWpf.Controls;

/// <summary>Mức độ của biểu tượng pin, suy ra từ <see cref="Win11BatteryControl.Percentage"/>
/// và <see cref="Win11BatteryControl.IsCharging"/>.</summary>
public enum BatteryIconState
{
    /// <summary>Còn lại trên 20% (hoặc không rõ %).</summary>
    Normal,
    /// <summary>Còn lại 5-20%.</summary>
    Low,
    /// <summary>Còn lại từ 5% trở xuống và không đang sạc.</summary>
    Critical,
    /// <summary>Đang sạc (bất kể còn bao nhiêu %).</summary>
    Charging,
}

/// <summary>Biểu tượng pin kiểu Windows 11: thanh đầy theo %, tia sét khi đang sạc, chữ % tùy chọn.
/// Percentage âm/NaN/vô hạn nghĩa là không rõ (hiện "--%").</summary>
public partial class Win11BatteryControl : UserControl
{
    public static readonly DependencyProperty PercentageProperty =
        DependencyProperty.Register(nameof(Percentage), typeof(double), typeof(Win11BatteryControl),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender,
                OnStateInputChanged, CoercePercentage));

    public static readonly DependencyProperty IsChargingProperty =
        DependencyProperty.Register(nameof(IsCharging), typeof(bool), typeof(Win11BatteryControl),
            new FrameworkPropertyMetadata(false, OnStateInputChanged));

    public static readonly DependencyProperty ShowPercentageTextProperty =
        DependencyProperty.Register(nameof(ShowPercentageText), typeof(bool), typeof(Win11BatteryControl),
            new FrameworkPropertyMetadata(true, OnStateInputChanged));

    /// <summary>
    /// The key stays private, so only Refresh sets State, and outside code reads it through
    /// StateProperty.
    /// </summary>
    private static readonly DependencyPropertyKey StatePropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(State), typeof(BatteryIconState), typeof(Win11BatteryControl),
            new FrameworkPropertyMetadata(BatteryIconState.Normal));

    public static readonly DependencyProperty StateProperty = StatePropertyKey.DependencyProperty;

    public double Percentage {
        get => (double)GetValue(PercentageProperty);
        set => SetValue(PercentageProperty, value);
    }

    public bool IsCharging {
        get => (bool)GetValue(IsChargingProperty);
        set => SetValue(IsChargingProperty, value);
    }

    public bool ShowPercentageText {
        get => (bool)GetValue(ShowPercentageTextProperty);
        set => SetValue(ShowPercentageTextProperty, value);
    }

    public BatteryIconState State => (BatteryIconState)GetValue(StateProperty);

    /// <summary>
    /// Default values raise no change callback, so this call sets the bar, State and text for the
    /// defaults.
    /// </summary>
    public Win11BatteryControl() {
        InitializeComponent();
        Refresh();
    }

    /// <summary>
    /// NaN, infinities and negatives all become -1, which Refresh treats as unknown. Values above
    /// 100 are capped, so 150 becomes 100.
    /// </summary>
    private static object CoercePercentage(DependencyObject d, object value) {
        double p = (double)value;
        if (double.IsNaN(p) || double.IsInfinity(p) || p < 0)
            return -1d;
        return p > 100 ? 100d : p;
    }

    private static void OnStateInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        if (d is Win11BatteryControl control)
            control.Refresh();
    }

    private void Refresh() {
        // Named parts are null until InitializeComponent connects them. A change before then is
        // skipped, and the constructor's call catches up.
        if (ColFill == null)
            return;
        double p = Percentage;
        bool known = p >= 0;
        double fill = known ? p : 0;
        // Star widths split the bar in proportion: 30 gives 30* filled and 70* empty, while
        // unknown gives an empty bar.
        ColFill.Width = new GridLength(fill, GridUnitType.Star);
        ColRest.Width = new GridLength(100 - fill, GridUnitType.Star);

        BatteryIconState state;
        // Charging wins over any level. Otherwise 5 or less is Critical and up to 20 is Low, so 20
        // is Low, 20.5 is Normal, and unknown is Normal.
        if (IsCharging)
            state = BatteryIconState.Charging;
        else if (known && p <= 5)
            state = BatteryIconState.Critical;
        else if (known && p <= 20)
            state = BatteryIconState.Low;
        else
            state = BatteryIconState.Normal;
        SetValue(StatePropertyKey, state);

        Bolt.Visibility = IsCharging ? Visibility.Visible : Visibility.Collapsed;
        PercentText.Visibility = ShowPercentageText ? Visibility.Visible : Visibility.Collapsed;
        // Math.Round sends midpoints to even, so 42.5 shows as 42% and 43.5 as 44%. The text is
        // updated even while hidden.
        PercentText.Text = known
            ? Math.Round(p).ToString("0", CultureInfo.InvariantCulture) + "%"
            : "--%";
    }
}
