using System.IO;
using System.Text;
using System.Text.Json;

namespace SysInfoWpf.Services;

/// <summary>Helpers for the sponsor card: the house entry, the shown domain and the initials badge.</summary>
public static class SponsorCard
{
    /// <summary>The house site's address.</summary>
    public const string HouseUrl = "https://sample-workshop.example/";

    /// <summary>The title shown for the house site.</summary>
    public const string HouseTitle = "Sample Workshop";

    /// <summary>
    /// Matches what Initials returns for HouseTitle.
    /// </summary>
    public const string HouseInitials = "SW";

    /// <summary>The lower-case host of an http(s) address without a leading "www."; empty for anything else.</summary>
    public static string DomainOf(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u))
            return "";
        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)
            return "";
        var h = u.Host.ToLowerInvariant();
        return h.StartsWith("www.", StringComparison.Ordinal) ? h[4..] : h;
    }

    /// <summary>Up to two capital characters of a title: the first characters of the first and the last word,
    /// or the first two of a single word; "AD" when the title has no word.</summary>
    public static string Initials(string title)
    {
        // Words that start with a non-letter, non-digit are dropped. "open-source kit" gives "OK",
        // "(beta) tool" gives "TO", and a one-letter title gives just that letter.
        var words = (title ?? "").Split(new[] { ' ', '-', '_', '|', '·', '.', ',' },
            StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetterOrDigit(w[0])).ToArray();
        if (words.Length == 0) return "AD";
        var first = char.ToUpperInvariant(words[0][0]).ToString();
        return words.Length >= 2
            ? first + char.ToUpperInvariant(words[^1][0])
            : words[0].Length > 1 ? first + char.ToUpperInvariant(words[0][1]) : first;
    }
}

/// <summary>Whether the sponsor card is shown compact, kept in the user preferences or in a JSON file.</summary>
public sealed class SponsorCardState
{
    private sealed class Data { public bool Compact { get; set; } }
    private readonly string _path;
    private readonly bool _prefs;

    public SponsorCardState(string? path = null)
    {
        // Without a path, the state lives in user preferences and the file path is never touched.
        _prefs = path is null;
        _path = path ?? Path.Combine(AppPaths.Local, "ad_state.json");
        if (_prefs)
        {
            try { Compact = Prefs.UserPrefs.Current.Get<bool>("ui.sponsor_collapsed"); }
            catch (Exception ex) { Diag.Silent("SponsorCardState.prefs", ex); }
            return;
        }
        try
        {
            if (File.Exists(_path))
                Compact = JsonSerializer.Deserialize<Data>(File.ReadAllText(_path, Encoding.UTF8))?.Compact ?? false;
        }
        catch (Exception) { Compact = false; } // a damaged state shows the full card
    }

    public bool Compact { get; private set; }

    /// <summary>Stores the new state.</summary>
    public void SetCompact(bool compact)
    {
        // Set before saving, so the in-memory state holds even if saving fails.
        Compact = compact;
        if (_prefs)
        {
            try { Prefs.UserPrefs.Current.Set("ui.sponsor_collapsed", compact); }
            catch (Exception ex) { Diag.Silent("SponsorCardState.prefs", ex); }
            return;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Written to a temporary file and moved over the old one, so a reader sees the old or
            // the new state, never a half-written file.
            File.WriteAllText(_path + ".tmp",
                JsonSerializer.Serialize(new Data { Compact = compact }), new UTF8Encoding(false));
            File.Move(_path + ".tmp", _path, true);
        }
        catch (Exception ex) { Diag.Silent("AdDisplayPolicy.Catch", ex); }
    }
}
