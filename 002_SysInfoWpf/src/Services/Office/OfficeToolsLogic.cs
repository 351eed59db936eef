using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SysInfoWpf.Services.Office;

/// <summary>Decisions and commands behind the Office Tools panel, with Vietnamese and English messages.</summary>
internal static class OfficeToolsLogic
{
    /// <summary>Channels accepted by /changesetting.</summary>
    public static readonly IReadOnlyList<string> Channels =
    [
        "Current", "MonthlyEnterprise", "SemiAnnual", "CurrentPreview", "SemiAnnualPreview",
    ];

    /// <summary>
    /// ChangeChannel starts this without waiting for it to finish.
    /// </summary>
    public const string UpdateArgs = "/update user displaylevel=True forceappshutdown=True";
    /// <summary>How long RunC2RClient waits for the client to exit.</summary>
    public const int ChangeSettingTimeoutMs = 60000;

    public const string C2RConfigKey = @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration";
    /// <summary>
    /// This is read as a string by UpdatesOn and written with UpdatesText.
    /// </summary>
    public const string UpdatesValue = "UpdatesEnabled";
    public const string UpdatePolicyKey = @"SOFTWARE\Policies\Microsoft\office\16.0\common\officeupdate";
    /// <summary>
    /// This is read as a dword by PolicyUpdates; a missing value means the setting is not
    /// policy-managed.
    /// </summary>
    public const string UpdatePolicyValue = "enableautomaticupdates";
    public static string ClickToRunDir() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
        "Microsoft Shared", "ClickToRun");

    /// <summary>OfficeC2RClient arguments for a quick or full repair; an unusable culture falls back to en-us.</summary>
    public static string RepairArgs(string platform, string culture, bool full)
    {
        // Anything but the exact string "x86", including null or "arm64", is sent as x64.
        var p = platform == "x86" ? "x86" : "x64";
        // Only a two-part tag of letters passes; "PT-BR" becomes "pt-br", while "en", "en_us" or
        // null fall back to en-us.
        var c = culture is not null && Regex.IsMatch(culture, "^[a-z]{2,3}-[a-z]{2,4}$",
            RegexOptions.IgnoreCase)
            ? culture.ToLowerInvariant() : "en-us";
        return $"scenario=Repair platform={p} culture={c} " +
               $"RepairType={(full ? "FullRepair" : "QuickRepair")} " +
               $"forceappshutdown=True DisplayLevel=True";
    }

    public static string? ChangeChannelArgs(string channel)
    {
        foreach (var allowed in Channels)
        {
            // The match is ordinal and case-sensitive, so "current" is refused; the list's own
            // spelling goes into the argument.
            if (string.Equals(allowed, channel, StringComparison.Ordinal))
                return "/changesetting Channel=" + allowed;
        }
        // Null tells ChangeChannel to stop before anything is run.
        return null;
    }

    /// <summary>Outcome of ChangeChannel; ExitCode is the setting command's exit code.</summary>
    public readonly record struct ChannelResult(
        ChannelStep Step, int? ExitCode = null);

    public enum ChannelStep
    {
        Done,
        BadChannel,
        SettingFailed,
        SettingTimedOut,
        UpdateNotStarted,
    }

    /// <summary>
    /// The language is read at call time, so a switch applies to the next message.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>False for PerpetualVL channels and for Volume or one-time-purchase Retail product ids,
    /// whose channel cannot be changed.</summary>
    public static bool CanChangeChannel(InstalledOffice o)
    {
        if (o is null) return false;
        // A null Channel counts as empty, so it does not block the change by itself.
        if ((o.Channel ?? "").StartsWith("PerpetualVL", StringComparison.OrdinalIgnoreCase))
            return false;  // maintenance channel: the edition updates from its own VL channel
        // Null ids count as empty, and an empty id list leaves the channel changeable.
        return !o.ProductReleaseIds.Any(p =>
            (p ?? "").EndsWith("Volume", StringComparison.OrdinalIgnoreCase) || IsPerpetualRetail(p));
    }

    /// <summary>Office 2019/2021/2024 Retail product ids such as ProPlus2024Retail, and
    /// HomeStudentRetail, HomeBusinessRetail, ProfessionalRetail, PersonalRetail.</summary>
    private static readonly Regex PerpetualRetailId = new(
        "^[A-Za-z]+20(19|21|24)Retail$|^(HomeStudent|HomeBusiness|Professional|Personal)Retail$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>True for one-time-purchase Retail ids. Suite ids (O365ProPlusRetail, O365BusinessRetail)
    /// stay changeable: Retail there is the suite family, not a one-time-purchase licence.</summary>
    public static bool IsPerpetualRetail(string? productReleaseId)
        => productReleaseId is not null && PerpetualRetailId.IsMatch(productReleaseId.Trim());

    /// <summary>One sentence fits both Retail one-time-purchase and Volume / LTSC editions.</summary>
    public static string ChannelBlockedText() => L(
        "Office trên máy là bản Volume / LTSC hoặc bản mua một lần (2016 / 2019 / 2021 / 2024): " +
        "bản này chỉ nhận cập nhật từ kênh riêng của nó, không đổi kênh được.",
        "The installed Office is a Volume / LTSC or one-time purchase (2016 / 2019 / 2021 / 2024) edition: " +
        "it only updates from its own channel, so the channel cannot be changed.");

    /// <summary>/changesetting first; the update runs only after it has exited 0. <paramref name="run"/>
    /// is RunC2RClient-shaped: returns the exit code, null if it did not exit in time or failed to start.</summary>
    public static ChannelResult ChangeChannel(string channel, Func<string, bool, int?> run)
    {
        // The order matters: the update must not run until the channel setting has been written
        // and the client has exited with 0.
        var sw = ChangeChannelArgs(channel);
        if (sw is null) return new(ChannelStep.BadChannel);
        var code = run(sw, true);
        // Null covers both a start that returned no process and a wait that ran out, and both are
        // reported as a timeout.
        if (code is null) return new(ChannelStep.SettingTimedOut);
        if (code != 0) return new(ChannelStep.SettingFailed, code);
        // The update is started without waiting, so only a failure to start is seen here; ExitCode
        // still carries the setting step's 0.
        return run(UpdateArgs, false) is not null
            ? new(ChannelStep.Done, code)
            : new(ChannelStep.UpdateNotStarted, code);
    }

    /// <summary>What the panel writes after ChangeChannel — a sentence per step.</summary>
    public static string ChannelText(ChannelResult r, string channel) => r.Step switch
    {
        ChannelStep.Done =>
            L($"Đã đặt kênh {channel}. Office đang tải bản của kênh mới.",
              $"Channel set to {channel}. Office is downloading the new channel's build."),
        ChannelStep.SettingFailed =>
            L($"Không đổi được kênh cập nhật (mã {r.ExitCode})" +
              "; chưa chạy cập nhật.",
              $"Could not change the update channel (code {r.ExitCode})" +
              "; the update was not started."),
        ChannelStep.SettingTimedOut =>
            L($"Lệnh đổi kênh chưa xong sau {ChangeSettingTimeoutMs / 1000} giây" +
              "; chưa chạy cập nhật. Thử lại sau.",
              $"The channel change did not finish within {ChangeSettingTimeoutMs / 1000} seconds" +
              "; the update was not started. Try again later."),
        ChannelStep.UpdateNotStarted =>
            L($"Đã đặt kênh {channel} nhưng chưa mở được trình cập nhật Office." +
              " Bấm Cập nhật ngay để tải bản của kênh mới.",
              $"Channel set to {channel}, but the Office updater could not be opened." +
              " Press Update Now to download the new channel's build."),
        _ => L("Kênh cập nhật không hợp lệ.", "Invalid update channel."),
    };

    /// <summary>Launch OfficeC2RClient elevated (UseShellExecute + runas). Returns 0 when not waiting,
    /// the exit code when it exited within <see cref="ChangeSettingTimeoutMs"/>, otherwise null.</summary>
    public static int? RunC2RClient(string args, bool wait)
    {
        var exe = Path.Combine(ClickToRunDir(), "OfficeC2RClient.exe");
        // This throws before any elevation prompt, so callers must catch it.
        if (!File.Exists(exe)) throw new FileNotFoundException(exe);
        var psi = new System.Diagnostics.ProcessStartInfo(exe, args)
        {
            UseShellExecute = true,
            Verb = "runas",
        };
        // With shell execute and runas, a declined elevation prompt surfaces as an exception from
        // Process.Start rather than as null.
        using var p = System.Diagnostics.Process.Start(psi);
        if (p is null) return null;
        if (!wait) return 0;
        // After the 60-second wait the client is left running; disposing only releases the handle.
        return p.WaitForExit(ChangeSettingTimeoutMs) ? p.ExitCode : null;
    }

    /// <summary>Asks the Click-to-Run client to check for and install updates now.</summary>
    public static bool UpdateNow() => RunC2RClient(UpdateArgs, false) != null;

    /// <summary>16.0.XXXXX.YYYYY — never accept a free-form string.</summary>
    public static bool IsBuild(string? v) =>
        v is not null && Regex.IsMatch(v.Trim(), @"^16\.0\.\d{4,5}\.\d{4,6}$");

    /// <summary>
    /// The version is trimmed before it is appended, and IsBuild has already refused anything
    /// containing spaces, so no extra switch can ride along.
    /// </summary>
    public static string? RollbackArgs(string version) =>
        IsBuild(version)
            ? "/update user updatetoversion=" + version.Trim() + " displaylevel=True forceappshutdown=True"
            : null;

    /// <summary>UpdatesEnabled is stored as the string "True"/"False"; anything but "False" counts as on.</summary>
    public static bool UpdatesOn(object? value) =>
        !string.Equals((value as string)?.Trim(), "False", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This is the inverse of UpdatesOn, so writing the value back keeps the string form.
    /// </summary>
    public static string UpdatesText(bool on) => on ? "True" : "False";

    /// <summary>null -> not policy-managed. enableautomaticupdates is REG_DWORD 0|1.</summary>
    public static bool? PolicyUpdates(object? value) => value is int i ? i != 0 : null;

    /// Language packs offered for add and remove.
    public static readonly IReadOnlyList<string> Languages =
    [
        "vi-vn", "en-us", "en-gb", "fr-fr", "de-de", "es-es", "it-it", "pt-br",
        "ru-ru", "ja-jp", "ko-kr", "zh-cn", "zh-tw", "th-th", "id-id",
    ];
    /// <summary>
    /// " EN-US " is accepted, because the input is trimmed and lowercased before lookup.
    /// </summary>
    public static bool IsLanguage(string? lang) => lang is not null && Languages.Contains(lang.Trim().ToLowerInvariant());

    /// <summary>
    /// Entries and lang are trimmed and compared case-insensitively; null entries never match.
    /// </summary>
    private static bool Has(IReadOnlyList<string>? installed, string lang) =>
        installed is not null && installed.Any(
            i => string.Equals(i?.Trim(), lang?.Trim(), StringComparison.OrdinalIgnoreCase));

    public static bool CanAddLanguage(IReadOnlyList<string>? installed, string lang) =>
        IsLanguage(lang) && !Has(installed, lang);

    /// Never remove the last installed language. An unknown list (null) allows no removal.
    public static bool CanRemoveLanguage(IReadOnlyList<string>? installed, string lang) =>
        IsLanguage(lang) && Has(installed, lang) && installed!.Count > 1;

    /// Localized text for an OfficeException, otherwise the exception's message.
    public static string ErrorText(Exception ex, bool english) =>
        ex is OfficeException oex ? (english ? oex.MessageEn : oex.MessageVi) : ex?.Message ?? "";

    /// <summary>Configuration XML that adds one language pack (matching the installed version) or removes it.</summary>
    public static string? LanguageConfigXml(string? lang, bool add)
    {
        // This check also rejects null, which the lang! below relies on.
        if (!IsLanguage(lang)) return null;
        var part = new XElement("Product", new XAttribute("ID", "LanguagePack"),
            new XElement("Language", new XAttribute("ID", lang!.Trim().ToLowerInvariant())));
        var inner = add
            ? new XElement("Add", new XAttribute("Version", "MatchInstalled"), part)
            : new XElement("Remove", part);
        // The shape is Configuration > Add Version="MatchInstalled" (or Remove) > Product
        // ID="LanguagePack" > Language ID="fr-fr", followed by Display Level="Full".
        return new XElement("Configuration", inner, new XElement("Display", new XAttribute("Level", "Full"))).ToString();
    }

    /// <summary>HKCU keys whose removal resets an app's settings. Word's reset covers both Data and Options.</summary>
    public static IReadOnlyList<string> ResetKeys(string app) => app switch
    {
        "Word" => [@"Software\Microsoft\Office\16.0\Word\Data", @"Software\Microsoft\Office\16.0\Word\Options"],
        "Excel" => [@"Software\Microsoft\Office\16.0\Excel\Options"],
        "PowerPoint" => [@"Software\Microsoft\Office\16.0\PowerPoint\Options"],
        _ => [],
    };

    /// <summary>Backup export target. Whitelisted to the Reset and Identity keys, and a quote in the
    /// file path is refused so it cannot inject a second argument.</summary>
    public static string? RegExportArgs(string subKey, string file)
    {
        // Five keys in all: Word's two, Excel's, PowerPoint's and Identity. Contains uses ordinal
        // equality, so the subkey must match exactly, including case.
        var allowed = ResetKeys("Word").Concat(ResetKeys("Excel")).Concat(ResetKeys("PowerPoint"))
            .Append(IdentityKey);
        if (!allowed.Contains(subKey)) return null;
        if (string.IsNullOrWhiteSpace(file) || file.Contains('"')) return null;
        return $"export \"HKCU\\{subKey}\" \"{file}\" /y";
    }

    public enum ToolConfirm { Never, IfOfficeOpen, Always }
    /// <summary>
    /// Any id not listed here, including a misspelled one, is never confirmed.
    /// </summary>
    public static ToolConfirm ConfirmFor(string id) => id switch
    {
        // repairs close running Office apps
        "quick" or "full" => ToolConfirm.IfOfficeOpen,
        // resets and removals always ask first
        "cache" or "reset-word" or "ol-navpane" or "reset-excel" or "autoupd-off" or "reset-ppt" or "normal"
            or "ol-ost" or "remove" or "signout" or "ol-views" => ToolConfirm.Always,
        _ => ToolConfirm.Never,
    };
    /// <summary>
    /// IfOfficeOpen asks only while an Office app is running.
    /// </summary>
    public static bool NeedsConfirm(string id, bool officeOpen) =>
        ConfirmFor(id) switch { ToolConfirm.IfOfficeOpen => officeOpen, ToolConfirm.Always => true, _ => false };

    public const string IdentityKey = @"Software\Microsoft\Office\16.0\Common\Identity";
    /// <summary>Office's account caches, cleared on sign-out.</summary>
    public static IReadOnlyList<string> IdentityDirs(string localAppData) =>
    [
        Path.Combine(localAppData, @"Microsoft\IdentityCache"),
        Path.Combine(localAppData, @"Microsoft\OneAuth"),
    ];

    /// <summary>New Teams (packaged) keeps its cache inside the package, outside %LocalAppData%\Microsoft;
    /// classic Teams used Roaming.</summary>
    public static IReadOnlyList<string> TeamsCacheDirs(string localAppData, string roamingAppData) =>
    [
        Path.Combine(localAppData, "Packages", "MSTeams_8wekyb3d8bbwe", "LocalCache", "Microsoft", "MSTeams"),
        Path.Combine(roamingAppData, "Microsoft", "Teams"),
    ];
    /// <summary>
    /// Both the new and the classic Teams process names are listed.
    /// </summary>
    public static readonly IReadOnlyList<string> TeamsProcs = ["ms-teams", "Teams"];

    /// ~$ owner files next to open documents; size-capped so real documents never match.
    private static readonly HashSet<string> LockExts = new(StringComparer.OrdinalIgnoreCase)
        { ".doc", ".docx", ".docm", ".dot", ".dotx", ".dotm", ".rtf", ".xls", ".xlsx", ".xlsm", ".xlsb",
          ".xltx", ".ppt", ".pptx", ".pptm", ".potx", ".vsdx", ".mpp" };
    /// <summary>
    /// The size range is 0 to 4096 inclusive. The extension comes from the whole name, so
    /// "~$report.docx" gives ".docx".
    /// </summary>
    public static bool IsLockFile(string name, long size) =>
        name is not null && name.StartsWith("~$", StringComparison.Ordinal)
        && size is >= 0 and <= 4096 && LockExts.Contains(Path.GetExtension(name));
    /// <summary>Orphaned lock-file scan under the given roots.
    /// Depth-capped and loop-guarded: the walk must never hang the UI on a deep profile.</summary>
    public static List<string> FindLockFiles(IEnumerable<string> roots, int maxDepth = 5)
    {
        var found = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Walk(DirectoryInfo d, int depth)
        {
            // The root is depth 0, so maxDepth 5 walks six levels. The seen set stops a path being
            // entered twice.
            if (depth > maxDepth || !seen.Add(d.FullName)) return;
            try
            {
                // The "~$*" pattern only narrows the listing; IsLockFile makes the decision.
                foreach (var f in d.EnumerateFiles("~$*"))
                    if (IsLockFile(f.Name, f.Length)) found.Add(f.FullName);
                // Reparse points and system folders are never followed, so junctions cannot lead
                // the walk in a circle or out of the root.
                foreach (var sub in d.EnumerateDirectories())
                    if ((sub.Attributes & (FileAttributes.ReparsePoint | FileAttributes.System)) == 0)
                        Walk(sub, depth + 1);
            }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }
        // Null roots yield an empty list, and blank or missing roots are skipped silently.
        foreach (var r in roots ?? Enumerable.Empty<string>())
            if (!string.IsNullOrWhiteSpace(r) && Directory.Exists(r)) Walk(new DirectoryInfo(r), 0);
        return found;
    }

    /// <summary>
    /// The timestamp goes after the full path, so the backup name ends in ".bak-yyyyMMdd-HHmmss"
    /// rather than ".ost". Two calls within the same second give the same name.
    /// </summary>
    public static string OstBackupName(string path, DateTime now) =>
        path + ".bak-" + now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Folders where Office keeps unsaved and autosaved files.</summary>
    public static IReadOnlyList<string> RecoveryDirs(string localAppData, string roamingAppData) =>
    [
        Path.Combine(localAppData, @"Microsoft\Office\UnsavedFiles"),
        Path.Combine(roamingAppData, @"Microsoft\Word"),
        Path.Combine(roamingAppData, @"Microsoft\Excel"),
        Path.Combine(roamingAppData, @"Microsoft\PowerPoint"),
    ];

    public static readonly IReadOnlyList<string> AddinApps = ["Word", "Excel", "PowerPoint", "Outlook"];
    /// <summary>
    /// Unlike ResetKeys, this path has no 16.0 segment; "Word" gives
    /// Software\Microsoft\Office\Word\Addins.
    /// </summary>
    public static string AddinRoot(string app) => @"Software\Microsoft\Office\" + app + @"\Addins";
    /// <summary>Add-in load state is a LoadBehavior dword; only bit 0 means loaded at startup.</summary>
    public static bool AddinOn(int loadBehavior) => (loadBehavior & 1) == 1;
    /// <summary>
    /// Only bit 0 changes: 3 turned off gives 2, and 2 turned on gives 3; the other bits are kept.
    /// </summary>
    public static int AddinSet(int loadBehavior, bool on) => on ? loadBehavior | 1 : loadBehavior & ~1;

    /// Every Outlook action except scanpst needs Outlook closed.
    public static bool OutlookMustBeClosed(string act) => act != "scanpst";

    /// <summary>
    /// The match is exact and case-sensitive; "/SAFE" is not passed.
    /// </summary>
    public static readonly IReadOnlyList<string> OutlookSwitches =
        ["/profiles", "/resetnavpane", "/cleanviews", "/safe"];

    /// <summary>Only whitelisted switches are passed to Outlook.</summary>
    public static string? OutlookArgs(string? sw) =>
        sw is not null && OutlookSwitches.Contains(sw) ? sw : null;
}

/// <summary>One process an Office uninstall runs: its file, arguments and how the caller treats it.</summary>
public sealed class OfficeUninstallCommand
{
    public string FileName = "";
    public IReadOnlyList<string> Args = Array.Empty<string>();
    /// <summary>Set when the caller must check the file's Microsoft signature before running it.</summary>
    public bool NeedsMicrosoftSignature;
    public bool IsMsiexec;
}
