using System.Linq;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Printers;
using Xunit;

namespace SysInfoWpf.Tests;

// Printer page, "Find driver": the printer picked in the network scan joins the detected list
// before the driver plan, so a scan-found printer whose install failed gets its driver.
public class PrinterDriverSourcesTests
{
    [Fact]
    public void FindDriver_ScanPickedNetworkPrinter_ReachesThePlanWithItsIp()
    {
        var cat = new PrinterDriverCatalogData();
        cat.Drivers.Add(new PrinterDriver { Id = "hp-m404", Arch = "x64", Kind = "zip_inf", InfDriverNames = { "HP LaserJet M404 PCL 6" } });
        cat.Models.Add(new PrinterModel { Brand = "HP", Model = "LaserJet M404dn", Drivers = { "hp-m404" } });
        var picked = new PrinterNetScanner.FoundPrinter { Ip = "10.20.30.40", Manufacturer = "HP", Model = "LaserJet M404dn", Raw9100 = true };

        var (plan, noMatch) = PrinterDriverAutoPlan.Decide(new[] { PrinterDriverCatalogService.FromNetwork(picked) }, cat, "win11", "x64");

        var it = Assert.Single(plan);
        Assert.Empty(noMatch);
        Assert.Equal(("hp-m404", DetectedPrinter.Origin.Network, "10.20.30.40", true), (it.D.Id, it.P.Source, it.P.Ip, it.P.Raw9100));
        // The install adds the IP queue (raw 9100 port) onto the driver it installs.
        Assert.True(PrinterDriverAutoPlan.AttachesQueue(it.D, it.P));
    }
}
