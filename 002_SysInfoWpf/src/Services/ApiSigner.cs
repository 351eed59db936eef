using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SysInfoWpf.Services;

// Ký yêu cầu API: HMAC-SHA256 trên chuỗi ký gồm phương thức + query + timestamp + SHA-256 nội dung.
public static class ApiSigner
{
    public const string TsHeader = "X-VALROLIO-Ts";
    public const string SigHeader = "X-VALROLIO-Sig";
    private const string DefaultLocalHmacKey = "<HMAC_KEY_PLACEHOLDER>";
    // Độ lệch giờ hệ thống so với máy chủ (giây, dương = máy đang đi trước).
    private static long _offset;

    public static string StringToSign(string method, string query, long ts, byte[] body)
    {
        string bodyHash;
        // A null body hashes the same as an empty body.
        using (var sha = SHA256.Create()) bodyHash = Hex(sha.ComputeHash(body ?? Array.Empty<byte>()));
        // The fields are joined with newlines and the leading '?' is stripped, so "?a=1" and "a=1"
        // sign the same.
        return "VALROLIO1\n" + (method ?? "GET").ToUpperInvariant() + "\n" + (query ?? "").TrimStart('?') + "\n" + ts.ToString(CultureInfo.InvariantCulture) + "\n" + bodyHash;
    }

    public static string Sign(string secret, string method, string query, long ts, byte[] body)
    {
        // An empty secret gives an empty signature instead of throwing.
        if (string.IsNullOrEmpty(secret)) return "";
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(StringToSign(method, query, ts, body))));
    }

    public static string SignData(string secret, byte[] data)
    {
        if (string.IsNullOrEmpty(secret) || data == null) return ""; using var sha=SHA256.Create(); var h=Hex(sha.ComputeHash(data)); using var hm=new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        // The "-DATA" prefix keeps data signatures in a different string layout from request
        // signatures.
        return Hex(hm.ComputeHash(Encoding.UTF8.GetBytes("VALROLIO1-DATA\n"+h)));
    }
    public static string SignData(byte[] data,string context="gpu_specs_v1") { if(data==null)return ""; return SignData("<HMAC_KEY_PLACEHOLDER>:"+(context??"gpu_specs_v1"),data); }
    public static bool VerifyDataSignature(string secret,byte[] data,string signatureHex,long ts=0,string query="")
    {
        if(string.IsNullOrEmpty(secret)||data==null||string.IsNullOrWhiteSpace(signatureHex))return false;
        // HMAC-SHA256 is 32 bytes, which is 64 hex characters. Lowercasing matches Hex's output.
        var s=signatureHex.Trim().ToLowerInvariant();if(s.Length!=64)return false;
        if(FixedEqualsAscii(s,SignData(secret,data)))return true;
        // Accept a signed envelope only in its exact method/query/timestamp. It remains bound to the
        // payload bytes, but a payload alone without these fields is deliberately not accepted.
        if(ts>0){
            // The envelope check runs only with a positive timestamp, trying the RESPONSE method
            // and then GET.
            if(FixedEqualsAscii(s,Sign(secret,"RESPONSE",query,ts,data)))return true;
            if(FixedEqualsAscii(s,Sign(secret,"GET",query,ts,data)))return true;
        }
        return false;
    }
    public static bool VerifyDataSignature(byte[] data, string signatureHex, string context="gpu_specs_v1") { if(data==null||string.IsNullOrWhiteSpace(signatureHex))return false; var s=signatureHex.Trim().ToLowerInvariant();if(s.Length!=64)return false;return FixedEqualsAscii(s,SignData(data,context)); }
    /// <summary>
    /// Only a length mismatch returns early. Equal-length strings are compared without exiting at
    /// the first differing byte.
    /// </summary>
    private static bool FixedEqualsAscii(string a,string b) { if(a==null||b==null||a.Length!=b.Length)return false; var ba=Encoding.ASCII.GetBytes(a);var bb=Encoding.ASCII.GetBytes(b);return CryptographicOperations.FixedTimeEquals(ba,bb); }

    public static long ClockOffsetSeconds => Interlocked.Read(ref _offset);
    /// <summary>
    /// The learned offset is added to local UTC seconds on every call.
    /// </summary>
    public static long UnixNow() => DateTimeOffset.UtcNow.ToUnixTimeSeconds() + Interlocked.Read(ref _offset);

    // Học phần bù giờ từ máy chủ. Trả true nếu độ lệch vừa đổi (phản hồi hợp lệ ký xong rồi
    // mới nhận giờ, nên chỉ được gọi SAU khi chữ ký phản hồi đã xác minh).
    public static bool LearnServerTime(long serverUnix, long localUnix)
    {
        // Also rejects the 0 that ServerUnixFrom returns when neither source parses.
        if (serverUnix < 1_577_836_800L || serverUnix > 4_000_000_000L) return false; // 2020..2096 bắt buộc > 0
        var measured = serverUnix - localUnix;
        // A skew within ±60 s counts as none. For example, server 1000 and local 900 store 100,
        // while 1000 and 950 store 0.
        long d = Math.Abs(measured) <= 60 ? 0 : measured;
        // The swap is atomic. It returns true only if the offset moved by at least 30 s: 0 to 100
        // is true, 100 to 110 is false.
        return Math.Abs(Interlocked.Exchange(ref _offset, d) - d) >= 30;
    }

    // Giờ máy chủ: ưu tiên x-time (đã ký), tụt về http-date.
    public static long ServerUnixFrom(string? xTime, DateTimeOffset? date)
    {
        // x-time wins when it parses. Otherwise the Date header is used, and if both are missing
        // the result is 0.
        if (!string.IsNullOrWhiteSpace(xTime) && long.TryParse(xTime.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) return v;
        return date.HasValue ? date.Value.ToUnixTimeSeconds() : 0;
    }
    public static void ResetClockForTests() => Interlocked.Exchange(ref _offset, 0);

    /// <summary>
    /// Uri.Query includes the leading '?', which is stripped here.
    /// </summary>
    public static string QueryOf(Uri? u) => u == null ? "" : u.Query.TrimStart('?');
    /// <summary>
    /// Each byte becomes two lowercase hex characters.
    /// </summary>
    private static string Hex(byte[] b) { var sb = new StringBuilder(b.Length * 2); foreach (var x in b) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture)); return sb.ToString(); }
}
