namespace SysInfoWpf.Services;

using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;

/// <summary>
/// Công cụ Kiểm tra Pin (Stress Test): các profile tải dùng khi kiểm tra pin
/// </summary>
public static class BatteryProfiles
{
    // -- Định nghĩa các profile test pin (giới hạn điện năng và CPU load) --

    private static readonly BatteryProfileInfo[] All = new[]
    {
        new BatteryProfileInfo
        {
            Profile = BatteryTestProfile.PassiveDefault, Key = "passive",
            MinCpuPercent = 0, MaxCpuPercent = 0, MinWatts = 5.0, MaxWatts = 12.0,
            DgpuPercent = 0
        },
        new BatteryProfileInfo
        {
            Profile = BatteryTestProfile.OfficeWeb, Key = "office",
            MinCpuPercent = 20, MaxCpuPercent = 35, MinWatts = 8.0, MaxWatts = 15.0,
            DgpuPercent = 0
        },
        new BatteryProfileInfo
        {
            Profile = BatteryTestProfile.MediaVideo, Key = "media",
            MinCpuPercent = 5, MaxCpuPercent = 10, MinWatts = 10.0, MaxWatts = 18.0,
            DgpuPercent = 20
        },
        new BatteryProfileInfo
        {
            Profile = BatteryTestProfile.GraphicsCreative, Key = "graphics",
            MinCpuPercent = 60, MaxCpuPercent = 80, MinWatts = 25.0, MaxWatts = 45.0,
            DgpuPercent = 60
        },
        new BatteryProfileInfo
        {
            Profile = BatteryTestProfile.GamingMaxLoad, Key = "gaming",
            MinCpuPercent = 85, MaxCpuPercent = 100, MinWatts = 50.0, MaxWatts = 100.0,
            WattsOpenEnded = true,
            DgpuPercent = 100
        }
    };

    // Emoji theo thứ tự BatteryTestProfile enum: PassiveDefault, OfficeWeb, MediaVideo, GraphicsCreative, GamingMaxLoad
    private static readonly string[] Icons = new[] { "☕", "💼", "🎬", "🎨", "🎮" };

    /// <summary>
    /// All and Icons are indexed by the enum's integer value, so both arrays must keep the enum's
    /// declaration order. A value outside 0–4 throws IndexOutOfRangeException.
    /// </summary>
    public static BatteryProfileInfo Get(BatteryTestProfile p) => All[(int)p];

    /// <summary>Tên hiển thị đầy đủ kèm emoji</summary>
    public static string DisplayName(BatteryTestProfile p)
        => Icons[(int)p] + " " + LanguageManager.Get(Get(p).NameKey, "vi");

    /// <summary>Chuỗi mô tả ngắn CPU + W, tách từ chuỗi thông số trong file ngôn ngữ</summary>
    public static string DetailsText(BatteryTestProfile p)
    {
        // A missing entry becomes an empty string. Only the text after the first colon is kept and
        // trimmed, so "Load: CPU 20-35%" gives "CPU 20-35%". Text without a colon is returned
        // whole.
        var raw = LanguageManager.Get(Get(p).LoadKey, "vi") ?? "";
        var idx = raw.IndexOf(':');
        return (idx >= 0 ? raw[(idx + 1)..] : raw).Trim();
    }

    /// <summary>
    /// The list follows enum order, the same order Get relies on.
    /// </summary>
    public static IReadOnlyList<BatteryProfileInfo> List => All;
}

public sealed class BatteryTestOptions
{
    public bool CpuLoadEnabled { get; set; }
    public int CpuLoadPercent { get; set; } = 40;
    public bool KeepAwake { get; set; } = true;
    public int StopAtPercent { get; set; } = 20;
    public BatteryTestProfile? Profile { get; set; }
    public bool PlayChimeOnComplete { get; set; } = true;
}

public sealed class BatteryStepInfo
{
    public int FromPercent { get; set; }
    public int ToPercent { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public TimeSpan Duration { get; set; }
    public TimeSpan Elapsed { get; set; }
    // Sample don le tai ranh gioi segment (<= 0 -> N/A)
    public int VoltageMV { get; set; }
    public long RateMW { get; set; }
    public bool RateKnown { get; set; }
    public bool IsWarning { get; set; }
    public bool IsPartial { get; set; }
    // Segment sac: % pin di CHIEU CONG
    public bool IsCharge { get; set; }
    public string Note { get; set; }

    /// <summary>
    /// The delta is positive when the percentage moves in the segment's direction. Discharge 80→75
    /// and charge 75→80 both give 5, and movement the other way gives a negative value.
    /// </summary>
    public int DeltaPercent => IsCharge ? ToPercent - FromPercent : FromPercent - ToPercent;

    public string StepText => FromPercent + "% → " + ToPercent + "%";
    /// <summary>
    /// Only the time of day is shown, so a step that crosses midnight shows an end earlier than its
    /// start.
    /// </summary>
    public string TimeText => StartTime.ToString("HH:mm:ss") + " → " + EndTime.ToString("HH:mm:ss");
    public string DurationText => BatteryTestEngine.FormatDuration(Duration);
    /// <summary>
    /// The invariant culture keeps the dot separator whatever the UI locale, so 11850 mV shows as
    /// "11.850 V".
    /// </summary>
    public string VoltageText => VoltageMV <= 0 ? "N/A"
        : (VoltageMV / 1000.0).ToString("0.000", CultureInfo.InvariantCulture) + " V";
    /// <summary>
    /// RateKnown alone decides whether a rate is shown, so a known zero rate prints "0.00 W". 12500
    /// mW shows as "12.50 W".
    /// </summary>
    public string RateText => RateKnown
        ? (RateMW / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " W"
        : "N/A";
}

public sealed class BatteryTickInfo
{
    public TimeSpan Elapsed { get; set; }
    public int StartPercent { get; set; }
    public int Percent { get; set; }
    public int VoltageMV { get; set; }
    public long RateMW { get; set; }
    public bool RateKnown { get; set; }
    public bool OnAc { get; set; }
    public bool Charging { get; set; }
    public bool HasBattery { get; set; }
    public double CpuActualPercent { get; set; }
    public int CpuTargetPercent { get; set; }
    public bool CpuLoadEnabled { get; set; }
    // ETA (ước tính thời gian hoàn thành test)
    public string EtaClock { get; set; } = ""; // "~18:05" - giờ hoàn thành ước tính
    public string EtaRemaining { get; set; } = ""; // "1:30" - thời gian còn lại
    public string EtaString { get; set; } = "Đang tính..."; // Chuỗi mô tả đầy đủ
    public string DrainRateString { get; set; } = ""; // "0.20%/phút"
    // ETA Dependencies
    public string StatusText { get; set; } = ""; // "Đang xả", "Đang sạc"
    public bool EtaKnown { get; set; }
    public bool IsPaused { get; set; }
    public bool IsCharging { get; set; }
    public int RemainingPercent { get; set; } // % pin khi xả (use để tính finish time)
    public DateTime FinishTime { get; set; }
    public string EstimatedFinishLabel { get; set; } = ""; // "Hoàn thành dự kiến:"
    public string EstimatedFinishString { get; set; } = "Đang tính..."; // ETA string
    public double DischargeRateWatts { get; set; }
    public TimeSpan EstimatedRuntime { get; set; } // Dự kiến chạy hết đến 0%
    public string BatteryProgressString { get; set; } = ""; // "85% → 0%"
    public BatteryTestProfile? Profile { get; set; }
    public double CpuTempC { get; set; } = double.NaN; // Nhiet do CPU (NaN = N/A)
    public double BatteryTempC { get; set; } = double.NaN; // Nhiet do pin (NaN = N/A)
}
