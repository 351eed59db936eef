using System.Xml.Linq;
using SysInfoWpf.Services.Office;
using Xunit;

namespace SysInfoWpf.Tests;

public class OfficeTests
{
    // ---- jobs ---------------------------------------------------------------------------

    [Fact]
    public void Deploy_WizardChoicesBecomeConfigurationXml()
    {
        var p = OfficeCatalog.Find("m365-apps-enterprise");
        var req = OfficeWizardLogic.BuildRequest(p, new[] { OfficeApp.Word, OfficeApp.Excel }, "vi-vn", OfficeArch.Auto,
            "/tmp/odt", false, false, "MonthlyEnterprise", null, false);
        // Auto follows the 32-bit Click-to-Run already installed.
        var arch = OfficeConfigXml.ResolveArch(req.Arch, true, new InstalledOffice { Kind = OfficeInstallKind.ClickToRun, Platform = "x86" });
        var add = XElement.Parse(OfficeConfigXml.Build(req, arch, "/tmp/odt/OfficeCache")).Element("Add")!;
        Assert.Equal("32", (string?)add.Attribute("OfficeClientEdition"));
        Assert.Equal("MonthlyEnterprise", (string?)add.Attribute("Channel"));
        var prod = add.Element("Product")!;
        Assert.Equal(p.ProductId, (string?)prod.Attribute("ID"));
        Assert.Equal("vi-vn", (string?)prod.Element("Language")!.Attribute("ID"));
        var excluded = prod.Elements("ExcludeApp").Select(e => (string?)e.Attribute("ID")).ToList();
        Assert.Contains("PowerPoint", excluded);
        // Chosen apps are kept; unchosen ones become ExcludeApp entries.
        Assert.DoesNotContain("Word", excluded);
    }

    [Fact]
    public void Detect_InstalledOfficeFromRegistryValues()
    {
        // Entries are trimmed and empty entries dropped. Case-insensitive duplicates are dropped,
        // keeping the first spelling.
        Assert.Equal(new[] { "O365ProPlusRetail", "VisioProRetail" }, OfficeDetectLogic.SplitReleaseIds("O365ProPlusRetail, VisioProRetail,,o365proplusretail"));
        Assert.Equal("MonthlyEnterprise", OfficeDetectLogic.ChannelName(null, "http://officecdn.microsoft.com/pr/55336b82-a18d-4dd6-b5f6-9e5095c314a6"));
        // The ".16" suffix and "x-none" are dropped and cases merge. The fallback culture is not
        // used when the list yields any.
        Assert.Equal(new[] { "en-us", "vi-vn" }, OfficeDetectLogic.ParseCultures(new[] { "en-us.16", "x-none.16", "vi-vn.16", "EN-US.16" }, "fr-fr"));
        Assert.Equal(OfficeInstallKind.Both, OfficeDetectLogic.KindOf(true, true));
        const string msi = "{90160000-0011-0000-1000-0000000FF1CE}";
        Assert.Equal(2016, OfficeDetectLogic.MsiOfficeYear(msi));
        Assert.Equal("x64", OfficeDetectLogic.MsiPlatform(msi));
        Assert.True(OfficeDetectLogic.IsMsiOfficeProduct(msi, "Microsoft Office Professional Plus 2016", 0));
        Assert.Equal(("O365ProPlusRetail", "en-us"), OfficeDetectLogic.ParseC2RArpKeyName("O365ProPlusRetail - en-us"));
    }

    [Fact]
    public void License_StateIsReadFromMicrosoftToolsOnly()
    {
        var vnext = OfficeDetectLogic.ParseVNextDiag("Name : Office\nLicenseState : Licensed\n\n");
        Assert.Equal(OfficeLicenseState.ActivatedPerMicrosoft, OfficeDetectLogic.StateFromVNext(vnext));
        Assert.Equal(OfficeLicenseState.NeedsActivation, OfficeDetectLogic.StateFromOspp("LICENSE STATUS:  ---OOB_GRACE---"));
        // Unrecognised output gives null rather than a guessed state.
        Assert.Null(OfficeDetectLogic.StateFromOspp("nothing recognisable"));
        // No tool output means unknown, never activated; nothing installed wins over any tool.
        Assert.Equal(OfficeLicenseState.Unknown, OfficeDetectLogic.Combine(OfficeInstallKind.ClickToRun, null, null));
        Assert.Equal(OfficeLicenseState.NotInstalled, OfficeDetectLogic.Combine(OfficeInstallKind.NotInstalled, OfficeLicenseState.ActivatedPerMicrosoft, null));
    }

    [Fact]
    public void Convert_PlansTargetFormatAndFreeOutputName()
    {
        var plan = OfficeConvertLogic.Plan("/d/report.doc", toPdf: false)!;
        Assert.Equal((OfficeConvApp.Word, ".docx", false), (plan.App, plan.OutExt, plan.Pdf));
        // A file already in the target format has no plan.
        Assert.Null(OfficeConvertLogic.Plan("/d/report.docx", toPdf: false));
        Assert.Equal(".pdf", OfficeConvertLogic.Plan("/d/sheet.xlsx", toPdf: true)!.OutExt);
        // The " (1)" suffix is added because the plain target name already exists.
        Assert.Equal("/d/report (1).docx", OfficeConvertLogic.OutputPath("/d/report.doc", ".docx", f => f == "/d/report.docx"));
    }

    [Fact]
    public async Task Uninstall_StorePackageRemovedAndRowReportsRemoved()
    {
        var store = new OfficeInstalledProduct { Id = "Microsoft.Office.Desktop_8wekyb3d8bbwe", DisplayName = "Office", Source = OfficeProductSource.Store };
        // The second, empty inventory is what the runner reads after removal, so the row can
        // report Removed.
        var inv = new FakeInventory(new OfficeInventory { Products = new[] { store } }, new OfficeInventory());
        var host = new FakeHost();
        var r = await new OfficeUninstallRunner(inv, new NoOdt(), host, Array.Empty<string>(), "/sys")
            .RunAsync(new OfficeUninstallRequest { UserConfirmed = true, Products = new[] { store } }, null, default);
        Assert.Equal(OfficeErrorCode.None, r.Error);
        Assert.Contains("Remove-AppxPackage", Assert.Single(host.Runs));
        Assert.Equal(OfficeUninstallRow.Removed, OfficeUninstallLogic.RowOutcome(store, r, false));
    }

    [Fact]
    public void Tools_ChannelUpdateRunsOnlyAfterTheSettingExits0_RollbackTakesOnlyABuild()
    {
        var runs = new List<(string, bool)>();
        Func<string, bool, int?> Run(int? code) => (a, w) => { runs.Add((a, w)); return code; };
        Assert.Equal(OfficeToolsLogic.ChannelStep.Done, OfficeToolsLogic.ChangeChannel("MonthlyEnterprise", Run(0)).Step);
        // The setting call waits for its exit; the update is started without waiting.
        Assert.Equal(new[] { ("/changesetting Channel=MonthlyEnterprise", true), (OfficeToolsLogic.UpdateArgs, false) }, runs);
        runs.Clear();
        // After the clear, the only runs recorded are the failed and timed-out setting calls. A
        // non-zero exit or null, the timeout, never goes on to the update.
        Assert.Equal(new OfficeToolsLogic.ChannelResult(OfficeToolsLogic.ChannelStep.SettingFailed, 17), OfficeToolsLogic.ChangeChannel("Current", Run(17)));
        Assert.Equal(OfficeToolsLogic.ChannelStep.SettingTimedOut, OfficeToolsLogic.ChangeChannel("Current", Run(null)).Step);
        // Channel names are case-sensitive, and a rejected name runs nothing at all.
        Assert.Equal(OfficeToolsLogic.ChannelStep.BadChannel, OfficeToolsLogic.ChangeChannel("current", Run(0)).Step);
        Assert.Equal(2, runs.Count);                                  // the update never started
        Assert.Equal("/update user updatetoversion=16.0.17928.20156 displaylevel=True forceappshutdown=True",
            OfficeToolsLogic.RollbackArgs(" 16.0.17928.20156 "));
        // Input with anything beyond a version is refused, not appended to the switches.
        Assert.Null(OfficeToolsLogic.RollbackArgs("16.0.17928.20156 forceappshutdown=False"));
    }

    [Fact]
    public void ResetClean_StartScreenSkipWritesOnlyUnmanagedAppsThatDiffer()
    {
        var vals = new[]
        {
            new OfficeStartScreenLogic.AppValue("Word", 1, null),      // already skipped
            new OfficeStartScreenLogic.AppValue("Excel", 1, 0),        // policy 0 wins: shown, but managed
            new OfficeStartScreenLogic.AppValue("PowerPoint", null, null),
        };
        Assert.Equal(OfficeStartScreenLogic.Overall.Mixed, OfficeStartScreenLogic.Combine(vals));
        // Word is already skipped and Excel is policy-managed, so only PowerPoint is written.
        Assert.Equal(new[] { "PowerPoint" }, OfficeStartScreenLogic.ToWrite(vals, skip: true));
        // Undoing the skip rewrites only Word. Excel stays managed and PowerPoint is already
        // shown.
        Assert.Equal(new[] { "Word" }, OfficeStartScreenLogic.ToWrite(vals, skip: false));
    }

    [Fact]
    public void FormatPresets_VnPresetValidatesAndReadBackIsChecked()
    {
        var p = WordFormatPreset.VietnamAdmin;
        Assert.Empty(p.Validate());
        // NaN size is one error. Left plus right is 12 + 8 = 20 cm of A4's 21 cm width, the
        // second.
        Assert.Equal(2, (p with { SizePt = double.NaN, LeftCm = 12, RightCm = 8 }).Validate().Count); // size; margins too wide for A4
        double Pt(double cm) => WordFormatPreset.CmToPoints(cm);
        var ok = new WordFormatPreset.ReadBack(WordFormatPreset.WdPaperA4, "times new roman", 14, WordFormatPreset.WdLineSpaceMultiple, 13.8,
            Pt(2) + 0.05, Pt(2), Pt(3), Pt(2));
        // A left margin 0.05 pt off still matches, so read-back compares within a tolerance.
        Assert.Empty(p.Mismatches(ok));
        // Each mismatching setting is one entry. A 2.5 cm left margin is about 70.9 pt against
        // 56.7 pt.
        Assert.Equal(2, p.Mismatches(ok with { LineRule = 0, LeftPt = Pt(2.5) }).Count);            // line spacing, margins
        // A missing read-back is one mismatch, not an exception.
        Assert.Single(p.Mismatches(null!));
    }

    [Fact]
    public void DesktopShortcuts_FoundAppsWithoutALinkAreMissing()
    {
        var files = new HashSet<string>
        {
            "/pf/Microsoft Office/root/Office16/WINWORD.EXE", "/pf/Microsoft Office/Office15/WINWORD.EXE",
            @"C:\Program Files\Microsoft Office\root\Office16\EXCEL.EXE", @"C:\Tools\OUTLOOK.EXE", "/desk/Word.lnk",
        };
        // The registered Excel path carries quotes and padding, so Pick must accept it after
        // trimming.
        string AppPath(string exe) => exe == "EXCEL.EXE" ? @" ""C:\Program Files\Microsoft Office\root\Office16\EXCEL.EXE"" "
                                   : exe == "OUTLOOK.EXE" ? @"C:\Tools\OUTLOOK.EXE" : "";
        // The empty and differently cased entries must not add extra or duplicate candidates.
        var apps = OfficeShortcutLogic.Pick(OfficeShortcutLogic.CandidateDirs(new[] { "/pf", "", "/PF" }), files.Contains, AppPath);
        // Outlook is not picked even though its registered path exists.
        Assert.Equal(new[] { "Word", "Excel" }, apps.Select(a => a.Name));
        // The root\Office16 copy is chosen over the Office15 one.
        Assert.Equal("/pf/Microsoft Office/root/Office16/WINWORD.EXE", apps[0].ExePath);
        // Word.lnk already exists on the desktop, so only Excel lacks a link.
        Assert.Equal("Excel", Assert.Single(OfficeShortcutLogic.Missing(apps, "/desk", files.Contains)).Name);
    }

    // ---- rules and error paths ----------------------------------------------------------

    [Fact]
    public async Task Uninstall_StopsBeforeTouchingThePc()
    {
        var p = new OfficeInstalledProduct { Id = "O365ProPlusRetail", Source = OfficeProductSource.ClickToRun };
        var host = new FakeHost();
        var runner = new OfficeUninstallRunner(new FakeInventory(new OfficeInventory { RunningApps = new[] { "Word" } }), new NoOdt(), host, Array.Empty<string>(), "/sys");
        // An unconfirmed request stops first. DeepOfficial stops even when confirmed.
        Assert.Equal(OfficeErrorCode.Cancelled, (await runner.RunAsync(new OfficeUninstallRequest { Products = new[] { p } }, null, default)).Error);
        Assert.Equal(OfficeErrorCode.Cancelled, (await runner.RunAsync(new OfficeUninstallRequest { UserConfirmed = true, Mode = OfficeUninstallMode.DeepOfficial, Products = new[] { p } }, null, default)).Error);
        Assert.Equal(OfficeErrorCode.OfficeAppsRunning, (await runner.RunAsync(new OfficeUninstallRequest { UserConfirmed = true, Products = new[] { p } }, null, default)).Error);
        // None of the three stops ran any command.
        Assert.Empty(host.Runs);
    }

    [Fact]
    public void UninstallPlan_MethodPerSource()
    {
        var plan = OfficeUninstallLogic.Plan(OfficeUninstallMode.Standard, new[]
        {
            new OfficeInstalledProduct { Id = "O365ProPlusRetail", Source = OfficeProductSource.ClickToRun },
            new OfficeInstalledProduct { Id = "Contoso.App_123", Source = OfficeProductSource.Store },
            new OfficeInstalledProduct { Id = "{90160000-0011-0000-1000-0000000FF1CE}", Source = OfficeProductSource.Msi, UninstallString = "cmd /c del *" },
        });
        // The MSI entry's own UninstallString is never used. In Standard mode both the MSI and the
        // non-Office Store package map to NotSupported.
        Assert.Equal(new[] { OfficeUninstallMethod.OdtRemove, OfficeUninstallMethod.NotSupported, OfficeUninstallMethod.NotSupported },
            plan.Select(i => i.Method));
    }

    [Fact]
    public void Preflight_FirstBlockingRuleWins()
    {
        string vi, en;
        // Admin rights are checked before free space, so zero bytes is not the reported error.
        Assert.Equal(OfficeErrorCode.NotAdmin, OfficeDeployLogic.Preflight(new OfficePreflightFacts { FreeBytesWorkDrive = 0 }, out vi, out en));
        // Download only needs no admin rights and ignores the Office already installed.
        var msi = new InstalledOffice { Kind = OfficeInstallKind.Msi };
        Assert.Equal(OfficeErrorCode.None, OfficeDeployLogic.Preflight(new OfficePreflightFacts { DownloadOnly = true, Existing = msi }, out vi, out en));
        Assert.Equal(OfficeErrorCode.ConflictingOffice, OfficeDeployLogic.Preflight(new OfficePreflightFacts { IsAdmin = true, Existing = msi }, out vi, out en));
        // Exit 3010 counts as success with a reboot needed.
        Assert.Equal(OfficeErrorCode.None, OfficeDeployLogic.MapExitCode(3010, true, out var reboot));
        Assert.True(reboot);
    }

    [Fact]
    public void Wizard_VolumeLicenceMustBeConfirmed()
    {
        var vl = OfficeCatalog.Find("ltsc-proplus-2024");
        // Accepted terms still send a volume-licence product to Review.
        Assert.Equal(OfficeWizardLogic.QuickInstall.Review, OfficeWizardLogic.QuickPath(vl, 2, termsAccepted: true));
        Assert.False(OfficeWizardLogic.CanStart(vl, 2, volumeConfirmed: false, agreed: true));
        Assert.True(OfficeWizardLogic.CanStart(vl, 2, volumeConfirmed: true, agreed: true));
        Assert.NotEqual(OfficeErrorCode.None, OfficeConfigXml.Validate(new OfficeInstallRequest { Product = OfficeCatalog.Find("office-2021") }, true, out _));
    }

    private sealed class FakeInventory(params OfficeInventory[] reads) : IOfficeInventoryReader
    {
        private int _n;
        /// <summary>
        /// Reads are handed out in order and the last one repeats. With two reads, the first call
        /// sees the Store package and every later call sees the empty inventory.
        /// </summary>
        public OfficeInventory ReadInventory() => reads[Math.Min(_n++, reads.Length - 1)];
    }

    private sealed class FakeHost : IOfficeUninstallHost
    {
        public List<string> Runs { get; } = new();
        public Task<int> RunHiddenAsync(string fileName, IReadOnlyList<string> args)
        { Runs.Add(fileName + " " + string.Join(" ", args)); return Task.FromResult(0); }
        /// <summary>
        /// Every path counts as signed, so signature checks never block a run here.
        /// </summary>
        public bool IsMicrosoftSigned(string path) => true;
        public void OpenUrl(string url) { }
    }

    private sealed class NoOdt : IOdtProvider
    {
        /// <summary>
        /// Throws so the test fails if a Store-only uninstall or an early stop ever asks for the
        /// deployment tool.
        /// </summary>
        public Task<string> EnsureOdtAsync(string workDir, IProgress<OfficeProgress>? progress, CancellationToken ct)
            => throw new InvalidOperationException("not used");
    }
}
