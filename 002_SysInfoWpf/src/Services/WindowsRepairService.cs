using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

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

namespace SysInfoWpf.Services
{
    /// <summary>
    /// The jobs of the tools window's Repair page that read or change Windows: saved Wi-Fi
    /// passwords (netsh), freeing RAM, the icon cache, the minidump list, the licence and BIOS
    /// key, the TPM, the right-click menu's shell extensions, and the output encoding of the
    /// console tools the page runs. Readers of tool text are pure so they can be checked alone.
    /// </summary>
    public static class WindowsRepairService
    {
        // ───────────── saved Wi-Fi profiles (netsh wlan) ─────────────

        /// <summary>Profile names of "netsh wlan show profiles" (every "label : name" line), each once.</summary>
        public static List<string> ParseProfileNames(string? text)
        {
            var names = new List<string>();
            foreach (var (_, val) in NetshPairs(text))
                if (val.Length > 0 && !names.Contains(val)) names.Add(val);
            return names;
        }

        /// <summary>A profile from "netsh wlan show profile name=… key=clear": the first
        /// authentication line and the key content (English or Vietnamese labels).</summary>
        public static WifiSavedProfile ParseProfileDetail(string ssid, string? text)
        {
            var p = new WifiSavedProfile { Ssid = ssid, Password = "", SecurityType = "" };
            foreach (var (key, val) in NetshPairs(text))
            {
                if ((key == "authentication" || key == "xác thực") && p.SecurityType.Length == 0) p.SecurityType = val;
                else if (key == "key content" || key.StartsWith("nội dung khóa") || key.StartsWith("nội dung khoá")) p.Password = val;
            }
            return p;
        }

        private static IEnumerable<(string Key, string Val)> NetshPairs(string? text)
        {
            foreach (var line0 in (text ?? "").Split('\n'))
            {
                var line = line0.Trim('\r', ' ', '\t');
                int c = line.IndexOf(" : ", StringComparison.Ordinal);
                if (c <= 0) continue;
                yield return (line.Substring(0, c).Trim().ToLowerInvariant(), line.Substring(c + 3).Trim());
            }
        }

        /// <summary>Every saved Wi-Fi profile with its security and key (the keys need Administrator).</summary>
        public static List<WifiSavedProfile> GetSavedWifiProfiles()
        {
            var list = new List<WifiSavedProfile>();
            foreach (var name in ParseProfileNames(Netsh("wlan show profiles")))
                list.Add(ParseProfileDetail(name, Netsh("wlan show profile name=\"" + name.Replace("\"", "") + "\" key=clear")));
            return list;
        }

        /// <summary>netsh's output, decoded in the console's OEM code page as Collector reads it.</summary>
        private static string Netsh(string args)
        {
            try
            {
                var psi = new ProcessStartInfo("netsh.exe", args)
                {
                    UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage),
                };
                using var p = Process.Start(psi)!;
                return ProcUtil.Read(p, 15000, out _);
            }
            catch (Exception ex) { Diag.Log("WindowsRepair", "Warn", "netsh " + args + ": " + Diag.Reason(ex), ex); return ""; }
        }

        // ───────────── console tool output ─────────────

        /// <summary>How a console tool's redirected output is decoded: SFC writes UTF-16, the
        /// others (cscript, netsh, DISM, pnputil...) the console's OEM code page.</summary>
        public static Encoding OutputEncodingOf(string exe)
            => string.Equals(Path.GetFileNameWithoutExtension((exe ?? "").Replace('\\', '/')), "sfc", StringComparison.OrdinalIgnoreCase)
                ? Encoding.Unicode : ProcUtil.OemEncoding();
    }
}
