using System.IO;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.Uninstall;

/// <summary>Pure decisions for the uninstall page: every method takes plain values rather than
/// reading the registry or starting a process.</summary>
internal static partial class UninstallLogic
{
    /// <summary>
    /// Six to eight digits between word boundaries, so "KB5034441" matches and a five-digit
    /// "KB12345" does not.
    /// </summary>
    private static readonly Regex Kb = new(@"\bKB\d{6,8}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex DriverRx = new(@"\bdriver\b|windows driver package|chipset|\bINF\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex RuntimeRx = new(
        @"visual c\+\+ .*(redistributable|runtime)|\.net (core |desktop |asp\.net core )?(runtime|framework|host|sdk)|" +
        @"windows desktop runtime|asp\.net core|webview2 runtime|directx|vcredist|visual studio .*runtime|" +
        @"windows app runtime|windows sdk|universal crt",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Anchored, and the middle part allows no slash or backslash, so only a bare file name that
    /// starts with the prefix and ends in .exe matches.
    /// </summary>
    private static readonly Regex AnyDeskExe = new(@"^AnyDesk[^\\/]*\.exe$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// A switch counts only as a whole token bounded by whitespace or the string's ends, so
    /// "/SILENTX" or "a/SILENT" is left alone.
    /// </summary>
    private static readonly Regex InnoFlags = new(@"(?<=^|\s)/(VERYSILENT|SILENT|SUPPRESSMSGBOXES|NORESTART)(?=\s|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Checks only 36 hex digits or hyphens inside braces, not where the hyphens fall.
    /// </summary>
    private static readonly Regex GuidRx = new(@"\{[0-9A-Fa-f\-]{36}\}", RegexOptions.CultureInvariant);

    /// <summary>
    /// 500 MiB, i.e. 524,288,000 bytes; the Large filter includes a row of exactly this size.
    /// </summary>
    public const long LargeBytes = 500L * 1024 * 1024;
    public const int RareDays = 60;

    /// <summary>
    /// Decide 'Other'→System. A system component; an Update/Hotfix;
    /// OR a kb number or driver or visual C++/.NET/DirectX runtime.
    /// </summary>
    public static bool IsSystem(string name, int systemComponent, string parentKey, string releaseType)
        => systemComponent == 1
            || !string.IsNullOrWhiteSpace(parentKey)
            || Regex.IsMatch(releaseType ?? "", "update|hotfix|service pack", RegexOptions.IgnoreCase)
            || Kb.IsMatch(name ?? "")
            || DriverRx.IsMatch(name ?? "")
            || IsRuntime(name);

    /// <summary>True for a .NET / Visual C++ / DirectX runtime row - the one the Remove path warns on: a shared runtime other programs need.</summary>
    public static bool IsRuntime(string name) => RuntimeRx.IsMatch(name ?? "");

    /// <summary>
    /// True when the row's uninstall is known to run silently: a QuietUninstallString, an MSI
    /// product code, or an uninstaller whose silent switch is known.
    /// </summary>
    public static bool KnownSilent(string uninstall, string quiet, string keyName)
    {
        // Any non-blank quiet command counts as silent, whatever the plain command is.
        if (!string.IsNullOrWhiteSpace(quiet)) return true;
        var u = uninstall ?? "";
        // The key name and the command are joined with a space, which the GUID class excludes, so
        // a match can never straddle the two.
        if (u.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0
            && Regex.IsMatch(keyName + " " + u, @"\{[0-9A-Fa-f\-]{36}\}"))
            return true;
        // A query on file names only - nothing is run.
        var exe = ExePart(u);
        // Only the file name is compared below, so the folder the uninstaller lives in never
        // decides.
        var file = Path.GetFileName(exe);
        // && binds tighter than ||, so Update.exe counts only together with --uninstall.
        return Regex.IsMatch(file, @"^unins\d+\.exe$", RegexOptions.IgnoreCase)       // Inno Setup
            || string.Equals(file, "Update.exe", StringComparison.OrdinalIgnoreCase) && u.Contains("--uninstall") // Squirrel
            || IsChromiumSetup(file, u)                                               // Chromium
            || VendorSilent(exe, u) is not null;                                      // a vendor
    }

    /// <summary>A Chromium uninstaller is setup.exe --uninstall. Argument only,
    /// never its location.</summary>
    public static bool IsChromiumSetup(string exeFile, string args)
        => string.Equals(Path.GetFileName(exeFile ?? ""), "setup.exe", StringComparison.OrdinalIgnoreCase)
            && Regex.IsMatch(args ?? "", @"(^|\s)--uninstall(\s|$)", RegexOptions.IgnoreCase);

    /// <summary>
    /// The silent command for a row, or null when no silent form is known.
    /// </summary>
    public static (string Exe, string Args)? SilentFor(string msiGuid, string uninstall, string quietExe, string quietArgs,
        string exe, string args, Func<string, bool> valid, Func<string, string> kind,
        string systemDir, bool innoKey = false)
    {
        // MSI comes first, so an msiexec row always becomes "/x GUID /qn /norestart" and its own
        // arguments are dropped.
        if (IsMsi(msiGuid, uninstall)) return MsiSilent(msiGuid, systemDir);

        // The machine's own uninstaller keeps its command as it is.
        if (EvKeySetup.IsOwnUninstall(exe, args, systemDir))
            return (exe, args ?? "");

        // The quiet command comes ahead of the plain one.
        if (EvKeySetup.IsOwnUninstall(quietExe, quietArgs, systemDir))
            return (quietExe, quietArgs ?? "");

        // A quiet command may also be a bare command name with no path characters; the plain
        // command further down must pass valid.
        if (!string.IsNullOrEmpty(quietExe) && (valid(quietExe) || IsBareCommand(quietExe)))
        {
            // Under an Inno key, the quiet command gets Inno switches only when it is the same
            // file as the plain uninstaller; a different quiet executable keeps its own arguments.
            if (IsInnoFile(quietExe) || (innoKey && SameFile(quietExe, exe)))
                return (quietExe, InnoSilentArgs(quietArgs));

            // Any other launchable quiet command is used exactly as stored.
            return (quietExe, quietArgs ?? "");
        }

        // No launchable plain executable means no silent form.
        if (string.IsNullOrEmpty(exe) || !valid(exe)) return null;
        // Normalised so the string concatenations below never work on null.
        args ??= "";
        const string ForceUninstallArgs = "--force-uninstall";
        // File name only, so the Update.exe and Chromium checks ignore the folder.
        var file = Path.GetFileName(exe);

        // An Inno Setup uninstaller is silenced by its own switches, not NSIS's /S.
        if (IsInnoFile(exe) || innoKey) return (exe, InnoSilentArgs(args));

        // Known vendors: AnyDesk takes --remove, TeamViewer's uninstall.exe takes /S.
        if (VendorSilent(exe, args) is (var vendorExe, var vendorArgs)) return (vendorExe, vendorArgs);

        // Squirrel.Windows takes '--uninstall -s'.
        if (string.Equals(file, "Update.exe", StringComparison.OrdinalIgnoreCase) && args.Contains("--uninstall"))
            return (exe, args + " -s");

        // Chromium's setup.exe --uninstall gets --force-uninstall, never NSIS's /S.
        if (IsChromiumSetup(file, args))
            return (exe, args.Contains(ForceUninstallArgs, StringComparison.OrdinalIgnoreCase) ? args.Trim() : (args + " " + ForceUninstallArgs).Trim());

        // kind classifies the executable; any other result means no silent form is known. For
        // burn, empty args become "/uninstall /quiet /norestart", and /uninstall is never added
        // twice.
        return kind(exe) switch
        {
            "nsis" => (exe, (args + " /S").Trim()),
            "inno" => (exe, InnoSilentArgs(args)),
            "burn" => (exe, ((args.Contains("/uninstall") ? args : args + " /uninstall") + " /quiet /norestart").Trim()),
            _ => null,
        };
    }

    /// <summary>The silent command that actually removes a known vendor's product - one
    /// whose switch is not plain NSIS '/S'. Null for anything else.</summary>
    public static (string Exe, string Args)? VendorSilent(string exe, string args)
    {
        // A null exe gives an empty file name, so neither vendor pattern matches.
        var file = Path.GetFileName(exe ?? "");
        args ??= "";

        // AnyDesk: --uninstall becomes its silent --remove.
        if (AnyDeskExe.IsMatch(file)
            && Regex.IsMatch(args, @"(^|\s)--uninstall(\s|$)", RegexOptions.IgnoreCase))
            return (exe, Regex.Replace(args, @"(^|\s)--uninstall(?=\s|$)", "$1--remove", RegexOptions.IgnoreCase).Trim());

        // TeamViewer: only its own uninstall.exe, with /S added unless already there.
        if (string.Equals(file, "uninstall.exe", StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetFileName(Path.GetDirectoryName(exe ?? "") ?? ""), "TeamViewer", StringComparison.OrdinalIgnoreCase))
        {
            // This /S test is case-sensitive, unlike the other switch tests here. "" gives "/S";
            // "/D=x" gives "/D=x /S".
            var silent = Regex.IsMatch(args, @"(^|\s)/S(\s|$)") ? args.Trim() : (args + " /S").Trim();
            return (exe, silent);
        }
        // Null sends the caller on to the generic Squirrel, Chromium and kind checks.
        return null;
    }

    /// <summary>True for an AnyDesk uninstaller run with --remove.</summary>
    public static bool EndsWhenGone(string exe, string args)
        => AnyDeskExe.IsMatch(Path.GetFileName(exe ?? ""))
           && Regex.IsMatch(args ?? "", @"(^|\s)--remove(\s|$)", RegexOptions.IgnoreCase);

    /// <summary>Gone only when neither the registry key nor the executable remains.</summary>
    public static bool GoneNow(bool keyStillThere, bool exeExists) => !keyStillThere && !exeExists;

    /// <summary>Search EVERY category only when THIS one has nothing to show.</summary>
    public static bool ShouldSearchAll(UninstallFilter current, string query, int inCurrent, int inAll)
        => current != UninstallFilter.All && !string.IsNullOrWhiteSpace(query) && inCurrent == 0 && inAll > 0;

    /// <summary>A Store app counts as bloat only when the scan says so, it is in no catalog, it was not
    /// installed by this program, and its install date is not well after the OS install.</summary>
    public static bool StoreIsBloat(bool scanSaysBloat, bool inCatalog, bool installedByQa98,
        DateTime? installed, DateTime? osInstalled, int graceDays = 3)
    {
        // Any one of these vetoes the bloat flag.
        if (!scanSaysBloat || inCatalog || installedByQa98) return false;
        // Only when both dates are known. With graceDays 3 and the OS installed on day 0, an app
        // from day 4 is not bloat and one from day 3 is. A missing date keeps it bloat.
        if (installed is { } d && osInstalled is { } o && d > o.AddDays(graceDays)) return false;
        return true;
    }

    /// <summary>An MSI's own GUID, used as /X - from the uninstall command first, then the key name.
    /// Returns "" when none applies.</summary>
    public static string MsiGuidOf(string keyName, string uninstall)
        => GuidRx.Match(uninstall ?? "").Success
            ? GuidRx.Match(uninstall ?? "").Value
            : GuidRx.Match(keyName ?? "").Value;
}
