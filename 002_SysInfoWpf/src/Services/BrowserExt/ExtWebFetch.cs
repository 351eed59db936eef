using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using SysInfoWpf.Views;

namespace SysInfoWpf.Services.BrowserExt;

/// <summary>
/// The network half of the extension web search: fetches the sources the catalog configures
/// (<see cref="ExtWebSearchLogic.Sources"/>: the store's own search page, then the search server),
/// caps the response size and hands the text to the parsers. Filtering is left to the caller.
/// </summary>
internal static class ExtWebFetch
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Results for one query from the first source that answers; an empty list and None when
    /// the search is off, BadQuery for a query that can't be searched.</summary>
    public static async Task<(List<ExtWebItem> Items, ExtWebError Error)> SearchAsync(
        BrowserExtSearchConfig cfg, string query, bool english, CancellationToken ct)
    {
        var q = ExtWebSearchLogic.NormalizeQuery(query);
        if (q == null) return (new List<ExtWebItem>(), ExtWebError.BadQuery);
        var sources = ExtWebSearchLogic.Sources(cfg, q, english);
        var err = ExtWebError.None;
        foreach (var (url, html) in sources)
        {
            try
            {
                using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                err = ExtWebSearchLogic.ErrorOf((int)resp.StatusCode);
                if (err != ExtWebError.None) continue;
                var text = await ReadCapped(resp, html ? ExtWebSearchLogic.MaxHtmlBytes : ExtWebSearchLogic.MaxResponseBytes, ct).ConfigureAwait(false);
                if (text == null) { err = ExtWebError.Network; continue; }
                return (html ? ExtWebSearchLogic.ParseStoreHtml(text) : ExtWebSearchLogic.Parse(text), ExtWebError.None);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            {
                Diag.Silent("ExtWebFetch " + url, ex);
                err = ExtWebError.Network;
            }
        }
        return (new List<ExtWebItem>(), err);
    }

    /// <summary>The body as text, or null when it is larger than <paramref name="max"/> bytes.</summary>
    private static async Task<string?> ReadCapped(HttpResponseMessage resp, long max, CancellationToken ct)
    {
        if (resp.Content.Headers.ContentLength is long len && len > max) return null;
        using var s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var ms = new MemoryStream();
        var buf = new byte[81920];
        int n;
        while ((n = await s.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            if (ms.Length + n > max) return null;
            ms.Write(buf, 0, n);
        }
        return System.Text.Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
    }

    /// <summary>The icon tile of a web-store result: the store's own icon host only, else the blank tile.</summary>
    public static Border Icon(string? url)
        => InstallHubWindow.ExtIcon(ExtWebSearchLogic.IsStoreIcon(url ?? "") ? url : null, 40);
}
