using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SysInfoWpf.Services;

namespace SysInfoWpf.Models
{
    // One disk as a card: a status badge (good / caution / bad / unknown), a temperature
    // tone, detail chips and a volume strip.
    //
    // Knows nothing about WPF brushes: the view resolves the tone strings through its
    // own styles.
    public sealed class DiskCardModel
    {
        // Temperature thresholds (°C).
        public const double CoolBelow = 45;
        /// <summary>
        /// Bounds for TempToneOf: above HotAbove is Hot, from CoolBelow up to HotAbove inclusive is
        /// Warm, and the rest is Cool. For example, 60 → Warm, 60.4 → Hot, 44.9 → Cool.
        /// </summary>
        public const double HotAbove = 60;
        // Health: a reported percentage below this is Caution.
        public const double GoodFrom = 90;
        /// <summary>
        /// Colour of the remainder segment. It is not in Palette, so no volume gets it.
        /// </summary>
        public const string OtherColor = "#94A3B8";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public sealed class VolumeFacts
        {
            public long Total { get; set; }
            public long Free { get; set; }
            public string Label { get; set; } = "";
            public string FileSystem { get; set; } = "";
        }

        // Replaceable volume-size source; the default asks Windows.
        public static Func<string, VolumeFacts> VolumeReader = ReadVolume;

        // Segment colours; the volume that hosts Windows always takes the first.
        public static readonly string[] Palette =
        { "#1D4ED8", "#6366F1", "#8B5CF6", "#10B981", "#EC4899", "#F59E0B", "#14B8A6", "#EF4444" };

        /// <summary>
        /// d must not be null. The card takes the Windows volume from this process's Windows
        /// folder, so the first palette colour goes to that volume's letter.
        /// </summary>
        public DiskCardModel(DiskDriveInfo d, string healthLabel, string healthPercentText)
        {
            if (d == null) throw new ArgumentNullException(nameof(d));
            HealthTone = HealthToneOf(d);
            // Reads like "Good 100 %" when there is a number; a blind drive shows plain "N/A".
            HealthText = HealthTone == "Unknown" && string.IsNullOrEmpty(healthPercentText)
                ? "N/A"
                : (string.IsNullOrEmpty(healthPercentText) ? (healthLabel ?? "N/A") : healthLabel + " " + healthPercentText);
            // Explain an N/A: a virtual disk gets a fixed sentence, otherwise the collector's
            // reason is passed through.
            string healthNote = HealthTone != "Unknown" ? ""
                : d.IsVirtual ? "Không đo được - ổ ảo không có cảm biến S.M.A.R.T thật"
                : "Không đo được" + (string.IsNullOrEmpty(d.SmartUnavailableReason) ? "" : " - " + d.SmartUnavailableReason);
            // A note is only built when no temperature was read. A measured drive has an empty
            // note, so HasTempNote is false.
            string tempNote = d.TemperatureC.HasValue ? "" : (d.IsVirtual ? "Không đo được - ổ ảo không có cảm biến nhiệt độ thật" : DiskViewModel.TempNoteOf(d));
            // Notes are composed in Vietnamese and go through Translate like the rest of the card
            // text.
            HealthNote = LanguageManager.Translate(healthNote);
            TempNote = LanguageManager.Translate(tempNote);
            TempTone = TempToneOf(d.TemperatureC);
            // Math.Round rounds halves to even: 47.6 → "48 °C", 46.5 → "46 °C".
            TempText = d.TemperatureC.HasValue
                ? Math.Round(d.TemperatureC.Value).ToString(Inv) + " \u00B0C"
                : "N/A";
            Chips = ChipsOf(d);
            Segments = SegmentsOf(d, Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        }

        public IReadOnlyList<DiskChip> Chips { get; }

        // Volume strip input: one segment per drive letter, sized from Windows' volume
        // report, plus an "Other" remainder. Empty when the drive has no capacity or no letters.
        public IReadOnlyList<DiskSegment> Segments { get; }
        public bool HasSegments => Segments.Count > 0;
        // Tone names come from one fixed vocabulary so the view can map them onto its brushes.
        public string HealthTone { get; }
        public string HealthText { get; }
        public string TempTone { get; }
        public string TempText { get; }
        public string HealthNote { get; }
        public string TempNote { get; }
        public bool HasHealthNote => !string.IsNullOrEmpty(HealthNote);
        public bool HasTempNote => !string.IsNullOrEmpty(TempNote);

        // Bad on a failed status, an NVMe critical warning, media errors or (non-NVMe) a
        // nonzero bad-sector count; Caution on a caution status or a percentage below GoodFrom.
        public static string HealthToneOf(DiskDriveInfo d)
        {
            // A null drive gets Unknown rather than an exception.
            if (d == null) return "Unknown";
            // The Bad checks run before every Caution or Good check, so a critical warning or a
            // bad-sector count outranks a Good status or a 100 % figure. Sector attributes are
            // read only for non-NVMe drives.
            bool sick = d.HealthStatus == DiskHealthStatus.Bad
                || (d.CriticalWarning.HasValue && d.CriticalWarning.Value != 0)
                || (d.MediaAndDataIntegrityErrors.HasValue && d.MediaAndDataIntegrityErrors.Value > 0)
                || (d.InterfaceKind != DiskInterfaceKind.NVMe && d.AtaAttributes.Any(IsBadSectorCount));
            if (sick) return "Bad";
            if (d.HealthStatus == DiskHealthStatus.Caution) return "Caution";
            // A percentage alone can demote a Good status: 89.9 → Caution, 90 → Good.
            if (d.HealthPercent.HasValue && d.HealthPercent.Value < GoodFrom) return "Caution";
            if (d.HealthStatus == DiskHealthStatus.Good) return "Good";
            // With no status and no percentage the tone is Unknown. A percentage of GoodFrom or
            // more, with no status, still counts as Good.
            return d.HealthPercent.HasValue ? "Good" : "Unknown";
        }

        // Attributes 05 / C5 / C6 with a nonzero low 32-bit raw value; an 05 row named as a
        // percentage is not a sector count.
        private static bool IsBadSectorCount(SmartAttribute a)
        {
            // Only the low 32 bits count. Raw 0x0000_0001_0000_0000 masks to 0 and is not a
            // bad-sector count.
            if (a == null || !(a.Raw.HasValue && (a.Raw.Value & 0xFFFFFFFFUL) != 0)) return false;
            string nm = a.Name ?? "";
            // Ids are compared exactly, so "5" or "c5" never match.
            if (a.Id == "05") return nm.IndexOf("Percentage", StringComparison.OrdinalIgnoreCase) < 0;
            return a.Id == "C5" || a.Id == "C6";
        }

        public static string TempToneOf(double? c)
        {
            if (!c.HasValue) return "Unknown";
            if (c.Value > HotAbove) return "Hot";
            return c.Value >= CoolBelow ? "Warm" : "Cool";
        }

        // Only facts the drive reports, in a fixed order; a missing fact adds no chip.
        public static List<DiskChip> ChipsOf(DiskDriveInfo d)
        {
            // The chip order is interface, form factor, data written, power-on hours, power-on
            // count. d must not be null.
            var chips = new List<DiskChip>();
            string iface = InterfaceChipText(d);
            if (iface.Length > 0)
                chips.Add(new DiskChip("\u26A1", iface,
                    "Chuẩn giao tiếp đang chạy" + (string.IsNullOrEmpty(d.TransferModeText) ? "" : ": " + d.TransferModeText), "Interface"));
            // A form-factor text with FormFactorBasis.None adds no chip.
            if (d.FormFactorBasis != FormFactorBasis.None && !string.IsNullOrEmpty(d.FormFactor))
                chips.Add(new DiskChip("\u25AD", d.FormFactor, "Kích thước vật lý", "Form"));
            // Zero written data adds no chip.
            if (d.TotalHostWritesGB.HasValue && d.TotalHostWritesGB.Value > 0)
            {
                double gb = d.TotalHostWritesGB.Value;
                // Decimal steps: 950 GB → "950 GB", 1500 GB → "1.50 TBW".
                string sz = gb >= 1000 ? (gb / 1000).ToString("N2", Inv) + " TBW" : gb.ToString("N0", Inv) + " GB";
                chips.Add(new DiskChip("\uD83D\uDCDD", "Đã ghi: " + sz,
                    "Tổng dữ liệu đã ghi (Total Host Writes) - so với TBW hãng công bố", "Tbw"));
            }
            if (d.PowerOnHours.HasValue)
            {
                // The tooltip shows whole days: 1254 h / 24 = 52.25 → "52".
                double days = d.PowerOnHours.Value / 24.0;
                chips.Add(new DiskChip("\u23F1\uFE0F", "Giờ chạy: " + d.PowerOnHours.Value.ToString("N0", Inv) + " giờ",
                    DiskViewModelText.L("Thời gian hoạt động ≈ " + days.ToString("N0", Inv) + " ngày", "Power-On Hours ≈ " + days.ToString("N0", Inv) + " days"), "Hours"));
            }
            if (d.PowerOnCount.HasValue)
            {
                chips.Add(new DiskChip("\uD83D\uDD04", "Số lần bật: " + d.PowerOnCount.Value.ToString("N0", Inv) + " lần",
                    DiskViewModelText.L("Số lần bật nguồn", "Power On Count"), "Neutral"));
            }
            return chips;
        }

        // Interface value: NVMe → "NVMe PCIe 4.0 x4"; SATA → "SATA III 6 Gb/s · SSD".
        // Falls back to the interface text or bus type where the detail is unknown.
        public static string InterfaceChipText(DiskDriveInfo d)
        {
            if (d == null) return "";
            if (d.InterfaceKind == DiskInterfaceKind.NVMe)
            {
                // Generation and lanes each fall back on their own, so a current generation can
                // appear with the maximum lane count. With neither known the text is plain "NVMe".
                int? gen = d.PcieCurrentGen ?? d.PcieMaxGen;
                int? ln = d.PcieCurrentLanes ?? d.PcieMaxLanes;
                return "NVMe" + (gen.HasValue ? " PCIe " + gen.Value.ToString(Inv) + ".0" : "")
                              + (ln.HasValue ? " x" + ln.Value.ToString(Inv) : "");
            }
            if (d.InterfaceKind == DiskInterfaceKind.SATA)
            {
                int? gen = d.SataCurrentGen ?? d.SataMaxGen;
                // Generation 4, or no generation, gives plain "SATA". A media type other than HDD
                // or SSD adds no suffix.
                string speed = gen == 3 ? "SATA III 6 Gb/s" : gen == 2 ? "SATA II 3 Gb/s" : gen == 1 ? "SATA I 1.5 Gb/s" : "SATA";
                return speed + (string.Equals(d.MediaType, "HDD", StringComparison.OrdinalIgnoreCase) ? " · HDD"
                              : string.Equals(d.MediaType, "SSD", StringComparison.OrdinalIgnoreCase) ? " · SSD" : "");
            }
            // For USB and other kinds: the composed interface text, else the bus type, else "".
            return string.IsNullOrEmpty(d.InterfaceText) ? (d.BusType ?? "") : d.InterfaceText;
        }

        // Slice list for the capacity strip, in drive-letter order. Each letter of this
        // drive gets its own segment, weighted by the volume's total size against the
        // drive's capacity and coloured from the palette (the Windows volume keeps the first
        // colour). What is left over (EFI / Recovery / unlettered partitions, unallocated
        // space) appears as "Other" when it is more than 1 % of the drive.
        public static List<DiskSegment> SegmentsOf(DiskDriveInfo d, string windowsDir)
        {
            var segs = new List<DiskSegment>();
            // An empty list makes HasSegments false, and the view hides the strip.
            if (d == null || d.CapacityBytes <= 0) return segs;

            string winVolume = "";
            // "C:\Windows" → "C:". Without a drive-letter prefix winVolume stays "", and no letter
            // gets the Windows colour.
            if (!string.IsNullOrEmpty(windowsDir) && windowsDir.Length >= 2 && windowsDir[1] == ':')
                winVolume = windowsDir.Substring(0, 2).ToUpperInvariant();

            long positive = 0;               // sum of Windows' reports, the weight base
            int ci = 1;                      // 0 is the Windows colour and it is spoken for

            foreach (string raw in d.DriveLetters)
            {
                // Tolerate a trailing slash or a bare letter, then normalise to "X:".
                string letter = (raw ?? "").Trim().TrimEnd('\\', '/').ToUpperInvariant();
                if (letter.Length == 1) letter += ":";
                if (letter.Length == 0) continue;

                VolumeFacts v = null;
                // A reader that throws, or a null reader, is treated as a volume with no size.
                try { v = VolumeReader?.Invoke(letter); } catch { v = null; }

                bool isWindows = letter == winVolume;
                string color = isWindows ? Palette[0] : Palette[ci++ % Palette.Length];

                // The fixed 0.05 weight is not added to positive, so the bytes of this volume end
                // up in the Other share.
                if (v == null || v.Total <= 0)
                {
                    // Mounted but no size reported: keep it visible as a named lane rather than dropping it.
                    segs.Add(new DiskSegment { Name = letter + (isWindows ? " Windows" : ""),
                        Detail = "", ToolTip = LanguageManager.Translate(letter + " – không đọc được dung lượng"),
                        Weight = 0.05, UsedPercent = 0, Color = color, SoftColor = Soft(color) });
                    continue;
                }

                // A Free larger than Total gives 0 used, not a negative value.
                long used = Math.Max(0L, v.Total - v.Free);
                positive += v.Total;
                // Clamped to 0–100 for the bar fill.
                double usedPct = Math.Max(0, Math.Min(100, (used * 100.0) / v.Total));
                // A blank label falls back to "Windows" for the Windows volume and "Data"
                // otherwise.
                string vremark = !string.IsNullOrWhiteSpace(v.Label) ? v.Label.Trim() : (isWindows ? "Windows" : "Data");
                segs.Add(new DiskSegment
                {
                    Name = letter + " " + vremark,
                    Detail = Gb(used) + " / " + Gb(v.Total),
                    ToolTip = LanguageManager.IsEnglish
                        ? letter + " " + vremark + (string.IsNullOrEmpty(v.FileSystem) ? "" : " (" + v.FileSystem + ")")
                          + "\nUsed " + Gb(used) + " / " + Gb(v.Total) + " (" + Math.Round(usedPct).ToString(Inv) + " %)" + "\nFree " + Gb(v.Free)
                        : letter + " " + vremark + (string.IsNullOrEmpty(v.FileSystem) ? "" : " (" + v.FileSystem + ")")
                          + "\nĐã dùng " + Gb(used) + " / " + Gb(v.Total) + " (" + Math.Round(usedPct).ToString(Inv) + " %)" + "\nCòn trống " + Gb(v.Free),
                    Weight = (double)v.Total / d.CapacityBytes,
                    UsedPercent = usedPct,
                    Color = color,
                    SoftColor = Soft(color)
                });
            }

            // EFI / Recovery / unlettered partitions / unallocated space. Only named when it
            // is more than a rounding sliver.
            long other = d.CapacityBytes - positive;
            // For example, a 1000 GB drive with C: 500 GB and D: 400 GB leaves 100 GB, which is
            // above the 10 GB cut-off, so Other gets weight 0.1. If no volume could be read, Other
            // takes the whole capacity. If the reported totals reach the capacity, no Other is
            // added.
            if (segs.Count > 0 && other > d.CapacityBytes * 0.01)
                segs.Add(new DiskSegment { Name = LanguageManager.IsEnglish ? "Other" : "Khác", Detail = Gb(other),
                    ToolTip = (LanguageManager.IsEnglish
                        ? "EFI / Recovery / unmounted partitions / unallocated space: "
                        : "EFI / Recovery / phân vùng không có ký tự / vùng chưa chia: ") + Gb(other),
                    Weight = (double)other / d.CapacityBytes,
                    UsedPercent = 0, Color = OtherColor, SoftColor = Soft(OtherColor), IsOther = true });

            return segs;
        }

        /// <summary>
        /// WPF #AARRGGBB with alpha 0x40 (about 25 %): "#1D4ED8" → "#401D4ED8".
        /// </summary>
        private static string Soft(string hex) => "#40" + hex.TrimStart('#');

        // Volume facts from Windows (DriveInfo). Null on an unready or unreadable volume.
        private static VolumeFacts ReadVolume(string letter)
        {
            try
            {
                var di = new DriveInfo(letter);
                // A volume that is not ready returns null and shows as an unread lane.
                if (!di.IsReady) return null;
                return new VolumeFacts { Total = di.TotalSize, Free = di.TotalFreeSpace,
                    Label = di.VolumeLabel ?? "", FileSystem = di.DriveFormat ?? "" };
            }
            catch { return null; }
        }

        // Decimal units: one decimal under 10 GB, whole GB under 1 TB, then TB with up to
        // two decimals: 9.5 GB, 931 GB, 1.89 TB.
        private static string Gb(long bytes) => Gb(bytes, LanguageManager.Culture);
        // Same rule with an explicit culture (invariant when null).
        public static string Gb(long bytes, CultureInfo culture)
        {
            var c = culture ?? Inv;
            double gb = bytes / 1e9;
            // Examples: 9.5e9 bytes → "9.5 GB", 931e9 → "931 GB", 1.5e12 → "1.5 TB". The decimal
            // separator follows the culture.
            if (gb >= 1000) return (gb / 1000).ToString("0.0#", c) + " TB";
            if (gb >= 10) return gb.ToString("0", c) + " GB";
            return gb.ToString("0.0", c) + " GB";
        }
    }

    // Vietnamese / English pick for labels used only by this model.
    internal static class DiskViewModelText
    {
        /// <summary>
        /// Chosen at call time, so the text follows the language in effect when the model is built.
        /// </summary>
        internal static string L(string vi, string en) =>
            LanguageManager.IsEnglish ? en : vi;
    }
}
