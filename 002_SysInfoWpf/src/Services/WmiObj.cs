using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text;

namespace SysInfoWpf.Services;

/// <summary>
/// One WMI row copied out of its ManagementBaseObject (so the COM object can be released at once).
/// Property names ignore case; every reader returns an empty value ("" / 0 / false / null) for a
/// missing or unreadable property instead of throwing.
/// </summary>
public sealed class WmiObj
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly Dictionary<string, object?> _props;

    public WmiObj(IDictionary<string, object?>? props = null)
    {
        _props = props == null
            ? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, object?>(props, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Copies every property of a WMI object (system properties such as __PATH included).</summary>
    public static WmiObj From(ManagementBaseObject mo)
    {
        var d = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (PropertyData p in mo.Properties)
            {
                try { d[p.Name] = p.Value; } catch (Exception ex) { Diag.Silent("WmiObj.Prop." + p.Name, ex); }
            }
            foreach (PropertyData p in mo.SystemProperties)
            {
                try { d[p.Name] = p.Value; } catch (Exception ex) { Diag.Silent("WmiObj.SysProp", ex); }
            }
        }
        catch (Exception ex) { Diag.Silent("WmiObj.From", ex); }
        return new WmiObj(d);
    }

    /// <summary>Property names held by this row.</summary>
    public IEnumerable<string> Names => _props.Keys;

    /// <summary>true when the property exists and is not null.</summary>
    public bool Has(string prop) => prop != null && _props.TryGetValue(prop, out var v) && v != null;

    /// <summary>The raw value as WMI gave it, or null.</summary>
    public object? Raw(string prop) => prop != null && _props.TryGetValue(prop, out var v) ? v : null;

    /// <summary>Text, trimmed; arrays are joined with ", "; missing gives "".</summary>
    public string S(string prop)
    {
        var v = Raw(prop);
        try
        {
            switch (v)
            {
                case null: return "";
                case string s: return s.Trim();
                case string[] arr: return string.Join(", ", arr.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));
                case Array a: return string.Join(", ", a.Cast<object?>().Select(x => Convert.ToString(x, Inv)));
                case IFormattable f: return f.ToString(null, Inv);
                default: return (Convert.ToString(v, Inv) ?? "").Trim();
            }
        }
        catch (Exception) { return ""; }
    }

    /// <summary>Whole number; missing or unreadable gives 0.</summary>
    public long L(string prop)
    {
        var v = Raw(prop);
        try
        {
            switch (v)
            {
                case null: return 0;
                case bool b: return b ? 1 : 0;
                case ulong u: return u > long.MaxValue ? long.MaxValue : (long)u;
                case float or double or decimal: return (long)Convert.ToDouble(v, Inv);
                case string s:
                    s = s.Trim();
                    if (long.TryParse(s, NumberStyles.Integer, Inv, out var l)) return l;
                    if (ulong.TryParse(s, NumberStyles.Integer, Inv, out var ul)) return ul > long.MaxValue ? long.MaxValue : (long)ul;
                    if (double.TryParse(s, NumberStyles.Float, Inv, out var dd)) return (long)dd;
                    return 0;
                case IConvertible: return Convert.ToInt64(v, Inv);
                default: return 0;
            }
        }
        catch (Exception) { return 0; }
    }

    /// <summary>Number; missing or unreadable gives 0.</summary>
    public double D(string prop)
    {
        var v = Raw(prop);
        try
        {
            switch (v)
            {
                case null: return 0;
                case bool b: return b ? 1 : 0;
                case string s: return double.TryParse(s.Trim(), NumberStyles.Float, Inv, out var d) ? d : 0;
                case IConvertible: return Convert.ToDouble(v, Inv);
                default: return 0;
            }
        }
        catch (Exception) { return 0; }
    }

    /// <summary>Boolean; numbers other than 0 and the text "true"/"1" count as true.</summary>
    public bool B(string prop)
    {
        var v = Raw(prop);
        try
        {
            switch (v)
            {
                case null: return false;
                case bool b: return b;
                case string s:
                    s = s.Trim();
                    return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1";
                case IConvertible: return Convert.ToDouble(v, Inv) != 0;
                default: return false;
            }
        }
        catch (Exception) { return false; }
    }

    /// <summary>Date from a CIM DATETIME string (yyyymmddHHMMSS.mmmmmmsUUU) or a DateTime value.</summary>
    public DateTime? Dt(string prop)
    {
        var v = Raw(prop);
        try
        {
            if (v is DateTime dt) return dt;
            if (v is string s) return ParseCimDate(s);
        }
        catch (Exception) { /* not a CIM date */ }
        return null;
    }

    /// <summary>
    /// CIM DATETIME "yyyyMMddHHmmss.ffffff+UUU" (UUU = minutes east of UTC; '*' marks unknown
    /// fields) to local time, as ManagementDateTimeConverter gives it. Invalid text gives null.
    /// </summary>
    internal static DateTime? ParseCimDate(string? text)
    {
        var s = (text ?? "").Trim();
        if (s.Length < 14) return null;
        if (!DateTime.TryParseExact(s[..14], "yyyyMMddHHmmss", Inv, DateTimeStyles.None, out var dt)) return null;
        int micro = 0, offset = 0;
        if (s.Length >= 21 && s[14] == '.' && int.TryParse(s.Substring(15, 6), NumberStyles.None, Inv, out var us)) micro = us;
        if (s.Length >= 25 && (s[21] == '+' || s[21] == '-') && int.TryParse(s.Substring(22, 3), NumberStyles.None, Inv, out var off))
            offset = s[21] == '-' ? -off : off;
        var dto = new DateTimeOffset(dt.AddTicks(micro * 10L), TimeSpan.FromMinutes(offset));
        return dto.LocalDateTime;
    }

    /// <summary>String array; a single value gives one element, missing gives an empty array.</summary>
    public string[] Strs(string prop)
    {
        var v = Raw(prop);
        try
        {
            switch (v)
            {
                case null: return Array.Empty<string>();
                case string[] arr: return arr.Where(x => x != null).Select(x => x.Trim()).ToArray();
                case string s: return s.Length == 0 ? Array.Empty<string>() : new[] { s.Trim() };
                case Array a: return a.Cast<object?>().Where(x => x != null).Select(x => Convert.ToString(x, Inv) ?? "").ToArray();
                default: return new[] { Convert.ToString(v, Inv) ?? "" };
            }
        }
        catch (Exception) { return Array.Empty<string>(); }
    }

    /// <summary>Byte array (uint8[] properties such as VendorSpecific), or null.</summary>
    public byte[]? Bytes(string prop)
    {
        var v = Raw(prop);
        try
        {
            switch (v)
            {
                case null: return null;
                case byte[] b: return b;
                case Array a: return a.Cast<object?>().Select(x => x == null ? (byte)0 : Convert.ToByte(x, Inv)).ToArray();
                default: return null;
            }
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Text from a character-code array (WmiMonitorID names are uint16[] padded with zeros); stops
    /// at the first 0. A plain string is returned trimmed.
    /// </summary>
    public string Decode(string prop)
    {
        var v = Raw(prop);
        try
        {
            switch (v)
            {
                case null: return "";
                case string s: return s.Trim('\0', ' ');
                case IEnumerable e:
                    var sb = new StringBuilder();
                    foreach (var x in e)
                    {
                        if (x == null) break;
                        int c = Convert.ToInt32(x, Inv);
                        if (c == 0) break;
                        sb.Append((char)c);
                    }
                    return sb.ToString().Trim();
                default: return S(prop);
            }
        }
        catch (Exception) { return ""; }
    }

    public override string ToString() => string.Join("; ", _props.Select(kv => kv.Key + "=" + S(kv.Key)));
}
