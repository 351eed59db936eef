using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using SysInfoWpf.Services;

namespace SysInfoWpf.Models
{
    // One SMART attribute row.
    public sealed class SmartAttribute
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public ulong? Raw { get; set; }
        /// <summary>
        /// The value is padded to 12 hex digits: 5 → "000000000005". Larger values print more
        /// digits. No raw value gives "".
        /// </summary>
        public string RawHex => Raw.HasValue ? Raw.Value.ToString("X12", CultureInfo.InvariantCulture) : "";

        /// <summary>Human display of the raw value ("1,254 h", "36 °C").</summary>
        public string Display { get; set; }

        public int? Current { get; set; }
        public int? Worst { get; set; }
        public int? Threshold { get; set; }

        /// <summary>Where the row came from.</summary>
        public string Source { get; set; }
    }

    // Physical drive facts. The collector fills them; the view models display them.
    public sealed class DiskDriveInfo
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public int Index { get; set; }
        public string Model { get; set; } = "";

        /// <summary>
        /// The name shown everywhere; falls back to <see cref="Model"/> when none is set.
        /// </summary>
        public string DisplayName
        {
            // A whitespace-only name counts as unset.
            get => !string.IsNullOrWhiteSpace(_displayName) ? _displayName : Model;
            set => _displayName = value;
        }
        private string _displayName;
        public long CapacityBytes { get; set; }
        public string MediaType { get; set; } = "";            // SSD / HDD / Unspecified
        public string BusType { get; set; } = "";
        public string Firmware { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public string BridgeName { get; set; } = "";           // USB bridge

        public DiskInterfaceKind InterfaceKind { get; set; }   // NVMe / SATA / USB / Other
        public string InterfaceName { get; set; } = "";        // "NVMe" / "SATA" / "USB" / raw BusType
        public string InterfaceVersion { get; set; } = "";     // "3.0" / "3.1" / "3.2"
        public string TransferModeText { get; set; } = "";     // ATA "SATA-III 6.0Gb/s"
        /// <summary>
        /// Examples: USB with version "3.2" → "USB 3.2", SATA with "3.0" → "SATA (3.0)". Without a
        /// version the text is the bare InterfaceName.
        /// </summary>
        public string InterfaceText =>
            !string.IsNullOrEmpty(InterfaceVersion)
                ? (InterfaceKind != DiskInterfaceKind.SATA
                    ? InterfaceName + " " + InterfaceVersion
                    : InterfaceName + " (" + InterfaceVersion + ")")
                : InterfaceName;

        // PCIe link generation / lanes.
        public int? PcieCurrentGen { get; set; }
        public int? PcieCurrentLanes { get; set; }
        public int? PcieMaxGen { get; set; }
        public int? PcieMaxLanes { get; set; }
        // SATA generation: the currently negotiated one, and the highest supported.
        public int? SataCurrentGen { get; set; }
        public int? SataMaxGen { get; set; }

        // Physical form: M.2 size code for NVMe (2230/2242/2280), "2.5 inch" / "3.5 inch" for SATA.
        public string FormFactor { get; set; } = "";
        public string FormFactorText => string.IsNullOrEmpty(FormFactor) ? FormFactorNa : FormFactor;
        public FormFactorBasis FormFactorBasis { get; set; }
        /// <summary>
        /// Shown through FormFactorText whenever FormFactor is empty.
        /// </summary>
        public const string FormFactorNa =
            "N/A - Windows không công bố kích thước vật lý, tên model không ghi (2230 / 2242 / 2280 / 2.5\")";

        /// <summary>
        /// Normalized health status and percentage.
        /// </summary>
        public DiskHealthStatus HealthStatus { get; set; }
        public double? HealthPercent { get; set; }
        /// <summary>
        /// Example: Good with 87.6 → "Good (88 %)". Unknown never shows a percentage.
        /// </summary>
        public string HealthStatusText =>
            HealthStatus == DiskHealthStatus.Unknown ? "Unknown"
            : HealthPercent.HasValue ? HealthStatus + " (" + Math.Round(HealthPercent.Value).ToString(Inv) + " %)"
            : HealthStatus.ToString();

        public string HealthSource { get; set; } = "";

        // Windows storage-management facts.
        public string WindowsHealth { get; set; } = "";            // Healthy/Warning/Unhealthy
        public string WindowsOperationalStatus { get; set; } = ""; // OK/Predicted failure/...
        public double? TemperatureC { get; set; }

        // SMART usage summary.
        public double? TotalHostReadsGB { get; set; }
        public double? TotalHostWritesGB { get; set; }
        public double? TotalReadsTb { get; set; }   // TB shown next to GB
        public double? TotalWritesTb { get; set; }
        public string TotalHostReadsText => FormatDataSize(TotalHostReadsGB);
        public string TotalHostWritesText => FormatDataSize(TotalHostWritesGB);
        public ulong? PowerOnCount { get; set; }
        public ulong? PowerOnHours { get; set; }
        /// <summary>
        /// Invariant N0 with a fixed Vietnamese unit: 12345 → "12,345 giờ". "" when no value is
        /// known.
        /// </summary>
        public string PowerOnHoursText => PowerOnHours.HasValue ? PowerOnHours.Value.ToString("N0", Inv) + " giờ" : "";
        public string PowerOnCountText => PowerOnCount.HasValue ? PowerOnCount.Value.ToString("N0", Inv) + " lần" : "";
        public ulong? UnsafeShutdowns { get; set; }
        public double? WriteAmplification { get; set; }
        public long? SpindleSpeedRpm { get; set; }
        // NVMe health-log facts: Critical Warning, Available Spare, Percentage Used,
        // Media and Data Integrity Errors, Error Information Log Entries.
        public byte? CriticalWarning { get; set; }
        public int? AvailableSparePercent { get; set; }
        public int? AvailableSpareThreshold { get; set; }
        public int? PercentageUsed { get; set; }
        public ulong? MediaAndDataIntegrityErrors { get; set; }
        public ulong? ErrorInfoLogEntries { get; set; }

        /// <summary>
        /// True when any SMART table or usage fact exists for the drive.
        /// </summary>
        public bool HasSmart =>
            NvmeAttributes.Count > 0 || AtaAttributes.Count > 0 || HealthPercent.HasValue
            || PowerOnHours.HasValue || TotalHostWritesGB.HasValue || TemperatureC.HasValue;

        /// <summary>
        /// "" when no temperature is known. The card's own TempText uses "N/A" instead.
        /// </summary>
        public string TemperatureText => TemperatureC.HasValue ? Math.Round(TemperatureC.Value).ToString(Inv) + " °C" : "";

        // True for VMware / Virtual / Msft-Virtual / QEMU-style disks, which must not look
        // like real SMART.
        public bool IsVirtual { get; set; }

        // Case-insensitive model-name patterns of virtual disks.
        private static readonly Regex RxVirtual = new Regex(
            @"(?i)\bVMware\b|\bVirtual\s*(Disk|NVMe|SATA|IDE|HD)\b|Msft\s+Virtual|\bVBOX\b|VirtualBox|\bQEMU\b|\bVirtIO\b|Red\s*Hat|\bXen\b|Parallels|\bHyper-?V\b|Arsenal|\bvDisk\b",
            RegexOptions.CultureInvariant);

        public static bool LooksVirtual(string model, string busType, string pnp)
        {
            // The bus type is checked first, then the model name, then the PnP id. "File Backed
            // Virtual" with spaces also matches.
            string bt = (busType ?? "").Trim();
            if (bt == "14" || bt == "15"   // Virtual / FileBackedVirtual bus
                || bt.Equals("Virtual", StringComparison.OrdinalIgnoreCase)
                || bt.Replace(" ", "").Equals("FileBackedVirtual", StringComparison.OrdinalIgnoreCase))
                return true;
            if (RxVirtual.IsMatch(model ?? "")) return true;
            string p = pnp ?? "";
            return p.IndexOf("VEN_VMWARE", StringComparison.OrdinalIgnoreCase) >= 0
                || p.IndexOf("VEN_MSFT&PROD_VIRTUAL", StringComparison.OrdinalIgnoreCase) >= 0
                || p.IndexOf("VBOX", StringComparison.OrdinalIgnoreCase) >= 0
                || p.IndexOf("QEMU", StringComparison.OrdinalIgnoreCase) >= 0
                || p.IndexOf("VEN_15AD", StringComparison.OrdinalIgnoreCase) >= 0; // VMware vendor ID
        }
        public List<string> DriveLetters { get; } = new List<string>();  // volumes on this drive
        /// <summary>
        /// The first stored entry, not normalised. "" when the drive has no letters.
        /// </summary>
        public string WindowsDriveLetter => DriveLetters.Count > 0 ? DriveLetters[0] : "";

        // SMART collection: the channel that answered, the attribute tables, and the reason
        // the view shows when there is no table.
        public string SmartSource { get; set; } = "";
        public string SmartUnavailableReason { get; set; } = "";
        public List<SmartAttribute> NvmeAttributes { get; } = new List<SmartAttribute>();
        public List<SmartAttribute> AtaAttributes { get; } = new List<SmartAttribute>();

        public static string FormatDataSize(double? gb)
        {
            if (!gb.HasValue) return "";
            // Examples: 950.4 → "950 GB", 1500 → "1.50 TB". Null gives "".
            return gb.Value >= 1000 ? (gb.Value / 1000.0).ToString("N2", Inv) + " TB"
                                    : gb.Value.ToString("N0", Inv) + " GB";
        }
    }
}
