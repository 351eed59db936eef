/*
 * Defines the list items for a bloatware removal feature. BloatwareItem describes an installed
 * Win32/MSI program or Appx package found on the machine. RemovedBloatwareEntry records an item
 * that was removed so it can be restored later. Both keep raw data in settable properties and
 * build bilingual display text on every read from LanguageManager.IsEnglish, so after a language
 * switch the next binding read shows the new language. RemovedBloatwareEntry works out its restore
 * options when read, checking in order for a local manifest on disk, then a Winget ID, then a
 * Store product ID.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace SysInfoWpf.Services
{
    public sealed class BloatwareItem
    {
        public string Name { get; set; }
        private string _description;
        /// <summary>
        /// In the non-English mode the stored text is returned unchanged. It is passed through
        /// LanguageManager.Translate only when English is active, and the setter stores it as
        /// given.
        /// </summary>
        public string Description { get => LanguageManager.IsEnglish ? LanguageManager.Translate(_description, true) : _description; set => _description = value; }
        public string Publisher { get; set; }
        public string Version { get; set; }
        public BloatwareCategory Category { get; set; }
        public BloatwareSafety Safety { get; set; }
        public bool IsSelected { get; set; }
        public bool IsAppx { get; set; }
        public string UninstallString { get; set; }
        public string QuietUninstallString { get; set; }
        public string PackageFullName { get; set; }
        public string PackageFamilyName { get; set; }
        public string InstallLocation { get; set; }
        public bool ProvisionedOnly { get; set; }
        public string WingetId { get; set; }
        public string StoreProductId { get; set; }
        public string DisplayIcon { get; set; }

        public System.Windows.Media.ImageSource? AppIcon { get; set; }
        public bool HasAppIcon => AppIcon != null;

        /// <summary>
        /// Gives an icon key that does not depend on AppIcon: one fixed key for Appx packages and
        /// "apps" for all others.
        /// </summary>
        public string DefaultIconKey => IsAppx ? "g:E719:#0078D4" : "apps";

        public string PublisherAndVersion
        {
            get
            {
                bool isEn = LanguageManager.IsEnglish;
                // A blank or whitespace Publisher becomes "Unknown"/"Không rõ". For example, in
                // English with Publisher null and IsAppx false, the result is "Publisher: Unknown
                // ·  Version: " plus DisplayVersion(Version) plus "  ·  Win32/MSI Application".
                string p = string.IsNullOrWhiteSpace(Publisher) ? (isEn ? "Unknown" : "Không rõ") : Publisher;
                string v = isEn ? "  ·  Version: " + BloatwareNames.DisplayVersion(Version) : "  ·  Phiên bản: " + BloatwareNames.DisplayVersion(Version);
                string t = IsAppx ? (isEn ? "  ·  Microsoft Store Package (Appx)" : "  ·  Gói Microsoft Store (Appx)") : (isEn ? "  ·  Win32/MSI Application" : "  ·  Ứng dụng Win32/MSI");
                return isEn ? $"Publisher: {p}{v}{t}" : $"Nhà phát triển: {p}{v}{t}";
            }
        }

        public string PackageTypeLabel => IsAppx
            ? (LanguageManager.IsEnglish ? "Microsoft Store Package (Appx)" : "Gói Microsoft Store (Appx)")
            : (LanguageManager.IsEnglish ? "Win32/MSI Application" : "Ứng dụng Win32/MSI");

        /// <summary>
        /// Any category other than the four named ones falls to the "Other Store Apps" label.
        /// </summary>
        public string CategoryName => Category switch
        {
            BloatwareCategory.OEM => LanguageManager.IsEnglish ? "OEM · Preinstalled" : "OEM · Hãng máy",
            BloatwareCategory.TrialAV => LanguageManager.IsEnglish ? "Trial Antivirus" : "Antivirus dùng thử",
            BloatwareCategory.Sponsored => LanguageManager.IsEnglish ? "Sponsored · Promotional" : "Quảng cáo · Tài trợ",
            BloatwareCategory.WindowsBundle => LanguageManager.IsEnglish ? "Bundled Windows / AI Apps" : "Gói kèm Windows / AI",
            _ => LanguageManager.IsEnglish ? "Other Store Apps" : "Ứng dụng Store khác"
        };

        /// <summary>
        /// Safety values other than Recommended and Caution read as Optional. SafetyColor below
        /// uses the same split, so the text and the badge color stay matched.
        /// </summary>
        public string SafetyText => Safety switch
        {
            BloatwareSafety.Recommended => LanguageManager.IsEnglish ? "Safe to remove" : "Khuyên gỡ",
            BloatwareSafety.Caution => LanguageManager.IsEnglish ? "Review before removing" : "Cân nhắc",
            _ => LanguageManager.IsEnglish ? "Optional" : "Tùy chọn"
        };

        public string SafetyColor => Safety switch
        {
            BloatwareSafety.Recommended => "#22C55E",
            BloatwareSafety.Caution => "#F59E0B",
            _ => "#38BDF8"
        };

        public override string ToString() => Name ?? "";
    }
    public sealed class RemovedBloatwareEntry
    {
        /// <summary>
        /// Each new entry gets a fresh GUID in "N" format (32 hex digits, no hyphens) unless
        /// another value is assigned afterwards.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; }
        public string Publisher { get; set; }
        public string Version { get; set; }
        private string _categoryName;
        public string CategoryName { get => LanguageManager.IsEnglish ? LanguageManager.Translate(_categoryName, true) : _categoryName; set => _categoryName = value; }
        public bool IsAppx { get; set; }
        public string PackageFullName { get; set; }
        public string PackageFamilyName { get; set; }
        public string InstallLocation { get; set; }
        public string WingetId { get; set; }
        public string StoreProductId { get; set; }
        public string RemovedScope { get; set; }
        public string UserSid { get; set; }
        /// <summary>
        /// Defaults to local time at creation. RemovedAtFormatted shows it day-first, down to the
        /// minute.
        /// </summary>
        public DateTime RemovedAt { get; set; } = DateTime.Now;

        public string RemovedAtFormatted => RemovedAt.ToString("dd/MM/yyyy HH:mm");

        /// <summary>
        /// True only for an Appx entry whose InstallLocation is non-blank and still contains
        /// AppxManifest.xml. The file check runs on every read, so the result changes if that
        /// folder is deleted.
        /// </summary>
        public bool CanLocalRestore =>
            IsAppx
            && !string.IsNullOrWhiteSpace(InstallLocation)
            && File.Exists(Path.Combine(InstallLocation, "AppxManifest.xml"));

        /// <summary>
        /// Picks the first restore path that applies: local manifest, then WingetId (named in the
        /// text), then StoreProductId. It falls back to a generic Winget/Store hint when none
        /// apply, and reading it touches the disk through CanLocalRestore.
        /// </summary>
        public string RestoreMethodText
        {
            get
            {
                bool isEn = LanguageManager.IsEnglish;
                if (CanLocalRestore)
                    return isEn ? "Instant restore from system package (AppxManifest)" : "Khôi phục tức thì từ gói hệ thống (AppxManifest)";
                if (!string.IsNullOrWhiteSpace(WingetId))
                    return isEn ? "Auto download & reinstall via Winget (" + WingetId + ")" : "Tải & cài đặt lại tự động qua Winget (" + WingetId + ")";
                if (!string.IsNullOrWhiteSpace(StoreProductId))
                    return isEn ? "Open Microsoft Store to reinstall" : "Mở Microsoft Store để tải lại";
                return isEn ? "Reinstall via Winget / Microsoft Store" : "Tải lại qua Winget / Microsoft Store";
            }
        }
    }
}
