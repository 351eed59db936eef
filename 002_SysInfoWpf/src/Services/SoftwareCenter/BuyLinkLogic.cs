using System;
using System.Text.Json;

namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>Reads a package's <c>buy</c> object ({ url, label_vi, label_en }) and decides which
/// purchase URLs may be opened: absolute https URLs with a host, no user info.</summary>
public static class BuyLinkLogic
{
    public static BuyLink? Parse(JsonElement package)
    {
        if (package.ValueKind != JsonValueKind.Object
            || !package.TryGetProperty("buy", out var b) || b.ValueKind != JsonValueKind.Object)
            return null;
        string url = Str(b, "url");
        if (!IsAllowedUrl(url)) return null;
        return new BuyLink { Url = url, LabelVi = Str(b, "label_vi"), LabelEn = Str(b, "label_en") };
    }

    public static bool IsAllowedUrl(string? url) =>
        !string.IsNullOrWhiteSpace(url)
        && Uri.TryCreate(url, UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttps
        && u.Host.Length > 0
        && u.UserInfo.Length == 0;

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : "";
}
