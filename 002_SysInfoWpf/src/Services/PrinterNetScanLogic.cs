using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace SysInfoWpf.Services;

/// <summary>
/// Pure logic behind the network printer scan and install (<see cref="PrinterNetScanner"/>,
/// <see cref="PrinterWsdPairing"/>, PrinterFixService): IPv4 and subnet maths, the IPP / mDNS / WSD
/// packets the scanner sends and the replies it reads, manufacturer and model cleaning, the
/// identity and driver plan for a found printer. No I/O here.
/// </summary>
public static class PrinterNetScanLogic
{
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>Ports probed per host, in the order the scanner reads them: RAW/JetDirect, IPP, LPD.</summary>
    public static readonly int[] ScanPorts = { 9100, 631, 515 };

    /// <summary>Largest subnet scanned as a whole; a wider mask scans only the /24 around the local address.</summary>
    public const int MinScanPrefix = 22;

    // ---------------------------------------------------------------------
    // IPv4 and subnets (addresses as big-endian uint: a.b.c.d = a<<24 | b<<16 | c<<8 | d)
    // ---------------------------------------------------------------------

    public static bool TryParseIPv4(string? s, out uint value)
    {
        value = 0;
        var parts = (s ?? "").Trim().Split('.');
        if (parts.Length != 4) return false;
        uint v = 0;
        foreach (var p in parts)
        {
            if (p.Length == 0 || p.Length > 3 || !p.All(char.IsAsciiDigit)) return false;
            int n = int.Parse(p, System.Globalization.CultureInfo.InvariantCulture);
            if (n > 255) return false;
            v = (v << 8) | (uint)n;
        }
        value = v;
        return true;
    }

    public static string FormatIPv4(uint v)
        => $"{v >> 24}.{(v >> 16) & 255}.{(v >> 8) & 255}.{v & 255}";

    /// <summary>An address a printer (or this PC) can have: not 0/8, loopback, link-local, multicast or broadcast.</summary>
    public static bool IsUsableHostIPv4(uint v)
    {
        uint a = v >> 24;
        if (a == 0 || a == 127 || a >= 224) return false;
        if ((v & 0xFFFF0000u) == 0xA9FE0000u) return false;   // 169.254/16 (APIPA)
        return true;
    }

    /// <summary>A well-formed, usable IPv4 host address.</summary>
    public static bool IsValidIPv4(string? s) => TryParseIPv4(s, out var v) && IsUsableHostIPv4(v);

    public static uint PrefixToMask(int prefix)
        => prefix <= 0 ? 0u : prefix >= 32 ? 0xFFFFFFFFu : 0xFFFFFFFFu << (32 - prefix);

    /// <summary>Leading one bits of a mask (a non-contiguous mask counts only its leading run).</summary>
    public static int MaskToPrefix(uint mask) => BitOperations.LeadingZeroCount(~mask);

    /// <summary>
    /// Every host address of the subnet of <paramref name="ip"/>/<paramref name="mask"/>, without the
    /// network and broadcast addresses. A mask wider than /22 scans only the /24 around the address;
    /// /31, /32 or an unparsable input give nothing.
    /// </summary>
    public static List<string> HostsToScan(string ip, string mask)
    {
        var list = new List<string>();
        if (!TryParseIPv4(ip, out var a) || !TryParseIPv4(mask, out var m)) return list;
        int prefix = MaskToPrefix(m);
        if (prefix < MinScanPrefix) prefix = 24;
        if (prefix >= 31) return list;
        uint net = a & PrefixToMask(prefix);
        uint bcast = net | ~PrefixToMask(prefix);
        for (uint h = net + 1; h < bcast; h++)
            if (IsUsableHostIPv4(h)) list.Add(FormatIPv4(h));
        return list;
    }

    // ---------------------------------------------------------------------
    // Adapters
    // ---------------------------------------------------------------------

    private static readonly string[] VirtualWords =
    {
        "Hyper-V", "vEthernet", "VMware", "VirtualBox", "Virtual", "TAP-", "Tunnel", "VPN", "WireGuard",
        "Tailscale", "ZeroTier", "Hamachi", "Radmin", "OpenVPN", "Fortinet", "AnyConnect", "Docker", "WSL",
        "Npcap", "Loopback", "Bluetooth", "Wi-Fi Direct", "Teredo", "Kernel Debug",
    };

    public static bool IsVirtualAdapter(string? name, string? description)
    {
        var t = (name ?? "") + " | " + (description ?? "");
        return VirtualWords.Any(w => t.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// A Hyper-V switch adapter ("vEthernet (…)", "Hyper-V Virtual Ethernet Adapter") that may carry the
    /// physical LAN when the NIC is bound to an external switch; the internal Default Switch and WSL ones never do.
    /// </summary>
    public static bool IsHyperVSwitchAdapter(string? name, string? description)
    {
        var n = name ?? ""; var d = description ?? "";
        if ((n + d).IndexOf("Default Switch", StringComparison.OrdinalIgnoreCase) >= 0
            || (n + d).IndexOf("WSL", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        return n.StartsWith("vEthernet", StringComparison.OrdinalIgnoreCase)
            || d.IndexOf("Hyper-V Virtual Ethernet Adapter", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static string PortsLabel(bool raw9100, bool ipp631, bool lpd515, bool wsd, bool mdns)
    {
        var l = new List<string>();
        if (raw9100) l.Add("9100");
        if (ipp631) l.Add("631");
        if (lpd515) l.Add("515");
        if (wsd) l.Add("WSD");
        if (mdns) l.Add("mDNS");
        return string.Join(", ", l);
    }

    // ---------------------------------------------------------------------
    // Manufacturer and model
    // ---------------------------------------------------------------------

    /// <summary>Canonical brand and the spellings it appears under (in names, 1284 ids, hardware ids).</summary>
    private static readonly (string Brand, string[] Aliases)[] Brands =
    {
        ("HP", new[] { "Hewlett-Packard", "Hewlett Packard", "HewlettPackard", "HP" }),
        ("Konica Minolta", new[] { "Konica Minolta", "KonicaMinolta", "Konica" }),
        ("Fuji Xerox", new[] { "Fuji Xerox", "FujiXerox" }),
        ("FUJIFILM", new[] { "FUJIFILM", "Fuji Film" }),
        ("Xerox", new[] { "Xerox" }),
        ("Canon", new[] { "Canon" }),
        ("Epson", new[] { "Epson", "Seiko Epson" }),
        ("Brother", new[] { "Brother" }),
        ("Samsung", new[] { "Samsung" }),
        ("Ricoh", new[] { "Ricoh", "Nashuatec", "Gestetner", "Lanier" }),
        ("Kyocera", new[] { "Kyocera" }),
        ("Lexmark", new[] { "Lexmark" }),
        ("Sharp", new[] { "Sharp" }),
        ("Toshiba", new[] { "Toshiba" }),
        ("OKI", new[] { "OKI Data", "OKIDATA", "OKI" }),
        ("Pantum", new[] { "Pantum" }),
        ("Dell", new[] { "Dell" }),
        ("Panasonic", new[] { "Panasonic" }),
        ("Sindoh", new[] { "Sindoh" }),
        ("Zebra", new[] { "Zebra" }),
        ("Develop", new[] { "Develop" }),
    };

    /// <summary>USB vendor ids of printer makers, for hardware ids such as USB\VID_04A9&amp;PID_….</summary>
    private static readonly Dictionary<string, string> UsbVendors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["03F0"] = "HP", ["04A9"] = "Canon", ["04B8"] = "Epson", ["04F9"] = "Brother", ["04E8"] = "Samsung",
        ["0924"] = "Xerox", ["05CA"] = "Ricoh", ["0482"] = "Kyocera", ["043D"] = "Lexmark", ["04DD"] = "Sharp",
        ["06BC"] = "OKI", ["232B"] = "Pantum", ["413C"] = "Dell", ["132B"] = "Konica Minolta",
    };

    /// <summary>
    /// The printer brand named in a text (device name, driver name, 1284 id, hardware id such as
    /// USBPRINT\HPLaserJet_1020…); "" when none is named.
    /// </summary>
    public static string ManufacturerFromText(string? text)
    {
        var t = text ?? "";
        if (t.Length == 0) return "";
        var vid = Regex.Match(t, @"VID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
        if (vid.Success && UsbVendors.TryGetValue(vid.Groups[1].Value, out var vb)) return vb;
        int bestPos = int.MaxValue; string best = "";
        foreach (var (brand, aliases) in Brands)
            foreach (var a in aliases)
            {
                int pos = FindAlias(t, a);
                if (pos >= 0 && pos < bestPos) { bestPos = pos; best = brand; }
            }
        return best;
    }

    /// <summary>
    /// Alias position: not preceded by a letter or digit. Short all-caps aliases (HP, OKI) must be
    /// written in capitals and not run on into a lower-case letter ("HPLaserJet" yes, "Hpx" no).
    /// </summary>
    private static int FindAlias(string t, string alias)
    {
        bool shortCaps = alias.Length <= 3;
        var cmp = shortCaps ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        for (int i = t.IndexOf(alias, cmp); i >= 0; i = t.IndexOf(alias, i + 1, cmp))
        {
            if (i > 0 && char.IsLetterOrDigit(t[i - 1])) continue;
            int end = i + alias.Length;
            if (shortCaps && end < t.Length && char.IsLower(t[end])) continue;
            return i;
        }
        return -1;
    }

    private static readonly Regex CorpSuffixRx = new(
        @"[\s,]+(Inc\.?|Ltd\.?|Co\.?|Corp\.?|Corporation|Company|Limited|Industries|GmbH|AG|S\.A\.|LLC)\b\.?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// One spelling per maker ("Hewlett-Packard", "HP Inc." → "HP"; "EPSON" → "Epson"). A name that is
    /// no known brand keeps its text without company suffixes; "(Standard printers)" stays as it is.
    /// </summary>
    public static string CanonicalManufacturer(string? raw)
    {
        var t = (raw ?? "").Trim();
        if (t.Length == 0 || t.StartsWith("(", StringComparison.Ordinal)) return t;
        var known = ManufacturerFromText(t);
        if (known.Length == 0) known = ManufacturerFromText(t.ToUpperInvariant() == t ? t : t.ToUpperInvariant());
        if (known.Length > 0) return known;
        string prev;
        do { prev = t; t = CorpSuffixRx.Replace(t, "").Trim().TrimEnd(','); } while (t != prev && t.Length > 0);
        return t.Length > 0 ? t : (raw ?? "").Trim();
    }

    private static readonly Regex NoiseRx = new(
        @"\((Copy|Kopie|Bản sao)\s*\d+\)|\((redirected|Network|Netzwerk)[^)]*\)|\s+on\s+\S+$|\bPCL\s*-?\s*(6|5e?|XL)\b|\bPostScript\b|\bUFR\s*II\s*(LT)?\b|\bXPS\b|\bClass Driver\b|\bseries\b|\bPrinter\b|\bMFP\b\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The model part of a printer name: the brand (and its other spellings) dropped from the front,
    /// copy markers, "series", PDL words and the like removed ("HP LaserJet Pro M404dn PCL 6 (Copy 1)"
    /// with brand HP → "LaserJet Pro M404dn"). "" when nothing but the brand is left.
    /// </summary>
    public static string CleanModel(string? brand, string? name)
    {
        var t = (name ?? "").Replace('_', ' ').Trim();
        if (t.Length == 0) return "";
        t = NoiseRx.Replace(t, " ");
        var b = (brand ?? "").Trim();
        var aliases = Brands.Where(x => string.Equals(x.Brand, b, StringComparison.OrdinalIgnoreCase))
            .SelectMany(x => x.Aliases).Append(b).Where(a => a.Length > 0).OrderByDescending(a => a.Length).ToList();
        bool stripped;
        do
        {
            stripped = false;
            t = t.Trim(' ', '-', ',', ';', ':', '/');
            foreach (var a in aliases)
                if (t.StartsWith(a, StringComparison.OrdinalIgnoreCase)
                    && (t.Length == a.Length || !char.IsLower(t[a.Length]) || a.Length > 3))
                { t = t[a.Length..]; stripped = true; break; }
        } while (stripped);
        t = Regex.Replace(t, @"\s{2,}", " ").Trim(' ', '-', ',', ';', ':', '/');
        return t;
    }

    // ---------------------------------------------------------------------
    // Identity of a found host
    // ---------------------------------------------------------------------

    /// <summary>Everything the scanner read about one host (SNMP, IPP, WSD metadata, mDNS TXT).</summary>
    public sealed class IdentityInput
    {
        public string SysDescr = "", SysObjectId = "", SysName = "";
        public string HrDeviceType = "", HrDeviceDescr = "";
        public string PrtGeneralPrinterName = "", PrtSerial = "";
        public bool HasPrinterMib;
        public string IppMakeModel = "", IppDeviceId = "";
        public string WsdManufacturer = "", WsdModel = "";
        public string MdnsTy = "", MdnsUsbMfg = "", MdnsUsbMdl = "";
        public bool AnnouncedAsPrinter;
    }

    public sealed class Identity
    {
        public string Manufacturer = "";
        public string Model = "";
        public string Serial = "";
        /// <summary>Which answer named the model ("IPP", "SNMP", "WSD", "mDNS"); "" when none did.</summary>
        public string Source = "";
        /// <summary>A source said outright that this is a printer (Printer-MIB, hrDeviceType printer, IPP, WSD/mDNS print announce).</summary>
        public bool PrinterEvidence;
    }

    /// <summary>HOST-RESOURCES-MIB hrDevicePrinter.</summary>
    private const string HrDevicePrinterOid = "1.3.6.1.2.1.25.3.1.5";

    /// <summary>Fields of an IEEE 1284 device id ("MFG:HP;MDL:LaserJet M404;SN:…"), keys upper-cased.</summary>
    public static Dictionary<string, string> Parse1284(string? id)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in (id ?? "").Split(';'))
        {
            int c = part.IndexOf(':');
            if (c <= 0) continue;
            var k = part[..c].Trim().ToUpperInvariant();
            var v = part[(c + 1)..].Trim();
            if (k.Length > 0 && v.Length > 0 && !d.ContainsKey(k)) d[k] = v;
        }
        return d;
    }

    /// <summary>
    /// Manufacturer and model from the best source: IPP make-and-model, the IPP 1284 id, Printer-MIB
    /// name, WSD metadata, mDNS TXT (usb_MFG/usb_MDL, ty), then hrDeviceDescr and sysDescr.
    /// </summary>
    public static Identity DeriveIdentity(IdentityInput i)
    {
        var r = new Identity();
        var id1284 = Parse1284(i.IppDeviceId);
        id1284.TryGetValue("MFG", out var mfg1284); id1284.TryGetValue("MANUFACTURER", out var mfgLong);
        id1284.TryGetValue("MDL", out var mdl1284); id1284.TryGetValue("MODEL", out var mdlLong);
        mfg1284 ??= mfgLong; mdl1284 ??= mdlLong;

        var candidates = new List<(string mfg, string model, string src)>
        {
            ("", i.IppMakeModel, "IPP"),
            (mfg1284 ?? "", mdl1284 ?? "", "IPP"),
            ("", i.PrtGeneralPrinterName, "SNMP"),
            (i.WsdManufacturer, i.WsdModel, "WSD"),
            (i.MdnsUsbMfg, i.MdnsUsbMdl, "mDNS"),
            ("", i.MdnsTy, "mDNS"),
            ("", i.HrDeviceDescr, "SNMP"),
            ("", i.SysDescr, "SNMP"),
        };
        foreach (var (mfg, model, src) in candidates)
        {
            var text = (model ?? "").Trim();
            if (text.Length == 0 && (mfg ?? "").Trim().Length == 0) continue;
            var brand = (mfg ?? "").Trim().Length > 0 ? CanonicalManufacturer(mfg) : ManufacturerFromText(text);
            if (brand.Length == 0) brand = ManufacturerFromText(mfg + " " + text);
            // sysDescr / hrDeviceDescr of a non-printer names no brand: it never counts as a model.
            if ((src == "SNMP" && (text == i.SysDescr || text == i.HrDeviceDescr)) && brand.Length == 0) continue;
            var model2 = CleanModel(brand, FirstLine(text));
            if (r.Manufacturer.Length == 0 && brand.Length > 0) r.Manufacturer = brand;
            if (r.Model.Length == 0 && model2.Length > 0)
            {
                r.Model = model2; r.Source = src;
                if (r.Manufacturer.Length == 0) r.Manufacturer = brand;
            }
            if (r.Manufacturer.Length > 0 && r.Model.Length > 0) break;
        }
        r.Serial = (i.PrtSerial ?? "").Trim();
        if (r.Serial.Length == 0 && id1284.TryGetValue("SN", out var sn)) r.Serial = sn;
        r.PrinterEvidence = i.HasPrinterMib || i.AnnouncedAsPrinter
            || (i.HrDeviceType ?? "").Trim().TrimStart('.') == HrDevicePrinterOid
            || (i.IppMakeModel ?? "").Length > 0 || (i.IppDeviceId ?? "").Length > 0
            || (i.WsdModel ?? "").Length > 0;
        return r;
    }

    private static string FirstLine(string s)
    {
        int n = s.IndexOfAny(new[] { '\r', '\n', ';' });
        return (n >= 0 ? s[..n] : s).Trim();
    }

    /// <summary>
    /// Whether a host with these open ports is reported as a printer: any printer evidence, or port
    /// 9100 (JetDirect is printer-only), or IPP / LPD from a host whose answers name a printer maker.
    /// </summary>
    public static bool IsLikelyPrinter(bool raw9100, bool ipp631, bool lpd515, Identity ident)
    {
        if (!raw9100 && !ipp631 && !lpd515) return false;
        if (ident != null && ident.PrinterEvidence) return true;
        if (raw9100) return true;
        return ident != null && ident.Manufacturer.Length > 0 && Brands.Any(b => b.Brand == ident.Manufacturer);
    }

    // ---------------------------------------------------------------------
    // IPP (RFC 8010/8011): Get-Printer-Attributes
    // ---------------------------------------------------------------------

    /// <summary>mDNS rp= value → IPP path ("ipp/print" → "/ipp/print"); empty → "/ipp/print".</summary>
    public static string NormalizeIppPath(string? rp)
    {
        var p = (rp ?? "").Trim();
        if (p.Length == 0) return "/ipp/print";
        if (p.Any(c => char.IsWhiteSpace(c) || c == '?' || c == '#' || c == '\\')) return "/ipp/print";
        return p.StartsWith("/", StringComparison.Ordinal) ? p : "/" + p;
    }

    /// <summary>HTTP address of a printer's IPP service on port 631.</summary>
    public static string IppUrl(string ip, string? path) => "http://" + ip + ":631" + NormalizeIppPath(path);

    private static readonly string[] IppRequested =
        { "printer-make-and-model", "printer-device-id", "printer-name", "printer-info", "printer-state" };

    public static byte[] BuildIppGetPrinterAttributes(string printerUri, int requestId)
    {
        var b = new List<byte> { 0x01, 0x01, 0x00, 0x0B };               // version 1.1, Get-Printer-Attributes
        b.AddRange(new[] { (byte)(requestId >> 24), (byte)(requestId >> 16), (byte)(requestId >> 8), (byte)requestId });
        b.Add(0x01);                                                      // operation-attributes-tag
        IppAttr(b, 0x47, "attributes-charset", "utf-8");
        IppAttr(b, 0x48, "attributes-natural-language", "en");
        IppAttr(b, 0x45, "printer-uri", printerUri);
        for (int k = 0; k < IppRequested.Length; k++)
            IppAttr(b, 0x44, k == 0 ? "requested-attributes" : "", IppRequested[k]);
        b.Add(0x03);                                                      // end-of-attributes
        return b.ToArray();
    }

    private static void IppAttr(List<byte> b, byte tag, string name, string value)
    {
        var n = Encoding.UTF8.GetBytes(name);
        var v = Encoding.UTF8.GetBytes(value);
        b.Add(tag);
        b.Add((byte)(n.Length >> 8)); b.Add((byte)n.Length); b.AddRange(n);
        b.Add((byte)(v.Length >> 8)); b.Add((byte)v.Length); b.AddRange(v);
    }

    /// <summary>
    /// Status code and attributes (first value of each, as text) of an IPP response; status -1 and no
    /// attributes when the body is not IPP. A cut-off body keeps what was read before the cut.
    /// </summary>
    public static (int, Dictionary<string, string>) ParseIppResponse(byte[]? body)
    {
        var attrs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (body == null || body.Length < 8) return (-1, attrs);
        int status = (body[2] << 8) | body[3];
        int i = 8;
        while (i < body.Length)
        {
            byte tag = body[i++];
            if (tag == 0x03) break;                     // end-of-attributes
            if (tag <= 0x0F) continue;                  // another group delimiter
            if (i + 2 > body.Length) break;
            int nl = (body[i] << 8) | body[i + 1]; i += 2;
            if (i + nl + 2 > body.Length) break;
            string name = Encoding.UTF8.GetString(body, i, nl); i += nl;
            int vl = (body[i] << 8) | body[i + 1]; i += 2;
            if (i + vl > body.Length) break;
            string? val = IppValue(tag, body, i, vl);
            i += vl;
            // An empty name is another value of the previous attribute: the first value is kept.
            if (name.Length > 0 && val != null && !attrs.ContainsKey(name)) attrs[name] = val;
        }
        return (status, attrs);
    }

    private static string? IppValue(byte tag, byte[] b, int i, int len)
    {
        switch (tag)
        {
            case 0x21: case 0x23:                       // integer, enum
                return len == 4 ? ((b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3]).ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
            case 0x22:                                  // boolean
                return len == 1 ? (b[i] != 0 ? "true" : "false") : null;
            case 0x35: case 0x36:                       // text/nameWithLanguage
                if (len < 4) return null;
                int ll = (b[i] << 8) | b[i + 1];
                if (2 + ll + 2 > len) return null;
                int tl = (b[i + 2 + ll] << 8) | b[i + 3 + ll];
                return 4 + ll + tl <= len ? Encoding.UTF8.GetString(b, i + 4 + ll, tl) : null;
            default:
                return tag >= 0x41 && tag <= 0x4F ? Encoding.UTF8.GetString(b, i, len) : null;
        }
    }

    // ---------------------------------------------------------------------
    // mDNS (RFC 6762/6763)
    // ---------------------------------------------------------------------

    /// <summary>A one-question PTR query; <paramref name="unicastResponse"/> sets the QU bit.</summary>
    public static byte[] BuildMdnsQuery(string name, bool unicastResponse)
    {
        var b = new List<byte> { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };  // id 0, flags 0, 1 question
        foreach (var label in name.Trim('.').Split('.'))
        {
            var l = Encoding.UTF8.GetBytes(label);
            if (l.Length == 0 || l.Length > 63) throw new ArgumentException("bad DNS label", nameof(name));
            b.Add((byte)l.Length); b.AddRange(l);
        }
        b.Add(0);
        b.AddRange(new byte[] { 0, 12 });                                // PTR
        b.AddRange(new byte[] { (byte)(unicastResponse ? 0x80 : 0x00), 1 }); // IN (+QU)
        return b.ToArray();
    }

    public sealed class MdnsInfo
    {
        public bool IsResponse;
        public List<string> PtrTargets = new();
        public Dictionary<string, string> Txt = new(StringComparer.OrdinalIgnoreCase);
        public List<string> IPv4 = new();
    }

    /// <summary>PTR targets, TXT keys and A records of an mDNS packet; a malformed packet keeps what was read.</summary>
    public static MdnsInfo ParseMdnsResponse(byte[]? data)
    {
        var r = new MdnsInfo();
        if (data == null || data.Length < 12) return r;
        r.IsResponse = (data[2] & 0x80) != 0;
        int qd = (data[4] << 8) | data[5];
        int rr = ((data[6] << 8) | data[7]) + ((data[8] << 8) | data[9]) + ((data[10] << 8) | data[11]);
        int i = 12;
        try
        {
            for (int q = 0; q < qd; q++) { ReadName(data, ref i); i += 4; }
            for (int k = 0; k < rr && i + 10 <= data.Length; k++)
            {
                ReadName(data, ref i);
                if (i + 10 > data.Length) break;
                int type = (data[i] << 8) | data[i + 1];
                int len = (data[i + 8] << 8) | data[i + 9];
                i += 10;
                if (i + len > data.Length) break;
                int start = i;
                switch (type)
                {
                    case 12:
                        int p = start; var target = ReadName(data, ref p);
                        if (target.Length > 0 && !r.PtrTargets.Contains(target)) r.PtrTargets.Add(target);
                        break;
                    case 16:
                        for (int t = start; t < start + len;)
                        {
                            int sl = data[t++];
                            if (t + sl > start + len) break;
                            var s = Encoding.UTF8.GetString(data, t, sl); t += sl;
                            int eq = s.IndexOf('=');
                            var key = eq >= 0 ? s[..eq] : s;
                            if (key.Length > 0 && !r.Txt.ContainsKey(key)) r.Txt[key] = eq >= 0 ? s[(eq + 1)..] : "";
                        }
                        break;
                    case 1:
                        if (len == 4)
                        {
                            var a = $"{data[start]}.{data[start + 1]}.{data[start + 2]}.{data[start + 3]}";
                            if (!r.IPv4.Contains(a)) r.IPv4.Add(a);
                        }
                        break;
                }
                i = start + len;
            }
        }
        catch (IndexOutOfRangeException) { }
        return r;
    }

    /// <summary>A DNS name with compression pointers; at most 32 jumps so a pointer loop ends.</summary>
    private static string ReadName(byte[] d, ref int i)
    {
        var labels = new List<string>();
        int pos = i; bool jumped = false; int jumps = 0;
        while (true)
        {
            int len = d[pos];
            if (len == 0) { pos++; break; }
            if ((len & 0xC0) == 0xC0)
            {
                int ptr = ((len & 0x3F) << 8) | d[pos + 1];
                if (!jumped) i = pos + 2;
                jumped = true;
                if (++jumps > 32) break;
                pos = ptr;
                continue;
            }
            labels.Add(Encoding.UTF8.GetString(d, pos + 1, len));
            pos += 1 + len;
        }
        if (!jumped) i = pos;
        return string.Join(".", labels);
    }

    /// <summary>The printer's address from an mDNS reply: its first usable A record, else the sender; "" if neither is usable.</summary>
    public static string MdnsPrinterIp(IEnumerable<string>? aRecords, string? from)
    {
        var a = (aRecords ?? Array.Empty<string>()).FirstOrDefault(IsValidIPv4);
        if (a != null) return a;
        return IsValidIPv4(from) ? from!.Trim() : "";
    }

    // ---------------------------------------------------------------------
    // WS-Discovery (UDP 3702) and WS-Transfer Get (device metadata)
    // ---------------------------------------------------------------------

    public sealed class WsdMatch
    {
        public string EndpointAddress = "";
        public string Types = "";
        public List<string> XAddrs = new();
        public bool IsPrinter;
    }

    public static string BuildWsdProbe(string messageId)
        => "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
         + "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\""
         + " xmlns:wsa=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\""
         + " xmlns:wsd=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\""
         + " xmlns:wprt=\"http://schemas.microsoft.com/windows/2006/08/wdp/print\">"
         + "<soap:Header>"
         + "<wsa:To>urn:schemas-xmlsoap-org:ws:2005:04:discovery</wsa:To>"
         + "<wsa:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe</wsa:Action>"
         + "<wsa:MessageID>urn:uuid:" + SecurityElement.Escape(messageId) + "</wsa:MessageID>"
         + "</soap:Header>"
         + "<soap:Body><wsd:Probe><wsd:Types>wprt:PrintDeviceType</wsd:Types></wsd:Probe></soap:Body>"
         + "</soap:Envelope>";

    public static string BuildWsdGetMetadata(string endpointAddress, string messageId)
        => "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
         + "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\""
         + " xmlns:wsa=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\">"
         + "<soap:Header>"
         + "<wsa:To>" + SecurityElement.Escape(endpointAddress) + "</wsa:To>"
         + "<wsa:Action>http://schemas.xmlsoap.org/ws/2004/09/transfer/Get</wsa:Action>"
         + "<wsa:MessageID>urn:uuid:" + SecurityElement.Escape(messageId) + "</wsa:MessageID>"
         + "<wsa:ReplyTo><wsa:Address>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</wsa:Address></wsa:ReplyTo>"
         + "</soap:Header><soap:Body/></soap:Envelope>";

    /// <summary>XML from the network, read with DTDs refused.</summary>
    private static XDocument? LoadXml(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return null;
        try
        {
            using var sr = new System.IO.StringReader(xml);
            using var xr = XmlReader.Create(sr, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            return XDocument.Load(xr);
        }
        catch (XmlException) { return null; }
    }

    private static string Val(XElement parent, string localName)
        => parent.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value.Trim() ?? "";

    public static List<WsdMatch> ParseWsdProbeMatches(string? xml)
    {
        var list = new List<WsdMatch>();
        var doc = LoadXml(xml);
        if (doc == null) return list;
        foreach (var pm in doc.Descendants().Where(e => e.Name.LocalName is "ProbeMatch" or "Hello"))
        {
            var m = new WsdMatch
            {
                EndpointAddress = Val(pm, "Address"),
                Types = Val(pm, "Types"),
                XAddrs = Val(pm, "XAddrs").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToList(),
            };
            m.IsPrinter = m.Types.IndexOf("PrintDeviceType", StringComparison.OrdinalIgnoreCase) >= 0
                       || m.Types.IndexOf("PrinterServiceType", StringComparison.OrdinalIgnoreCase) >= 0;
            list.Add(m);
        }
        return list;
    }

    /// <summary>(Manufacturer, ModelName) from a device's metadata (DPWS ThisModel); "" for what is missing.</summary>
    public static (string, string) ParseWsdMetadata(string? xml)
    {
        var doc = LoadXml(xml);
        if (doc?.Root == null) return ("", "");
        var model = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "ThisModel");
        var scope = model ?? doc.Root;
        return (Val(scope, "Manufacturer"), Val(scope, "ModelName"));
    }

    // ---------------------------------------------------------------------
    // WSD pairing through Windows (PrinterWsdPairing)
    // ---------------------------------------------------------------------

    /// <summary>Protocol id of WSD association endpoints.</summary>
    public const string WsdProtocolId = "{782232aa-a2f9-4993-971b-aedc551346b0}";

    /// <summary>AQS filter for the device watcher: WSD association endpoints only.</summary>
    public static string WsdAepSelector() => "System.Devices.Aep.ProtocolId:=\"" + WsdProtocolId + "\"";

    /// <summary>True when an endpoint's IP list or its device address (an http://ip:port/… XAddr) names <paramref name="ip"/>.</summary>
    public static bool AepMatchesIp(string[]? ips, string? deviceAddress, string ip)
    {
        if (!IsValidIPv4(ip)) return false;
        if (ips != null && ips.Any(x => string.Equals((x ?? "").Trim(), ip, StringComparison.Ordinal))) return true;
        var a = (deviceAddress ?? "").Trim();
        if (a.Length == 0) return false;
        if (Uri.TryCreate(a, UriKind.Absolute, out var u) && string.Equals(u.Host, ip, StringComparison.Ordinal)) return true;
        return string.Equals(a, ip, StringComparison.Ordinal);
    }

    /// <summary>
    /// The Win32 port a WSD device node prints through: "WSD-" + the function's uuid (with its suffix)
    /// taken from the instance id ("…UUID:1a2b…-….0065" → "WSD-1a2b…-….0065"); "" when the id names none.
    /// </summary>
    public static string WsdPortFromInstanceId(string? instanceId)
    {
        var m = Regex.Match(instanceId ?? "", @"UUID:([0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}(\.[0-9A-F]+)?)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return m.Success ? "WSD-" + m.Groups[1].Value.ToLowerInvariant() : "";
    }

    public enum WsdWaitOutcome { Waiting, QueueReady, NoDriver, Timeout }

    /// <summary>
    /// One poll of the wait after pairing: a real queue ends it; a placeholder driver held for the
    /// whole grace time means Windows Update has no driver; past the timeout it gives up.
    /// <paramref name="placeholderFor"/> is -1 while no placeholder is seen.
    /// </summary>
    public static WsdWaitOutcome WsdWaitStep(double elapsedSec, bool hasRealQueue, double placeholderFor,
        double placeholderGraceSec, double timeoutSec)
    {
        if (hasRealQueue) return WsdWaitOutcome.QueueReady;
        if (placeholderFor >= 0 && placeholderFor >= placeholderGraceSec) return WsdWaitOutcome.NoDriver;
        if (elapsedSec >= timeoutSec) return WsdWaitOutcome.Timeout;
        return WsdWaitOutcome.Waiting;
    }

    /// <summary>The stand-in driver Windows gives a WSD printer before (or without) a real one.</summary>
    public static bool IsGenericPlaceholderDriver(string? inf, string? desc)
    {
        var d = (desc ?? "").Trim();
        if (d.IndexOf("Generic printer device", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return d.Length == 0 && (inf ?? "").Trim().Length == 0;
    }

    /// <summary>A queue driver that really prints: named, and not a generic placeholder or Generic / Text Only.</summary>
    public static bool IsAcceptableQueueDriver(string? driver)
    {
        var d = (driver ?? "").Trim();
        return d.Length > 0 && !d.StartsWith("Generic", StringComparison.OrdinalIgnoreCase);
    }

    // ---------------------------------------------------------------------
    // Install plan (PrinterFixService.InstallNetworkPrinterAsync)
    // ---------------------------------------------------------------------

    public sealed class ExistingQueue
    {
        public string Name = "";
        public string PortName = "";
        public string PortHost = "";
        public string DriverName = "";
        public bool IsWsd;
    }

    public enum NetPrinterProtocol { None, Raw, Lpr, Ipp }

    /// <summary>RAW 9100 first, then LPR 515 (both take a Windows driver), then driverless IPP.</summary>
    public static NetPrinterProtocol ChooseProtocol(bool raw9100, bool ipp631, bool lpd515)
        => raw9100 ? NetPrinterProtocol.Raw : lpd515 ? NetPrinterProtocol.Lpr : ipp631 ? NetPrinterProtocol.Ipp : NetPrinterProtocol.None;

    public static string ProtocolLabel(NetPrinterProtocol p) => p switch
    {
        NetPrinterProtocol.Raw => "RAW 9100",
        NetPrinterProtocol.Lpr => "LPR 515",
        NetPrinterProtocol.Ipp => "IPP 631",
        _ => "WSD",
    };

    /// <summary>Standard TCP/IP port name Windows itself uses ("IP_192.168.1.20").</summary>
    public static string TcpPortName(string ip) => "IP_" + (ip ?? "").Trim();

    public enum DriverPlanKind { Installed, WindowsStore, Ipp, VendorNeeded }

    public sealed class DriverPlan
    {
        public DriverPlanKind Kind;
        /// <summary>Installed drivers that fit the model, best first.</summary>
        public List<string> InstalledMatches = new();
        /// <summary>Driver names to try from the Windows driver store (Add-PrinterDriver), in order.</summary>
        public List<string> TryNames = new();
        public string Label = "";
    }

    /// <summary>
    /// Which driver a found printer gets: an installed driver naming its model; else the inbox names
    /// Windows may hold for it ("HP LaserJet M404dn", "… Series", "… PCL 6", "… Class Driver"); with
    /// nothing to try and IPP open, the IPP class driver; else a vendor driver is needed.
    /// </summary>
    public static DriverPlan PlanDriver(string? manufacturer, string? model, bool raw9100, bool ipp631, bool lpd515,
        IEnumerable<string>? installedDrivers)
    {
        var plan = new DriverPlan();
        var brand = CanonicalManufacturer(manufacturer);
        var m = CleanModel(brand, model);
        var nm = PrinterDriverNorm(m);
        if (nm.Length >= 3)
            plan.InstalledMatches = (installedDrivers ?? Array.Empty<string>())
                .Where(d => !string.IsNullOrWhiteSpace(d) && IsAcceptableQueueDriver(d)
                            && PrinterDriverNorm(CleanModel(ManufacturerFromText(d), d)).Contains(nm))
                .OrderBy(d => PrinterDriverNorm(CleanModel(ManufacturerFromText(d), d)).Length)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (plan.InstalledMatches.Count > 0)
        {
            plan.Kind = DriverPlanKind.Installed;
            plan.Label = plan.InstalledMatches[0];
            return plan;
        }
        if ((raw9100 || lpd515) && m.Length > 0)
        {
            var full = brand.Length > 0 ? brand + " " + m : m;
            foreach (var n in new[] { full, full + " Series", full + " PCL 6", full + " PCL6", full + " Class Driver", full + " PS" })
                if (!plan.TryNames.Contains(n, StringComparer.OrdinalIgnoreCase)) plan.TryNames.Add(n);
            if (brand == "HP") plan.TryNames.Add("HP Universal Printing PCL 6");
            plan.Kind = DriverPlanKind.WindowsStore;
            plan.Label = L("thử driver có sẵn trong Windows: ", "try the Windows inbox driver: ") + full;
            return plan;
        }
        if (ipp631)
        {
            plan.Kind = DriverPlanKind.Ipp;
            plan.Label = "Microsoft IPP Class Driver";
            return plan;
        }
        plan.Kind = DriverPlanKind.VendorNeeded;
        plan.Label = L("cần driver của hãng", "vendor driver needed");
        return plan;
    }

    private static string PrinterDriverNorm(string? s) => Regex.Replace((s ?? "").ToUpperInvariant(), "[^A-Z0-9]", "");

    /// <summary>
    /// A queue name for a new network printer: "Brand Model" (or "Printer ip"), made unique against
    /// the existing queue names by adding the IP, then a number.
    /// </summary>
    public static string QueueName(string? brand, string? model, string ip, IEnumerable<string>? existing)
    {
        var b = (brand ?? "").Trim();
        var m = CleanModel(b, model);
        var baseName = (b + " " + m).Trim();
        if (baseName.Length == 0) baseName = L("Máy in ", "Printer ") + ip;
        var taken = new HashSet<string>((existing ?? Array.Empty<string>()).Select(x => (x ?? "").Trim()), StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(baseName)) return baseName;
        var withIp = baseName.Contains(ip) ? baseName : baseName + " (" + ip + ")";
        if (!taken.Contains(withIp)) return withIp;
        for (int n = 2; ; n++)
        {
            var c = withIp + " " + n;
            if (!taken.Contains(c)) return c;
        }
    }

    // ---------------------------------------------------------------------
    // Windows Update driver policy
    // ---------------------------------------------------------------------

    /// <summary>
    /// Why Windows will not fetch printer drivers from Windows Update, from the policy and device
    /// installation settings (each null when the value is absent); "" when nothing blocks it.
    /// </summary>
    public static string WuDriverBlockReason(int? gpExcludeDrivers, int? mdmExcludeDrivers, int? searchOrderConfig,
        int? gpSearchOrderConfig, int? gpDontSearchWindowsUpdate)
    {
        var r = new List<string>();
        if (gpExcludeDrivers == 1)
            r.Add(L("Chính sách nhóm: không nhận driver qua Windows Update (ExcludeWUDriversInQualityUpdate = 1)",
                    "Group Policy: drivers excluded from Windows Update (ExcludeWUDriversInQualityUpdate = 1)"));
        if (mdmExcludeDrivers == 1)
            r.Add(L("Chính sách MDM: không nhận driver qua Windows Update", "MDM policy: drivers excluded from Windows Update"));
        if (gpSearchOrderConfig == 0)
            r.Add(L("Chính sách nhóm: không tìm driver trên Windows Update (SearchOrderConfig = 0)",
                    "Group Policy: no driver search on Windows Update (SearchOrderConfig = 0)"));
        else if (searchOrderConfig == 0)
            r.Add(L("Cài đặt thiết bị: không bao giờ tải driver từ Windows Update (SearchOrderConfig = 0)",
                    "Device installation settings: never download drivers from Windows Update (SearchOrderConfig = 0)"));
        if (gpDontSearchWindowsUpdate == 1)
            r.Add(L("Chính sách nhóm: DontSearchWindowsUpdate = 1", "Group Policy: DontSearchWindowsUpdate = 1"));
        return string.Join("; ", r);
    }
}
