using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SysInfoWpf.Services;

/// <summary>
/// The version policy itself, without storage: accepting a document signed by the server (ECDSA
/// P-256 / SHA-256 over the UTF-8 document), evaluating it for the running version, and the
/// HMAC-sealed form kept in vp.dat and the registry (VersionPolicyStore).
/// Document fields: seq (must grow), issued and expires (unix seconds), min_version, blocked
/// (versions withdrawn), lock ("service" suspends every version), title_vi/title_en,
/// reason_vi/reason_en, url.
/// </summary>
public static class VersionPolicy
{
    const string Prefix = "vp1.";

    static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    // ---------------- signature ----------------

    /// <summary>True when sig (base64, raw r|s or DER) is a valid signature of doc by the PEM public key.</summary>
    public static bool Verify(string doc, string sig, string publicKeyPem)
    {
        if (string.IsNullOrEmpty(doc) || string.IsNullOrEmpty(sig) || string.IsNullOrEmpty(publicKeyPem)) return false;
        try
        {
            var s = Convert.FromBase64String(sig);
            using var ec = ECDsa.Create();
            ec.ImportFromPem(publicKeyPem);
            var data = Encoding.UTF8.GetBytes(doc);
            var fmt = s.Length == 64 ? DSASignatureFormat.IeeeP1363FixedFieldConcatenation : DSASignatureFormat.Rfc3279DerSequence;
            return ec.VerifyData(data, s, HashAlgorithmName.SHA256, fmt);
        }
        catch (Exception ex) { Diag.Silent("VP.Verify", ex); return false; }
    }

    /// <summary>Short id of a public key (first 8 bytes of the SHA-256 of its SubjectPublicKeyInfo, hex).</summary>
    public static string KeyFingerprint(string publicKeyPem)
    {
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportFromPem(publicKeyPem);
            return Convert.ToHexString(SHA256.HashData(ec.ExportSubjectPublicKeyInfo()), 0, 8).ToLowerInvariant();
        }
        catch (Exception ex) { Diag.Silent("VP.Fingerprint", ex); return "?"; }
    }

    /// <summary>
    /// Offers a document from the server. It replaces the stored one only when the signature holds,
    /// it parses, its seq is higher than the stored seq and it was not issued before buildFloor.
    /// </summary>
    public static VpAcceptResult TryAccept(VpState s, string doc, string sig, out string why, string publicKeyPem, long buildFloor)
    {
        why = "";
        if (string.IsNullOrEmpty(doc) && string.IsNullOrEmpty(sig)) return VpAcceptResult.Empty;
        if (!Verify(doc, sig, publicKeyPem)) { why = "signature"; return VpAcceptResult.BadSignature; }
        var d = ParseDoc(doc);
        if (d == null) { why = "json"; return VpAcceptResult.Malformed; }
        long seq = Num(d, "seq");
        if (seq <= s.Seq) { why = $"seq {seq} <= {s.Seq}"; return VpAcceptResult.Replayed; }
        long issued = Num(d, "issued");
        if (buildFloor > 0 && issued < buildFloor) { why = $"issued {issued} < {buildFloor}"; return VpAcceptResult.Stale; }
        s.Seq = seq; s.Doc = doc; s.Sig = sig;
        return VpAcceptResult.Accepted;
    }

    public static string Describe(VpAcceptResult r, string why)
        => "Từ chối chính sách phiên bản: " + r + (string.IsNullOrEmpty(why) ? "" : " (" + why + ")");

    // ---------------- evaluation ----------------

    /// <summary>
    /// The verdict for appVersion at now. A document older than maxAgeDays (from issued) or past its
    /// expires no longer applies. The clock is never taken below the state's HighWater.
    /// </summary>
    public static VpVerdict Evaluate(VpState s, string appVersion, long now, int maxAgeDays)
    {
        if (s == null || string.IsNullOrEmpty(s.Doc)) return VpVerdict.Open;
        var d = ParseDoc(s.Doc);
        if (d == null) return VpVerdict.Open;
        now = Math.Max(now, s.HighWater);
        long issued = Num(d, "issued"), expires = Num(d, "expires");
        if (expires > 0 && now >= expires) return VpVerdict.Open;
        if (issued > 0 && now > issued + maxAgeDays * 86400L) return VpVerdict.Open;

        VpLockKind kind = VpLockKind.None;
        if (string.Equals(Str(d, "lock"), "service", StringComparison.OrdinalIgnoreCase)) kind = VpLockKind.Service;
        else if (IsBlocked(d, appVersion)) kind = VpLockKind.Version;
        if (kind == VpLockKind.None) return VpVerdict.Open;

        string? title = L(Str(d, "title_vi"), Str(d, "title_en"));
        string? reason = L(Str(d, "reason_vi"), Str(d, "reason_en"));
        if (string.IsNullOrWhiteSpace(title))
            title = kind == VpLockKind.Version
                ? L("Phiên bản này đã ngừng hoạt động", "This version is no longer supported")
                : L("Phần mềm đang tạm ngưng", "The app is temporarily suspended");
        if (string.IsNullOrWhiteSpace(reason))
            reason = kind == VpLockKind.Version
                ? L("Hãy cài bản mới để tiếp tục dùng.", "Install the new version to keep using it.")
                : L("Vui lòng thử lại sau.", "Please try again later.");
        var url = Str(d, "url");
        return new VpVerdict { Kind = kind, Title = title, Reason = reason, DownloadUrl = string.IsNullOrWhiteSpace(url) ? null : url };
    }

    static bool IsBlocked(JsonObject d, string appVersion)
    {
        var cur = Ver(appVersion);
        if (d["blocked"] is JsonArray arr)
            foreach (var n in arr)
            {
                var b = n is JsonValue v && v.TryGetValue<string>(out var t) ? t : null;
                if (b == null) continue;
                if (string.Equals(b.Trim(), appVersion?.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
                if (cur != null && Ver(b) is { } bv && bv == cur) return true;
            }
        var min = Ver(Str(d, "min_version"));
        return min != null && cur != null && cur < min;
    }

    static Version? Ver(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        int cut = s.IndexOfAny(new[] { '-', '+', ' ' });
        if (cut > 0) s = s[..cut];
        if (!s.Contains('.')) s += ".0";
        return Version.TryParse(s, out var v) ? v : null;
    }

    // ---------------- storage ----------------

    /// <summary>Seals the state: "vp1." + base64(json) + "." + base64(HMAC-SHA256(key, json)).</summary>
    public static string Serialize(byte[] key, VpState s)
    {
        var json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(s));
        return Prefix + Convert.ToBase64String(json) + "." + Convert.ToBase64String(HMACSHA256.HashData(key, json));
    }

    /// <summary>
    /// Opens a sealed state; throws on a broken seal. A stored document that publicKeyPem did not
    /// sign is dropped (seq reset, DroppedForeignKey set). A document issued before buildFloor (when
    /// above 0) is dropped too.
    /// </summary>
    public static VpState Deserialize(byte[] key, string text, string publicKeyPem, long buildFloor)
    {
        text = (text ?? "").Trim();
        if (!text.StartsWith(Prefix, StringComparison.Ordinal)) throw new InvalidDataException("vp: format");
        var parts = text[Prefix.Length..].Split('.');
        if (parts.Length != 2) throw new InvalidDataException("vp: format");
        var json = Convert.FromBase64String(parts[0]);
        var mac = Convert.FromBase64String(parts[1]);
        if (!CryptographicOperations.FixedTimeEquals(mac, HMACSHA256.HashData(key, json))) throw new InvalidDataException("vp: seal");
        var s = JsonSerializer.Deserialize<VpState>(json) ?? new VpState();
        s.Doc ??= ""; s.Sig ??= "";
        if (s.Doc.Length > 0 && !Verify(s.Doc, s.Sig, publicKeyPem))
        {
            s.Doc = ""; s.Sig = ""; s.Seq = 0; s.DroppedForeignKey = true;
        }
        else if (s.Doc.Length > 0 && buildFloor > 0 && ParseDoc(s.Doc) is { } d && Num(d, "issued") < buildFloor)
        {
            s.Doc = ""; s.Sig = "";
        }
        return s;
    }

    /// <summary>
    /// Joins every readable copy: the document with the highest seq wins, FirstRun is the earliest
    /// set value and HighWater the latest. No copies gives an empty state.
    /// </summary>
    public static VpState Merge(IEnumerable<VpState> states)
    {
        var m = new VpState();
        foreach (var s in states ?? Enumerable.Empty<VpState>())
        {
            if (s == null) continue;
            if (s.Seq > m.Seq || (m.Doc.Length == 0 && s.Doc.Length > 0 && s.Seq >= m.Seq)) { m.Seq = s.Seq; m.Doc = s.Doc ?? ""; m.Sig = s.Sig ?? ""; }
            if (s.FirstRun > 0 && (m.FirstRun <= 0 || s.FirstRun < m.FirstRun)) m.FirstRun = s.FirstRun;
            m.HighWater = Math.Max(m.HighWater, s.HighWater);
            m.DroppedForeignKey |= s.DroppedForeignKey;
        }
        return m;
    }

    // ---------------- json helpers ----------------

    static JsonObject? ParseDoc(string doc)
    {
        try { return JsonNode.Parse(doc) as JsonObject; }
        catch (Exception) { return null; }
    }

    static long Num(JsonObject d, string name)
        => d[name] is JsonValue v && v.TryGetValue<long>(out var n) ? n : 0;

    static string Str(JsonObject d, string name)
        => d[name] is JsonValue v && v.TryGetValue<string>(out var t) ? t : "";
}
