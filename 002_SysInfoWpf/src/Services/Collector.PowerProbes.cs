/*
 * Estimates the AC adapter's wattage in tiers: SMBIOS Type 39 power capacity first, then a probe
 * chosen by Vendor (DellProbe's DCIM sensors and OEM SMBIOS strings, or WmiWatt class scans for
 * the other vendors), then a generic WMI class scan. Every candidate number passes through
 * AcAdapter.ToWatts, which divides values above 1000 by 1000 and rejects anything outside 20–330
 * W, and the first accepted value wins. WmiWatt caches each namespace's class list under a lock.
 * AdapterProbe runs the whole lookup at most once, on a background task started by the first
 * request made on AC, and publishes the result through an int state flag. The remaining small
 * classes hold shared state for display, maker-section and battery row helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SysInfoWpf.Models;

namespace SysInfoWpf.Services
{
    // ══════════════════════════════════════════════════════════════════
    // Công suất củ sạc AC (watt) — dò theo tầng:
    //  • Tầng 1 — SMBIOS Type 39, trường "Max Power Capacity" (lấy giá trị lớn nhất hợp lệ).
    //  • Tầng 2 — theo hãng: Dell (DCIM trong root\dcim\sysman + chuỗi OEM trong SMBIOS),
    //    Lenovo / HP / Asus (quét class WMI theo tên).
    //  • Dự phòng chung: class trong root\wmi & root\dcim\sysman có tên khớp adapter|charger|ac_power|acline...
    // Giá trị < 20W hoặc > 330W bị loại.
    // ══════════════════════════════════════════════════════════════════
    public sealed partial class Collector
    {
        // ── Dò watt qua WMI (quét class theo tên) ──
        private static partial class WmiWatt
        {
            /// <summary>
            /// Enumerates every class in the namespace through a meta_class query and caches the
            /// result per namespace, case-insensitively. The whole lookup runs under the lock, so
            /// concurrent callers wait for a single enumeration instead of each running their own.
            /// A failed connect caches null, so that namespace is never retried. A query that fails
            /// after the connect caches whatever names were read before the failure, which may be
            /// an empty array.
            /// </summary>
            public static string[] ClassNames(string ns)
            {
                lock (L)
                {
                    if (_names.TryGetValue(ns, out var c)) return c;
                    string[]? names = null;
                    try
                    {
                        var scope = new ManagementScope(ns);
                        scope.Connect();
                        var list = new List<string>();
                        try
                        {
                            using var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM meta_class"));
                            // Bounds a single namespace enumeration to 15 seconds.
                            s.Options.Timeout = TimeSpan.FromSeconds(15);
                            using var res = s.Get();
                            foreach (ManagementBaseObject mo in res)
                            {
                                using (mo)
                                {
                                    if (mo["__CLASS"] is string nm) list.Add(nm);
                                }
                            }
                        }
                        catch (Exception ex) { Diag.Silent("meta_class " + ns, ex); }
                        // After a successful connect, names is non-null even if the query threw,
                        // because list exists by then.
                        names = list.ToArray();
                    }
                    catch (Exception ex) { Diag.Silent("connect " + ns, ex); }
                    _names[ns] = names; // cache cả khi null
                    return names;
                }
            }

            // Thử seed class trước, rồi quét danh sách class khớp regex (giới hạn số class để giới hạn thời gian)
            public static AcAdapter.Hit? Scan(string[] namespaces, string[] seeds, Regex classRx, Regex? skipRx)
            {
                // Namespaces are tried in order, and the first Hit from any class ends the whole
                // scan. Within each namespace a fresh budget of MaxClasses is shared by seeds and
                // regex matches. Because of the --budget < 0 test, exactly MaxClasses classes can
                // be scanned: with a budget of 2, the first class leaves 1, the second leaves 0,
                // and the third reaches -1 and breaks.
                foreach (var ns in namespaces)
                {
                    int budget = MaxClasses;
                    // Case-insensitive, so a seed that also appears in the namespace's class list
                    // is not scanned twice.
                    var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    if (seeds != null)
                        foreach (var s in seeds)
                        {
                            // Blank or repeated seeds are skipped before the budget is
                            // decremented, so they cost nothing.
                            if (string.IsNullOrWhiteSpace(s) || !tried.Add(s)) continue;
                            if (--budget < 0) break;
                            var h = ScanClass(ns, s);
                            if (h != null) return h;
                        }
                    // Null here means the namespace could not be connected. Seeds were still
                    // attempted, since ScanClass catches its own failures.
                    var all = ClassNames(ns);
                    if (all != null)
                        foreach (var c in all)
                        {
                            // Classes are taken in the order meta_class returned them. Seeds
                            // already tried and names not matching classRx are skipped without
                            // using budget.
                            if (tried.Contains(c) || !classRx.IsMatch(c)) continue;
                            if (skipRx != null && skipRx.IsMatch(c)) continue;
                            if (--budget < 0) break;
                            var h = ScanClass(ns, c);
                            if (h != null) return h;
                        }
                }
                return null;
            }

            // Số từ IConvertible hoặc chuỗi ("rated": "135" hoặc 135)
            private static bool TryNum(object v, out double d)
            {
                d = 0;
                try
                {
                    if (v is string s)
                        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
                    d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                    return !double.IsNaN(d) && !double.IsInfinity(d);
                }
                catch (Exception ex) { Diag.Silent("Collector.Catch", ex); return false; }
            }

            /// <summary>
            /// Reads every instance of the class with a 10-second timeout and walks its non-null
            /// scalar properties. String properties with a StrProp-matching name are searched for a
            /// wattage token. Numeric properties need a NumProp-matching name that does not match
            /// BadProp. The first value ToWatts accepts returns a Hit whose Source is "WMI
            /// namespace:class.property". Any WMI failure is logged and gives null.
            /// </summary>
            private static AcAdapter.Hit? ScanClass(string ns, string cls)
            {
                try
                {
                    var scope = new ManagementScope(ns);
                    using var s = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM " + cls));
                    s.Options.Timeout = TimeSpan.FromSeconds(10);
                    using var res = s.Get();
                    foreach (ManagementBaseObject mo in res)
                    {
                        using (mo)
                        {
                            foreach (PropertyData p in mo.Properties)
                            {
                                if (p.Value == null || p.IsArray) continue;
                                string name = p.Name;
                                string src = "WMI " + ns + ":" + cls + "." + name;
                                if (p.Value is string str)
                                {
                                    // Only descriptive property names are searched, so free-text
                                    // fields like serial numbers are not mined for a "NNW"
                                    // pattern.
                                    if (!StrProp.IsMatch(name)) continue;
                                    Match m = WattStr.Match(str); // lấy "65W" trong chuỗi
                                    if (m.Success && double.TryParse(m.Groups[1].Value,
                                        NumberStyles.Integer, CultureInfo.InvariantCulture, out double wv))
                                    {
                                        var w = AcAdapter.ToWatts(wv);
                                        if (w != null) return new AcAdapter.Hit { Watts = w.Value, Source = src };
                                    }
                                }
                                else if (NumProp.IsMatch(name) && !BadProp.IsMatch(name) && TryNum(p.Value, out double n))
                                {
                                    // Example: AdapterWattageMw = 65000 ends in "mw" and becomes
                                    // 65, which is accepted. A plain AdapterWatts = 65000 also
                                    // ends at 65, because ToWatts divides anything above 1000.
                                    double w = name.EndsWith("mw", StringComparison.OrdinalIgnoreCase)
                                               || name.IndexOf("milliwatt", StringComparison.OrdinalIgnoreCase) >= 0
                                               ? n / 1000d : n;
                                    var a = AcAdapter.ToWatts(w);
                                    if (a != null) return new AcAdapter.Hit { Watts = a.Value, Source = src };
                                }
                            }
                        }
                    }
                }
                catch (Exception ex) { Diag.Silent("scan " + ns + ":" + cls, ex); }
                return null;
            }

            /// <summary>
            /// Substring match on property names that suggest a rated output, e.g.
            /// "AdapterRatedWatts" matches through "watt" and "rated".
            /// </summary>
            private static readonly Regex NumProp = new Regex(
                "watt|rated|rating|maxpower|outputpower|adapterpower|poweroutput|powercapacity|acpower",
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            /// <summary>
            /// Vetoes names that also mention battery or live electrical readings, e.g.
            /// "ChargeRateWatts" matches NumProp but is rejected through "charge".
            /// </summary>
            private static readonly Regex BadProp = new Regex(
                "battery|design|full|remain|charge|voltage|current|cycle|temperature|status|state|time",
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            private static readonly Regex StrProp = new Regex(
                "adapter|type|description|caption|rating|info|name|model|power",
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            /// <summary>
            /// Captures 2 or 3 digits not preceded by a digit or dot, then an optional space and W,
            /// Watt or Watts. "65W" gives 65 and "130 Watts" gives 130. "1.65W" and "1000W" give no
            /// match.
            /// </summary>
            private static readonly Regex WattStr = new Regex(
                @"(?<![\d.])(\d{2,3})\s?W(?:att)?s?\b",
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            private static readonly object L = new object();
            /// <summary>
            /// Keyed by namespace. A null value records a namespace whose connect failed.
            /// </summary>
            private static readonly Dictionary<string, string[]?> _names =
                new Dictionary<string, string[]?>(StringComparer.OrdinalIgnoreCase);
        }

        // ── Nhánh Dell: WMI DCIM (root\dcim\sysman) + chuỗi OEM trong SMBIOS ──
        // Chỉ nhận giá trị qua ToWatts (lọc khoảng hợp lệ), không tin ngay.
        private static class DellProbe
        {
            private const RegexOptions O = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;
            /// <summary>
            /// Matches "AC Adapter", "ac_adapter", "AC-Adapter", or any text containing "adapter"
            /// or "charger".
            /// </summary>
            private static readonly Regex AdapterRx = new Regex(
                @"ac[\s_-]*adapt|adapter|charger",
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            private static readonly Regex WattStr = new Regex(
                @"(?<![\d.])(\d{2,3})\s?W(?:att)?s?\b",
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            /// <summary>
            /// Tried in this order for each instance, and the first name that parses and passes
            /// DcimWatts wins.
            /// </summary>
            private static readonly string[] RatedProps = {
                "RatedMaxCapacity", "RatedPower", "MaxPower", "TotalOutputPower",
                "OutputPower", "PowerRating", "Wattage", "MaxConsumption" };
            private const string DcimNs = @"root\dcim\sysman";

            /// <summary>
            /// Copies the non-null scalar properties into a case-insensitive dictionary, so later
            /// lookups do not depend on the provider's casing.
            /// </summary>
            private static Dictionary<string, object?> PropsOf(ManagementBaseObject mo)
            {
                var d = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (PropertyData p in mo.Properties)
                    if (p.Value != null && !p.IsArray) d[p.Name] = p.Value;
                return d;
            }
            /// <summary>
            /// Missing keys, unparsable strings and NaN or infinite values return false. A bad
            /// string makes double.Parse throw, which is caught and logged.
            /// </summary>
            private static bool Num(Dictionary<string, object?> d, string key, out double v)
            {
                v = 0;
                if (!d.TryGetValue(key, out var o)) return false;
                try
                {
                    v = o is string s
                        ? double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)
                        : Convert.ToDouble(o, CultureInfo.InvariantCulture);
                    return !double.IsNaN(v) && !double.IsInfinity(v);
                }
                catch (Exception ex) { Diag.Silent("Collector.Catch", ex); return false; }
            }
            // Áp BaseUnits/UnitModifier của DMTF (Watts có thể báo ở dạng milliwatt → modifier -3)
            private static double? DcimWatts(Dictionary<string, object?> d, double v)
            {
                // Scales only when BaseUnits is 7 and UnitModifier lies in −6..6. For example,
                // 65000 with modifier −3 becomes 65. Otherwise the raw value goes to ToWatts,
                // which still divides anything above 1000.
                if (Num(d, "BaseUnits", out double bu) && (int)bu == 7
                    && Num(d, "UnitModifier", out double mod) && mod >= -6 && mod <= 6)
                    v *= Math.Pow(10, mod);
                return AcAdapter.ToWatts(v);
            }
            /// <summary>
            /// Joins the identifying string properties, each followed by a space, into one text for
            /// regex matching. Non-string values are ignored.
            /// </summary>
            private static string TextOf(Dictionary<string, object?> d)
            {
                var sb = new StringBuilder();
                foreach (string k in new[] { "Name", "ElementName", "Description", "Caption",
                                              "DeviceID", "InstanceID", "SensorType" })
                    if (d.TryGetValue(k, out var o) && o is string s) sb.Append(s).Append(' ');
                return sb.ToString();
            }

            /// <summary>
            /// Walks DCIM_NumericSensor instances, then DCIM_PowerSupply instances. Each instance
            /// is considered only if it looks adapter-like or power-supply-like. Rated properties
            /// are checked first. For adapter-like instances only, a wattage in the description
            /// text comes next, then a CurrentReading. A failure in one class is logged and the
            /// next class is still tried.
            /// </summary>
            public static AcAdapter.Hit? ReadDcim()
            {
                var classes = new List<string> { "DCIM_NumericSensor", "DCIM_PowerSupply" };
                foreach (string cls in classes)
                {
                    try
                    {
                        using var s = new ManagementObjectSearcher(
                            new ManagementScope(DcimNs), new ObjectQuery("SELECT * FROM " + cls));
                        s.Options.Timeout = TimeSpan.FromSeconds(10);
                        using var res = s.Get();
                        foreach (ManagementBaseObject mo in res)
                        {
                            using (mo)
                            {
                                var d = PropsOf(mo);
                                string txt = TextOf(d);
                                bool adapterish = AdapterRx.IsMatch(txt) || AdapterRx.IsMatch(cls);
                                // Every DCIM_PowerSupply instance qualifies by class name. A
                                // numeric sensor qualifies only if its text mentions a power
                                // supply.
                                bool powersupply = cls.IndexOf("PowerSupply", StringComparison.OrdinalIgnoreCase) >= 0
                                                   || Regex.IsMatch(txt, @"power[\s_-]*suppl",
                                                       RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
                                if (!adapterish && !powersupply) continue;
                                foreach (string rp in RatedProps)
                                    if (Num(d, rp, out double rv))
                                    {
                                        double? w = DcimWatts(d, rv);
                                        if (w != null) return new AcAdapter.Hit { Watts = w.Value, Source = "WMI " + DcimNs + ":" + cls + "." + rp };
                                    }
                                // The text and live-reading fallbacks run only for adapter-like
                                // instances, so a generic power supply can match only through its
                                // rated properties.
                                if (adapterish)
                                {
                                    Match m = WattStr.Match(txt); // vd "65W AC Adapter" trong chuỗi mô tả
                                    if (m.Success && double.TryParse(m.Groups[1].Value,
                                            NumberStyles.Integer, CultureInfo.InvariantCulture, out double sv))
                                    {
                                        var w = AcAdapter.ToWatts(sv);
                                        if (w != null) return new AcAdapter.Hit { Watts = w.Value, Source = "WMI " + DcimNs + ":" + cls + ".Description" };
                                    }
                                    // CurrentReading is read only when BaseUnits is 7. DcimWatts
                                    // then applies UnitModifier and the range check.
                                    if (Num(d, "BaseUnits", out double bu) && (int)bu == 7
                                        && Num(d, "CurrentReading", out double cw))
                                    {
                                        double? w = DcimWatts(d, cw);
                                        if (w != null) return new AcAdapter.Hit { Watts = w.Value, Source = "WMI " + DcimNs + ":" + cls + ".CurrentReading" };
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex) { Diag.Silent("DCIM " + cls, ex); }
                }
                return null;
            }

            // Chuỗi OEM trong SMBIOS (Type 11 và 128–255): tìm dạng "65W AC Adapter".
            public static AcAdapter.Hit? ReadSmbiosStrings()
            {
                byte[]? raw = Smbios.Table();
                if (raw == null) return null;
                // Each string of a type 11 or 128–255 structure must mention an adapter or
                // charger, or contain a standalone uppercase "AC", before a wattage is parsed.
                // Example: "90W AC Adapter" gives 90 with Source "SMBIOS Type 11 (OEM string)".
                // The first accepted string wins.
                foreach (Smbios.Rec r in Smbios.Parse(raw))
                {
                    if (r.Type != 11 && !(r.Type >= 128 && r.Type <= 255)) continue; // 11 OEM strings, 128-255 riêng của OEM
                    foreach (string s in Smbios.Strings(raw, r))
                    {
                        if (s.Length == 0) continue;
                        // The \bAC\b check is case-sensitive, so a lone lowercase "ac" passes only
                        // if AdapterRx also matches.
                        if (!AdapterRx.IsMatch(s) && !Regex.IsMatch(s, @"\bAC\b")) continue;
                        Match m = WattStr.Match(s);
                        if (m.Success && double.TryParse(m.Groups[1].Value,
                                NumberStyles.Integer, CultureInfo.InvariantCulture, out double wv))
                        {
                            var w = AcAdapter.ToWatts(wv);
                            if (w != null) return new AcAdapter.Hit { Watts = w.Value, Source = "SMBIOS Type " + r.Type + " (OEM string)" };
                        }
                    }
                }
                return null;
            }
        }

        // ── Công suất củ sạc AC (watt) ──
        private static class AcAdapter
        {
            private const RegexOptions O = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;
            public const double MinW = 20, MaxW = 330; // ngoài khoảng → coi không hợp lệ
            /// <summary>
            /// Watts holds the accepted value in watts. Source records the probe and property that
            /// produced it.
            /// </summary>
            public struct Hit { public double Watts; public string Source; }
            private enum Vendor { Other, Dell, Lenovo, HP, Asus }

            /// <summary>
            /// Namespaces for the generic fallback scan, tried in this order.
            /// </summary>
            private static readonly string[] GenericNs = { @"root\wmi", @"root\dcim\sysman" };
            // Regex dự phòng chung: tên class liên quan củ sạc/nguồn
            private static readonly Regex GenericRx = new Regex(
                "adapter|charger|ac_?power|acline|powersource|power_?supply", O);
            /// <summary>
            /// Only the first group is anchored to the start of the name, excluding system and
            /// provider class families by prefix. The other alternatives exclude any class whose
            /// name merely contains those words.
            /// </summary>
            private static readonly Regex GenericSkip = new Regex(
                @"^(__|msndis|msft_|win32_|msstoragedriver|msacpi|wmimonitor|mspower_|msdeviceui|msnetwork" +
                @"|msvideo|batterystatic|batteryfull|batterystatus|batterycycle|batterytemp)" +
                @"|network|ndis|wlan|wifi|wireless|ethernet|display|video|graphics|bluetooth|scsi|storage" +
                @"|usb|hid|pnp|bus", O);

            /// <summary>
            /// Rejects non-finite, zero and negative values, and divides values above 1000 by 1000.
            /// Examples: 65 stays 65, 65000 becomes 65, exactly 1000 stays 1000 and is rejected,
            /// 1001 becomes about 1 and is rejected, and 15 is rejected as below MinW.
            /// </summary>
            public static double? ToWatts(double raw)
            {
                if (double.IsNaN(raw) || double.IsInfinity(raw) || raw <= 0) return null;
                double w = raw > 1000 ? raw / 1000.0 : raw; // phòng khi đơn vị mW
                return (w >= MinW && w <= MaxW) ? (double?)w : null;
            }

            /// <summary>
            /// Each tier has its own try, so an exception in SMBIOS parsing still lets the vendor
            /// and generic probes run. If vendor detection throws, v stays Other for the dump.
            /// DebugDump runs only when no tier found a value.
            /// </summary>
            public static Hit? Read(params string?[] manufacturers)
            {
                try
                {
                    Hit? t1 = ReadSmbiosType39();
                    if (t1 != null) return t1;
                }
                catch (Exception ex) { Diag.Silent("AC tier1", ex); }
                Vendor v = Vendor.Other;
                try
                {
                    v = DetectVendor(manufacturers);
                    Hit? t2 = ReadVendor(v);
                    if (t2 != null) return t2;
                }
                catch (Exception ex) { Diag.Silent("AC tier2", ex); }
                DebugDump(v);
                return null;
            }

            // ── Tầng 1: SMBIOS Type 39 — lấy giá trị lớn nhất hợp lệ ───
            private static Hit? ReadSmbiosType39()
            {
                // Keeps the largest accepted value across all Type 39 records. Example: raw words
                // [0x8000, 65, 90] give 90.
                byte[]? raw = Smbios.Table();
                if (raw == null) return null;
                double best = 0;
                foreach (ushort u in Smbios.Type39MaxPowerRaw(raw))
                {
                    if (u == 0 || u == 0x8000 || u == 0xFFFF) continue; // giá trị không xác định
                    double? w = ToWatts(u);
                    if (w != null && w.Value > best) best = w.Value;
                }
                // best stays 0 when every record was skipped or rejected, which yields null.
                return best <= 0 ? null : new Hit { Watts = best, Source = "SMBIOS Type 39 (Max Power Capacity)" };
            }

            /// <summary>
            /// Names are checked in argument order, and the first non-blank name matching any
            /// pattern decides. Within one name, Dell is tested before Lenovo, HP and Asus. Because
            /// the lookarounds use [a-z] with IgnoreCase, "HP Inc." matches but "HPE" and "WHP" do
            /// not.
            /// </summary>
            private static Vendor DetectVendor(string?[] names)
            {
                foreach (string? m in names)
                {
                    if (string.IsNullOrWhiteSpace(m)) continue;
                    if (Regex.IsMatch(m, "dell|alienware", O)) return Vendor.Dell;
                    if (Regex.IsMatch(m, "lenovo", O)) return Vendor.Lenovo;
                    // "hp" phải đứng riêng, không nằm giữa một từ khác
                    if (Regex.IsMatch(m, @"(?<![a-z])hp(?![a-z])|hewlett", O)) return Vendor.HP;
                    if (Regex.IsMatch(m, "asus", O)) return Vendor.Asus;
                }
                return Vendor.Other;
            }

            // ── Tầng 2: theo hãng ───────────
            private static Hit? ReadVendor(Vendor v)
            {
                // A vendor branch that finds nothing breaks out to the generic scan. Vendor.Other
                // goes straight there.
                switch (v)
                {
                    case Vendor.Dell:
                        // Separate try blocks, so a DCIM failure still lets the SMBIOS string
                        // probe run.
                        try
                        {
                            Hit? d = DellProbe.ReadDcim(); // DCIM (wattage)
                            if (d != null) return d;
                        }
                        catch (Exception ex) { Diag.Silent("Dell DCIM", ex); }
                        try
                        {
                            Hit? ds = DellProbe.ReadSmbiosStrings(); // chuỗi OEM trong SMBIOS
                            if (ds != null) return ds;
                        }
                        catch (Exception ex) { Diag.Silent("Dell SMBIOS strings", ex); }
                        break;
                    case Vendor.Lenovo:
                        // Lenovo: class Lenovo_* trong root\wmi
                        {
                            // No skip regex is passed. Battery-related property names are still
                            // filtered per property by BadProp in ScanClass.
                            Hit? h = WmiWatt.Scan(new[] { @"root\wmi" },
                                new[] { "Lenovo_PowerStatus", "Lenovo_Battery" },
                                new Regex(@"^lenovo_.*(power|batter|adapter|charg)", O), null);
                            if (h != null) return h;
                        }
                        break;
                    case Vendor.HP:
                        // HP: class HP_* trong root\wmi và root\hp\instrumentedbios
                        {
                            // Each of the two namespaces gets its own class budget inside Scan.
                            Hit? h = WmiWatt.Scan(new[] { @"root\wmi", @"root\hp\instrumentedbios" },
                                new[] { "HP_BiosSensor", "HP_Bio_Power" },
                                new Regex(@"^hp_.*(power|adapter|charg|sensor)", O), null);
                            if (h != null) return h;
                        }
                        break;
                    case Vendor.Asus:
                        // Asus: class AsusAtkWmi* trong root\wmi
                        {
                            // The single seed is tried first, then any class whose name starts
                            // with asusatkwmi.
                            Hit? h = WmiWatt.Scan(new[] { @"root\wmi" }, new[] { "AsusAtkWmi" },
                                new Regex(@"^asusatkwmi", O), null);
                            if (h != null) return h;
                        }
                        break;
                }
                // Dự phòng chung (mọi máy): WMI class tên adapter/charger/ac_power/acline trong root\wmi & DCIM
                return WmiWatt.Scan(GenericNs, Array.Empty<string>(), GenericRx, GenericSkip);
            }

            /// <summary>
            /// Logs only when SYSINFO_AC_DEBUG is exactly "1". The log holds the vendor, the raw
            /// Type 39 words as four-digit hex, and up to 15 root\wmi class names the generic scan
            /// would consider.
            /// </summary>
            private static void DebugDump(Vendor v)
            {
                try
                {
                    if (Environment.GetEnvironmentVariable("SYSINFO_AC_DEBUG") != "1") return;
                    byte[]? raw = Smbios.Table();
                    string t39 = raw == null ? "không có bảng SMBIOS"
                        : string.Join(",", System.Linq.Enumerable.Select(
                            Smbios.Type39MaxPowerRaw(raw), x => "0x" + x.ToString("X4")));
                    // Served from the ClassNames cache when the namespace was already enumerated
                    // during the scan.
                    string[]? cls = WmiWatt.ClassNames(@"root\wmi");
                    Diag.Log("AcProbe", "Info",
                        "Không đọc được công suất củ sạc. Hãng=" + v + "; Type39 thô=[" + t39 + "]; root\\wmi: "
                        + (cls == null ? "không kết nối được"
                           : string.Join(", ", System.Linq.Enumerable.Take(
                               System.Linq.Enumerable.Where(cls, n => GenericRx.IsMatch(n) && !GenericSkip.IsMatch(n)), 15))), null);
                }
                catch (Exception ex) { Diag.Silent("AC dump", ex); }
            }
        }

        // ── Dò công suất củ sạc một lần, chạy nền ──
        private sealed class AdapterProbe
        {
            /// <summary>
            /// Passed in this order as the manufacturer candidates to AcAdapter.Read.
            /// </summary>
            private readonly string _a, _b;
            // 0=chưa dò, 1=đang dò, 2=xong
            private int _state;
            /// <summary>
            /// Written before the Volatile.Write of state 2, so a reader that sees 2 through
            /// Volatile.Read also sees the finished result.
            /// </summary>
            private AcAdapter.Hit? _hit;
            public AdapterProbe(string a, string b) { _a = a; _b = b; }

            /// <summary>
            /// The finally always moves the state to 2, even if Read throws, leaving _hit null in
            /// that case.
            /// </summary>
            private void Run()
            {
                try { _hit = AcAdapter.Read(_a, _b); }
                catch (Exception ex) { Diag.Silent("Adapter probe", ex); }
                finally { Volatile.Write(ref _state, 2); }
            }

            /// <summary>
            /// Runs synchronously only if no probe has started. If a background probe is already
            /// running, it returns at once without waiting.
            /// </summary>
            public void RunNow()
            {
                if (Interlocked.CompareExchange(ref _state, 1, 0) == 0) Run();
            }

            /// <summary>
            /// On battery nothing is probed. On AC a finished probe is formatted. Otherwise the
            /// first caller moves the state from 0 to 1 and starts Run on the thread pool, and
            /// every caller until completion gets the in-progress text.
            /// </summary>
            public string Text(bool onAc)
            {
                if (!onAc) return "Đang dùng pin";
                if (Volatile.Read(ref _state) == 2) return AcAdapterText(true, _hit);
                if (Interlocked.CompareExchange(ref _state, 1, 0) == 0) Task.Run((Action)Run);
                return "Đang cắm nguồn AC (đang dò công suất củ sạc...)";
            }
            /// <summary>
            /// Returns an empty string unless on AC, finished and found. Otherwise returns " (N
            /// W)", with the number formatted by N0.
            /// </summary>
            public string Short(bool onAc) =>
                !onAc || Volatile.Read(ref _state) != 2 || _hit == null ? ""
                : " (" + N0(_hit.Value.Watts) + " W)";
        }

        // ── Kết nối màn hình: nhận diện màn hình tích hợp theo mã công nghệ kết nối ──
        private sealed class DisplayScope
        {
            /// <summary>
            /// conn maps a display instance name to its connection technology value. owner supplies
            /// the fallback output list for PanelScope.AddRow.
            /// </summary>
            public Dictionary<string, long> conn; public Collector owner;

            /// <summary>
            /// An instance absent from conn counts as not built in. 2147483648 and -2147483648 are
            /// both listed, so the value matches whether it was stored as an unsigned or a signed
            /// 32-bit number.
            /// </summary>
            internal bool IsBuiltIn(string instance) => conn.TryGetValue(instance, out long t)
                && (t == 2147483648L || t == -2147483648L || t == 11 || t == 6 || t == 13);
        }

        // ── Ghép mode (EDID max ↔ mode hiện tại) + dòng thông số màn hình ────
        private sealed class PanelScope
        {
            /// <summary>
            /// maxW and maxH track the largest mode seen by area. sec is the section name used for
            /// rows. nat is the native mode compared against.
            /// </summary>
            public int maxW; public int maxH; public string sec; public EdidMode nat; public PanelFacts facts; public DisplayScope display;

            /// <summary>
            /// Compares areas as long so that large resolutions cannot overflow int. A mode of
            /// equal area does not replace the current one. Example: 2560x1440 (3686400) replaces
            /// 1920x1080 (2073600).
            /// </summary>
            internal void TrackMax(int w, int h) { if (w > 0 && h > 0 && (long)w * h > (long)maxW * maxH) { maxW = w; maxH = h; } }
            internal bool IsPanelTypeRow(InfoRow x) => x.Section == sec && x.Field == "Loại màn hình";

            /// <summary>
            /// Compares width and height only.
            /// </summary>
            internal bool MatchesNative(EdidMode m) => m.W == nat.W && m.H == nat.H;
            /// <summary>
            /// Empty values add no row. The row goes to _cur when set, otherwise to
            /// display.owner._out, and takes its label, state, highlight and source from facts.
            /// </summary>
            internal void AddRow(string field, string v, string url)
            {
                if (v.Length == 0) return;
                (_cur ?? display.owner._out).Add(new InfoRow { Page = "disp", Section = sec, Icon = "disp",
                    Field = field, Value = facts.Label(v), State = facts.State,
                    IsHighlight = facts.Verified, Source = facts.SourceText, SourceKey = facts.SourceKey, GoogleUrl = url,
                    GoogleButtonText = "Tra cứu trên Google để đối chiếu thông số chuẩn" });
            }

            internal bool IsNativeMode(EdidMode m) => m.W == nat.W && m.H == nat.H;
        }

        // Dòng thuộc section "Thông số chính hãng" khác section hiện tại.
        private sealed class MakerSectionScope
        {
            public string sec; public HashSet<InfoRow> drop;
            /// <summary>
            /// True for rows whose section starts with the maker-spec prefix but differs from sec,
            /// using ordinal comparison. Rows with a null section are excluded.
            /// </summary>
            internal bool IsMakerRow(InfoRow r) => r.Section != sec && r.Section != null
                && r.Section.StartsWith("Thông số chính hãng", StringComparison.Ordinal);
        }

        // Chọn dòng theo danh sách tên trường (chính / chính hãng), bỏ dòng đã loại.
        private sealed class MakerFieldScope
        {
            public string[] mainF; public string[] offF; public MakerSectionScope sections;

            /// <summary>
            /// Main rows lie outside the other maker sections and official rows lie inside them.
            /// Both skip rows in drop and require the field name to be in their list.
            /// </summary>
            internal bool IsMainRow(InfoRow r) => !sections.IsMakerRow(r) && !sections.drop.Contains(r) && mainF.Contains(r.Field);
            internal bool IsOfficialRow(InfoRow r) => sections.IsMakerRow(r) && !sections.drop.Contains(r) && offF.Contains(r.Field);
        }

        // ── Pin: giá trị trực tiếp | ước tính thời gian ──
        private sealed class BatteryLiveField
        {
            public Func<BatterySnapshot, string> fmt; public string @field;
            /// <summary>
            /// Returns null when no snapshot exists yet or when the formatter throws, so callers
            /// get null instead of an exception.
            /// </summary>
            internal string Read() { var s = BatteryService.Latest; if (s == null) return null;
                try { return fmt(s); } catch (Exception ex) { Diag.Silent("Battery live " + field, ex); return null; } }
        }

        private sealed class BatteryEta
        {
            public Func<double> fullFallback;
            /// <summary>
            /// Returns a pair of nulls when there is no snapshot or the estimate throws.
            /// fullFallback is evaluated on every call.
            /// </summary>
            internal (string, string) Estimate() { var s = BatteryService.Latest; if (s == null) return (null, null);
                try { return BatteryTimeEstimate(s, fullFallback()); }
                catch (Exception ex) { Diag.Silent("Battery ETA", ex); return (null, null); } }
            /// <summary>
            /// Each accessor recomputes Estimate, so First and Second read BatteryService.Latest
            /// separately.
            /// </summary>
            internal string Second() => Estimate().Item2; internal string First() => Estimate().Item1;
        }

        // ── Pin: giá trị từ snapshot, dự phòng bằng giá trị tĩnh ──
        private sealed partial class BatteryScope
        {
            public double full; public AdapterProbe probe; public double desF; public double fullF;
            public long cycF; public string wear; public string remain;
            internal double Full() => full;
            /// <summary>
            /// Delegates to the shared probe, so the first read on AC starts the background adapter
            /// lookup.
            /// </summary>
            internal string AdapterText(BatterySnapshot s) => probe.Text(s.OnAc);
            /// <summary>
            /// Uses the snapshot's designed capacity only when the snapshot exists, reports
            /// absolute values and has a positive figure. Otherwise falls back to desF. FullCharged
            /// follows the same rule with fullF.
            /// </summary>
            internal double Designed(BatterySnapshot s) =>
                s == null || s.CapacityRelative || s.DesignedMWh <= 0 ? desF : s.DesignedMWh;
            internal double FullCharged(BatterySnapshot s) =>
                s == null || s.CapacityRelative || s.FullChargedMWh <= 0 ? fullF : s.FullChargedMWh;
            /// <summary>
            /// Accepts only cycle counts from 1 to 99999. For example, 250 is used as is, while 0
            /// or 100000 falls back to cycF.
            /// </summary>
            internal long Cycles(BatterySnapshot s) =>
                s == null || s.CycleCount <= 0 || s.CycleCount >= 100000 ? cycF : s.CycleCount;
        }
    }
}
