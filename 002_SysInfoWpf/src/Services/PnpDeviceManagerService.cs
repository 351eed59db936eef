/*
 * Holds the data shown by a screen that blocks driver updates. PnpDeviceItem describes one Plug
 * and Play device and whether its driver updates are blocked. BlockedDriverEntry names one blocked
 * hardware ID, and DriverBlockSnapshot gathers the policy flags, a count and the blocked-ID list
 * into one reading. Display text and colors are computed on each read from
 * LanguageManager.IsEnglish and IsBlocked.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Win32;

namespace SysInfoWpf.Services
{
    public sealed class BlockedDriverEntry
    {
        public string HardwareId { get; set; }
        public string DeviceName { get; set; }
        /// <summary>
        /// The default class label is stored in Vietnamese and translated only on read when English
        /// is active, so an entry with no class set still shows a label.
        /// </summary>
        private string _classDisplay = "Thiết bị phần cứng";
        public string ClassDisplay { get => LanguageManager.IsEnglish ? LanguageManager.Translate(_classDisplay, true) : _classDisplay; set => _classDisplay = value; }
        public string IconKey { get; set; } = "driver";
    }

    public sealed class DriverBlockSnapshot
    {
        public bool GlobalExcludeWUDrivers { get; set; }
        public bool MdmExcludeWUDrivers { get; set; }
        public bool PerDeviceRestrictionEnabled { get; set; }
        public int TotalBlockedDevices { get; set; }
        /// <summary>
        /// Nullable, so a missing value can be told apart from an explicit 0.
        /// </summary>
        public int? SearchOrderConfig { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add entries without a null check.
        /// </summary>
        public List<BlockedDriverEntry> BlockedHardwareIds { get; set; } = new();
    }

    public sealed class PnpDeviceItem
    {
        public string Name { get; set; }
        public string DeviceClass { get; set; }
        public string PnpClassRaw { get; set; }
        private string _deviceClassDisplay;
        public string DeviceClassDisplay { get => LanguageManager.IsEnglish ? LanguageManager.Translate(_deviceClassDisplay, true) : _deviceClassDisplay; set => _deviceClassDisplay = value; }
        public string DeviceManagerCategory { get; set; }
        public string Manufacturer { get; set; }
        public string HardwareId { get; set; }
        public string DriverVersion { get; set; }
        public string DriverDate { get; set; }
        public string DriverProvider { get; set; }
        public string DeviceStatus { get; set; } = "OK";
        public string IconKey { get; set; } = "pc";
        public bool IsBlocked { get; set; }
        /// <summary>
        /// Starts empty rather than null, so code can enumerate or add IDs for a device with none
        /// found.
        /// </summary>
        public List<string> AllHardwareIds { get; set; } = new();

        public string ManufacturerAndDriver
        {
            get
            {
                bool isEn = LanguageManager.IsEnglish;
                // Blank version or date parts are dropped rather than shown empty. For example,
                // Manufacturer blank, DriverVersion "10.1" and DriverDate blank give "Vendor:
                // Unknown vendor · v10.1" in English.
                string m = string.IsNullOrWhiteSpace(Manufacturer) ? (isEn ? "Unknown vendor" : "Không rõ hãng") : Manufacturer;
                string v = string.IsNullOrWhiteSpace(DriverVersion) ? "" : " · v" + DriverVersion;
                string d = string.IsNullOrWhiteSpace(DriverDate) ? "" : " (" + DriverDate + ")";
                return isEn ? $"Vendor: {m}{v}{d}" : $"Hãng: {m}{v}{d}";
            }
        }

        /// <summary>
        /// The "Hardware ID:" label is the same in both languages; only the placeholder for a
        /// missing ID is translated.
        /// </summary>
        public string HardwareIdDisplay => !string.IsNullOrWhiteSpace(HardwareId)
            ? "Hardware ID: " + HardwareId
            : (LanguageManager.IsEnglish ? "Hardware ID: (None)" : "Hardware ID: (Không có)");

        /// <summary>
        /// The button offers the opposite of the current state, and it flips together with the
        /// badge text and color on IsBlocked.
        /// </summary>
        public string ActionButtonText => IsBlocked
            ? (LanguageManager.IsEnglish ? "Unblock driver" : "Bỏ chặn driver")
            : (LanguageManager.IsEnglish ? "Block updates" : "Chặn cập nhật");

        public string StatusBadgeText => IsBlocked
            ? (LanguageManager.IsEnglish ? "UPDATES BLOCKED" : "ĐÃ CHẶN UPDATE")
            : (LanguageManager.IsEnglish ? "UPDATES ALLOWED" : "ĐANG MỞ UPDATE");

        public string StatusBadgeColor => IsBlocked ? "#EF4444" : "#10B981";

        public override string ToString() => Name ?? "";
    }
}
