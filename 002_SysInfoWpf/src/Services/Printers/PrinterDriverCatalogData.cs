/*
 * Holds one verified catalogue: its revision, validity window, drivers, models, fix rules and
 * parse warnings. Driver finds an entry by exact, case-sensitive id and returns null when none
 * matches.
 */
namespace SysInfoWpf.Services.Printers;

public sealed class PrinterFixRule
{
    public int Code;
    public PrinterDriverCatalog.RetryKind Action;
    public string Vi = "", En = "", HintVi = "", HintEn = "";
}

public sealed class PrinterDriverCatalogData
{
    public long Revision;
    public long IssuedAt;
    public long ExpiresAt;
    public List<PrinterDriver> Drivers = new List<PrinterDriver>();
    public List<PrinterModel> Models = new List<PrinterModel>();
    public List<PrinterFixRule> Fixes = new List<PrinterFixRule>();
    public List<string> Warnings = new List<string>();
    public PrinterDriver Driver(string id) { return Drivers.FirstOrDefault(d => d.Id == id); }
}
