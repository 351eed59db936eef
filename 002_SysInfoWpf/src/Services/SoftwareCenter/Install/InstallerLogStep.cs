#nullable enable
using System;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>
/// A raw log token → a line a human can read.
///
/// <para>Keyed on wording rather than line order. Pure function.</para>
/// </summary>
public static class InstallerLogStep
{
    /// <summary>
    /// Burn names the package after the colon; the capture stops at the first comma or whitespace.
    /// </summary>
    private static readonly Regex BurnApply = new(
        @"Applying (?:execute|rollback) package: ([^,\s]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // msiexec /l*v: "Action start 10:41:02: CostFinalize." — the action after the colon is MSI's own table name.
    private static readonly Regex MsiAction = new(
        @"Action start [\d:]+: ([A-Za-z0-9_]+)\.",
        RegexOptions.CultureInvariant);
    private static readonly Regex Busy = new(
        @"another installation is (?:already )?in progress|0x80070652|error 1618|_MSIExecute",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The most recent recognisable step in a tail of the log, newest first — so a log that is still growing
    /// always shows where it has got to. Null means "nothing recognisable".
    /// </summary>
    public static (string vi, string en)? Parse(string tail)
    {
        // A null or empty tail returns null, the same as no recognisable step.
        if (string.IsNullOrEmpty(tail)) return null;

        // Lines run oldest→newest; walk them backwards for the freshest signal.
        var lines = tail.Split('\n');
        // The newest recognisable line wins over any match further back. The first element may be
        // a partial line cut off by the tail.
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            var line = lines[i];

            // Checked before every other pattern, so a busy line is reported even if it also names
            // a step.
            if (Busy.IsMatch(line))
                return ("Đang chờ Windows Installer — có bản cài khác đang chạy", "Waiting for Windows Installer — another install is running");

            var m = BurnApply.Match(line);
            if (m.Success) return ($"Đang cài {m.Groups[1].Value}…", $"Installing {m.Groups[1].Value}…");

            // Case-sensitive, unlike the Burn pattern. "Action start 10:41:02: CostFinalize."
            // yields "Windows Installer step: CostFinalize".
            m = MsiAction.Match(line);
            if (m.Success) return ($"Windows Installer đang chạy bước {m.Groups[1].Value}", $"Windows Installer step: {m.Groups[1].Value}");

            if (line.Contains("Apply complete", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("Installation process succeeded", StringComparison.Ordinal))
                return ("Đang hoàn tất cài đặt…", "Finishing the installation…");

            if (line.Contains("Starting the installation process", StringComparison.Ordinal) ||
                line.Contains("Dest filename:", StringComparison.Ordinal))
                return ("Đang chép tệp…", "Copying files…");

            if (line.Contains("Apply begin", StringComparison.OrdinalIgnoreCase))
                return ("Bắt đầu cài…", "Starting the install…");

            if (line.Contains("Plan begin", StringComparison.OrdinalIgnoreCase))
                return ("Đang lập kế hoạch cài…", "Planning the install…");

            if (line.Contains("Detect begin", StringComparison.OrdinalIgnoreCase))
                return ("Đang kiểm tra máy…", "Checking this PC…");
        }

        return null;
    }
}
