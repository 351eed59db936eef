using System;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

/// <summary>
/// WinGet prints download progress as carriage-return spinner glyphs plus
/// "12.5 MB / 54.3 MB" byte counts with no trailing newline. The parser strips ANSI escapes
/// from each chunk and reports the latest cleanly parsed byte count or percentage.
/// </summary>
internal readonly record struct WingetProgress(
    WingetPhase Phase,
    double? Percent = null,
    long BytesDone = 0,
    long BytesTotal = 0);

internal sealed class WingetProgressParser
{
    // Strips SGR colors and other ANSI escape sequences winget emits even with --disable-interactivity.
    private static readonly Regex Ansi = new(@"\x1B(\[[0-9;?]*[ -/]*[@-~]|\][^\x07\x1B]*(\x07|\x1B\\)|[@-Z\\-_])", RegexOptions.Compiled);
    // "12.5 MB / 54.3 MB", with or without surrounding whitespace / parentheses.
    private static readonly Regex Bytes = new(@"(\d+(?:[.,]\d+)?)\s*(B|KB|MB|GB)\s*/\s*(\d+(?:[.,]\d+)?)\s*(B|KB|MB|GB)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    // "67%", used for the Installing phase where winget emits only percentages.
    private static readonly Regex Percent = new(@"(?<![\d.,])(\d{1,3})\s?%", RegexOptions.Compiled);
    // "https://...", the header line winget prints once a download actually starts.
    private static readonly Regex Url = new(@"https://\S+", RegexOptions.Compiled);

    /// <summary>
    /// Both flags are only ever set, never reset. One parser instance therefore covers a single
    /// install run.
    /// </summary>
    private bool _downloadSeen;
    private bool _downloadDone;

    public WingetProgress Current { get; private set; } = new(WingetPhase.Preparing, null, 0, 0);

    public static string StripAnsi(string s) => Ansi.Replace(s ?? "", "");

    /// <summary>
    /// Feeds one decoded stdout/stderr chunk. Only the most recent byte count wins; a number
    /// without an explicit unit is never parsed as a byte count.
    /// Returns true when Current changed, so the caller knows whether to emit.
    /// </summary>
    public bool Feed(string chunk)
    {
        var clean = StripAnsi(chunk);
        // A chunk made only of escape codes changes nothing.
        if (clean.Length == 0) return false;

        var before = Current;
        var m = Bytes.Matches(clean);
        if (m.Count > 0)
        {
            // Only the last match counts, because one chunk can hold several carriage-return
            // redraws.
            var last = m[m.Count - 1];
            var done = ToBytes(last.Groups[1].Value, last.Groups[2].Value);
            var total = ToBytes(last.Groups[3].Value, last.Groups[4].Value);
            // A zero total, including unparseable numbers, falls through to the URL and percent
            // handling instead of dividing by zero.
            if (total > 0)
            {
                _downloadSeen = true;
                // Example: "12.5 MB / 54.3 MB" gives 13107200 / 56937676 bytes, about 23.0%. A
                // done count above the total is capped at 100.
                var pct = Math.Min(100, done * 100.0 / total);
                if (pct >= 100) _downloadDone = true;
                Current = new WingetProgress(WingetPhase.Downloading, pct, done, total);
                return Current != before;
            }
        }

        // winget prints the download URL before any byte count; that alone marks a real download.
        if (!_downloadSeen && Url.IsMatch(clean))
        {
            _downloadSeen = true;
            Current = new WingetProgress(WingetPhase.Downloading, null, 0, 0);
        }

        var pm = Percent.Matches(clean);
        // Values above 100 are ignored. The lookbehind stops the tail of "1.5%" or "1234%" from
        // being read as a percentage.
        if (pm.Count > 0 && int.TryParse(pm[pm.Count - 1].Groups[1].Value, out var p) && p <= 100)
        {
            // While a download is in progress, a bare percentage updates the download row and
            // keeps its byte counts. After the download completes, or once in Installing, it
            // drives the Installing phase with the bytes zeroed.
            if (!_downloadDone && _downloadSeen && Current.Phase != WingetPhase.Installing)
                Current = Current with { Percent = p };
            else
                Current = new WingetProgress(WingetPhase.Installing, p, 0, 0);
            return Current != before;
        }

        // Once the byte counter has reached 100%, a chunk without new progress moves on to Installing.
        if (_downloadDone && Current.Phase == WingetPhase.Downloading)
            Current = new WingetProgress(WingetPhase.Installing, null, 0, 0);

        return Current != before;
    }

    /// <summary>Marks the download as finished and switches to the Installing phase.</summary>
    public void MarkInstalling()
    {
        _downloadDone = true;
        if (Current.Phase != WingetPhase.Installing)
            Current = new WingetProgress(WingetPhase.Installing, null, 0, 0);
    }

    private static long ToBytes(string num, string unit)
    {
        // A comma is accepted as the decimal separator, so "12,5" parses as 12.5. Anything
        // unparseable yields 0.
        if (!double.TryParse(num.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v))
            return 0;
        // Units are binary multiples. "B" and any other unit use a factor of 1.
        var mult = unit.ToUpperInvariant() switch { "KB" => 1024d, "MB" => 1024d * 1024, "GB" => 1024d * 1024 * 1024, _ => 1d };
        // The cast truncates, so fractional bytes are dropped.
        return (long)(v * mult);
    }
}
