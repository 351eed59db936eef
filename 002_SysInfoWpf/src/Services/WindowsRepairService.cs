using System;
using System.Collections.Concurrent;

namespace SysInfoWpf.Services
{
    public class WifiSavedProfile
    {
        public string Ssid { get; set; }
        public string Password { get; set; }
        public string SecurityType { get; set; }
        /// <summary>
        /// Display fallback only; SecurityType itself is left unchanged.
        /// </summary>
        public string Security => !string.IsNullOrWhiteSpace(SecurityType) ? SecurityType : "WPA2/WPA3";
        public string PasswordDisplay => !string.IsNullOrWhiteSpace(Password) ? Password : "(Mạng mở / Không có mật khẩu)";
    }

    public sealed class WindowsLicenseInfo
    {
        public string BiosProductKey { get; set; } = "";
        public string ActivationStatus { get; set; } = "Đang kiểm tra...";
        public string LicenseChannel { get; set; } = "";
        public RepairParsers.WinLicenseState State { get; set; } = RepairParsers.WinLicenseState.Unknown;
        /// <summary>
        /// Keys shorter than 20 chars count as absent.
        /// </summary>
        public bool HasBiosKey => !string.IsNullOrWhiteSpace(BiosProductKey) && BiosProductKey.Length >= 20;
        public string BiosProductKeyMasked => SecretRedactor.MaskProductKey(BiosProductKey);
        public bool Permanent { get; set; }
        /// <summary>
        /// Requires both the Licensed state and the Permanent flag.
        /// </summary>
        public bool IsPermanentlyActivated => State == RepairParsers.WinLicenseState.Licensed && Permanent;
    }

    public sealed class PowerStorageTweaksInfo
    {
        public bool IsHibernateEnabled { get; set; }
        public long HiberfilSizeBytes { get; set; }
        /// <summary>
        /// A size of zero or below shows as "0 GB".
        /// </summary>
        public string HiberfileSizeDisplay => HiberfilSizeBytes > 0 ? StorageToolsService.FormatBytes(HiberfilSizeBytes) : "0 GB";
        public bool IsFastStartupEnabled { get; set; }
        public bool IsFastStartupEffective { get; set; }
        public bool IsUltimatePerformanceActive { get; set; }
        public bool IsTelemetryDisabled { get; set; }
        public RepairParsers.HiberFile HiberFile { get; set; } = RepairParsers.HiberFile.Unknown;
    }

    public sealed class ContextMenuItem
    {
        public string RegistryPath { get; set; }
        public string KeyName { get; set; }
        /// <summary>
        /// A leading '-' marks a disabled entry, and CleanName strips every leading dash.
        /// </summary>
        public string CleanName => KeyName?.TrimStart('-') ?? "";
        public string TargetLocation { get; set; }
        public string ClsidOrCommand { get; set; }
        public bool IsEnabled => !(KeyName ?? "").StartsWith("-");
        public string StatusDisplay => IsEnabled ? "Đang bật" : "Đã tắt";
        /// <summary>
        /// Keeps the dash so the path addresses the key as stored.
        /// </summary>
        public string FullKeyPath => RegistryPath + "\\" + KeyName;
    }
}
