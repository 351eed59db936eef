using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SysInfoWpf.Services.Prefs;

/// <summary>One synced object. <c>Del</c> is the server's tombstone marker and <c>Rev</c> its
/// version.</summary>
public sealed class ServerItem
{
    public string K;
    public JsonNode V;
    public long T;
    public long Rev;
    public bool Del;
}

/// <summary>One push entry: v null IS the deletion.</summary>
public sealed class PushItem
{
    public string K;
    public JsonNode V;
    public long T;
    public long Base;
}

/// <summary>whoami's data: the account, its namespaces, limits and current rev.</summary>
public sealed class WhoamiResult
{
    public string Account = "";
    public string EmailMask = "";
    public bool Enabled;
    public List<string> Namespaces = new();
    public int MaxKeys, MaxKeyBytes, MaxTotalBytes;
    public long Rev;
}

public sealed class PullResult
{
    public long Rev;
    public List<ServerItem> Items = new();
}

public sealed class PushResult
{
    public long Rev;
    public List<(string K, long Rev)> Accepted = new();
    public List<ServerItem> Rejected = new();
    public List<(string K, string Code)> Errors = new();
}

/// <summary>A call the server refused: the HTTP transport worked, the server answered "no".
/// <c>Code</c> is its machine code.</summary>
public sealed class PrefsWireException : Exception
{
    public string Code { get; }
    /// <summary>
    /// A null code is stored as "", so callers can compare Code without a null check.
    /// </summary>
    public PrefsWireException(string code, string message) : base(message) => Code = code ?? "";
}

/// <summary>
/// prefs.php v1 wire format.
///
/// Auth:
///   <para><b>challenge</b> = "QA98PREFS1|" + action + "|" + ts + "|" + nonce + "|" + hex(sha256(payload))</para>
///   <para>ts is a decimal epoch second; payload is the exact UTF-8 string sent as the body's
///   "payload" field.</para>
///
/// Responses: {"ok":true,"data":{...}} or {"ok":false,"error":{"code","message"}}.
/// </summary>
public static class PrefsSyncWire
{
    public const string Endpoint = "https://prefs-sync.example/evvovo/api/v1/prefs.php";
    // Request bodies are capped at 64 KiB.
    public const int MaxBodyBytes = 65_536;
    public const int MaxPushItems = 100;

    /// <summary>
    /// The action is appended as-is; every name in Actions is plain lower-case ASCII and needs no
    /// escaping.
    /// </summary>
    public static string UrlFor(string action) =>
        Endpoint + "?action=" + action;

    /// <summary>sha256 of the UTF-8 payload, lower-case hex: the last field of the challenge.</summary>
    public static string Sha256Hex(string s) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s ?? ""))).ToLowerInvariant();

    /// <summary>The exact challenge string the signature covers.</summary>
    public static string SigningString(string action, long ts, string nonce, string payload) =>
        "QA98PREFS1|" + action + "|" + ts.ToString(CultureInfo.InvariantCulture)
        + "|" + nonce + "|" + Sha256Hex(payload);

    /// <summary>
    /// These UTF-8 bytes are what the device signature is computed over.
    /// </summary>
    public static byte[] Challenge(string action, long ts, string nonce, string payload) =>
        Encoding.UTF8.GetBytes(SigningString(action, ts, nonce, payload));

    /// <summary>A fresh header nonce: 16 random bytes as lower-case hex.</summary>
    public static string NewNonce() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    // ------------------------------------------------------------ payloads

    public static string WhoamiPayload() => "{}";

    public static string PullPayload(long since) =>
        new JsonObject { ["since"] = since }.ToJsonString();

    public static string WipePayload() =>
        new JsonObject { ["confirm"] = "wipe" }.ToJsonString();

    public static string PushPayload(IEnumerable<PushItem> items)
    {
        var arr = new JsonArray();
        foreach (var i in items)
            arr.Add(new JsonObject
            {
                ["k"] = i.K,
                // null is a tombstone. A clone: never re-parent a node that still lives locally.
                ["v"] = i.V?.DeepClone(),
                ["t"] = i.T,
                ["base"] = i.Base,
            });
        return new JsonObject { ["items"] = arr }.ToJsonString();
    }

    /// <summary>
    /// The payload travels as a JSON string value. The server unescapes it back to the same text
    /// whose sha256 the challenge holds, so the caller must pass the very payload string it signed.
    /// </summary>
    public static string Body(string devicePub, long ts, string nonce, string sig, string payload) =>
        new JsonObject
        {
            ["device_pub"] = devicePub,
            ["ts"] = ts,
            ["nonce"] = nonce,
            ["sig"] = sig,
            ["payload"] = payload,
        }.ToJsonString();

    // --------------------------------------------------------- parse replies

    private static JsonObject Data(string json)
    {
        JsonObject root;
        // A valid document whose root is not an object, such as an array, a number or null,
        // becomes null here and fails below as "root".
        try { root = JsonNode.Parse(json) as JsonObject; }
        catch (JsonException ex) { throw new PrefsWireException("bad_json", ex.Message); }
        if (root is null) throw new PrefsWireException("bad_json", "root");

        // The envelope is checked on "ok" alone.
        if (root["ok"]?.GetValueKind() != JsonValueKind.True)
        {
            var err = root["error"] as JsonObject;
            string code = Str(err, "code");
            // A missing error object or code still throws, with code "error" and an empty message.
            throw new PrefsWireException(code is "" or null ? "error" : code, Str(err, "message"));
        }
        // When there is no "data" object, the fields are read from the envelope root itself.
        return root["data"] as JsonObject ?? root;
    }

    /// <summary>
    /// Any non-string value reads as "", so a numeric "k" counts as missing.
    /// </summary>
    private static string Str(JsonObject o, string k) =>
        o?[k] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : "";

    /// <summary>A JSON number read as Int64; anything else reads as 0.</summary>
    private static long Num(JsonObject o, string k)
    {
        if (o?[k] is JsonValue v)
        {
            // Fractional or out-of-range numbers fail TryGetValue<long> and read as 0.
            if (v.GetValueKind() == JsonValueKind.Number && v.TryGetValue<long>(out long n)) return n;
        }
        return 0;
    }

    private static bool Flag(JsonObject o, string k)
    {
        if (o?[k] is not JsonValue v) return false;
        // A flag is JSON true or a non-zero integer. The string "1", 0 and 1.5 all read false.
        return v.GetValueKind() == JsonValueKind.True
            || (v.GetValueKind() == JsonValueKind.Number && Num(o, k) != 0);
    }

    private static ServerItem Item(JsonObject o) => new()
    {
        K = Str(o, "k"),
        V = o["v"]?.DeepClone(),
        T = Num(o, "t"),
        Rev = Num(o, "rev"),
        Del = Flag(o, "del"),
    };

    public static WhoamiResult ParseWhoami(string json)
    {
        var d = Data(json);
        // Without a "limits" object every limit reads 0, because Num tolerates a null object.
        var lim = d["limits"] as JsonObject;
        var ns = new List<string>();
        if (d["namespaces"] is JsonArray a)
            foreach (var n in a)
                if (n is JsonValue v && v.GetValueKind() == JsonValueKind.String) ns.Add(v.GetValue<string>());
        return new WhoamiResult
        {
            // "account" is a string id; a numeric form is still accepted and kept as its
            // decimal text.
            Account = Str(d, "account").Length > 0 ? Str(d, "account")
                      : Num(d, "account") is var an && an > 0 ? an.ToString(CultureInfo.InvariantCulture) : "",
            EmailMask = Str(d, "email_mask"),
            Enabled = Flag(d, "enabled"),
            Namespaces = ns,
            MaxKeys = (int)Num(lim, "max_keys"),
            MaxKeyBytes = (int)Num(lim, "max_key_bytes"),
            MaxTotalBytes = (int)Num(lim, "max_total_bytes"),
            Rev = Num(d, "rev"),
        };
    }

    public static PullResult ParsePull(string json)
    {
        var d = Data(json);
        var r = new PullResult { Rev = Num(d, "rev") };
        if (d["items"] is JsonArray arr)
            foreach (var n in arr)
            {
                // A row without a key is skipped.
                var it = n as JsonObject;
                if (it is not null && Str(it, "k").Length > 0) r.Items.Add(Item(it));
            }
        return r;
    }

    public static PushResult ParsePush(string json)
    {
        var d = Data(json);
        var r = new PushResult { Rev = Num(d, "rev") };
        if (d["accepted"] is JsonArray acc)
            foreach (var n in acc)
                if (n is JsonObject o && Str(o, "k").Length > 0) r.Accepted.Add((Str(o, "k"), Num(o, "rev")));
        if (d["rejected"] is JsonArray rej)
            foreach (var n in rej)
                if (n is JsonObject o && Str(o, "k").Length > 0) r.Rejected.Add(Item(o));
        if (d["errors"] is JsonArray errs)
            foreach (var n in errs)
                if (n is JsonObject o && Str(o, "k").Length > 0) r.Errors.Add((Str(o, "k"), Str(o, "code")));
        return r;
    }

    public static readonly string[] Actions = { "whoami", "pull", "push", "wipe", "weblogin" };
}
