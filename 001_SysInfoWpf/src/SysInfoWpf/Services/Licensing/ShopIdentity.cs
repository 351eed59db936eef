/*
 * Derives identifiers that can be compared across runs. ShopSsid folds Wi-Fi names to a canonical
 * form and hashes them with salted PBKDF2-SHA256, so a policy can list networks only as hashes.
 * ShopHw screens out firmware placeholder values, hashes a hardware value together with its kind,
 * and decides whether the hardware recorded in a lease matches the current machine; ShopHwSet
 * carries those values read from JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DeviceSecurity;

namespace SysInfoWpf.Services.Licensing;

public static class ShopSsid
{
    /// <summary>
    /// Decomposes to FormD and drops combining marks, maps đ and Đ, which do not decompose, to d,
    /// lowercases, then trims and collapses whitespace runs. Example: "  Quán  Cà Phê " becomes
    /// "quan ca phe".
    /// </summary>
    public static string Norm(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        string t = s.Normalize(NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(t.Length);
        foreach (char c in t)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if (c == 'đ') sb.Append('d');
            else if (c == 'Đ') sb.Append('D');
            else sb.Append(c);
        }
        string lower = sb.ToString().ToLowerInvariant();
        var sb2 = new System.Text.StringBuilder(lower.Length);
        bool pendingSpace = false;
        foreach (char c in lower)
        {
            if (char.IsWhiteSpace(c)) { pendingSpace = true; continue; }
            // A space is written only before the next visible character and only after earlier
            // output, which drops leading and trailing whitespace.
            if (pendingSpace && sb2.Length > 0) sb2.Append(' ');
            pendingSpace = false;
            sb2.Append(c);
        }
        return sb2.ToString();
    }

    public static string Hash(string ssid, string saltHex, int iterations)
    {
        var salt = ShopHex.FromHex((saltHex ?? "").Trim().ToLowerInvariant());
        // A null or empty salt, or iterations below 1, yields "" rather than an unsalted hash.
        if (salt == null || salt.Length == 0 || iterations < 1) return "";
        string name = Norm(ssid);
        if (name.Length == 0) return "";
        // 32 derived bytes give 64 hex characters, the same length ShopPolicy.Parse requires for
        // stored SSID hashes.
        return ShopHex.ToHex(Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(name), salt, iterations, HashAlgorithmName.SHA256, 32));
    }
}

public static class ShopHw
{
    private static readonly HashSet<string> Junk = new(StringComparer.Ordinal)
    {
        "", "00000000-0000-0000-0000-000000000000", "FFFFFFFF-FFFFFFFF-FFFFFFFF-FFFFFFFF",
        "DEFAULT STRING", "EMPTY STRING", "TO BE FILLED BY O.E.M.", "NONE", "NOT SPECIFIED", "SYSTEM PRODUCT NAME",
    };

    /// <summary>
    /// A value is junk if it is a listed placeholder, or if after removing every '0' and 'F' it is
    /// empty or one repeated character. "11111111" and "0000-0000" are junk, while "AB12" is not.
    /// </summary>
    public static bool IsJunk(string raw)
    {
        string u = (raw ?? "").Trim().ToUpperInvariant();
        if (Junk.Contains(u)) return true;
        string t = u.Replace("0", "").Replace("F", "");
        if (t.Length == 0) return true;
        char first = t[0];
        foreach (char c in t) if (c != first) return false;
        return true;
    }

    public static string HashValue(string kind, string raw)
    {
        if (IsJunk(raw)) return "";
        string u = raw.Trim().ToUpperInvariant();
        return ShopHex.Sha256Hex(Encoding.UTF8.GetBytes('\u001F' + kind + '\u001E' + u));
    }

    /// <summary>
    /// A matching TPM value alone is enough. Otherwise the lease's non-empty values among UUID,
    /// serial and board must agree on at least min(2, present): with all three present two must
    /// agree, with only one present it must agree, and a lease with none present gives 0 of 0 and
    /// matches.
    /// </summary>
    public static bool Matches(ShopHwSet lease, ShopHwSet current)
    {
        if (lease == null) return false;
        current ??= new ShopHwSet();
        if (!string.IsNullOrEmpty(lease.Tpm) && !string.IsNullOrEmpty(current.Tpm)
            && string.Equals(lease.Tpm, current.Tpm, StringComparison.OrdinalIgnoreCase)) return true;
        int have = 0, agree = 0;
        void Cmp(string a, string c)
        {
            if (string.IsNullOrEmpty(a)) return;
            have++;
            if (!string.IsNullOrEmpty(c) && string.Equals(a, c, StringComparison.OrdinalIgnoreCase)) agree++;
        }
        Cmp(lease.Uuid, current.Uuid); Cmp(lease.SystemSerial, current.SystemSerial); Cmp(lease.Board, current.Board);
        return agree >= Math.Min(2, have);
    }
}

public sealed class ShopHwSet
{
    public string Uuid = "", SystemSerial = "", Board = "", Tpm = "";
    /// <summary>
    /// Values are lowercased; a non-object element returns a set with all fields empty.
    /// </summary>
    public static ShopHwSet FromJson(JsonElement e)
    {
        ShopHwSet s = new ShopHwSet();
        if (e.ValueKind != JsonValueKind.Object) return s;
        s.Uuid = JsonReader.GetText(e, "uuid").ToLowerInvariant();
        s.SystemSerial = JsonReader.GetText(e, "sys").ToLowerInvariant();
        s.Board = JsonReader.GetText(e, "board").ToLowerInvariant();
        s.Tpm = JsonReader.GetText(e, "tpm").ToLowerInvariant();
        return s;
    }
}
