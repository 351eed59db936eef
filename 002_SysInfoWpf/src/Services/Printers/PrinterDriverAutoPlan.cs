/*
 * Turns detected devices into an install plan against a verified catalogue. Decide keeps only
 * devices for which NeedsInstall is true. It matches each through Match, which runs the catalogue
 * model match and driver pick for the current OS and architecture. Each device then goes to the
 * plan list or to the no-match list. The other helpers decide what happens after an attempt:
 * whether to fall back to Windows Update, which fixes suit a broken scanner, and whether a driver
 * attaches a print queue. IsScannerDevice classifies a PnP device as a scanner.
 */
namespace SysInfoWpf.Services.Printers;

public static class PrinterDriverAutoPlan
{
    /// <summary>
    /// The first pass uses hardware ids, MDL, brand and Model, or Name when Model is empty. If that
    /// finds nothing, a second pass tries Name alone without ids or MDL, which helps when Model was
    /// set but matched nothing.
    /// </summary>
    static (PrinterModel, PrinterMatchKind) MatchModel(PrinterDriverCatalogData cat, DetectedPrinter p, bool scanner)
    {
        var (m, kind) = PrinterDriverCatalog.MatchModel(cat, p.HardwareIds, p.Mdl, p.Brand,
            p.Model.Length > 0 ? p.Model : p.Name, scanner);
        if (m == null && p.Name.Length > 0)
            (m, kind) = PrinterDriverCatalog.MatchModel(cat, null, "", p.Brand, p.Name, scanner);
        return (m, kind);
    }

    /// <summary>
    /// A printer gets a printer driver in D and, from the same model, a scanner driver in Scan, so
    /// an all-in-one can get both. A scanner device is matched only against scanner models, and any
    /// driver of that model may be picked.
    /// </summary>
    public static Item Match(PrinterDriverCatalogData cat, DetectedPrinter p, string os, string arch)
    {
        var (m, kind) = MatchModel(cat, p, p.Scanner);
        if (!p.Scanner)
            return new Item { P = p, M = m, Kind = kind,
                D = PrinterDriverCatalog.PickDriver(cat, m, os, arch, false),
                Scan = PrinterDriverCatalog.PickDriver(cat, m, os, arch, true) };
        var d = PrinterDriverCatalog.PickDriver(cat, m, os, arch, null);
        // The fallback runs only when no scanner model matched. A matched scanner model with no
        // suitable driver keeps d null.
        if (m == null && cat != null)
        {   // catalog không có scan-* riêng cho hãng → thử bộ aio
            var (m2, k2) = MatchModel(cat, p, false);
            var d2 = PrinterDriverCatalog.PickDriver(cat, m2, os, arch, true);
            if (d2 != null) { m = m2; kind = k2; d = d2; }
        }
        return new Item { P = p, M = m, Kind = kind, D = d };
    }

    /// <summary>
    /// The error codes that ShouldTryWu counts as a failed catalogue package. InstallFailed is not
    /// one of them.
    /// </summary>
    public static bool IsPackageFailure(PrinterDriverError e)
    {
        return e is PrinterDriverError.Download or PrinterDriverError.Policy or PrinterDriverError.Sha or
            PrinterDriverError.Catalog or PrinterDriverError.Protocol or PrinterDriverError.Revision or
            PrinterDriverError.Verify or PrinterDriverError.Voided or PrinterDriverError.Install or
            PrinterDriverError.InfBlocked or PrinterDriverError.GatewayPolicy or PrinterDriverError.Unsupported;
    }

    /// <summary>
    /// The checks run in order. A device with no hardware ids never qualifies. A device with no
    /// catalogue driver always qualifies. Success, Cancelled and NotElevated stop the fallback. For
    /// example, a printer whose install ended InstallFailed without a verify failure gets false,
    /// while a scanner with the same result gets true.
    /// </summary>
    public static bool ShouldTryWu(DetectedPrinter p, bool hadCatalogDriver, PrinterDriverError e, bool verifyFailed)
    {
        if (!CanTryWu(p)) return false;
        if (!hadCatalogDriver) return true;
        if (e is PrinterDriverError.None or PrinterDriverError.Cancelled or PrinterDriverError.NotElevated)
            return false;
        return verifyFailed || IsPackageFailure(e) || (p.Scanner && e == PrinterDriverError.InstallFailed);
    }

    /// <summary>
    /// Both sides are normalised and must be equal, not prefixes. A Windows Update id shorter than
    /// 6 characters never matches, and null printer ids count as empty.
    /// </summary>
    public static bool WuHwidMatches(IEnumerable<string> printerIds, string wuHwid)
    {
        var w = PrinterDriverCatalog.NormHwid(wuHwid);
        return w.Length >= 6 && (printerIds ?? Array.Empty<string>()).Any(x => PrinterDriverCatalog.NormHwid(x) == w);
    }

    public static bool CanTryWu(DetectedPrinter p)
    {
        return p != null && p.HardwareIds.Count > 0;
    }

    public static bool ForScanner(PrinterDriver d, DetectedPrinter p)
    {
        return (d != null && d.Scanner) || (p != null && p.Scanner);
    }

    public static bool AttachesQueue(PrinterDriver d, DetectedPrinter p)
    {
        return d != null && !ForScanner(d, p) && d.InfDriverNames.Count > 0;
    }

    /// <summary>
    /// Compatible-id prefixes that rule a device out in the error-28 branch of IsScannerDevice.
    /// </summary>
    static readonly string[] NonScannerUsbClasses = new[]
    {
        @"USB\CLASS_01", @"USB\CLASS_03", @"USB\CLASS_07", @"USB\CLASS_08", @"USB\CLASS_09",
        @"USB\CLASS_0E", @"USB\CLASS_E0",
    };

    /// <summary>
    /// M is null when no model matched. Scan is set only for a printer whose model also offers a
    /// scanner driver.
    /// </summary>
    public sealed class Item
    {
        public DetectedPrinter P;
        public PrinterModel M;
        public PrinterMatchKind Kind;
        public PrinterDriver D;
        public PrinterDriver Scan;
    }

    /// <summary>
    /// Camera signs win first, so an "HD Webcam" in the Image class gives false. A USBPRINT or
    /// WSDPRINT id then rules the device out. The Image class needs at least one non-blank id.
    /// Otherwise the device needs error code 28 plus a USB\VID_ id, with no excluded compatible
    /// class.
    /// </summary>
    public static bool IsScannerDevice(string pnpClass, string name, string service,
        IEnumerable<string> hardwareIds, IEnumerable<string> compatibleIds, int errorCode)
    {
        var ids = (hardwareIds ?? Array.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        var n = name ?? "";
        if (string.Equals(pnpClass, "Camera", StringComparison.OrdinalIgnoreCase)
            || string.Equals(service, "usbvideo", StringComparison.OrdinalIgnoreCase)
            || n.IndexOf("camera", StringComparison.OrdinalIgnoreCase) >= 0
            || n.IndexOf("webcam", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        if (ids.Any(x => x.StartsWith(@"USBPRINT\", StringComparison.OrdinalIgnoreCase)
                         || x.StartsWith(@"WSDPRINT\", StringComparison.OrdinalIgnoreCase))) return false;
        if (string.Equals(pnpClass, "Image", StringComparison.OrdinalIgnoreCase))
            return ids.Count > 0;
        return errorCode == 28
            && ids.Any(x => x.StartsWith(@"USB\VID_", StringComparison.OrdinalIgnoreCase))
            && !(compatibleIds ?? Array.Empty<string>()).Any(c => NonScannerUsbClasses.Any(k =>
                (c ?? "").StartsWith(k, StringComparison.OrdinalIgnoreCase)));
    }

    public enum ScannerFix
    {
        ResetDevice,
        InstallCatalog,
        WindowsUpdate,
        Manual,
    }

    /// <summary>
    /// The list is empty for a non-scanner or a device without an error. Error 28 yields exactly
    /// one fix. Any other error yields Manual when PnpId is missing, otherwise ResetDevice and then
    /// InstallCatalog when a driver exists.
    /// </summary>
    public static List<ScannerFix> ScannerDeviceFixes(DetectedPrinter p, PrinterDriver catalogDriver)
    {
        var list = new List<ScannerFix>();
        if (p == null || !p.Scanner || p.ErrorCode == 0) return list;
        if (p.ErrorCode == 28)
        {
            list.Add(catalogDriver != null ? ScannerFix.InstallCatalog
                : CanTryWu(p) ? ScannerFix.WindowsUpdate : ScannerFix.Manual);
            return list;
        }
        if (string.IsNullOrEmpty(p.PnpId)) { list.Add(ScannerFix.Manual); return list; }
        list.Add(ScannerFix.ResetDevice);
        if (catalogDriver != null) list.Add(ScannerFix.InstallCatalog);
        return list;
    }

    /// <summary>
    /// USB, WSD and Network sources qualify once NeedsDriver is set. A Queue source qualifies only
    /// when its current driver is empty or starts with "Generic". Any other source never qualifies.
    /// </summary>
    public static bool NeedsInstall(DetectedPrinter p)
    {
        if (p == null || !p.NeedsDriver) return false;
        if (p.Source == DetectedPrinter.Origin.Usb || p.Source == DetectedPrinter.Origin.Wsd || p.Source == DetectedPrinter.Origin.Network) return true;
        if (p.Source != DetectedPrinter.Origin.Queue) return false;
        var cur = p.CurrentDriver ?? "";
        return cur.Length == 0 || cur.StartsWith("Generic", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With a null catalogue, every device lands in noMatch with only P set.
    /// </summary>
    public static (List<Item> plan, List<Item> noMatch) Decide(IEnumerable<DetectedPrinter> found,
        PrinterDriverCatalogData cat, string os, string arch)
    {
        var plan = new List<Item>();
        var noMatch = new List<Item>();
        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        foreach (var p in (found ?? Array.Empty<DetectedPrinter>()).Where(NeedsInstall))
        {
            var it = cat != null ? Match(cat, p, os, arch) : new Item { P = p };
            if (it.D == null) { noMatch.Add(it); continue; }
            // A device with neither a queue name nor an IP is deduplicated by driver id, so two
            // such devices wanting the same driver give one plan item. Devices with a queue or IP
            // are always added. The scanner companion is deduplicated across all devices through
            // the same set.
            var key = p.QueueName.Length == 0 && p.Ip.Length == 0;
            if (!key || seen.Add(it.D.Id))
            {
                plan.Add(it);
                if (it.Scan != null && seen.Add(it.Scan.Id))
                    plan.Add(new Item { P = p, M = it.M, Kind = it.Kind, D = it.Scan });
            }
        }
        return (plan, noMatch);
    }
}
