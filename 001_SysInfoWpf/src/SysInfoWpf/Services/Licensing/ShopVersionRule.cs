/*
 * Normalizes and evaluates free-version rules held in a shop policy. Clean lowercases a rule,
 * strips whitespace and accepts only plain versions of up to four parts with an optional trailing
 * '*', comparison prefixes, or dash ranges, returning "" otherwise. Match cleans the rule again
 * and compares the first numeric run of the app version, padded to four System.Version parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.Licensing;

public static class ShopVersionRule
{
    private static readonly Regex Simple = new Regex(@"^\d+(\.\d+){0,3}(\*)?$");

    public static string Clean(string p)
    {
        p = Regex.Replace((p ?? "").Trim().ToLowerInvariant(), @"\s+", "");
        if (Simple.IsMatch(p)) return p;
        if (Regex.IsMatch(p, @"^(<=|>=|<|>)\d+(\.\d+){0,3}$")) return p;
        if (Regex.IsMatch(p, @"^\d+(\.\d+){0,3}-\d+(\.\d+){0,3}$")) return p;
        return "";
    }

    private static string Digits(string v)
    {
        // Strips leading v or V and takes the first run of up to four dot-separated numbers, so
        // "v1.2.3-beta" gives "1.2.3".
        return Regex.Match((v ?? "").Trim().TrimStart('v', 'V'), @"\d+(\.\d+){0,3}").Value;
    }

    private static System.Version Parse(string v)
    {
        List<int> nums = new List<int>();
        foreach (string raw in Digits(v).Split('.', StringSplitOptions.RemoveEmptyEntries))
            nums.Add(int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0);
        while (nums.Count < 4) nums.Add(0);
        return new System.Version(nums[0], nums[1], nums[2], nums[3]);
    }

    public static bool Match(string pattern, string version)
    {
        string p = Clean(pattern);
        // An invalid rule or a version with no digits never matches.
        if (p.Length == 0 || Digits(version).Length == 0) return false;
        System.Version v = Parse(version);
        if (p.EndsWith(".*", StringComparison.Ordinal))
        {
            string pre = p.TrimEnd('*');
            if (!(Digits(version) + ".").StartsWith(pre, StringComparison.Ordinal)
                && !((v?.ToString()) + ".").StartsWith(pre, StringComparison.Ordinal)) return false;
            return true;
        }
        // "<=" is tested before "<" because "<=" also starts with "<": "<=1.2" matches 1.2.0,
        // while "<1.2" does not.
        if (p.StartsWith("<=", StringComparison.Ordinal)) return v <= Parse(p.Substring(2));
        if (p.StartsWith("<", StringComparison.Ordinal)) return v < Parse(p.Substring(1));
        int dash = p.IndexOf('-');
        // A dash after the first character marks an inclusive range: "1.0-1.5" matches both 1.0
        // and 1.5.
        if (dash > 0) return v >= Parse(p.Substring(0, dash)) && v <= Parse(p.Substring(dash + 1));
        return v == Parse(p);
    }
}
