using System;

namespace SysInfoWpf.Services;

/// <summary>Cài đặt khay hệ thống (taskbar tray) trong settings.ini.</summary>
public static partial class AppSettings
{
    /// <summary>Bật biểu tượng khay (mặc định bật: khay hiện pin).</summary>
    public static bool TrayEnabled
    {
        get => GetBool("TrayEnabled", true);
        set
        {
            // Turning the tray off by hand is remembered, so start-up never turns it back on.
            SetMany(new[]
            {
                new System.Collections.Generic.KeyValuePair<string, string?>("TrayEnabled", value ? "1" : "0"),
                new System.Collections.Generic.KeyValuePair<string, string?>("TrayUserOff", value ? "0" : "1"),
            });
        }
    }

    /// <summary>Người dùng đã tự tắt khay.</summary>
    public static bool TrayUserOff => GetBool("TrayUserOff", false);

    /// <summary>Hiện đơn vị (%, °C, MB/s) trên biểu tượng khay.</summary>
    public static bool TrayShowUnits { get => GetBool("TrayShowUnits", false); set => SetBool("TrayShowUnits", value); }

    /// <summary>Tự ghim biểu tượng của app ra vùng hiển thị của thanh tác vụ.</summary>
    public static bool TrayAutoPin { get => GetBool("TrayAutoPin", true); set => SetBool("TrayAutoPin", value); }

    /// <summary>Bấm một lần (thay vì hai lần) để mở.</summary>
    public static bool TraySingleClick { get => GetBool("TraySingleClick", false); set => SetBool("TraySingleClick", value); }

    /// <summary>Thanh dock đặt bên trái.</summary>
    public static bool TrayDockLeft { get => GetBool("TrayDockLeft", false); set => SetBool("TrayDockLeft", value); }

    /// <summary>Chú thích khi rê chuột hiện mọi chỉ số.</summary>
    public static bool TrayTooltipAll { get => GetBool("TrayTooltipAll", false); set => SetBool("TrayTooltipAll", value); }

    /// <summary>Tốc độ mạng theo bit (Mbps, mặc định) thay vì byte (MB/s).</summary>
    public static bool TraySpeedBits { get => GetBool("TraySpeedBits", true); set => SetBool("TraySpeedBits", value); }

    /// <summary>Chu kỳ làm mới khay (ms, 100..60000, mặc định 1000).</summary>
    public static int TrayRefreshMs { get => GetInt("TrayRefreshMs", 1000, 100, 60000); set => SetInt("TrayRefreshMs", Math.Clamp(value, 100, 60000)); }

    /// <summary>Trạng thái thanh dock (TrayDockLayout).</summary>
    public static string TrayDock { get => GetText("TrayDock"); set => SetRaw("TrayDock", value ?? ""); }

    /// <summary>Tiện ích tốc độ mạng trên thanh tác vụ.</summary>
    public static bool NetWidgetEnabled { get => GetBool("NetWidget", false); set => SetBool("NetWidget", value); }

    /// <summary>Cỡ chữ tiện ích mạng (8..20, mặc định 12).</summary>
    public static int NetWidgetSize { get => GetInt("NetWidgetSize", 12, 8, 20); set => SetInt("NetWidgetSize", Math.Clamp(value, 8, 20)); }

    /// <summary>Cỡ tiện ích pin (12..40, mặc định 14).</summary>
    public static int BatteryWidgetSize { get => GetInt("BatteryWidgetSize", 14, 12, 40); set => SetInt("BatteryWidgetSize", Math.Clamp(value, 12, 40)); }

    /// <summary>Phông chữ số trên biểu tượng khay (mặc định Segoe UI, phông giao diện).</summary>
    public static TrayFont TrayFont { get => ParseEnum(GetText("TrayFont"), TrayFont.SegoeUi); set => SetRaw("TrayFont", value.ToString()); }

    /// <summary>Cỡ chữ trên biểu tượng (mặc định Max).</summary>
    public static TrayTextSize TrayTextSize { get => ParseEnum(GetText("TrayTextSize"), TrayTextSize.Max); set => SetRaw("TrayTextSize", value.ToString()); }

    /// <summary>Kiểu biểu tượng pin (mặc định kiểu Windows).</summary>
    public static TrayBatteryStyle TrayBatteryStyle { get => ParseEnum(GetText("TrayBatteryStyle"), TrayBatteryStyle.Windows); set => SetRaw("TrayBatteryStyle", value.ToString()); }

    /// <summary>Màu số: theo ngưỡng (mặc định) hoặc một màu cố định.</summary>
    public static TrayColorMode TrayColorMode { get => ParseEnum(GetText("TrayColorMode"), TrayColorMode.Threshold); set => SetRaw("TrayColorMode", value.ToString()); }

    /// <summary>Màu cố định khi TrayColorMode = Fixed.</summary>
    public static TrayFixedColor TrayFixedColor { get => ParseEnum(GetText("TrayFixedColor"), TrayFixedColor.Auto); set => SetRaw("TrayFixedColor", value.ToString()); }

    /// <summary>Cách ghi ngày âm lịch trên thanh tác vụ.</summary>
    public static LunarTrayFormat TrayLunarFormat { get => ParseEnum(GetText("TrayLunarFormat"), LunarTrayFormat.DayMonthYearName); set => SetRaw("TrayLunarFormat", value.ToString()); }
}
