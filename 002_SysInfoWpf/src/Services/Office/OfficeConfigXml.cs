/*
 * Checks an Office install request against the catalog and turns it into the configuration XML
 * that the ODT's setup.exe /configure reads. Validate runs ordered checks and stops at the first
 * failure, returning its error code and a localized reason. Build runs Validate again with a
 * 64-bit OS assumed, then checks the resolved architecture and the source path, and emits
 * Configuration/Add with the main Product, add-on Products and a Display element. ResolveArch
 * turns a request's architecture into the "32" or "64" string that Build requires.
 * AllowedLanguages and DeployChannels are the fixed token lists that both validation and XML
 * output depend on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SysInfoWpf.Services.Office
{
    public static class OfficeConfigXml
    {
        /// <summary>
        /// Both strings are built before the choice, so each reason is formed in both languages and
        /// then one is picked by the current UI language.
        /// </summary>
        private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

        /// <summary>The update channel can be picked only for business subscription
        /// products; Volume editions never take a channel choice.</summary>
        public static bool CanPickChannel(OfficeProduct p) =>
            p is { Audience: OfficeAudience.Business, IsVolume: false };

        /// <summary>
        /// Covers all nine OfficeApp members, so ExcludedAppIds, which walks Enum.GetValues, never
        /// reaches the throw; only a cast of an undefined integer does.
        /// </summary>
        private static string OdtAppId(OfficeApp app) => app switch
        {
            OfficeApp.Word => "Word",
            OfficeApp.Excel => "Excel",
            OfficeApp.PowerPoint => "PowerPoint",
            OfficeApp.Outlook => "Outlook",
            OfficeApp.OneNote => "OneNote",
            OfficeApp.Access => "Access",
            OfficeApp.Publisher => "Publisher",
            OfficeApp.Teams => "Teams",
            OfficeApp.OneDrive => "OneDrive",
            _ => throw new ArgumentOutOfRangeException(nameof(app)),
        };

        /// <summary>First failing rule wins. Returns <see cref="OfficeErrorCode.None"/>
        /// and an empty <paramref name="reason"/>, or the code and a one-line reason.</summary>
        public static OfficeErrorCode Validate(
            OfficeInstallRequest request, bool os64Bit, out string reason)
        {
            reason = "";

            var product = request?.Product;
            // A null request or product leaves cat null, and the check below then reports the
            // product as not in the catalog.
            var cat = product is null ? null : OfficeCatalog.Find(product.Key);

            // The request's product must agree with its catalog entry on ProductId, Channel,
            // IsVolume and Method, so a product object whose fields were changed after lookup is
            // rejected. The null-forgiving operator holds because cat is null whenever product is.
            if (cat is null || cat.ProductId != product!.ProductId
                || cat.Channel != product.Channel
                || cat.IsVolume != product.IsVolume
                || cat.Method != product.Method)
            {
                reason = L("Sản phẩm không có trong danh mục của EVVOVO.", "The product is not in the EVVOVO catalog.");
                return OfficeErrorCode.InvalidProductId;
            }

            // Checked before the method check so a locked product reports ProductLocked with its
            // note instead of InvalidConfig.
            if (cat.Method == OfficeInstallMethod.Locked)
            {
                reason = L(cat.NameVi + " đang bị khóa: " + cat.NoteVi, cat.NameEn + " is locked: " + cat.NoteEn);
                return OfficeErrorCode.ProductLocked;
            }

            // FromAccount and any other non-ODT method are rejected before any
            // ProductId use.
            if (cat.Method != OfficeInstallMethod.Odt || string.IsNullOrEmpty(cat.ProductId))
            {
                reason = L(cat.NameVi + " cài từ trang tài khoản Microsoft, không cài bằng ODT.",
                    cat.NameEn + " is installed from the Microsoft account page, not with ODT.");
                return OfficeErrorCode.InvalidConfig;
            }

            // request is non-null here because its product passed the catalog check.
            if (cat.IsVolume && !request!.VolumeLicenseConfirmed)
            {
                reason = L("Bản Volume / LTSC chỉ dành cho tổ chức có giấy phép Volume. Cần xác nhận trước khi cài.",
                    "Volume / LTSC editions are only for organizations with a Volume License. Confirmation is required before installing.");
                return OfficeErrorCode.VolumeNotConfirmed;
            }

            // A null Apps list counts as empty and fails with InvalidConfig.
            var apps = request!.Apps ?? [];
            if (apps.Count == 0)
            {
                reason = L("Chưa chọn ứng dụng nào để cài.", "No app selected to install.");
                return OfficeErrorCode.InvalidConfig;
            }

            // Every requested app must belong to the product.
            var outside = apps.Where(a => !cat.Apps.Contains(a)).Distinct().ToList();
            // Duplicates are collapsed, so Access requested twice for a product without Access
            // shows "Access" once in the reason.
            if (outside.Count > 0)
            {
                var items = string.Join(", ", outside);
                reason = L("Ứng dụng không thuộc " + cat.NameVi + ": " + items,
                    "Apps not included in " + cat.NameEn + ": " + items);
                return OfficeErrorCode.InvalidConfig;
            }

            var languages = request.Languages ?? [];
            if (languages.Count == 0)
            {
                reason = L("Chưa chọn ngôn ngữ.", "No language selected.");
                return OfficeErrorCode.InvalidConfig;
            }
            // CanonicalLanguage trims and ignores case, so " EN-US " passes as "en-us".
            var bad = languages.FirstOrDefault(l => CanonicalLanguage(l) is null);
            // A null entry is returned by FirstOrDefault as null, so bad alone cannot detect it;
            // the extra Any check catches it, and the reason then ends after the colon.
            if (bad is not null || languages.Any(l => l is null))
            {
                reason = L("Ngôn ngữ không hỗ trợ: " + bad, "Unsupported language: " + bad);
                return OfficeErrorCode.InvalidConfig;
            }

            // Auto passes all three architecture checks; an undefined value such as (OfficeArch)7
            // fails only the last one.
            if (request.Arch == OfficeArch.X64 && !os64Bit)
            {
                reason = L("Windows 32-bit không cài được Office 64-bit.", "64-bit Office cannot be installed on 32-bit Windows.");
                return OfficeErrorCode.WrongArchitecture;
            }
            if (request.Arch == OfficeArch.X86 && !cat.Supports32Bit)
            {
                reason = L(cat.NameVi + " không có bản 32-bit.", cat.NameEn + " has no 32-bit edition.");
                return OfficeErrorCode.WrongArchitecture;
            }
            if (!Enum.IsDefined(request.Arch))
            {
                reason = L("Kiến trúc không hợp lệ.", "Invalid architecture.");
                return OfficeErrorCode.WrongArchitecture;
            }

            var channel = request.Channel ?? "";
            // An empty or null channel means the catalog default is used. A non-empty one needs a
            // channel-pickable product and an exact, case-sensitive match in DeployChannels, so
            // "current" is rejected.
            if (channel.Length > 0 && (!CanPickChannel(cat) || !DeployChannels.Contains(channel)))
            {
                reason = L("Kênh cập nhật không dùng được cho " + cat.NameVi + ": " + channel,
                    "Update channel not available for " + cat.NameEn + ": " + channel);
                return OfficeErrorCode.IncompatibleChannel;
            }

            var addOns = request.AddOns ?? [];
            var badAddOn = addOns.FirstOrDefault(k => OfficeCatalog.AddOnProductId(k, cat) is null);
            // As with languages, a null key would leave badAddOn null, hence the separate null
            // check.
            if (badAddOn is not null || addOns.Any(k => k is null))
            {
                reason = L("Sản phẩm kèm không hợp lệ: " + badAddOn, "Invalid add-on product: " + badAddOn);
                return OfficeErrorCode.InvalidConfig;
            }

            return OfficeErrorCode.None;
        }

        /// <summary>Case-insensitive exact match; the stored canonical spelling is what
        /// the XML carries.</summary>
        private static string CanonicalLanguage(string lang) =>
            lang is null ? null
                : AllowedLanguages.FirstOrDefault(a => string.Equals(a, lang.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>Resolves <see cref="OfficeArch.Auto"/>. 32-bit Windows is always 32;
        /// otherwise an existing Click-to-Run install's platform wins; otherwise 64.</summary>
        public static string ResolveArch(OfficeArch arch, bool os64Bit, InstalledOffice existing)
        {
            // A 32-bit OS always yields "32", even for an explicit X64 request, which Validate
            // would already reject.
            if (!os64Bit) return "32";
            if (arch == OfficeArch.X64) return "64";
            if (arch == OfficeArch.X86) return "32";

            // An existing install is consulted only for Auto. For example, Auto on 64-bit Windows
            // with a Click-to-Run Platform of "X86" yields "32"; an unknown platform falls through
            // to "64".
            if (existing is { Kind: OfficeInstallKind.ClickToRun or OfficeInstallKind.Both })
            {
                if (string.Equals(existing.Platform, "x86", StringComparison.OrdinalIgnoreCase)) return "32";
                if (string.Equals(existing.Platform, "x64", StringComparison.OrdinalIgnoreCase)) return "64";
            }
            return "64";
        }

        /// <summary>Builds the configuration XML that <c>setup.exe /configure</c> reads.</summary>
        public static string Build(OfficeInstallRequest request, string resolvedArch, string sourcePath)
            => Build(request, resolvedArch, sourcePath, false);

        /// <summary><paramref name="portable"/>: leave the <c>SourcePath</c> attribute out.</summary>
        public static string Build(
            OfficeInstallRequest request, string resolvedArch, string sourcePath, bool portable)
        {
            if (resolvedArch != "64" && resolvedArch != "32")
                throw new ArgumentException(L("Kiến trúc phải là \"64\" hoặc \"32\".", "Architecture must be \"64\" or \"32\"."), nameof(resolvedArch));

            // Passing true makes Validate's X64-on-32-bit check always pass here, so OS
            // compatibility rests on the resolvedArch the caller supplies.
            var code = Validate(request, true, out var reason);
            if (code != OfficeErrorCode.None) throw new ArgumentException(reason, nameof(request));

            // && binds tighter than ||. Auto accepts either resolved value here (32-bit support is
            // checked against the catalog below); an explicit choice must match it.
            if (request.Arch == OfficeArch.X64 && resolvedArch != "64" ||
                request.Arch == OfficeArch.X86 && resolvedArch != "32")
                throw new ArgumentException(L("Kiến trúc đã chọn không khớp kiến trúc sẽ cài.", "The selected architecture does not match the resolved one."), nameof(resolvedArch));

            // "C:\Office" passes, while "Office" or "C:Office" fails. The path is checked even
            // when portable output omits it.
            if (string.IsNullOrWhiteSpace(sourcePath) || !System.IO.Path.IsPathFullyQualified(sourcePath))
                throw new ArgumentException(L("Thư mục bộ cài phải là đường dẫn đầy đủ.", "The installer folder must be a full path."), nameof(sourcePath));

            // Validate has already proved the catalog entry exists.
            var cat = OfficeCatalog.Find(request.Product.Key)!;
            // Catches Auto resolved to "32" for a product with no 32-bit edition, which Validate
            // cannot see.
            if (resolvedArch == "32" && !cat.Supports32Bit)
                throw new ArgumentException(L(cat.NameVi + " không có bản 32-bit.", cat.NameEn + " has no 32-bit edition."), nameof(resolvedArch));

            // MatchOS falls back to en-us.
            var app = new XElement("Product", new XAttribute("ID", cat.ProductId));
            // Canonicalizing before Distinct merges "EN-US" and "en-us" into one Language element.
            foreach (var lang in request.Languages.Select(CanonicalLanguage).Distinct()!)
            {
                var l = new XElement("Language", new XAttribute("ID", lang!));
                if (lang == "MatchOS") l.Add(new XAttribute("Fallback", "en-us"));
                app.Add(l);
            }
            // Exclusions go only under the main product, not under add-on products.
            foreach (var exclude in ExcludedAppIds(request.Apps))
                app.Add(new XElement("ExcludeApp", new XAttribute("ID", exclude)));

            var add = new XElement("Add",
                new XAttribute("OfficeClientEdition", resolvedArch),
                new XAttribute("Channel", (request.Channel ?? "").Length > 0 ? request.Channel! : cat.Channel));
            if (!portable) add.Add(new XAttribute("SourcePath", sourcePath));
            add.Add(app);

            // Add-on keys are deduplicated, and a null list adds none. Each add-on gets the same
            // language set as the main product.
            foreach (var key in (request.AddOns ?? []).Distinct())
            {
                // Validate has proved AddOnProductId returns non-null for every key.
                var addOn = new XElement("Product", new XAttribute("ID", OfficeCatalog.AddOnProductId(key, cat)!));
                foreach (var lang in request.Languages.Select(CanonicalLanguage).Distinct()!)
                {
                    var l = new XElement("Language", new XAttribute("ID", lang!));
                    if (lang == "MatchOS") l.Add(new XAttribute("Fallback", "en-us"));
                    addOn.Add(l);
                }
                add.Add(addOn);
            }

            // Display is fixed: full UI, with AcceptEULA set to FALSE.
            var doc = new XElement("Configuration",
                add,
                new XElement("Display",
                    new XAttribute("Level", "Full"),
                    new XAttribute("AcceptEULA", "FALSE")));

            var sb = new System.Text.StringBuilder();
            var settings = new System.Xml.XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
            // The writer must be disposed before ToString so its buffered output reaches the
            // StringBuilder.
            using (var w = System.Xml.XmlWriter.Create(sb, settings))
                doc.WriteTo(w);
            return sb.ToString();
        }

        /// <summary>ODT ids that must stay out of the configuration: every app not
        /// selected, <c>OutlookForWindows</c> when Outlook is not selected, and always
        /// Groove and Lync.</summary>
        public static IReadOnlyList<string> ExcludedAppIds(IReadOnlyList<OfficeApp> selected)
        {
            // A null selection excludes every app.
            var sel = selected ?? [];
            var ids = Enum.GetValues<OfficeApp>()
                .Where(a => !sel.Contains(a))
                .Select(OdtAppId)
                .ToList();

            // For Word and Excel selected, the result has ten ids: the seven other apps, then
            // OutlookForWindows, Groove and Lync.
            if (!sel.Contains(OfficeApp.Outlook)) ids.Add("OutlookForWindows");
            ids.Add("Groove");
            ids.Add("Lync");
            return ids;
        }

        /// <summary>ODT language tokens accepted; canonical spellings stored.</summary>
        public static IReadOnlyList<string> AllowedLanguages { get; } = ["vi-vn", "en-us", "MatchOS"];
        /// <summary>ODT channel tokens selectable for business subscription products.</summary>
        public static IReadOnlyList<string> DeployChannels { get; } = ["Current", "MonthlyEnterprise", "SemiAnnual"];
    }
}
