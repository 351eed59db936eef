using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Install;
using SysInfoWpf.Services.SoftwareCenter.History;

namespace SysInfoWpf.Services;

/// <summary>
/// Pure helpers for the WinGet hub. No UI, no process calls.
/// Factored out so the A, B and C tabs share one definition of "what winget
/// said", and so the parser can be tested deterministically — winget's table
/// output varies with the console width, so a parser that trusts one captured
/// sample is worthless.
/// </summary>
internal static class WingetLogic
{
    // ---- bootstrap pins -------------------------------------------------
    // Microsoft's own release.
    //
    // The release artifacts are PINNED by SHA-256, not fetched "latest". A
    // floating URL would make checksum verification meaningless: the bytes
    // could change between the page we showed the user and the file we ran,
    // and the hash would still "match" because we read it at the same time.
    // Bump all four together or none.
    public const string BootstrapVersion = "1.29.380";
    private const string ReleaseBase =
        "https://github.com/microsoft/winget-cli/releases/download/v" + BootstrapVersion + "/";
    /// <summary>
    /// Both URLs hang off ReleaseBase, so changing BootstrapVersion moves them automatically. The
    /// two hashes do not follow and must be replaced by hand.
    /// </summary>
    public const string BootstrapBundleUrl = ReleaseBase + "Microsoft.DesktopAppInstaller_8wekyb3d8bbwe.msixbundle";
    public const string BootstrapBundleSha256 = "65dea9c01ce08ee7b763366b27c0e651f97db857c11ca9b9c301826c10092f2e";
    public const string BootstrapDepsUrl = ReleaseBase + "DesktopAppInstaller_Dependencies.zip";
    public const string BootstrapDepsSha256 = "ba875afe9d190f61218985ac0292a99d1db710bf93e13c68944ca9d89f0d82d1";
    public const int BootstrapMinBuild = 17763; // Windows 10 1809

    /// <summary>
    /// The release's package arch name for this OS, so the zip pick can never
    /// cross architectures. Null on a build older than the minimum or an
    /// unsupported architecture.
    /// </summary>
    public static string? BootstrapArch(Architecture os, int build)
    {
        // Builds below the minimum get null before the architecture is looked at.
        if (build < BootstrapMinBuild) return null;
        // Any other architecture, such as 32-bit Arm, gets null.
        return os switch
        {
            Architecture.X64 => "x64",
            Architecture.X86 => "x86",
            Architecture.Arm64 => "arm64",
            _ => null,
        };
    }

    /// <summary>
    /// Top-level .appx entries under ARCH/. Backslashes normalised to forward
    /// slashes; flat entries only (a ".." or deeper path is dropped).
    /// </summary>
    public static List<string> BootstrapDependencyEntries(IEnumerable<string> zipEntries, string arch)
    {
        // The prefix includes the slash, so "x64" does not also match entries under a folder such
        // as "x64-extra".
        var prefix = arch + "/";
        // Null entries become empty strings and fail the prefix test. For arch "x64",
        // "x64\Foo.appx" is kept as "x64/Foo.appx", while "x64/sub/Foo.appx" and "arm64/Foo.appx"
        // are dropped.
        return [.. (zipEntries ?? Enumerable.Empty<string>())
            .Select(e => (e ?? "").Replace('\\', '/'))
            .Where(e => e.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && e.EndsWith(".appx", StringComparison.OrdinalIgnoreCase)
                && e.IndexOf('/', prefix.Length) < 0        // flat: no deeper dir
                && !e.Contains(".."))];
    }

    /// <summary>
    /// The ONLY permission to apply an installer: exact hex match against a
    /// pinned 64-digit SHA-256. Case-insensitive hex; never a prefix/HasValue check.
    /// </summary>
    public static bool ShaMatches(string actualHex, string pinnedHex) =>
        !string.IsNullOrEmpty(actualHex) && pinnedHex?.Length == 64
        && string.Equals(actualHex, pinnedHex, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches CSI escape sequences: ESC, '[', parameter bytes, intermediate bytes and one final
    /// byte, which covers colours and cursor moves.
    /// </summary>
    private static readonly Regex Ansi = new("\x1B\\[[0-9;?]*[ -/]*[@-~]", RegexOptions.Compiled);

    /// <summary>
    /// Appended to the probe and action commands so winget does not stop for console input.
    /// </summary>
    private static readonly string[] Common = ["--disable-interactivity"];

    /// <summary>PIN_0223: helper text follows <c>LanguageManager.IsEnglish</c>.</summary>
    private static string L(string vi, string en)
        => LanguageManager.IsEnglish ? en : vi;

    // ---- display-width aware splitting ---------------------------------

    /// <summary>
    /// Terminal cell width of a codepoint: 0 for combining marks and
    /// zero-width characters, 2 for East Asian wide scripts and emoji, 1 otherwise.
    /// </summary>
    public static int CharWidth(int cp)
    {
        // NUL has no width, so Cells appends it to the previous cell.
        if (cp == 0) return 0;
        if ((cp is >= 0x0300 and <= 0x036F) || (cp is >= 0x1AB0 and <= 0x1AFF)      // combining marks
            || (cp is >= 0x1DC0 and <= 0x1DFF) || (cp is >= 0x20D0 and <= 0x20FF)
            || (cp is >= 0xFE20 and <= 0xFE2F)
            || (cp is >= 0x200B and <= 0x200F)) return 0;
        if (cp is >= 0x1100 and <= 0x115F or >= 0x2E80 and <= 0x303E or >= 0x3041 and <= 0x33FF
            or >= 0x3400 and <= 0x4DBF or >= 0x4E00 and <= 0x9FFF or >= 0xA000 and <= 0xA4CF
            or >= 0xAC00 and <= 0xD7A3
            or >= 0xF900 and <= 0xFAFF or >= 0xFE30 and <= 0xFE4F or >= 0xFF00 and <= 0xFF60
            or >= 0xFFE0 and <= 0xFFE6 or >= 0x1F300 and <= 0x1F9FF or >= 0x20000 and <= 0x3FFFD)
            return 2;
        return 1;
    }

    /// <summary>
    /// Break a line into single-cell "cells": one per Latin char, two for a
    /// wide char, and a combining mark attaches to the cell it follows so it
    /// never counts toward width.
    /// </summary>
    private static List<string> Cells(string line)
    {
        var cells = new List<string>();
        var i = 0;
        while (i < line.Length)
        {
            var cp = CodePoint(line, i, out var len);
            var text = line.Substring(i, len);
            i += len;
            var width = CharWidth(cp);
            // A zero-width codepoint joins the previous cell so it adds no column. At the very
            // start of a line there is no previous cell, so it takes a cell of its own.
            if (width == 0 && cells.Count > 0) { cells[^1] += text; continue; }
            cells.Add(text);
            // A wide character fills two console columns, so an empty pad cell follows it to keep
            // cell indexes equal to console columns. For example "中a" becomes ["中", "", "a"],
            // which puts "a" at column 2, where winget aligned it.
            if (width == 2) cells.Add("");
        }
        return cells;
    }

    /// <summary>Codepoint at <paramref name="i"/> (pairs a surrogate).</summary>
    private static int CodePoint(string s, int i, out int len)
    {
        // A lone or reversed surrogate is returned as its own code unit with length 1, so the loop
        // in Cells always advances.
        if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
        {
            len = 2;
            return char.ConvertToUtf32(s[i], s[i + 1]);
        }
        len = 1;
        return s[i];
    }

    private static string Slice(List<string> cells, int start, int end)
    {
        // A row shorter than the column start gives an empty value rather than an exception.
        if (start >= cells.Count) return "";
        var sb = new System.Text.StringBuilder();
        // An end of int.MaxValue marks the last column and is clamped to the row length.
        for (var k = start; k < Math.Min(end, cells.Count); k++) sb.Append(cells[k]);
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Whitespace test for a cell; a column past the end of the line counts
    /// as blank, as does the empty pad cell after a wide char.
    /// </summary>
    private static bool IsBlank(List<string> cells, int col)
        => col >= cells.Count || string.IsNullOrWhiteSpace(cells[col]);

    /// <summary>Winget "tables" are console output: strip ANSI codes, carriage-return redraws and backspaces.</summary>
    public static List<string> CleanLines(string? output)
    {
        var clean = new List<string>();
        if (string.IsNullOrEmpty(output)) return clean;
        // CRLF is folded to LF first so that a normal line ending is not taken for a redraw, which
        // would empty the line.
        foreach (var raw in output.Replace("\r\n", "\n").Split('\n'))
        {
            var line = Ansi.Replace(raw, "");
            var cr = line.LastIndexOf('\r');
            // Progress is redrawn on one line with carriage returns. Only the text after the last
            // one is kept, so "50%\r100%" becomes "100%".
            if (cr >= 0) line = line.Substring(cr + 1);   // last redraw wins
            // Backspaces are removed and trailing whitespace is trimmed, so a line of only padding
            // becomes empty and ends a table body.
            clean.Add(line.Replace("\b", "").TrimEnd());
        }
        return clean;
    }

    /// <summary>The dashed rule winget prints under a table header.</summary>
    private static bool IsDashLine(string s)
    {
        var t = s.Trim();
        // At least ten dash characters are required, so a short run of hyphens in ordinary output
        // is not taken for the rule. Both ASCII '-' and box-drawing '─' count.
        return t.Length >= 10 && t.All(c => c == '-' || c == '─');
    }

    // ---- table and detail parsing ----------------------------------------

    /// <summary>
    /// Parse a winget list/upgrade/search table. Column starts come from the
    /// header line above the dashed rule; a column only starts where every
    /// data row also has a gap just before it. Rows end at the first blank
    /// or dashed line.
    /// </summary>
    public static List<WingetRow> ParseTable(string? output, WingetTableKind kind)
    {
        var rows = new List<WingetRow>();
        var lines = CleanLines(output);
        var dash = lines.FindIndex(IsDashLine);
        // A rule on the first line, or no rule at all, leaves no header line above it.
        if (dash < 1) return rows;

        var header = Cells(lines[dash - 1]);
        var body = new List<List<string>>();
        for (var i = dash + 1; i < lines.Count; i++)
        {
            // The body ends at the first blank or dashed line, so text printed after the table is
            // not parsed as rows.
            if (string.IsNullOrWhiteSpace(lines[i]) || IsDashLine(lines[i])) break;
            body.Add(Cells(lines[i]));
        }

        var starts = new List<int>();
        for (var c = 0; c < header.Count; c++)
        {
            if (IsBlank(header, c)) continue;
            // Only the first cell of a header word can start a column. A cell that follows a
            // non-blank cell is inside a word.
            if (c > 0 && !IsBlank(header, c - 1)) continue;
            // A header word starts a column only where every data row also has a blank just before
            // it. If a long value in some row runs across that position, the start is rejected and
            // the two header words share one column, so a value is never cut in half.
            if (c == 0 || body.All(r => IsBlank(r, c - 1))) starts.Add(c);
        }
        // Name, Id and Version are read by position (0, 1 and 2), so fewer than three columns
        // yields an empty list.
        if (starts.Count < 3) return rows;

        var n = starts.Count;
        var names = starts
            .Select((s, k) => Slice(header, s, k + 1 < n ? starts[k + 1] : int.MaxValue).ToLowerInvariant())
            .ToArray();
        // Col gives -1 for a missing header, and Cell returns "" for any index outside the
        // columns, so an absent column reads as empty.
        int Col(string name) => Array.IndexOf(names, name);
        string Cell(List<string> row, int k)
            => k >= 0 && k < n ? Slice(row, starts[k], k + 1 < n ? starts[k + 1] : int.MaxValue) : "";

        // Positional fallback for when the header names are not recognised: with four or more
        // columns the last one is Source, and with five or more column 3 holds the extra value. A
        // header named "source", "available" or "match" overrides these.
        var sourceCol = n >= 4 ? n - 1 : -1;
        var extraCol = n >= 5 ? 3 : -1;
        if (Col("source") >= 0) sourceCol = Col("source");
        if (Col("available") >= 0) extraCol = Col("available");
        else if (Col("match") >= 0) extraCol = Col("match");

        foreach (var cells in body)
        {
            var row = new WingetRow
            {
                Name = Cell(cells, 0),
                Id = Cell(cells, 1),
                Version = Cell(cells, 2),
                Source = Cell(cells, sourceCol),
            };
            var extra = Cell(cells, extraCol);
            // A search table's extra column holds the Match text. List and upgrade tables store it
            // as Available.
            if (kind == WingetTableKind.Search) row.Match = extra;
            else row.Available = extra;
            // A row without an Id ends the whole table, not just that row, so later rows are never
            // read.
            if (row.Id.Length == 0) break;
            // winget marks a cut value with a trailing "…". A row is flagged when any of the five
            // fields read from it was cut.
            row.Truncated = new[] { row.Name, row.Id, row.Version, extra, row.Source }
                .Any(x => x.EndsWith("…", StringComparison.Ordinal));
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Parse <c>winget show</c>: the "Found NAME [ID]" line, a few key/value
    /// fields, and the indented lines under "Agreements".
    /// </summary>
    public static WingetShowInfo ParseShow(string? output)
    {
        var info = new WingetShowInfo();
        var inAgreements = false;
        foreach (var line in CleanLines(output))
        {
            // Only the first "Found" line names the package. A later one is treated as an ordinary
            // line.
            if (line.StartsWith("Found ", StringComparison.Ordinal) && info.Name.Length == 0)
            {
                var rest = line.Substring(6);
                // The last " [" is used, so a name that itself contains " [" keeps it. The
                // bracketed Id is dropped.
                var bracket = rest.LastIndexOf(" [", StringComparison.Ordinal);
                info.Name = (bracket > 0 ? rest.Substring(0, bracket) : rest).Trim();
                continue;
            }
            var indented = line.StartsWith(" ", StringComparison.Ordinal);
            // Indented lines belong to the Agreements block only while it is open. Blank indented
            // lines are skipped.
            if (inAgreements && indented)
            {
                if (line.Trim().Length > 0) info.Agreements.Add(line.Trim());
                continue;
            }
            // The first non-indented line closes the block. Indented lines under any other key are
            // ignored.
            inAgreements = false;
            if (indented) continue;
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var key = line.Substring(0, colon).Trim();
            // The line is split at the first colon only, so a value that contains colons, such as
            // a URL, stays whole.
            var value = line.Substring(colon + 1).Trim();
            // Keys are matched exactly and case-sensitively. Unknown keys are ignored.
            switch (key)
            {
                case "Publisher": info.Publisher = value; break;
                case "License": info.License = value; break;
                case "License Url": info.LicenseUrl = value; break;
                case "Privacy Url": info.PrivacyUrl = value; break;
                case "Agreements": inAgreements = true; break;
            }
        }
        return info;
    }

    // ---- explainable errors --------------------------------------------

    // winget's own exit codes (0x8A15xxxx).
    public const int ErrNoPackageFound = unchecked((int)0x8A150014); // -1978335212
    public const int ErrUpdateNotApplicable = unchecked((int)0x8A15002B); // -1978335189
    public const int ErrRebootRequired = unchecked((int)0x8A150109); // -1978334967
    public const string AppInstallerStoreUri =
        "ms-windows-store://pdp/?ProductId=9NBLGGH4NNS1";
    public const string AppInstallerFamily = "Microsoft.DesktopAppInstaller_8wekyb3d8bbwe";
    public const int ErrNoManifestFound = unchecked((int)0x8A150017); // -1978335209

    /// <summary>
    /// Returns success and hands back the failure text through error, which MissingAppRuntime then
    /// inspects.
    /// </summary>
    public delegate bool RegisterFn(string family, int timeoutMs, out string error);

    /// <summary>True when winget printed a version number — proof it RAN, which an exit code alone cannot give.</summary>
    public static bool IsWingetVersion(ProcResult? r) =>
        r != null && r.Started && !r.TimedOut && r.ExitCode == 0 &&
        Regex.IsMatch(r.Out ?? "", @"^\s*v?\d+\.\d+", RegexOptions.Multiline);

    /// <summary>
    /// Register the App Installer. Exactly one bounded repair: when the
    /// failure names a missing Windows App Runtime framework, install that
    /// exact minor version and register once more. Anything else stays a
    /// failure — no loop, no guessed packages.
    /// </summary>
    public static bool RegisterAppInstaller(
        RegisterFn register,
        Func<string, bool> installRuntime)
    {
        // There are at most two register calls, each given 90 seconds. The second call's error
        // text is discarded and only its result is returned.
        if (register(AppInstallerFamily, 90_000, out var regErr)) return true;
        var minor = MissingAppRuntime(regErr);
        // A failure that does not name the Windows App Runtime stays final.
        if (minor == null || !installRuntime(minor)) return false;
        return register(AppInstallerFamily, 90_000, out _);
    }

    /// <summary>
    /// PUBLIC https://aka.ms URL for the released Windows App Runtime standalone
    /// installer of the EXACT minor the App Installer requires, per hardware
    /// architecture. PIN_0170.
    /// </summary>
    public static string AppRuntimeInstallerUrl(string version, bool arm64)
        => $"https://aka.ms/windowsappsdk/{version}/latest/" +
           $"windowsappruntimeinstall-{(arm64 ? "arm64" : "x64")}.exe";

    /// <summary>
    /// The exact minor version (1.8, 1.9, …) the App Installer names as a
    /// missing runtime framework, or null when the failure is not that case.
    /// Matches only a full "Microsoft.WindowsAppRuntime.N.n" token AND the
    /// framework wording, so an unrelated failure never triggers the repair.
    /// </summary>
    public static string? MissingAppRuntime(string? registerOutput)
    {
        if (string.IsNullOrEmpty(registerOutput)) return null;
        // The trailing \b rejects a longer number. A three-digit minor such as "1.100" does not
        // match at all, while "Microsoft.WindowsAppRuntime.1.8.5" yields "1.8".
        var m = Regex.Match(registerOutput,
            @"Microsoft\.WindowsAppRuntime\.(\d{1,2}\.\d{1,2})\b",
            RegexOptions.CultureInvariant);
        // The token and the word "framework" must both appear, though they may be anywhere in the
        // text. Either one alone returns null, and no runtime is installed.
        return m.Success
            && registerOutput.IndexOf("framework", StringComparison.OrdinalIgnoreCase) >= 0
            ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// The one source of truth for what a finished winget operation means.
    ///
    /// A failure is HERE and nowhere else. A caller that quietly treats failure
    /// as success — "no upgrades available" on a machine where the real reason
    /// was a dead App Installer — is the bug this function exists to prevent.
    /// </summary>
    public static string DescribeExit(WingetAction action, ProcResult r)
    {
        // Order matters here. A run that never started or that timed out has no meaningful exit
        // code, and a cancel is reported before any failure text.
        if (r is null || !r.Started) return L("Không chạy được winget.", "Could not run winget.");
        if (r.TimedOut) return L("winget chạy quá lâu, đã dừng chờ.", "winget took too long; stopped waiting.");
        // The operator stopped the run.
        if (HubListLogic.IsCancelExit(r.ExitCode))
            return L("Đã dừng theo yêu cầu", "Stopped on request");

        // Any action other than Install or Uninstall is worded as an upgrade.
        var verb = action switch
        {
            WingetAction.Uninstall => L("Gỡ",       "Uninstall"),
            WingetAction.Install   => L("Cài",      "Install"),
            _                      => L("Nâng cấp", "Upgrade"),
        };

        // Network failure FIRST: a host name that could not be resolved is
        // reported as such, whatever exit code it arrived under.
        var netHost = DownloadNetError.WingetDnsHost(r.ExitCode, r.Out + "\n" + r.Err);
        if (netHost != null)
        {
            var (vi, en) = DownloadNetError.Message(netHost);
            return L(vi, en);
        }

        return r.ExitCode switch
        {
            // ---- known winget codes ------------------------------------
            ErrNoPackageFound =>
                action == WingetAction.Upgrade
                    ? L("winget không nhận ra bản đang cài của phần mềm này nên chưa cập nhật được. Thử lại, hoặc chọn Cài lại.",
                        "winget could not match the installed copy of this app, so it was not updated. Try again, or choose Reinstall.")
                    : L("Không tìm thấy gói này trên winget.", "This package was not found on winget."),
            ErrNoManifestFound =>
                L("Kho winget không còn phiên bản này của gói.",
                  "This version of the package is no longer on winget."),
            ErrUpdateNotApplicable =>
                L("Không có bản nâng cấp phù hợp.", "No applicable upgrade."),
            unchecked((int)0x8A150008) =>
                L("Tải trình cài không được. Thử lại sau.",
                  "Downloading the installer failed. Try again later."),

            // ---- download network: specific cause from the code.
            unchecked((int)0x80072EE7) =>
                L("Không tải được trình cài: máy không tìm thấy máy chủ tải của hãng (lỗi DNS / mạng). Kiểm tra mạng hoặc đổi DNS rồi thử lại.",
                  "Could not download the installer: this PC cannot find the publisher's download server (DNS / network error). Check the network or change DNS, then try again."),
            unchecked((int)0x80072EFD) =>
                L("Không tải được trình cài: không kết nối được máy chủ tải của hãng. Kiểm tra mạng rồi thử lại.",
                  "Could not download the installer: cannot connect to the publisher's download server. Check the network, then try again."),
            unchecked((int)0x80072EE2) =>
                L("Không tải được trình cài: máy chủ tải của hãng phản hồi quá lâu. Thử lại sau.",
                  "Could not download the installer: the publisher's download server timed out. Try again later."),
            unchecked((int)0x80072F8F) =>
                L("Không tải được trình cài: lỗi kết nối bảo mật (thường do giờ máy sai). Kiểm tra ngày giờ rồi thử lại.",
                  "Could not download the installer: secure connection error (often a wrong PC clock). Check the date and time, then try again."),
            // HTTP 404 / 403 from the download server.
            unchecked((int)0x80190194) =>
                L("Không tải được trình cài: hãng đã gỡ tệp này khỏi máy chủ (404). Báo EVVOVO để cập nhật danh mục.",
                  "Could not download the installer: the publisher removed this file from its server (404). Report it to EVVOVO to update the catalog."),
            unchecked((int)0x80190193) =>
                L("Không tải được trình cài: máy chủ của hãng từ chối tải (403). Thử lại sau hoặc tải từ trang hãng.",
                  "Could not download the installer: the publisher's server refused the download (403). Try again later or download from the publisher's site."),

            unchecked((int)0x8A150010) =>
                L("Không có trình cài nào của gói này phù hợp với máy này.",
                  "None of this package's installers are applicable to this PC."),
            unchecked((int)0x8A150011) =>
                L("Mã băm tệp trình cài không khớp danh mục, đã dừng để an toàn.",
                  "The installer file's hash does not match the manifest; stopped for safety."),

            // ---- success and installer-phase codes.
            _ => InstallExit(action, r),
        };

        // Install-phase exit codes (success, reboot, installer failures).
        string InstallExit(WingetAction a, ProcResult res)
        {
            var (didVi, didEn) = res.ExitCode switch
            {
                0                                => a == WingetAction.Uninstall
                                                    ? ("Gỡ xong.", "Uninstalled.")
                                                    : a == WingetAction.Install
                                                        ? ("Cài xong.", "Installed.")
                                                        : ("Nâng cấp xong.", "Upgraded."),
                ErrRebootRequired                 => ("Đã chạy xong, cần khởi động lại máy để hoàn tất.",
                                                    "Done; restart the PC to finish."),
                unchecked((int)0x8A150101)        => ("Phần mềm đang chạy. Thoát phần mềm rồi thử lại.",
                                                    "The app is running. Exit it, then try again."),
                unchecked((int)0x8A150111)        => ("Phần mềm đang được một phần mềm khác sử dụng. Đóng phần mềm đó rồi thử lại.",
                                                    "The app is in use by another app. Close it, then try again."),
                unchecked((int)0x8A150102)        => ("Đang có một lượt cài khác chạy. Thử lại sau.",
                                                    "Another installation is already in progress. Try again later."),
                unchecked((int)0x8A150103)        => ("Có tệp đang được sử dụng. Thoát phần mềm liên quan rồi thử lại.",
                                                    "One or more files are in use. Exit the related app, then try again."),
                unchecked((int)0x8A150104)        => InstallExitTable.MissingDependencyText,
                unchecked((int)0x8A150110)        =>
                    ("Cài thành phần phụ thuộc của gói không được.",
                     "Failed to install the package's dependencies."),
                unchecked((int)0x8A150105)        => ("Máy hết dung lượng trống. Giải phóng dung lượng rồi thử lại.",
                                                    "There's no more space on this PC. Free up space, then try again."),
                unchecked((int)0x8A150106)        => ("Không đủ bộ nhớ để cài. Đóng bớt phần mềm rồi thử lại.",
                                                    "Not enough memory to install. Close other apps, then try again."),
                unchecked((int)0x8A150107)        => ("Trình cài cần kết nối mạng. Kết nối mạng rồi thử lại.",
                                                    "The installer needs an internet connection. Connect, then try again."),
                unchecked((int)0x8A150108)        => ("Trình cài của nhà phát hành báo lỗi trong lúc cài.",
                                                    "The publisher's installer reported an error during installation."),
                unchecked((int)0x8A15010A)        => ("Cài không được: cần khởi động lại máy rồi thử lại.",
                                                    "Installation failed: restart the PC, then try again."),
                unchecked((int)0x8A15010B)        => ("Máy sẽ khởi động lại để hoàn tất cài đặt.",
                                                    "The PC will restart to finish installation."),
                unchecked((int)0x8A15010C)        => ("Lượt cài đã bị hủy.",
                                                    "The installation was cancelled."),
                unchecked((int)0x8A15010D)        => ("Máy đã có một phiên bản khác của phần mềm này.",
                                                    "Another version of this app is already installed."),
                unchecked((int)0x8A15010E)        => ("Máy đang có bản mới hơn bản trong danh mục.",
                                                    "A higher version of this app is already installed."),
                unchecked((int)0x8A15010F)        => ("Chính sách của tổ chức trên máy này chặn cài đặt. Liên hệ quản trị viên.",
                                                    "Organization policy on this PC blocks installation. Contact your admin."),
                unchecked((int)0x8A150112)        =>
                    ("Trình cài báo tham số không hợp lệ.",
                     "The installer reported an invalid parameter."),
                unchecked((int)0x8A150113)        => ("Gói này không hỗ trợ hệ thống của máy này.",
                                                    "This package is not supported by this system."),
                unchecked((int)0x8A150114)        => ("Trình cài không hỗ trợ nâng cấp bản đang có.",
                                                    "The installer does not support upgrading the existing copy."),
                unchecked((int)0x8A150115)        =>
                    ("Trình cài báo lỗi riêng của nhà phát hành.",
                     "The installer failed with a publisher-specific error."),
                _                                 => (null, null),
            };
            // Both texts of a tuple are set together, so a non-null Vietnamese text implies an
            // English one.
            if (didVi != null) return L(didVi, didEn!);
            // X8 prints the two's-complement bits of a negative code, so -1978335212 is shown as
            // "0x8A150014", the same form as the constants above.
            var hex = "0x" + res.ExitCode.ToString("X8");
            return L(verb + " lỗi (mã " + hex + ").",
                     verb + " failed (code " + hex + ").");
        }
    }

    /// <summary>Last short output lines of a failed run, minus spinner/progress noise.</summary>
    public static string Tail(string? output, int maxLines = 4)
    {
        // Blank lines, lines made only of spinner characters and any line containing a
        // progress-bar block are dropped before counting.
        var lines = CleanLines(output)
            .Where(l => l.Trim().Length > 0
                     && !Regex.IsMatch(l, @"^[\s\-\\|/█▒]+$") && !l.Contains("█") && !l.Contains("▒"))
            .ToList();
        // Keeps the last maxLines lines. With 6 kept lines and maxLines 4, the first 2 are
        // skipped. A zero or negative count returns an empty string.
        return string.Join("\n", lines.Skip(Math.Max(0, lines.Count - maxLines)));
    }

    // ---- command line builders -----------------------------------------

    public static string[] SearchArgs(string? query)
        => [.. new[] { "search", "--query", query ?? "", "--source", "winget" }.Concat(Common)];

    public static string[] ListArgs()
        => [.. new[] { "list" }.Concat(Common)];

    public static string[] ListOneArgs(string id)
        => [.. new[] { "list", "--id", id, "--exact" }.Concat(Common)];

    public static string[] UpgradeListArgs()
        => [.. new[] { "upgrade" }.Concat(Common)];

    /// <summary><c>winget show</c> for an exact id; a pinned version is passed along.</summary>
    public static string[] ShowArgs(string id, string version = "")
        => [.. new[] { "show", "--id", id, "--exact", "--source", "winget" }
            .Concat(AppCatalog.IsPinnedVersion(version) ? new[] { "--version", version } : Array.Empty<string>())
            .Concat(Common)];

    /// <summary>
    /// An id that is safe to hand to winget: not blank, not truncated, not an
    /// option, no line breaks or quotes, at most 260 chars.
    /// </summary>
    public static bool IsSafeId(string? id)
        => !string.IsNullOrWhiteSpace(id)
           && !id.EndsWith("…", StringComparison.Ordinal)
           && !id.StartsWith("-", StringComparison.Ordinal)
           && id.IndexOfAny(['\r', '\n', '"']) < 0
           && id.Length <= 260;

    /// <summary>
    /// PIN_0072 apply path: exact Id with the PINNED version (or no version
    /// for the floating sentinel), interactive or silent, explicit winget
    /// source. <paramref name="userAccepted"/> is the recorded disclaimer
    /// consent: it gates ONLY the agreement flags.
    /// </summary>
    internal static string[] ApprovedArgs(
        WingetAction action, string id, string version, string arch, bool interactive,
        bool userAccepted = false, bool force = false, string locale = "", string scope = "")
    {
        // A version that is neither a pin nor the floating sentinel must never
        // reach winget.
        var latest = StoreInstall.IsLatest(version);
        // Uninstall is rejected here, and so is any version that is neither a pin nor the floating
        // sentinel.
        if (!(AppCatalog.IsPinnedVersion(version) || latest) || action == WingetAction.Uninstall)
            throw new ArgumentException("bad approved package version", nameof(version));
        // ActionArgs already adds --exact, --source winget, the package-agreement flag when
        // accepted, and the Common flags. This method appends only what follows.
        var a = ActionArgs(action, id, fromWingetSource: true, userAccepted).ToList();
        // The floating sentinel sends NO version — winget's newest.
        if (!latest) a.AddRange(["--version", version]);
        a.Add(interactive ? "--interactive" : "--silent");   // silent is best-effort
        // Source agreements are accepted only on recorded consent, the same condition under which
        // ActionArgs adds the package-agreement flag.
        if (userAccepted) a.Add("--accept-source-agreements");
        // --force is sent only for Install and is ignored for an upgrade.
        if (force && action == WingetAction.Install) a.Add("--force");
        AddArch(a, arch);
        AddScope(a, scope);
        AddLocale(a, locale);
        return [.. a];
    }

    /// <summary>
    /// PIN_0131: winget reporting that the PINNED version does not exist
    /// means the catalog pin is stale, so one retry without --version is
    /// allowed. Only this exact no-package/no-manifest failure shape
    /// qualifies; a cancel, a timeout or a different failure keeps the pin
    /// strict, and only a pinned argv qualifies.
    /// </summary>
    public static bool ShouldRetryWithoutVersion(string[] args, ProcResult? r, bool cancelled)
    {
        if (cancelled || r is null || !r.Started || r.TimedOut) return false;
        // Only the two not-found codes mean the pin itself is stale. Every other failure keeps the
        // pinned version.
        if (r.ExitCode != ErrNoPackageFound && r.ExitCode != ErrNoManifestFound) return false;
        if (args == null) return false;
        var i = Array.IndexOf(args, "--version");
        // The flag must have a value after it, so a bare trailing "--version" does not qualify.
        return i >= 0 && i + 1 < args.Length;        // only a PINNED argv qualifies
    }

    /// <summary>
    /// The same argv with its --version flag pair removed; an argv without
    /// one is returned unchanged.
    /// </summary>
    public static string[] WithoutVersion(string[] args)
    {
        var i = Array.IndexOf(args ?? Array.Empty<string>(), "--version");
        // Only the first --version pair is removed. A null argv comes back as null.
        return i >= 0 && i + 1 < args!.Length
            ? [.. args.Take(i).Concat(args.Skip(i + 2))]
            : args!;
    }

    /// <summary>
    /// The note shown when the pinned version was gone and the latest was
    /// installed instead. Without a known installed version the "v" is dropped.
    /// </summary>
    public static (string Vi, string En) VersionFallbackNote(string gone, string installed)
    {
        // KnownVersion decides whether the version is usable. An empty result drops the "v" and
        // the version from the note.
        installed = InstallHistoryLogic.KnownVersion(installed);
        return installed.Length > 0
            ? ("Bản " + gone + " không còn trên winget — đã cài bản mới nhất v" + installed,
               "Version " + gone + " is no longer on winget — installed the latest v" + installed)
            : ("Bản " + gone + " không còn trên winget — đã cài bản mới nhất",
               "Version " + gone + " is no longer on winget — installed the latest version");
    }

    private static void AddArch(List<string> args, string arch)
    {
        // Any other value, including an empty string, adds no flag and leaves the architecture to
        // winget.
        if (arch is "x86" or "x64" or "arm64")
            args.AddRange(["--architecture", arch]);
    }

    /// <summary>
    /// The installer scopes upstream manifests legitimately declare (machine /
    /// user) — any other catalog value is not a valid --scope argument, so it
    /// becomes machine when elevated and no scope otherwise. PIN_0078.
    /// </summary>
    public static string ScopeFor(string? catalogScope, bool elevated)
    {
        var s = (catalogScope ?? "").Trim().ToLowerInvariant();
        // The input is trimmed and lowercased first, so " Machine " becomes "machine". Any other
        // value falls back to machine only when elevated.
        if (s is "machine" or "user") return s;
        return elevated ? "machine" : "";
    }

    /// <summary>
    /// PIN_0078 scope policy per operation kind. Install and uninstall keep
    /// the rule above. UPGRADE never takes --scope: the installed copy's
    /// scope is authoritative, and forcing a different scope makes the
    /// upgrade miss the installed package.
    /// </summary>
    public static string ScopeFor(WingetAction action, string? catalogScope, bool elevated)
        => action == WingetAction.Upgrade ? "" : ScopeFor(catalogScope, elevated);

    private static void AddScope(List<string> args, string scope)
    {
        if (scope is "machine" or "user")
            args.AddRange(["--scope", scope]);
    }

    private static void AddLocale(List<string> args, string locale)
    {
        // A locale that fails validation is dropped rather than passed on.
        if (WingetLocales.IsValid(locale))
            args.AddRange(["--locale", locale]);
    }

    /// <summary>
    /// PIN_0276: a targeted upgrade must override a WinGet pin or a pinned
    /// package would not move. Applies to non-store upgrades only; install,
    /// uninstall and the probes keep winget's own default.
    /// </summary>
    public static string[] WithIncludePinned(WingetAction action, bool store, string[] args)
        => action == WingetAction.Upgrade && !store && args is not null
           && Array.IndexOf(args, "--include-pinned") < 0
            ? [.. args, "--include-pinned"]
            : args;

    /// <summary>
    /// True when a finished, non-cancelled run failed with winget's
    /// "not supported by this system" code (0x8A150113).
    /// </summary>
    public static bool IsSystemNotSupported(ProcResult? r, bool cancelled)
        => !cancelled && r is not null && r.Started && !r.TimedOut
           && r.ExitCode == unchecked((int)0x8A150113);

    /// <summary>
    /// The argv with winget's --installer-type set to <paramref name="type"/>
    /// (replacing an existing value). A null argv or an unknown type returns
    /// the argv untouched — never an empty flag value.
    /// </summary>
    public static string[] WithInstallerType(string[] args, string? type)
    {
        // An unrecognised type leaves the argv as given. This includes null and a different casing
        // such as "MSI".
        if (args == null || type is not ("exe" or "msi" or "wix" or "msix"
                                         or "inno" or "burn" or "nullsoft"))
            return args;
        var set = new List<string>(args);
        var i = set.IndexOf("--installer-type");
        // A trailing "--installer-type" with no value gets the type appended instead of a second
        // flag.
        if (i >= 0) { if (i + 1 < set.Count) set[i + 1] = type; else set.Add(type); }
        else set.AddRange(["--installer-type", type]);
        return set.ToArray();
    }

    /// <summary>
    /// Unattended install/upgrade: exact id from the winget source, silent,
    /// no prompts. Uninstall is never automatic.
    /// </summary>
    public static string[] AutoArgs(
        WingetAction action, string id, bool force = false, string locale = "", string arch = "",
        bool userAccepted = true, string scope = "")
    {
        // The id is checked before anything else, so a rejected id never reaches an argv.
        if (!IsSafeId(id)) throw new ArgumentException("bad id", nameof(id));
        if (action == WingetAction.Uninstall)
            throw new ArgumentException("auto uninstall is not allowed", nameof(action));
        var a = new List<string>
        {
            action == WingetAction.Install ? "install" : "upgrade",
            "--id", id, "--exact", "--source", "winget", "--silent",
        };
        // Unlike ApprovedArgs, consent defaults to true here, so both agreement flags are sent
        // unless the caller passes false.
        if (userAccepted) a.AddRange(["--accept-package-agreements", "--accept-source-agreements"]);
        a.Add("--disable-interactivity");
        if (force && action == WingetAction.Install) a.Add("--force");
        AddArch(a, arch);
        AddScope(a, scope);
        AddLocale(a, locale);
        return [.. a];
    }

    /// <summary>
    /// Non-interactive install/upgrade. --exact prevents a near-match id from
    /// installing something else; source is pinned to winget so a catalog that
    /// only publishes via winget can never resolve to a different source.
    ///
    /// Uninstall takes none of these: winget REJECTS
    /// --accept-package-agreements with it.
    /// </summary>
    public static string[] ActionArgs(
        WingetAction action, string id, bool fromWingetSource, bool userAcceptedAgreements)
    {
        if (!IsSafeId(id)) throw new ArgumentException("bad id", nameof(id));
        var a = new List<string>
        {
            action == WingetAction.Uninstall ? "uninstall"
            : action == WingetAction.Install  ? "install" : "upgrade",
            "--id", id, "--exact",
        };
        if (fromWingetSource && action != WingetAction.Uninstall) { a.Add("--source"); a.Add("winget"); }
        if (userAcceptedAgreements && action != WingetAction.Uninstall) a.Add("--accept-package-agreements");
        a.AddRange(Common);
        return a.ToArray();
    }

    /// <summary>
    /// True when, after an operation finishes, a fresh <c>winget list</c>
    /// agrees with it: Install → the id is listed, Uninstall → it is gone,
    /// Upgrade → it is listed with no further upgrade available. Exit codes
    /// alone are not enough.
    /// </summary>
    public static bool VerifyAfter(WingetAction action, string id, IEnumerable<WingetRow> listAfter)
    {
        // Only the first row whose Id equals id, ignoring case, is considered. A cut Id does not
        // match here, unlike in SameId.
        var now = (listAfter ?? Enumerable.Empty<WingetRow>())
            .FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));
        // Upgrade requires an empty Available value on the row. A list parsed without an Available
        // column leaves that value empty on every row.
        return action switch
        {
            WingetAction.Install   => now is not null,
            WingetAction.Uninstall => now is null,
            _ => now is not null && now.Available.Length == 0,
        };
    }

    /// <summary>
    /// True when winget's listed <c>Id</c> names this package. winget's table
    /// may cut a long id with a trailing "…"; the cut form is accepted only
    /// when at least 6 chars remain and the full id starts with them — never
    /// substring or edit distance.
    /// </summary>
    public static bool SameId(string? listed, string? id)
    {
        listed = (listed ?? "").Trim();
        id = id ?? "";
        if (string.Equals(listed, id, StringComparison.OrdinalIgnoreCase)) return true;
        // Both '…' and trailing periods are stripped before the prefix test. For example, listed
        // "Microsoft.Visual…" leaves "Microsoft.Visual", which is accepted for id
        // "Microsoft.VisualStudioCode". "Mi…" leaves only 2 chars and matches nothing.
        var word = listed.TrimEnd('…', '.');
        // word.Length < listed.Length requires that something was actually stripped. A listed id
        // that was not cut and differs from id never matches by prefix.
        return word.Length >= 6 && word.Length < listed.Length
               && id.StartsWith(word, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// PIN_0160: compare what winget reports as INSTALLED against the version
    /// the catalog approved, numerically.
    /// Returns: true = current (≥ approved), false = older, null = undecidable
    /// (blank, truncated or non-numeric installed version).
    /// </summary>
    public static bool? VersionState(string? installed, string? approved)
    {
        approved = (approved ?? "").Trim();
        // When no version is approved, any installed version counts as current.
        if (approved.Length == 0) return true;           // nothing approved
        installed = (installed ?? "").Trim();
        // A value that does not start with a digit, such as "< 1.2" or "Unknown", cannot be
        // compared and gives null. So does a cut value.
        if (installed.Length == 0 || !char.IsDigit(installed[0])
            || installed.Contains('…'))
            return null;                                 // truncated/undecidable
        // An exact textual match counts as current even when CompareVersions could not parse the
        // strings.
        if (string.Equals(installed, approved, StringComparison.OrdinalIgnoreCase))
            return true;
        int cmp;
        if (SoftwareDetectLogic.CompareVersions(installed, approved) is { } v) cmp = v;
        else return null;
        return cmp >= 0;
    }

    /// <summary>
    /// Verify an install against a fresh winget list. A row is evidence of
    /// the package named by its Id and nothing else. Any current row →
    /// Verified; otherwise any older row → Outdated; otherwise Unverified.
    /// </summary>
    public static WingetVerify VerifyInstalled(
        string id, string approvedVersion, IEnumerable<WingetRow> listAfter)
    {
        var rows = (listAfter ?? Enumerable.Empty<WingetRow>())
            .Where(r => r != null && SameId(r.Id, id)).ToList();
        // When no row names the package, the result is NotFound rather than Unverified.
        if (rows.Count == 0) return WingetVerify.NotFound;
        var states = rows.Select(r => VersionState(r.Version, approvedVersion)).ToList();
        // One current row wins even if other rows with the same id are older, as when two copies
        // are installed.
        if (states.Contains(true)) return WingetVerify.Verified;
        return states.Contains(false)
            ? WingetVerify.Outdated
            : WingetVerify.Unverified;
    }
}
