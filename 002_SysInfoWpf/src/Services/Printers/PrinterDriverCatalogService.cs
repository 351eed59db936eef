using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Management;
using SysInfoWpf.Services.Licensing;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Trust;

namespace SysInfoWpf.Services.Printers;

/// <summary>
/// The I/O half: the signed catalog off the API server (online first, the
/// verified cache as fallback) and what is plugged in (Win32_PnPEntity and
/// Win32_Printer).
/// </summary>
public static class PrinterDriverCatalogService
{
    public const string CatalogUrl = "https://printers-api.example/evvovo/api/v1/printers/catalog.php";

    /// <summary>
    /// A request past 8 seconds surfaces as TaskCanceledException. That is caught in LoadAsync, so
    /// startup falls back to the cache.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>The deterministic fix rules, for driver-conflict diagnosis.</summary>
    public static IReadOnlyList<PrinterFixRule> Fixes { get; private set; } = [];

    private static string StorePath
        => Path.Combine(AppPaths.Local, "printers", "catalog.envelope");

    /// <summary>
    /// Matched as case-insensitive prefixes: "Foxit PDF Printer" or "Fax - Office" are skipped as
    /// well.
    /// </summary>
    private static readonly string[] VirtualQueues =
    [
        "Microsoft Print to PDF", "Microsoft XPS Document Writer", "OneNote",
        "Fax", "Send To OneNote", "Snagit", "Foxit", "Adobe PDF", "PDF24"
    ];

    // ── catalog ──────────────────────────────────────────────────────────

    public static async Task<PrinterDriverCatalogStore.Result> LoadAsync()
    {
        // Stays null on any failure, which the store reads as a failed fetch, with err as the
        // reason.
        string? fetched = null;
        var err = "";
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, CatalogUrl);
            req.Headers.UserAgent.ParseAdd("EVVOVO-Printers/1");
            using var resp = await Http.SendAsync(req).ConfigureAwait(false);
            // A non-success status leaves fetched null and sets err, e.g. "HTTP 503".
            if (resp.IsSuccessStatusCode) fetched = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            else err = "HTTP " + (int)resp.StatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // Only these exception types are absorbed. Anything else propagates to the caller.
            err = ex.Message;
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Disk reads and verification belong off the caller: the UI thread
        // must never wait on IO.
        var r = await Task.Run(() => new PrinterDriverCatalogStore(StorePath) { Durable = CatalogFloorStores.ForPrinters(), MinIssuedAt = BuildStamp.FloorUnix }
            .Load(fetched, err, SoftwareCatalogKeys.Ring(), now)).ConfigureAwait(false);
        if (r.OnlineError.Length > 0) Diag.Log("PrinterDriver", "Warn", "catalog online: " + r.OnlineError);
        // When nothing loaded, Fixes keeps whatever list it held before.
        if (r.Catalog is not null) Fixes = r.Catalog.Fixes;
        return r;
    }

    // ── what this machine is ───────────────────────────────────────────

    public static string MachineOs => PrinterDriverCatalog.OsKey(Environment.OSVersion.Version.Build);
    public static string MachineArch => PrinterDriverCatalog.ArchKey(RuntimeInformation.OSArchitecture);

    // ── detection (Win32_PnPEntity) ────────────────────────────────────

    /// <summary>Every printer Windows can see: installed queues plus PnP
    /// devices whose driver is missing.</summary>
    public static Task<List<DetectedPrinter>> DetectAsync()
    {
        // The whole WMI walk runs on a pool thread, so the caller never blocks on WMI queries.
        return Task.Run(() =>
        {
        var list = new List<DetectedPrinter>();

        // 1. PnP entities that genuinely ARE printers. A print-server queue
        //    also appears in Win32_PnPEntity but is not a device a driver
        //    installs onto. A device is a printer when its hardware IDs say
        //    USBPRINT or WSDPRINT.
        const string q = "SELECT Name, Manufacturer, PNPClass, ConfigManagerErrorCode, HardwareID, CompatibleID " +
                         "FROM Win32_PnPEntity WHERE PNPClass = 'Printer' OR ConfigManagerErrorCode = 28";
        try
        {
            using var s = Wmi.Searcher(q);      // 30 s ceiling, W106
            using var res = s.Get();
            foreach (ManagementObject o in res)
            {
                // Each ManagementObject is disposed at the end of its own iteration, not when the
                // collection goes.
                using var _ = o;
                // A missing HardwareID array counts as empty. Such a row fails the printer test,
                // even when it has error code 28.
                var ids = (o["HardwareID"] as string[] ?? []).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                var isPrinter = ids.Any(x => x.StartsWith(@"USBPRINT\", StringComparison.OrdinalIgnoreCase))
                             || ids.Any(x => x.StartsWith(@"WSDPRINT\", StringComparison.OrdinalIgnoreCase));
                if (!isPrinter) continue;           // queues / faxes / phantoms

                // ids is non-empty here because isPrinter needed a match, so the ids[0] fallback
                // below always exists.
                var name  = o["Name"] as string ?? "";
                var rawManufacturer = o["Manufacturer"] as string ?? "";
                // Manufacturer from the device name first, Windows' metadata
                // line only when the name carries none.
                var brand = PrinterNetScanLogic.CanonicalManufacturer(PrinterNetScanLogic.ManufacturerFromText(name).Length > 0
                    ? PrinterNetScanLogic.ManufacturerFromText(name)
                    : rawManufacturer);
                // Microsoft's own fallback ids are not a brand; the hardware
                // id may still carry one.
                if (brand.StartsWith("(", StringComparison.Ordinal)
                    || brand.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase))
                    brand = PrinterNetScanLogic.ManufacturerFromText(ids[0]);
                var model = PrinterNetScanLogic.CleanModel(brand, name);

                // Code 28 = driver not installed. Other error codes (device
                // disabled, resource conflict) are not a driver job.
                var code = Convert.ToInt32(o["ConfigManagerErrorCode"] ?? 0);
                // A row that passed only on WSDPRINT has no USBPRINT id, so it is recorded as a
                // network printer.
                list.Add(new DetectedPrinter
                {
                    Source     = ids.Any(x => x.StartsWith(@"USBPRINT\", StringComparison.OrdinalIgnoreCase))
                        ? DetectedPrinter.Origin.Usb : DetectedPrinter.Origin.Network,
                    Brand      = brand,
                    Model      = model.Length > 0 ? model : name,
                    Name       = name,
                    HardwareIds= ids,
                    NeedsDriver = code == 28,
                });
            }
        }
        catch (Exception ex) { Diag.Log("PrinterDriver", "Warn", "PnP read failed: " + Diag.Reason(ex)); }

        // 2. Installed queues: the queue merges INTO the PnP device when one
        //    exists. Join on normalized model — a model from the queue name
        //    beats one from the driver name.
        try
        {
            using var s = Wmi.Searcher("SELECT Name, DriverName, PortName FROM Win32_Printer");  // 30 s ceiling, W106
            using var res = s.Get();
            foreach (ManagementObject o in res)
            {
                using var _ = o;
                var name   = o["Name"] as string ?? "";
                var driver = o["DriverName"] as string ?? "";
                var port   = o["PortName"] as string ?? "";
                // Names starting with two backslashes are connections to a shared queue, not a
                // local device.
                if (name.Length == 0 || name.StartsWith(@"\\", StringComparison.Ordinal)
                    || VirtualQueues.Any(v => name.StartsWith(v, StringComparison.OrdinalIgnoreCase)))
                    continue;
                var brand = PrinterNetScanLogic.ManufacturerFromText(name + " " + driver);
                var model = PrinterNetScanLogic.CleanModel(brand, name);
                // When the queue name yields no model, the driver name is tried.
                if (model.Length == 0) model = PrinterNetScanLogic.CleanModel(brand, driver);

                // Match only a PnP row not yet joined to a queue; model
                // equality is the join.
                var match = list.FirstOrDefault(p => p.QueueName.Length == 0
                    && model.Length > 0
                    && PrinterDriverCatalog.NormName(p.Model) == PrinterDriverCatalog.NormName(model));

                // This only sets NeedsDriver on a queue-only row. A joined PnP row keeps its
                // code-28 verdict.
                var generic = driver.Length == 0
                              || driver.StartsWith("Generic", StringComparison.OrdinalIgnoreCase)
                              || driver == "Microsoft IPP Class Driver"
                              || driver.StartsWith("Microsoft IPP", StringComparison.OrdinalIgnoreCase);

                // The first unjoined PnP row with an equal normalized model wins. An empty model
                // never joins, and a second queue for the same model becomes its own Queue row.
                if (match != null)
                {
                    match.QueueName     = name;
                    match.PortName      = port;
                    match.CurrentDriver = driver;
                    continue;
                }
                list.Add(new DetectedPrinter
                {
                    Source        = DetectedPrinter.Origin.Queue,
                    Brand         = brand,
                    Model         = model.Length > 0 ? model : name,
                    Name          = name,
                    QueueName     = name,
                    PortName      = port,
                    CurrentDriver = driver,
                    NeedsDriver   = generic,
                });
            }
        }
        catch (Exception ex) { Diag.Log("PrinterDriver", "Warn", "Win32_Printer read failed: " + Diag.Reason(ex)); }

            return list;
        });
    }

    /// <summary>Scanners from the same PnP walk — Windows exposes no scanner
    /// queue, so PnP is the only place one is seen.</summary>
    public static Task<List<DetectedPrinter>> DetectScannersAsync()
    {
        // HardwareID and CompatibleID are arrays.
        return Task.Run(() =>
        {
            var list = new List<DetectedPrinter>();
            try
            {
                // Any nonzero error code is read as well; IsScannerDevice decides which rows are
                // scanners.
                const string q = "SELECT DeviceID, Name, Manufacturer, PNPClass, Service, ConfigManagerErrorCode, " +
                                 "HardwareID, CompatibleID FROM Win32_PnPEntity " +
                                 "WHERE PNPClass = 'Image' OR ConfigManagerErrorCode <> 0";
                using var s = Wmi.Searcher(q);  // 30 s ceiling, W106
                using var res = s.Get();
                foreach (ManagementObject o in res)
                {
                    using var _ = o;
                    var ids = (o["HardwareID"] as string[] ?? [])
                        .Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                    var name = o["Name"] as string ?? "";
                    var raw  = o["Manufacturer"] as string ?? "";
                    var code = Convert.ToInt32(o["ConfigManagerErrorCode"] ?? 0);
                    // The auto plan decides from class, service and ids
                    // whether the device is a scanner.
                    if (!PrinterDriverAutoPlan.IsScannerDevice(
                        o["PNPClass"] as string, name, o["Service"] as string, ids,
                        o["CompatibleID"] as string[], code)) continue;

                    var brand = PrinterNetScanLogic.ManufacturerFromText(name);
                    // The raw manufacturer is used only when the name carries none and it is not a
                    // parenthesised or Microsoft fallback.
                    if (brand.Length == 0 && !raw.StartsWith("(", StringComparison.Ordinal)
                        && !raw.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase))
                        brand = PrinterNetScanLogic.CanonicalManufacturer(raw);
                    var model = PrinterNetScanLogic.CleanModel(brand, name);

                    // Every scanner row is recorded with Origin.Usb, whatever bus it sits on.
                    list.Add(new DetectedPrinter
                    {
                        Source       = DetectedPrinter.Origin.Usb,
                        Scanner      = true,
                        Brand        = brand,
                        Model        = model.Length > 0 ? model : name,
                        Name         = name,
                        HardwareIds  = ids,
                        NeedsDriver  = code == 28,
                        ErrorCode    = code,
                        PnpId        = o["DeviceID"] as string ?? "",
                    });
                }
            }
            catch (Exception ex) { Diag.Log("PrinterDriver", "Warn", "scanner PnP read failed: " + Diag.Reason(ex)); }
            return list;
        });
    }

    /// <summary>A printer found by the network probe, lifted to the same row
    /// shape so one Click To Fix button serves all three sources.</summary>
    public static DetectedPrinter FromNetwork(PrinterNetScanner.FoundPrinter f) => new()
    {
        Source = DetectedPrinter.Origin.Network,
        Brand  = f.Manufacturer,
        Model  = f.Model,
        Name   = (f.Manufacturer + " " + f.Model).Trim(),
        Ip     = f.Ip,
        Raw9100 = f.Raw9100, Ipp631 = f.Ipp631, Lpd515 = f.Lpd515, Wsd = f.Wsd,
        IppPath = f.IppPath,
        NeedsDriver = true,
    };
}
