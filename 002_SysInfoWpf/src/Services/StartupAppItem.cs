/*
 * Describes one program launched at startup, found in the registry or a Startup folder, for a
 * startup manager list. Public properties carry what the UI shows. The internal properties keep
 * where the entry lives (a registry path and value name or a file path, plus an approval key path
 * and value name) for other code in the same assembly. Every label and color is recomputed on read
 * from the current language and the item's flags.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SysInfoWpf.Services
{
    public sealed class StartupAppItem
    {
        public string Name { get; set; }
        public string Command { get; set; }
        public string Publisher { get; set; }
        public string ExePath { get; set; }
        private string _description;
        /// <summary>
        /// Stored text is returned as-is in the non-English mode and translated through
        /// LanguageManager only when English is active.
        /// </summary>
        public string Description { get => LanguageManager.IsEnglish ? LanguageManager.Translate(_description, true) : _description; set => _description = value; }
        public bool IsSystemCritical { get; set; }
        public bool IsRecommendedDisable { get; set; }
        public StartupImpact Impact { get; set; }
        public bool IsEnabled { get; set; }
        public StartupSource Source { get; set; }

        public System.Windows.Media.ImageSource? AppIcon { get; set; }

        /// <summary>
        /// Internal, so only code in this assembly can read or set these location fields; none of
        /// the display properties below use them.
        /// </summary>
        internal string? ApprovedKeyPath { get; set; }
        internal string? ApprovedValueName { get; set; }

        internal string? RegistryPath { get; set; }
        internal string? ValueName { get; set; }
        internal string? FilePath { get; set; }

        /// <summary>
        /// Defaults to true, so an item counts as present until it is explicitly marked missing. A
        /// false value outranks every other flag in the recommendation text and color.
        /// </summary>
        public bool ExistsOnDisk { get; set; } = true;

        public string PublisherDisplay => !string.IsNullOrWhiteSpace(Publisher)
            ? (LanguageManager.IsEnglish ? "Publisher: " + Publisher : "Nhà phát hành: " + Publisher)
            : (LanguageManager.IsEnglish ? "Publisher: Unknown" : "Nhà phát hành: Không xác định");

        public string CommandDisplay => !string.IsNullOrWhiteSpace(Command)
            ? (LanguageManager.IsEnglish ? "Command: " + Command : "Lệnh: " + Command)
            : (LanguageManager.IsEnglish ? "Command: (Empty)" : "Lệnh: (Trống)");

        public string RecommendationText
        {
            get
            {
                bool isEn = LanguageManager.IsEnglish;
                // Checks run in priority order: a missing target wins over IsSystemCritical, which
                // wins over IsRecommendedDisable. An item that is both critical and missing
                // therefore reads "Broken path".
                if (!ExistsOnDisk) return isEn ? "Broken path (Should remove)" : "Đường dẫn hỏng (Nên xóa)";
                if (IsSystemCritical) return isEn ? "System / Driver (Keep enabled)" : "Hệ thống / Driver (Nên giữ)";
                if (IsRecommendedDisable) return isEn ? "Recommended to disable for faster boot" : "Khuyên tắt để mở máy nhanh";
                return isEn ? "Optional (user preference)" : "Tùy chọn theo nhu cầu";
            }
        }

        public string RecommendationColor
        {
            get
            {
                // Repeats the priority order of RecommendationText, so each text is always paired
                // with its own color.
                if (!ExistsOnDisk) return "#EF4444";
                if (IsSystemCritical) return "#0284C7";
                if (IsRecommendedDisable) return "#F59E0B";
                return "#64748B";
            }
        }

        public string SourceDisplayName
        {
            get
            {
                bool isEn = LanguageManager.IsEnglish;
                // Any source other than the four listed falls to "Other".
                return Source switch
                {
                    StartupSource.RegistryUser => isEn ? "Registry · Current User" : "Registry · Người dùng",
                    StartupSource.RegistryMachine => isEn ? "Registry · Local Machine (HKLM)" : "Registry · Máy (HKLM)",
                    StartupSource.StartupFolderUser => isEn ? "Startup Folder · User" : "Thư mục Startup · Người dùng",
                    StartupSource.StartupFolderMachine => isEn ? "Startup Folder · Common" : "Thư mục Startup · Máy",
                    _ => isEn ? "Other" : "Khác"
                };
            }
        }

        public string ImpactText
        {
            get
            {
                bool isEn = LanguageManager.IsEnglish;
                // Medium and any unlisted impact share the medium label; ImpactColor uses the same
                // fallback, so label and color agree.
                return Impact switch
                {
                    StartupImpact.Low => isEn ? "Low impact" : "Ảnh hưởng thấp",
                    StartupImpact.High => isEn ? "High impact" : "Ảnh hưởng cao",
                    _ => isEn ? "Medium impact" : "Ảnh hưởng trung bình"
                };
            }
        }

        public string ImpactColor => Impact switch
        {
            StartupImpact.Low => "#22C55E",
            StartupImpact.High => "#EF4444",
            _ => "#F59E0B"
        };

        /// <summary>
        /// Only IsEnabled decides this text and StatusColor; ExistsOnDisk and the recommendation
        /// flags do not affect it.
        /// </summary>
        public string StatusText => !IsEnabled ? (LanguageManager.IsEnglish ? "Disabled" : "Đã tắt") : (LanguageManager.IsEnglish ? "Enabled" : "Đang bật");

        public string StatusColor => !IsEnabled ? "#9CA3AF" : "#22C55E";

        public override string ToString() => Name ?? "";
    }
}
