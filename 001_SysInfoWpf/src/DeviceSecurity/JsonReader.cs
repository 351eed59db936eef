/*
 * Reads typed values out of a JSON object by property name and falls back to an empty string or a
 * caller default instead of throwing. Each helper first checks that the element is an object, so
 * an array, scalar or null element yields the fallback.
 */
using System.Globalization;
using System.Text.Json;

namespace DeviceSecurity;

internal static class JsonReader
{
    public static string GetText(JsonElement d, string k)
    {
        if (d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out JsonElement v))
        {
            // Strings come back as they are and numbers as their raw JSON text, so 42.0 stays
            // "42.0"; booleans, arrays, objects and null give "".
            if (v.ValueKind == JsonValueKind.String) return v.GetString() ?? "";
            if (v.ValueKind == JsonValueKind.Number) return v.GetRawText();
        }
        return "";
    }
    public static long GetLong(JsonElement d, string k, long def = 0)
    {
        if (d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out JsonElement v))
        {
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long n)) return n;
            // Integers are tried first, then a fractional number is truncated toward zero through
            // the double path, so 3.9 becomes 3 and -3.9 becomes -3.
            if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double f)) return (long)f;
            // Numeric strings are parsed with the invariant culture, so "12" gives 12 while
            // "1,200" or "abc" falls through to the default.
            if (v.ValueKind == JsonValueKind.String
                && long.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long n2)) return n2;
        }
        return def;
    }
    public static bool GetFlag(JsonElement d, string k, bool def)
    {
        if (d.ValueKind == JsonValueKind.Object && d.TryGetProperty(k, out JsonElement v))
        {
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.False) return false;
            // Any nonzero integer counts as true; strings such as "true" are not read and return
            // the default.
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long n)) return n != 0;
        }
        return def;
    }
}
