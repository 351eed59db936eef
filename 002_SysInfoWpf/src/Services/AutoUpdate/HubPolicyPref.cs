using System.Security.Cryptography;
using System.Text;

namespace SysInfoWpf.Services.AutoUpdate;

/// <summary>
/// Chinh sach cap nhat cho tung ung dung, luu theo khoa hub.policy.&lt;khoa&gt;.
/// Gia tri: auto | notify | hold; gia tri khac = khong nhan (null).
/// </summary>
public static class HubPolicyPref
{
    public const string Family = "hub.policy.";
    private const int MaxKey = 64;

    public static string Key(string policyKey)
    {
        // A blank key maps to an empty string, not to the bare family prefix.
        if (string.IsNullOrWhiteSpace(policyKey)) return "";
        var k = policyKey.Trim();
        var sb = new StringBuilder(Family);
        // The key is lowercased and every other character becomes '_', so "My App" and "my-app"
        // both map to hub.policy.my_app.
        foreach (var ch in k.ToLowerInvariant())
        {
            sb.Append(ch is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '.' ? ch : '_');
        }
        if (sb.Length <= MaxKey)
        {
            return sb.ToString();
        }
        // Keys that are too long keep 55 characters, then '_' and 8 hex hash characters, which
        // totals 64. The hash covers the trimmed original key, so long keys that differ stay
        // distinct.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(k))).Substring(0, 8).ToLowerInvariant();
        return sb.ToString(0, 55) + "_" + hash;
    }

    /// <summary>
    /// Any policy other than Auto or Ask, including Never, is stored as "hold".
    /// </summary>
    public static string ToText(AppPolicy p) => p switch
    {
        AppPolicy.Auto => "auto",
        AppPolicy.Ask => "notify",
        _ => "hold",
    };

    public static AppPolicy? FromText(string? s) => s switch
    {
        "auto" => AppPolicy.Auto,
        "notify" => AppPolicy.Ask,
        "hold" => AppPolicy.Never,
        _ => null,
    };
}
