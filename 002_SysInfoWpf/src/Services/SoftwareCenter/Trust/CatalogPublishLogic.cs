using System;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.SoftwareCenter.Trust;

/// <summary>The published form of a signed document: either the bare envelope
/// (base64 payload "." base64 signature) or a JSON read header whose "envelope" holds it.</summary>
public static class CatalogPublishLogic
{
    private static readonly Regex Bare = new(@"\A[A-Za-z0-9+/]+={0,2}\.[A-Za-z0-9+/]+={0,2}\z", RegexOptions.CultureInvariant);

    /// <summary>The envelope inside a server answer; "" when there is none. Nothing is verified here.</summary>
    public static string UnwrapEnvelope(string? outer)
    {
        var t = (outer ?? "").Trim();
        if (t.StartsWith("{", StringComparison.Ordinal))
        {
            try
            {
                using var doc = JsonDocument.Parse(t, new JsonDocumentOptions { MaxDepth = 32 });
                t = doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("envelope", out var e) && e.ValueKind == JsonValueKind.String
                    ? (e.GetString() ?? "").Trim() : "";
            }
            catch (JsonException) { return ""; }
        }
        return Bare.IsMatch(t) ? t : "";
    }

    /// <summary>The payload of an envelope as JSON WITHOUT checking its signature (review and
    /// display only); null when it cannot be decoded.</summary>
    public static JsonDocument? DecodeUnverified(string? text)
    {
        var env = UnwrapEnvelope(text);
        if (env.Length == 0) return null;
        try
        {
            var payload = Convert.FromBase64String(env[..env.LastIndexOf('.')]);
            return JsonDocument.Parse(new UTF8Encoding(false, true).GetString(payload), new JsonDocumentOptions { MaxDepth = 32 });
        }
        catch (Exception ex) when (ex is FormatException or JsonException or DecoderFallbackException) { return null; }
    }
}
