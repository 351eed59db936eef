/*
 * Plans how selected Office products are removed and builds the input for each route: ODT removal
 * XML for Click-to-Run, a parsed msiexec or executable command for MSI entries, and a fixed
 * PowerShell argument list for Store packages. PlanFor chooses a method for each product using the
 * same validators (IsValidProductId, IsValidLanguage, StorePackageName, ParseUninstallString) that
 * the builders apply again later. After a run, Remaining compares the attempted products with a
 * fresh inventory by source and lowercased ID. RowOutcome then combines that result with the run's
 * error and finished flag into one status per row. All members are static and share only read-only
 * regexes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Xml.Linq;

namespace SysInfoWpf.Services.Office;

/// <summary>Office uninstall planning and strict XML construction.</summary>
public static class OfficeUninstallLogic
{
    /// <summary>Microsoft Support page about uninstalling Office apps.</summary>
    public const string SupportUninstallUrl =
        "https://support.microsoft.com/office/9dd49b83-264a-477a-8fcc-2fdf5dbf61d8";

    /// <summary>Microsoft troubleshooter for uninstalling Office.</summary>
    public const string TroubleshooterUrl = "https://aka.ms/SaRA-officeUninstallFromPC";

    /// <summary>
    /// Product IDs must be 2 to 64 ASCII letters or digits, so an ID placed in the XML ID attribute
    /// or used as a key never contains spaces or punctuation.
    /// </summary>
    private static readonly Regex ProductIdRx = new(@"^[A-Za-z0-9]{2,64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Needs a 2–3 letter primary tag plus one or two hyphenated subtags of 2–8 letters or digits,
    /// so "en-us" and "zh-hant-tw" match but "en" alone and "en_us" do not.
    /// </summary>
    private static readonly Regex LanguageRx = new(@"^[a-zA-Z]{2,3}(-[a-zA-Z0-9]{2,8}){1,2}$", RegexOptions.CultureInvariant);

    /// <summary>Set of allowed MSI Office uninstall roots.</summary>
    public static IReadOnlyList<string> DefaultAllowedRoots()
        => new[]
        {
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonProgramFiles,
            Environment.SpecialFolder.CommonProgramFilesX86,
        }.Select(Environment.GetFolderPath).Where(static d => !string.IsNullOrEmpty(d))
         .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Validate a Click-to-Run ProductReleaseId.</summary>
    public static bool IsValidProductId(string? id) => !string.IsNullOrEmpty(id) && ProductIdRx.IsMatch(id);
    /// <summary>Validate a language code (e.g. vi-vn, en-us).</summary>
    public static bool IsValidLanguage(string? lang) => !string.IsNullOrEmpty(lang) && LanguageRx.IsMatch(lang);

    /// <summary>
    /// Accepts "Microsoft.Office.Desktop" alone or followed by dot-separated alphanumeric segments,
    /// so "Microsoft.Office.DesktopX" fails.
    /// </summary>
    private static readonly Regex StoreNameRx = new(@"^Microsoft\.Office\.Desktop(\.[A-Za-z0-9]+)*$", RegexOptions.CultureInvariant);
    /// <summary>Extracts the package name; only "Microsoft.Office.Desktop..." names are accepted.</summary>
    public static string? StorePackageName(string? packageFamilyName)
    {
        if (string.IsNullOrWhiteSpace(packageFamilyName)) return null;
        // Keeps the text before the first underscore, e.g. "Microsoft.Office.Desktop.Excel_abc"
        // gives "Microsoft.Office.Desktop.Excel"; a value with no underscore is taken whole.
        var name = packageFamilyName!.Split('_')[0];
        return StoreNameRx.IsMatch(name) ? name : null;
    }

    /// <summary>Build plan items for the selected products, ignoring null rows.</summary>
    public static IReadOnlyList<OfficeUninstallPlanItem> Plan(
        OfficeUninstallMode mode, IReadOnlyList<OfficeInstalledProduct> selected)
        => (selected ?? Array.Empty<OfficeInstalledProduct>())
            .Where(static p => p is not null)
            .Select(p => PlanFor(mode, p))
            .ToList();

    /// <summary>Uninstall action and user message for one product.</summary>
    public static OfficeUninstallPlanItem PlanFor(OfficeUninstallMode mode, OfficeInstalledProduct p)
    {
        var it = new OfficeUninstallPlanItem { Product = p };
        // Falls back to Id when DisplayName is blank; the name is used only inside the messages.
        var name = string.IsNullOrWhiteSpace(p.DisplayName) ? p.Id : p.DisplayName;

        // The Store check comes before the mode check, so deep mode never sends a Store package to
        // ODT.
        if (p.Source == OfficeProductSource.Store)
        {
            if (StorePackageName(p.Id) is null)
                return NotSupported(it,
                    $"Không nhận ra gói Microsoft Store của {name}. Gỡ trong Cài đặt > Ứng dụng > Ứng dụng đã cài.",
                    $"Could not recognize the Microsoft Store package of {name}. Remove it in Settings > Apps > Installed apps.");
            return Set(it, OfficeUninstallMethod.StoreUninstall,
                $"Gỡ gói Microsoft Store của {name} cho tài khoản Windows đang dùng (Remove-AppxPackage). Tài liệu, email và OneDrive không bị xóa.",
                $"Remove the Microsoft Store package of {name} for the current Windows account (Remove-AppxPackage). Documents, email and OneDrive are not deleted.");
        }

        // In deep mode, a Click-to-Run product with a valid ID goes to ODT without the
        // language-pack check used below; MSI items, unknown sources and invalid Click-to-Run IDs
        // fall through to the switch.
        if (mode == OfficeUninstallMode.DeepOfficial
            && p.Source == OfficeProductSource.ClickToRun
            && IsValidProductId(p.Id))
            return Set(it, OfficeUninstallMethod.OdtRemove,
                $"Gỡ sạch {name} cùng MỌI sản phẩm Office Click-to-Run khác trên máy (kể cả Visio, Project, gói ngôn ngữ) bằng công cụ gỡ chính thức của Microsoft, tự động, chạy ẩn. Tài liệu và email giữ nguyên.",
                $"Fully removes {name} and EVERY other Click-to-Run Office product on this PC (including Visio, Project, language packs) with Microsoft's official removal tool, automatically, in the background. Documents and email are kept.");

        switch (p.Source)
        {
            case OfficeProductSource.ClickToRun:
                // A language pack needs at least one valid language code, because BuildRemoveXml
                // throws for a language pack with none; a whole product needs only a valid ID.
                if (!IsValidProductId(p.Id) || (p.IsLanguagePack && !p.Languages.Any(IsValidLanguage)))
                    return NotSupported(it,
                        $"Mã sản phẩm của {name} không hợp lệ. Dùng chế độ gỡ sạch hoặc hướng dẫn chính thức.",
                        $"The product ID of {name} is not valid. Use deep removal or the official guide.");
                return Set(it, OfficeUninstallMethod.OdtRemove,
                    $"Gỡ đúng sản phẩm {name} bằng công cụ gỡ chính thức của Microsoft. Các bản Office khác, tài liệu và email giữ nguyên.",
                    $"Remove only {name} with Microsoft's official removal tool. Other Office products, documents and email are kept.");

            case OfficeProductSource.Msi:
                // Parsing here only decides whether the entry is supported; the parsed command is
                // not stored on the plan item.
                if (OfficeUninstallLogic.ParseUninstallString(
                        p.UninstallString, DefaultAllowedRoots(),
                        Environment.SystemDirectory) is null)
                    return NotSupported(it,
                        $"Chuỗi gỡ của {name} không an toàn hoặc không nhận ra. Dùng chế độ gỡ sạch hoặc hướng dẫn chính thức.",
                        $"The uninstall command of {name} is unsafe or unrecognized. Use deep removal or the official guide.");
                return Set(it, OfficeUninstallMethod.RegisteredUninstaller,
                    $"Chạy bộ gỡ do chính bộ cài {name} đăng ký với Windows. Tài liệu và email giữ nguyên.",
                    $"Run the uninstaller that {name} registered with Windows. Documents and email are kept.");

            default:
                return NotSupported(it,
                    $"Không rõ cách {name} được cài nên không gỡ tự động được. Hãy tự gỡ trong Cài đặt > Ứng dụng > Ứng dụng đã cài.",
                    $"Unknown install type for {name}, so it cannot be removed automatically. Remove it yourself in Settings > Apps > Installed apps.");
        }
    }

    /// <summary>
    /// Mutates and returns the same item, so each branch of PlanFor can end in a single return
    /// expression.
    /// </summary>
    private static OfficeUninstallPlanItem Set(OfficeUninstallPlanItem it, OfficeUninstallMethod m,
        string vi, string en)
    { it.Method = m; it.ExplainVi = vi; it.ExplainEn = en; return it; }
    private static OfficeUninstallPlanItem NotSupported(OfficeUninstallPlanItem it, string vi, string en)
        => Set(it, OfficeUninstallMethod.NotSupported, vi, en);

    /// <summary>Build strict ODT XML that removes only the given Click-to-Run products.</summary>
    public static string BuildRemoveXml(IEnumerable<OfficeInstalledProduct> products)
        => BuildRemoveXml(products, removeAll: false);

    /// <summary>Build ODT XML. Deep mode uses RemoveAll, while selected plans remove only chosen products.</summary>
    public static string BuildRemoveXml(IEnumerable<OfficeInstalledProduct> products, bool removeAll)
    {
        var remove = new XElement("Remove");
        // Maps each ID, case-insensitively, to its Product element, so repeated IDs share one
        // node.
        var byId = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
        var wholeProduct = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var p in products ?? Enumerable.Empty<OfficeInstalledProduct>())
        {
            if (p is null || p.Source != OfficeProductSource.ClickToRun)
                throw new ArgumentException("only Click-to-Run products");
            if (!IsValidProductId(p.Id))
                throw new ArgumentException("invalid product id");

            // IDs that differ only in case, such as "ABCRetail" and "abcretail", share the first
            // node and keep the first spelling.
            if (!byId.TryGetValue(p.Id, out var node))
            {
                node = new XElement("Product", new XAttribute("ID", p.Id));
                byId[p.Id] = node;
                remove.Add(node);
            }

            // A full product marks its whole ID; Language children collected for that ID are
            // stripped after the loop, whatever order the entries arrived in.
            if (!p.IsLanguagePack)
            {
                wholeProduct.Add(p.Id);
                continue;
            }

            // Invalid language codes are dropped silently; the method throws only when none are
            // left.
            var langs = p.Languages.Where(IsValidLanguage).ToList();
            if (langs.Count == 0) throw new ArgumentException("language pack without language");
            // Lowercasing makes "EN-US" and "en-us" yield one Language element, since the
            // duplicate check compares the stored lowercased IDs exactly.
            foreach (var l in langs.Select(static x => x.ToLowerInvariant()))
            {
                if (!node.Elements("Language").Any(e => (string?)e.Attribute("ID") == l))
                    node.Add(new XElement("Language", new XAttribute("ID", l)));
            }
        }

        // A whole-product entry removes every language pack inside it.
        foreach (var id in wholeProduct) byId[id].Elements("Language").Remove();

        // Validation and the emptiness check also run in removeAll mode, so deep removal still
        // needs at least one valid Click-to-Run product before the collected elements are swapped
        // for a bare Remove with All="TRUE".
        if (!remove.HasElements) throw new ArgumentException("nothing to remove");
        if (removeAll) remove = new XElement("Remove", new XAttribute("All", "TRUE"));
        // Produces, for one language pack, <Configuration><Remove><Product ID="X"><Language
        // ID="en-us" /></Product></Remove><Display Level="None" /></Configuration>, indented by
        // ToString.
        return new XElement("Configuration",
                   remove,
                   new XElement("Display", new XAttribute("Level", "None"))).ToString();
    }

    /// <summary>
    /// The argument part must be just /x or /X and one braced GUID, with optional whitespace; /I,
    /// extra switches or trailing text make the match fail.
    /// </summary>
    private static readonly Regex MsiArgsRx = new(
        @"^\s*/[xX]\s*(\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\})\s*$",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Executable arguments may use only letters, digits and _ . : \ / = -; spaces separate tokens,
    /// so a quoted argument is rejected by its quote.
    /// </summary>
    private static readonly Regex SafeTokenRx = new(@"^[A-Za-z0-9_.:\\/=\-]+$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Characters that make the executable part fail at once.
    /// </summary>
    private const string ShellMeta = "\"&|<>^%!;`$'\r\n\t";

    /// <summary>
    /// Parse UninstallString into a safe process structure.
    /// Accept only msiexec /x with a product GUID, or executables under trusted Office roots
    /// (marked as needing a Microsoft signature).
    /// </summary>
    public static OfficeUninstallCommand? ParseUninstallString(
        string? raw, IReadOnlyList<string> allowedRoots, string system32)
    {
        // Blank input or input longer than 1024 characters is refused before any parsing.
        if (string.IsNullOrWhiteSpace(raw) || raw!.Length > 1024) return null;
        var s = raw.Trim();
        // Any control character, including tab or newline, rejects the whole string.
        if (s.Any(char.IsControl)) return null;

        // Split into (exe) + remainder. Accept quoted or unquoted paths/msiexec.
        string head, rest;
        if (s[0] == '"')
        {
            var close = s.IndexOf('"', 1);
            // close is 1 for an empty pair of quotes and -1 when no closing quote exists; both are
            // refused.
            if (close < 2) return null;
            head = s.Substring(1, close - 1);
            rest = s.Substring(close + 1);
            // After the closing quote only the end or a space may follow, so "a.exe"/x is refused.
            if (rest.Length > 0 && rest[0] != ' ') return null;
        }
        else if (s.StartsWith("msiexec ", StringComparison.OrdinalIgnoreCase))
        {
            head = "msiexec";
            // Substring(7) keeps the space after "msiexec"; the leading \s* in MsiArgsRx absorbs
            // it.
            rest = s.Substring(7);
        }
        else
        {
            // An unquoted path ends at the first ".exe", so spaces inside the path are allowed, as
            // in C:\Program Files\Microsoft Office\a.exe /x.
            var exeIdx = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exeIdx < 0) return null;
            var end = exeIdx + 4; // ".exe" is 4 chars
            // ".exe" must be followed by the end, a space or a slash: "setup.exe2" is refused,
            // while "a.exe/u" leaves rest as "/u".
            if (end < s.Length && s[end] != ' ' && s[end] != '/') return null;
            head = s.Substring(0, end);
            rest = s.Substring(end);
        }
        if (head.IndexOfAny(ShellMeta.ToCharArray()) >= 0) return null;

        // Forward slashes become backslashes so the leaf and directory checks see one separator.
        var full = head.Replace('/', '\\');
        var leaf = full.Substring(full.LastIndexOf('\\') + 1);

        if (leaf.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase)
            || leaf.Equals("msiexec", StringComparison.OrdinalIgnoreCase))
        {
            // A bare msiexec is accepted; one with a directory must resolve to system32 or its
            // sibling SysWOW64 after GetFullPath and trimming of the trailing backslash.
            if (full.Contains('\\'))
            {
                var dir = SafeFull(Path.GetDirectoryName(full));
                var sys = SafeFull(system32);
                var syswow = SafeFull(Path.Combine(Path.GetDirectoryName(sys) ?? "", "SysWOW64"));
                if (dir is null || (!dir.Equals(sys, StringComparison.OrdinalIgnoreCase)
                                    && !dir.Equals(syswow, StringComparison.OrdinalIgnoreCase)))
                    return null;
            }
            var m = MsiArgsRx.Match(rest);
            if (!m.Success) return null;
            // The command always points at msiexec.exe in system32 and uses the uppercased GUID
            // with /qn /norestart, whatever directory or casing the input used.
            return new OfficeUninstallCommand
            {
                FileName = Path.Combine(system32, "msiexec.exe"),
                Args = new[] { "/x", m.Groups[1].Value.ToUpperInvariant(), "/qn", "/norestart" },
                IsMsiexec = true
            };
        }

        // Other executables must end in .exe, be rooted and not start with a double backslash.
        if (!leaf.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || !Path.IsPathRooted(full) || full.StartsWith(@"\\", StringComparison.Ordinal))
            return null;
        // Full-path resolution collapses "..", so C:\Program Files\..\Windows\x.exe is checked as
        // C:\Windows\x.exe and fails the root test.
        var safe = SafeFull(full);
        if (safe is null || !(allowedRoots ?? Array.Empty<string>()).Any(r => IsUnder(safe, r)))
            return null;
        // Only executables inside the Microsoft Shared or Microsoft Office trees are accepted.
        if (safe.IndexOf(@"\Microsoft Shared\", StringComparison.OrdinalIgnoreCase) < 0
            && safe.IndexOf(@"\Microsoft Office\", StringComparison.OrdinalIgnoreCase) < 0)
            return null;
        // An empty rest gives no arguments; repeated spaces produce no empty tokens.
        var args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Any(a => !SafeTokenRx.IsMatch(a))) return null;
        // The method never checks a signature itself; it only sets the flag on the returned
        // command.
        return new OfficeUninstallCommand { FileName = safe, Args = args, NeedsMicrosoftSignature = true };
    }

    private static string? SafeFull(string? p)
    {
        if (string.IsNullOrWhiteSpace(p)) return null;
        // Returns null for a blank path or one GetFullPath throws on; the trimmed backslash turns
        // C:\ into C:, so comparisons see one form.
        try { return Path.GetFullPath(p!).TrimEnd('\\'); } catch (Exception) { return null; }
    }

    private static bool IsUnder(string full, string root)
    {
        var r = SafeFull(root);
        // The appended backslash stops a root of C:\Program Files from matching C:\Program Files
        // (x86)\…; the root itself is not counted as under itself.
        return r is not null && full.StartsWith(r + @"\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Build powershell argument array in a fixed template.</summary>
    public static IReadOnlyList<string> StoreRemoveArgs(string? packageFamilyName)
    {
        // Only names that pass StorePackageName reach the script, and that regex allows no quote,
        // so the single-quoted literal stays intact.
        var name = StorePackageName(packageFamilyName)
            ?? throw new ArgumentException("not an Office Store package");
        return new[]
        {
            "-NoProfile", "-NonInteractive", "-Command",
            $"$ErrorActionPreference='Stop'; Get-AppxPackage -Name '{name}' | Remove-AppxPackage"
        };
    }

    /// <summary>
    /// Interpret exit codes.
    /// Returns (success, reboot).
    /// </summary>
    public static (bool success, bool reboot) ExitMeaning(int code) => code switch
    {
        0 or 1605 => (true, false),
        3010 or 1641 => (true, true),
        _ => (false, false)
    };

    /// <summary>
    /// Joins the enum name with the trimmed lowercased Id, e.g. "ClickToRun|abcretail"; a null Id
    /// gives "ClickToRun|".
    /// </summary>
    private static string Key(OfficeInstalledProduct p)
        => p.Source + "|" + (p.Id ?? "").Trim().ToLowerInvariant();

    /// <summary>Determine row status: Removed / StillPresent / ToolNotFinished / NotSupported / Failed / Stopped.</summary>
    public static OfficeUninstallRow RowOutcome(OfficeInstalledProduct prod,
        OfficeUninstallResult r, bool notSupported)
    {
        // Checks run in priority order: cancellation, any other error, unsupported, still present,
        // tool not finished; so an error hides whether the product is still installed.
        if (r.Error == OfficeErrorCode.Cancelled) return OfficeUninstallRow.Stopped;
        if (r.Error != OfficeErrorCode.None) return OfficeUninstallRow.Failed;
        if (notSupported) return OfficeUninstallRow.NotSupported;
        // A match by reference or by Key counts, so a fresh inventory object for the same product
        // is still found.
        if (r.Remaining.Any(x => ReferenceEquals(x, prod) || Key(x) == Key(prod)))
            return OfficeUninstallRow.StillPresent;
        if (!r.ToolFinished) return OfficeUninstallRow.ToolNotFinished;
        return OfficeUninstallRow.Removed;
    }

    /// <summary>Products in previously attempted batch that still appear in later inventory.</summary>
    public static IReadOnlyList<OfficeInstalledProduct> Remaining(
        IEnumerable<OfficeInstalledProduct> attempted, OfficeInventory? after)
    {
        var attemptedList = (attempted ?? Enumerable.Empty<OfficeInstalledProduct>())
            .Where(static p => p is not null).ToList();
        // With no inventory, or one that reports an error, every attempted product is treated as
        // still remaining.
        if (after is null || !string.IsNullOrEmpty(after.Error)) return attemptedList;
        var now = new HashSet<string>(after.Products
            .Where(static p => p is not null)
            .Select(Key));
        // Products that appear only in the new inventory are ignored, and duplicates in attempted
        // are kept.
        return attemptedList.Where(p => now.Contains(Key(p))).ToList();
    }
}
