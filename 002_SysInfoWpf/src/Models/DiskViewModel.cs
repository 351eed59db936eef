/*
 * Turns one DiskDriveInfo into everything a drive's tab shows: tab header texts, health and
 * temperature labels with their explanatory notes, two spec lists, the SMART rows and a
 * DiskCardModel. All of that is computed once in the constructor from the drive facts and the
 * language active at that moment. The same instance also holds the benchmark settings and results
 * (file size, drive letter, mode, speeds, status, busy flag), and each setter raises
 * PropertyChanged only on a real change. Which sub-tab is visible is a static flag shared by every
 * instance, and a static event fans that change out to all of them. The public static helpers
 * format capacity, drive kind, icon key, temperature level and speed; TempNoteOf is also called by
 * DiskCardModel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SysInfoWpf.Services;

namespace SysInfoWpf.Models;

public sealed class DiskViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The language is read at call time, so texts stored by the constructor keep the language that
    /// was active when it ran.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;
    /// <summary>
    /// Uses invariant "N0", so 1234 becomes "1,234 lần" or "1,234 count".
    /// </summary>
    private static string Count(ulong n) => L(n.ToString("N0", Inv) + " lần", n.ToString("N0", Inv) + " count");

    public DiskDriveInfo Disk { get; }
    public int Index => Disk.Index;

    // Tiêu đề chi tiết: tên ổ kèm dung lượng.
    public string Title { get; }

    public string TabCaption { get; }   // "Ổ n" / "Disk n"
    public string TabSubText { get; }
    public string TabHeader { get; }
    public string TabMeta { get; }
    public string TabIconKey { get; }

    public override string ToString() => !string.IsNullOrEmpty(TabHeader)
        ? TabHeader + (string.IsNullOrEmpty(TabMeta) ? "" : " · " + TabMeta)
        : Title ?? "";

    public string NominalCapacity { get; }

    // ——— Sức khoẻ ———
    public string HealthLevel { get; }         // Good / Caution / Bad / Unknown
    public string HealthLabel { get; }
    public string HealthPercentText { get; }
    public bool HasHealthPercent { get; }
    public string TabStatusText { get; }
    public string? HealthTooltip { get; }

    // ——— Nhiệt độ ———
    public string TemperatureText { get; }
    public string TemperatureNote { get; }      // Lý do dấu "N/A" của nhiệt độ
    public bool HasTemperatureNote => TemperatureNote.Length > 0;
    // Ok / Warn / Hot / Unknown
    public string TempLevel { get; }

    // ——— Bảng mô tả ———
    public DiskCardModel Card { get; }

    // ——— Thông số ———
    public IReadOnlyList<SpecItem> LeftSpecs { get; }
    public IReadOnlyList<SpecItem> RightSpecs { get; }

    // ——— Thuộc tính SMART ———
    public IReadOnlyList<SmartRowVm> Attributes { get; }
    public bool HasAttributes { get; }
    /// <summary>Cột Chuẩn hoá (current/worst) - hiện khi bảng có giá trị chuẩn hoá
    /// (SSD SATA); NVMe Health Log không có nên ẩn.</summary>
    public bool ShowNormalizedColumns { get; }
    public string SmartNote { get; }
    public DiskViewModel(DiskDriveInfo d)
    {
        // Subscribing to the static TabChanged event lets this instance raise ShowInfo and
        // ShowBench whenever BenchTab is flipped, from any instance.
        TabChanged += OnTabChanged;
        Disk = d ?? throw new ArgumentNullException(nameof(d));
        // DisplayName already falls back to Model, so "Disk #n" appears only when both are blank.
        var name = !string.IsNullOrWhiteSpace(d.DisplayName)
            ? d.DisplayName.Trim()
            : (LanguageManager.IsEnglish ? $"Disk #{d.Index}" : $"Ổ đĩa #{d.Index}");
        // FormatCapacity returns "" when capacity is zero or less, and the title is then just the
        // name; otherwise it looks like "name : 1000.2 GB".
        var cap = FormatCapacity(d.CapacityBytes);
        // Tiêu đề chi tiết (dùng ở nơi khác); TabHeader mới là cái TabControl chính hiển thị
        Title = cap.Length > 0 ? $"{name} : {cap}" : name;

        TabCaption  = L($"Ổ {d.Index}", $"Disk {d.Index}");
        // Without drive letters, the sub text repeats the caption so the tab never has an empty
        // line.
        TabSubText  = d.DriveLetters.Count > 0 ? string.Join(" ", d.DriveLetters) : TabCaption;
        NominalCapacity = FormatNominalCapacity(d.CapacityBytes);
        TabHeader = $"{TabCaption}: {ShortModel(name)}";
        var kindHead = KindText(d);
        // Empty parts are filtered out before joining, so a drive with no letters reads like "1 TB
        // ·  NVMe" with no stray separators.
        TabMeta = string.Join("  ·  ",
            new[] {
                NominalCapacity,
                d.DriveLetters.Count > 0 ? $"({string.Join(", ", d.DriveLetters)})" : "",
                kindHead
            }.Where(x => x.Length > 0));
        TabIconKey = IconKeyOf(d);

        // Maps the raw status only; the card's HealthTone also weighs critical warnings, media
        // errors, bad sectors and a low percentage, so the two can disagree.
        HealthLevel = d.HealthStatus switch
        {
            DiskHealthStatus.Good    => "Good",
            DiskHealthStatus.Caution => "Caution",
            DiskHealthStatus.Bad     => "Bad",
            _                        => "Unknown"
        };

        HealthLabel = HealthLevel == "Good"    ? L("Tốt",        "Good")
                    : HealthLevel == "Caution" ? L("Cần chú ý",  "Caution")
                    : HealthLevel == "Bad"     ? L("Xấu",        "Bad")
                    : "N/A";

        // The percentage is clamped to 0..100 and then rounded: 104.6 gives "100%" and 87.4 gives
        // "87%".
        if (d.HealthPercent is double raw)
        {
            var clamped = Math.Max(0, Math.Min(100, raw));
            var rounded = Math.Round(clamped);
            HealthPercentText = rounded.ToString(CultureInfo.InvariantCulture) + "%";
            HasHealthPercent = true;
        }
        else
        {
            HealthPercentText = "";
            HasHealthPercent = false;
        }

        // Reads "Tốt 100%" with a percentage, or just the label, which is "N/A" for an unknown
        // status.
        TabStatusText = HasHealthPercent
            ? $"{HealthLabel} {HealthPercentText}"
            : HealthLabel;

        // Lines are collected in Vietnamese and translated together as one joined string; a null
        // tooltip means no tooltip is shown at all.
        var tip = new List<string>();
        if (!string.IsNullOrEmpty(d.HealthSource)) tip.Add("Nguồn con số %: " + d.HealthSource);
        if (!string.IsNullOrEmpty(d.WindowsHealth))
            tip.Add("Windows báo: " + d.WindowsHealth
                    + (string.IsNullOrEmpty(d.WindowsOperationalStatus) ? "" : " (" + d.WindowsOperationalStatus + ")"));
        if (!string.IsNullOrEmpty(d.SmartSource)) tip.Add("Nguồn dữ liệu: " + d.SmartSource);
        // The "cannot measure" explanation goes first, and only when there is neither a percentage
        // nor a known status.
        if (!HasHealthPercent && HealthLevel == "Unknown")
            tip.Insert(0, d.IsVirtual
                ? "Không đo được: ổ ảo (máy ảo / VHDX) không có cảm biến S.M.A.R.T thật"
                : "Không đo được" +
                  (string.IsNullOrEmpty(d.SmartUnavailableReason)
                        ? "" : ": " + d.SmartUnavailableReason));
        HealthTooltip = tip.Count > 0 ? LanguageManager.Translate(string.Join("\n", tip)) : null;

        // DiskDriveInfo.TemperatureText rounds to whole degrees; a missing reading shows "N/A" and
        // TempNoteOf supplies the reason.
        TemperatureText = d.TemperatureC is null ? "N/A" : d.TemperatureText;
        TemperatureNote = LanguageManager.Translate(TempNoteOf(d));
        // These levels use 60 and 70 °C, while the card's TempTone uses 45 and 60, so 62 °C is
        // "Warn" here and "Hot" on the card.
        TempLevel = TempLevelOf(d.TemperatureC);

        // The card reuses HealthLabel and HealthPercentText, so it must be built after both are
        // set.
        Card = new DiskCardModel(d, HealthLabel, HealthPercentText);

        // Empty or blank values become SpecItem.Dash inside SpecItem, so rows are always present
        // even when the drive reports nothing.
        LeftSpecs = new List<SpecItem>
        {
            new("Firmware",                  d.Firmware),
            new("Số Serial",                 d.SerialNumber),
            new(L("Giao tiếp",     "Interface"),       d.InterfaceText),
            new("Chuẩn truyền tải",          TransferText(d)),
            FormFactorItem(d),
            new("Phân vùng ổ đĩa",           string.Join(", ", d.DriveLetters))
        };

        var right = new List<SpecItem>();
        // ReadsWrites returns "" only when both totals are missing, so this row then shows a dash.
        right.Add(new(L("Tổng đọc / ghi (Host)", "Total Host Reads / Writes"), ReadsWrites(d)));
        right.Add(new(L("Số lần bật nguồn",      "Power On Count"),
            d.PowerOnCount is { } pc ? Count(pc) : ""));
        right.Add(new(L("Thời gian hoạt động",    "Power On Hours"),
            d.PowerOnHours is { } po ? L(po.ToString("N0", Inv) + " giờ", po.ToString("N0", Inv) + " hours") : "",
            HoursTip(d.PowerOnHours)));
        right.Add(new(L("Tắt máy đột ngột",      "Unsafe Shutdowns"),
            d.UnsafeShutdowns is { } us ? Count(us) : ""));
        // Empty media and bus types are skipped, giving "SSD · NVMe", a single value, or an empty
        // row.
        right.Add(new("Loại ổ",
            string.Join(" · ", new[] { d.MediaType, d.BusType }.Where(x => !string.IsNullOrEmpty(x)))));
        // The SSD check is a case-sensitive comparison against "SSD"; any other drive without an
        // RPM value shows a dash.
        right.Add(new("Tốc độ quay",
            d.SpindleSpeedRpm is { } sp ? sp.ToString("N0", Inv) + " RPM" : d.MediaType == "SSD" ? "— (SSD)" : ""));
        RightSpecs = right;

        // Bảng thuộc tính: SATA dùng bảng SMART ATA; còn lại ưu tiên bảng NVMe, rồi bảng ATA.
        var attrs = d.InterfaceKind == DiskInterfaceKind.SATA
            ? d.AtaAttributes
            : d.NvmeAttributes.Count > 0 ? d.NvmeAttributes : d.AtaAttributes;
        // Rows keep the order of the chosen table; a SATA drive with an empty ATA table gets no
        // rows even if NVMe rows exist.
        Attributes = attrs.Select(a => new SmartRowVm(a)).ToList();
        HasAttributes = Attributes.Count > 0;
        // The normalized columns appear when at least one row has a Current or Threshold value.
        ShowNormalizedColumns = attrs.Any(a => a.Current.HasValue || a.Threshold.HasValue);
        // The note is shown only when there are no rows, and it carries the collector's reason
        // when one was given.
        SmartNote = HasAttributes ? ""
            : LanguageManager.Translate("Không có bảng thuộc tính S.M.A.R.T" +
              (string.IsNullOrEmpty(d.SmartUnavailableReason)
                    ? "" : " - " + d.SmartUnavailableReason) + ".");

        // This is a copy of the drive letters. The first letter is preselected, and with no
        // letters the selection stays null.
        AvailableDrives = new ObservableCollection<string>(d.DriveLetters);
        _selectedDriveLetter = AvailableDrives.Count > 0 ? AvailableDrives[0] : null;
    }

    // ===== benchmark (runs under its own tab) =====
    private string _benchReadSpeed = "—";
    private string _benchWriteSpeed = "—";
    private string _benchStatusMessage = "";
    private int _selectedFileSizeMB = DefaultFileSizeMB;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    // ===== which sub-tab is shown (a global flag: one selection for all drives) =====
    // Flag toàn cục: một lựa chọn dùng cho mọi ổ - đổi PHẢI
    // bắn cho mọi instance, không riêng cái được chỉnh.
    private static bool _benchTab;
    private static event Action? TabChanged;
    public static bool BenchTab
    {
        get => _benchTab;
        // Assigning the same value is ignored; a real change notifies every live instance through
        // TabChanged.
        set { if (_benchTab == value) return; _benchTab = value; TabChanged?.Invoke(); }
    }
    public bool ShowInfo => !_benchTab;
    public bool ShowBench => _benchTab;
    private void OnTabChanged() { Raise(nameof(ShowInfo)); Raise(nameof(ShowBench)); }

    public int SelectedFileSizeMB
    {
        get => _selectedFileSizeMB;
        set
        {
            // Values outside FileSizeChoicesMB are dropped silently, leaving the previous size in
            // place; SelectedFileSizeBytes is raised too because it is derived from this field.
            if (_selectedFileSizeMB == value || !FileSizeChoicesMB.Contains(value)) return;
            _selectedFileSizeMB = value;
            Raise(nameof(SelectedFileSizeMB));
            Raise(nameof(SelectedFileSizeBytes));
        }
    }

    /// <summary>SelectedFileSizeMB in bytes (MiB).</summary>
    public long SelectedFileSizeBytes => (long)_selectedFileSizeMB << 20;

    /// <summary>Kích thước file benchmark được phép chọn (MiB).</summary>
    public static readonly IReadOnlyList<int> FileSizeChoicesMB = new[] { 512, 1024, 2048, 4096 };
    /// <summary>Default benchmark file size = 1 GiB = 1024 MiB.</summary>
    public const int DefaultFileSizeMB = 1024;

    /// <summary>
    /// Whole multiples of 1024 are shown in GiB: 2048 gives "2 GiB", while 512 and 1536 stay "512
    /// MiB" and "1536 MiB".
    /// </summary>
    public static string FormatFileSizeMB(int mib) =>
        mib >= DefaultFileSizeMB && mib % DefaultFileSizeMB == 0
            ? $"{mib / DefaultFileSizeMB} GiB"
            : $"{mib} MiB";

    public System.Collections.ObjectModel.ObservableCollection<string> AvailableDrives { get; }

    private string? _selectedDriveLetter;
    public string? SelectedDriveLetter
    {
        get => _selectedDriveLetter;
        set
        {
            // Chuỗi rỗng / khoảng trắng coi như null; ổ không có trong danh sách thì bỏ qua.
            var normalized = string.IsNullOrWhiteSpace(value) ? null : value!.Trim();
            if (normalized != null)
            {
                // The match is case-insensitive and stores the list's own spelling, so "c:"
                // selects "C:"; a letter not in the list leaves the selection unchanged.
                var canonical = AvailableDrives.FirstOrDefault(x =>
                    string.Equals(x, normalized, StringComparison.OrdinalIgnoreCase));
                if (canonical == null) return;
                normalized = canonical;
            }
            if (_selectedDriveLetter == normalized) return;
            _selectedDriveLetter = normalized;
            Raise(nameof(SelectedDriveLetter));
        }
    }

    private DiskBenchMode _selectedBenchMode = DiskBenchMode.Both;
    public DiskBenchMode SelectedBenchMode
    {
        get => _selectedBenchMode;
        set
        {
            if (_selectedBenchMode == value) return;
            _selectedBenchMode = value;
            Raise(nameof(SelectedBenchMode));
        }
    }

    public string BenchReadSpeed
    {
        get => _benchReadSpeed;
        set
        {
            // Null or empty resets the display to the dash placeholder.
            value = string.IsNullOrEmpty(value) ? "—" : value;
            if (_benchReadSpeed == value) return;
            _benchReadSpeed = value;
            Raise(nameof(BenchReadSpeed));
        }
    }

    public string BenchWriteSpeed
    {
        get => _benchWriteSpeed;
        set
        {
            value = string.IsNullOrEmpty(value) ? "—" : value;
            if (_benchWriteSpeed == value) return;
            _benchWriteSpeed = value;
            Raise(nameof(BenchWriteSpeed));
        }
    }

    private bool _isBenchmarking;
    public bool IsBenchmarking
    {
        get => _isBenchmarking;
        set
        {
            if (_isBenchmarking == value) return;
            _isBenchmarking = value;
            Raise(nameof(IsBenchmarking));
            Raise(nameof(IsNotBenchmarking));
        }
    }
    public bool IsNotBenchmarking => !_isBenchmarking;

    // Lưu tiếng Việt; khi giao diện tiếng Anh thì dịch lúc đọc.
    public string BenchStatusMessage
    {
        // The Vietnamese text is stored and translated on every read, while HasBenchStatus checks
        // the stored text.
        get => LanguageManager.IsEnglish
            ? LanguageManager.Translate(_benchStatusMessage, true) : _benchStatusMessage;
        set
        {
            value ??= "";
            if (_benchStatusMessage == value) return;
            _benchStatusMessage = value;
            Raise(nameof(BenchStatusMessage));
            Raise(nameof(BenchStatus));
            Raise(nameof(HasBenchStatus));
        }
    }
    /// <summary>Alias for XAML callers (same value as BenchStatusMessage).</summary>
    public string BenchStatus
    {
        get => BenchStatusMessage;
        set => BenchStatusMessage = value;
    }
    public bool HasBenchStatus => _benchStatusMessage.Length > 0;

    /// <summary>MiB/s speed to display (<c>—</c> if there is no value).</summary>
    public static string FormatSpeed(double mbps) =>
        mbps > 0 && !double.IsNaN(mbps) && !double.IsInfinity(mbps)
            ? (mbps >= 100 ? mbps.ToString("N0", Inv) : mbps.ToString("N1", Inv))
            : "—";

    /// <summary>"WDC WD10EZEX-08WN4A0 SCSI Disk Device" → "WDC WD10EZEX-08WN4A0" - used for the tab
    /// header.</summary>
    public static string ShortModel(string model)
    {
        // Runs of whitespace collapse to one space before the Windows device suffix is stripped;
        // if nothing is left, the trimmed input is returned.
        var s = Regex.Replace((model ?? "").Trim(), @"\s{2,}", " ");
        s = RxWinSuffix.Replace(s, "").Trim();
        return s.Length > 0 ? s : (model ?? "").Trim();
    }

    private static readonly Regex RxWinSuffix = new(
        @"\s+(SCSI\s+Disk\s+Device|ATA\s+Device|USB\s+Device|Disk\s+Device)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Common GB sizes below the 900 GB cutoff where FormatNominalCapacity switches to the TB list.
    /// </summary>
    private static readonly double[] NominalGb =
        { 16, 32, 60, 64, 80, 120, 128, 160, 180, 240, 250, 256, 320, 400, 480, 500, 512, 640, 750, 800 };

    /// <summary>Nominal capacity as printed on the drive ("500 GB", "1 TB"): the decimal size snaps to the
    /// nearest common size when within 6%, otherwise it is shown rounded.</summary>
    public static string FormatNominalCapacity(long bytes)
    {
        // The distance is relative. 500,107,862,016 bytes is 500.1 GB, which snaps to "500 GB",
        // and 960 GB is 0.96 TB, only 4 % from 1, so it gives "1 TB".
        if (bytes <= 0) return "";
        double gb = bytes / 1e9;
        if (gb >= 900)
        {
            // 2.5 TB is nearest to 3 in relative terms (16.7 %), which is beyond 6 %, so the
            // output is "2.5 TB".
            double tb = gb / 1000.0;
            double best = new[] { 1.0, 1.5, 2, 3, 4, 5, 6, 8, 10, 12, 14, 16, 18, 20, 22, 24 }
                .OrderBy(t => Math.Abs(tb - t) / t).First();
            return Math.Abs(tb - best) / best <= 0.06
                ? best.ToString("0.#", Inv) + " TB"
                : tb.ToString("0.#", Inv) + " TB";
        }
        // 700 GB is closest to 750 (6.7 % away), which is still over 6 %, so it is shown rounded
        // as "700 GB".
        double g = NominalGb.OrderBy(c => Math.Abs(gb - c) / c).First();
        return Math.Abs(gb - g) / g <= 0.06
            ? g.ToString("0", Inv) + " GB"
            : Math.Round(gb).ToString("0", Inv) + " GB";
    }

    /// <summary>Drive kind: NVMe / SATA + media type / media or bus type, with " (RAID)" and " · USB" when they apply.</summary>
    public static string KindText(DiskDriveInfo? d)
    {
        if (d is null) return "";
        // A drive counts as USB by its bus type or by the display-name marker; either way " · USB"
        // is appended, or "USB" stands alone when no kind is known.
        bool usb = string.Equals(d.BusType, "USB", StringComparison.OrdinalIgnoreCase)
                   || (d.DisplayName ?? "").IndexOf("(qua ", StringComparison.OrdinalIgnoreCase) >= 0;
        // SATA adds the media type, NVMe stands alone, and any other interface uses the media
        // type, or the bus type when the media type is empty.
        var kind = d.InterfaceKind == DiskInterfaceKind.NVMe ? "NVMe"
            : d.InterfaceKind == DiskInterfaceKind.SATA ? "SATA" + (d.MediaType.Length > 0 ? " " + d.MediaType : "")
            : (d.MediaType.Length > 0 ? d.MediaType : d.BusType);
        if (string.Equals(d.BusType, "RAID", StringComparison.OrdinalIgnoreCase)) kind += " (RAID)";
        return usb ? (kind.Length > 0 ? kind + " · USB" : "USB") : kind ?? "";
    }

    /// <summary>Drive icon key matching bus type: nvme / ssd / hdd / usb.</summary>
    public static string IconKeyOf(DiskDriveInfo? d)
    {
        if (d is null) return "hdd";
        // USB is checked first, so an NVMe drive in a USB enclosure gets the "usb" icon.
        if (string.Equals(d.BusType, "USB", StringComparison.OrdinalIgnoreCase)) return "usb";
        if (d.InterfaceKind == DiskInterfaceKind.NVMe) return "nvme";
        if (string.Equals(d.MediaType, "SSD", StringComparison.OrdinalIgnoreCase)) return "ssd";
        return "hdd";
    }

    /// <summary>Format "1000.2 GB" using the thousand-based GB.</summary>
    public static string FormatCapacity(long bytes) =>
        bytes > 0
            ? (bytes / 1e9).ToString("0.0", LanguageManager.Culture) + " GB"
            : "";

    /// <summary>Temperature thresholds (°C) for the Warn / Hot levels.</summary>
    public const double TempWarnFrom = 60.0;
    public const double TempHotFrom = 70.0;

    /// <summary>Nếu kích thước ổ đã được xác định thì dùng kết quả đó; nếu không thì tra
    /// cơ sở dữ liệu phỏng đoán theo model.</summary>
    private static SpecItem FormFactorItem(DiskDriveInfo d)
    {
        // Any basis other than Unknown, None included, uses the collected value; FormFactorText
        // turns an empty value into the long N/A sentence.
        if (d.FormFactorBasis != FormFactorBasis.Unknown)
            return new("Kích thước ổ", d.FormFactorText);

        // A lookup exception is logged and treated as no guess.
        IReadOnlyDictionary<string, string>? guessed = null; try { guessed = GuessDb.Find("disk", d.Model); } catch (Exception e) { Diag.Silent("DiskViewModel.Catch", e); }

        // This is passed as the fourth argument, SpecItem's checkUrl, which keeps it only when it
        // is an absolute https URL.
        var basis = SpecSearch.DiskFormFactor(d.Model) ?? "";
        if (guessed is null)
            return new("Kích thước ổ", d.FormFactorText,
                "Windows không có API đọc kích thước vật lý của ổ. "
                + "App chỉ ghi kích thước khi tên model ghi rõ (2230 / 2242 / 2280 / 2.5\" / mSATA); "
                + "không suy theo chuẩn bus. Xem nhãn trên ổ hoặc tra Part Number trên trang hãng.",
                basis);

        // Non-empty fields are joined in the fixed order Kind, FormFactor, Interface, and the
        // family follows after " - ".
        var parts = new List<string>();
        foreach (var field in new[] { "Kind", "FormFactor", "Interface" })
        {
            var v = GuessDb.Get(guessed, field);
            if (v.Length > 0) parts.Add(v);
        }
        var family = GuessDb.Get(guessed, "Family");
        // A database entry with none of these fields falls back to the same plain row as a missing
        // entry.
        if (parts.Count == 0 && family.Length == 0)
            return new("Kích thước ổ", d.FormFactorText,
                "Windows không có API đọc kích thước vật lý của ổ. "
                + "App chỉ ghi kích thước khi tên model ghi rõ (2230 / 2242 / 2280 / 2.5\" / mSATA); "
                + "không suy theo chuẩn bus. Xem nhãn trên ổ hoặc tra Part Number trên trang hãng.",
                basis);

        var text = $"Phỏng đoán " + string.Join(" ", parts) + (family.Length > 0 ? $" - {family}" : "");
        // A non-null guess basis makes the row an IsGuess row, and the popup is titled with the
        // drive model through GuessSubject.
        return new("Kích thước ổ (phỏng đoán)", text, null, basis,
            GuessDb.Get(guessed, "Basis")) { GuessSubject = d.Model };
    }

    public static string TempNoteOf(DiskDriveInfo? d)
    {
        // Returns "" whenever a temperature exists. Otherwise any SMART table or a health
        // percentage means the drive has no sensor; without those, the collector's reason or a
        // generic line is used.
        if (d == null || d.TemperatureC is not null) return "";
        if (d.AtaAttributes.Count > 0 || d.NvmeAttributes.Count > 0 || d.HealthPercent is not null)
            return "Ổ không có cảm biến nhiệt độ (S.M.A.R.T không có mục 190 / 194, "
                   + "ổ không hỗ trợ SCT) - không phải lỗi";
        if (!string.IsNullOrEmpty(d.SmartUnavailableReason))
            return "Không đọc được: " + d.SmartUnavailableReason;
        return "Không đọc được nhiệt độ của ổ";
    }

    /// <summary>
    /// The bounds are inclusive: 70 gives "Hot", 60 gives "Warn", and 59.9 gives "Ok".
    /// </summary>
    public static string TempLevelOf(double? c) => c is null ? "Unknown"
        : c >= TempHotFrom ? "Hot"
        : c >= TempWarnFrom ? "Warn" : "Ok";

    /// <summary>
    /// Only a trailing "(Gen n)" is removed, so "SATA-III 6.0Gb/s (Gen 3)" becomes "SATA-III
    /// 6.0Gb/s".
    /// </summary>
    private static string TransferText(DiskDriveInfo d) =>
        RxGenSuffix.Replace(d.TransferModeText ?? "", "");

    private static string ReadsWrites(DiskDriveInfo d)
    {
        // A missing side shows "—", for example "12.34 TB / —".
        if (d.TotalHostReadsGB is null && d.TotalHostWritesGB is null) return "";
        var r = d.TotalHostReadsText; var w = d.TotalHostWritesText;
        return (r.Length > 0 ? r : "—") + " / " + (w.Length > 0 ? w : "—");
    }

    private static string? HoursTip(ulong? hours)
    {
        // Null or zero hours gives no tooltip. 10000 hours is 416.7 days, which prints "≈ 417 ngày
        // (≈ 1.1 năm)"; the years part appears from 365 days on.
        if (hours is null or 0) return null;
        double days = hours.Value / 24.0;
        return "≈ " + days.ToString("N0", Inv) + " ngày"
            + (days >= 365 ? " (≈ " + (days / 365.25).ToString("N1", Inv) + " năm)" : "");
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly Regex RxGenSuffix
        = new(@"\s*\(Gen\s*\d+\)\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

}
