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
        var ids = new[] { StepId.CsrCache, StepId.DriverIsolation, StepId.GhostPorts, StepId.UnusedDrivers };
        var plan = ids.Select(id => new Step { Id = id, Needed = true, Title = Title(id) }).ToList();

        var r = (await RunAsync(plan, true, id => PrinterFixService.RunFixAllStepAsync(id, run))).ToDictionary(x => x.Step.Id);

        Assert.Equal((await PrinterFixService.ClearCsrCacheAsync()).Item2, r[StepId.CsrCache].Detail);
        Assert.Equal(PrinterFixService.ClearDriverIsolationPolicy().Item2, r[StepId.DriverIsolation].Detail);
        Assert.Equal((await PrinterFixService.RemoveGhostTcpPortsAsync()).Item2, r[StepId.GhostPorts].Detail);
        // No driver was ticked for removal: the step removes none and says so.
        Assert.Equal(Outcome.Done, r[StepId.UnusedDrivers].Outcome);
        Assert.Contains(StaleDriverMonths.ToString(), r[StepId.UnusedDrivers].Detail);
    }

    [Fact]
    public void FixAll_CaptUndo_NamesTheQueuesOldPortAndDriver()
    {
        var capt = new PrinterFixService.CaptFixResult();
        capt.PortChanges.Add(("Canon LBP2900", "Canon LBP2900 CAPT", "USB001"));
        var run = new PrinterFixService.FixAllRun();
        PrinterFixService.AddCaptUndo(run, capt);
        var e = Assert.Single(run.Undo);
        Assert.Equal((UndoCaptQueue, "Canon LBP2900", "Canon LBP2900 CAPT|USB001"), (e.Kind, e.Target, e.Old));
    }

    [Fact]
    public async Task LanShareFix_AsksWithTheSharingStepsRisk_ThenRestartsTheSpooler()
    {
        var plan = PrinterFixService.ShareRpcPlan(false);
        Assert.Equal(new[] { StepId.ShareRpc, StepId.RestartSpooler }, plan.Select(s => s.Id));
        Assert.Contains(plan[0].Risk, ConsentText(plan));
        Assert.False(PrinterFixService.ShareRpcPlan(true)[0].Needed);

        var ran = new System.Collections.Generic.List<StepId>();
        await RunAsync(plan, true, id => { ran.Add(id); return Task.FromResult(Tuple.Create(true, "")); });
        Assert.Equal(new[] { StepId.ShareRpc, StepId.RestartSpooler }, ran);
    }

    [Fact]
    public void TcpPortSwitch_CreatesOrReusesTheIpPortAndMovesTheQueueOntoIt()
    {
        var script = PrinterFixService.TcpPortScript("Office", " 192.168.7.9 ");
        Assert.Contains("$p = 'IP_192.168.7.9'", script);
        Assert.Contains("if (-not (Get-PrinterPort -Name $p", script);
        Assert.Contains("-PrinterHostAddress '192.168.7.9'", script);
        Assert.Contains("Set-Printer -Name 'Office' -PortName $p", script);
    }
}
