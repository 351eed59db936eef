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
        // Joined as the page joins it. Only steps whose member, on a machine with nothing of its
        // kind to fix, answers "nothing to do" without changing anything are run; each must give
        // that member's own answer. The other members go straight to WMI, the registry or a
        // process and offer no seam, so they are not run here.
        var run = new PrinterFixService.FixAllRun();
        run.Queues.Add(new PrinterFixService.PrinterQueueInfo { Name = "Microsoft Print to PDF", IsVirtual = true });
        var ids = new[] { StepId.CsrCache, StepId.DriverIsolation, StepId.GhostPorts, StepId.UnusedDrivers, StepId.DefaultPrinter };
        var plan = ids.Select(id => new Step { Id = id, Needed = true, Title = Title(id) }).ToList();

        var r = (await RunAsync(plan, true, id => PrinterFixService.RunFixAllStepAsync(id, run))).ToDictionary(x => x.Step.Id);

        Assert.Equal((await PrinterFixService.ClearCsrCacheAsync()).Item2, r[StepId.CsrCache].Detail);
        Assert.Equal(PrinterFixService.ClearDriverIsolationPolicy().Item2, r[StepId.DriverIsolation].Detail);
        Assert.Equal((await PrinterFixService.RemoveGhostTcpPortsAsync()).Item2, r[StepId.GhostPorts].Detail);
        Assert.Contains(StaleDriverMonths.ToString(), r[StepId.UnusedDrivers].Detail);
        // Only a virtual queue: no real printer to make the default.
        Assert.Equal(Outcome.Failed, r[StepId.DefaultPrinter].Outcome);
    }
}
