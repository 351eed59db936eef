using System;
using System.Linq;
using System.Threading.Tasks;
using SysInfoWpf.Services;
using Xunit;
using static SysInfoWpf.Services.PrinterFixAllPlan;

namespace SysInfoWpf.Tests;

public class PrinterPageJobsTests
{
    [Fact]
    public void FixAll_Plan_NeedsOnlyTheStepsItsFactsCallFor()
    {
        Assert.DoesNotContain(Build(new Facts()), s => s.Needed);

        var plan = Build(new Facts
        {
            SpoolerRunning = false, StuckJobs = 2, UsesSharing = true, GhostPorts = 1,
            RealPrinters = 2, HasDefault = false, IsolationPolicyOff = true, AnyNetworkPrinter = false, DiscoveryServicesDown = 3,
        });
        // Isolation is kept while the Spooler does not crash; discovery matters only with a network printer.
        Assert.Equal(new[] { StepId.SpoolerService, StepId.StuckJobs, StepId.ShareRpc, StepId.GhostPorts, StepId.DefaultPrinter },
            plan.Where(s => s.Needed).Select(s => s.Id));
        Assert.Equal(new[] { StepId.StuckJobs, StepId.ShareRpc, StepId.GhostPorts }, RiskySteps(plan).Select(s => s.Id));
    }

    [Fact]
    public async Task FixAll_Runner_SendsEachStepToTheServiceMemberThatDoesIt()
    {
        // On Linux each member stops at the Windows API it needs; what it reports names the member.
        var run = new PrinterFixService.FixAllRun();
        var paused = new PrinterFixService.PrinterQueueInfo { Name = "P1", IsPaused = true, IsDefault = true };
        paused.Jobs.Add(new PrinterFixService.PrinterJobInfo { Id = 7, StatusFlags = PrinterFixCore.JobError });
        run.Queues.Add(paused);
        run.Queues.Add(new PrinterFixService.PrinterQueueInfo { Name = "Canon LBP2900", DriverName = "Canon LBP2900", PortName = "USB001" });
        var plan = Enum.GetValues<StepId>().Select(id => new Step { Id = id, Needed = true, Title = Title(id) }).ToList();

        var r = (await RunAsync(plan, true, id => PrinterFixService.RunFixAllStepAsync(id, run))).ToDictionary(x => x.Step.Id);
        string D(StepId id) => r[id].Detail;

        Assert.Contains("RpcSs", D(StepId.SpoolerService));
        Assert.Contains("System.Printing", D(StepId.QueueState));   // the print queue it resumes
        Assert.Contains("System.Printing", D(StepId.StuckJobs));    // the job it cancels
        Assert.Contains("mscms.dll", D(StepId.Mscms));
        Assert.Contains("Canon LBP2900", D(StepId.CanonCapt));
        Assert.Contains("UpdatePromptSettings", D(StepId.ShareRpc));
        Assert.Contains("MpsSvc", D(StepId.LanSharing));
        Assert.Contains("upnphost", D(StepId.Discovery));
        Assert.Contains("cache", D(StepId.CsrCache));
        Assert.Contains("driver", D(StepId.DriverIsolation), StringComparison.OrdinalIgnoreCase);
        Assert.Contains(StaleDriverMonths.ToString(), D(StepId.UnusedDrivers));
        Assert.Contains("LegacyDefaultPrinterMode", D(StepId.DefaultPrinter));   // a default exists: stop Windows moving it
        Assert.Contains("Spooler", D(StepId.RestartSpooler));                     // CanonCapt was done
        Assert.Contains("Windows", D(StepId.Troubleshooter));                     // steps failed
        // The spool folder, guest SMB and ghost connections open the registry first, which Linux lacks.
        Assert.All(new[] { StepId.SpoolFolder, StepId.GuestSmb, StepId.GhostShares }, id => Assert.Equal(Outcome.Failed, r[id].Outcome));
        Assert.Equal(Outcome.Done, r[StepId.GhostPorts].Outcome);
    }
}
