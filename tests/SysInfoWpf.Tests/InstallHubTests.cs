using System.Security.Cryptography;
using System.Text;
using SysInfoWpf.Services.Licensing;
using SysInfoWpf.Services;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.History;
using SysInfoWpf.Services.SoftwareCenter.Install;
using SysInfoWpf.Services.SoftwareCenter.Trust;
using Xunit;

namespace SysInfoWpf.Tests;

// Install hub: catalog parsing and trust, install queue, job recovery, install history.
public class InstallHubTests
{
    /// <summary>
    /// In a $$ raw string single braces are literal JSON; only {{...}} interpolate. The data holds
    /// one good package with a valid and an unknown-arch version, one with a forbidden field, and a
    /// repeated slug.
    /// </summary>
    private static string CatalogJson(long revision, long issued, long expires) => $$"""
    {"schema":1,"revision":{{revision}},"issued_at":{{issued}},"expires_at":{{expires}},"alg":"ES256","kid":"KID",
     "categories":[{"slug":"browsers","name_vi":"Trình duyệt","name_en":"Browsers","order":1}],
     "packages":[
      {"slug":"firefox","name_en":"Firefox","publisher":"Mozilla","category":"browsers","license_label":"OPEN_SOURCE",
       "action":"APPROVED_UNATTENDED_INSTALL","buy":{"url":"https://shop.example/buy","label_en":"Buy"},
       "versions":[{"version":"128.0","arch":"x64","installer_type":"WINGET","winget_id":"Mozilla.Firefox"},
                   {"version":"1.0","arch":"sparc","installer_type":"WINGET","winget_id":"Mozilla.Firefox"}]},
      {"slug":"evil","name_en":"Evil","action":"APPROVED_UNATTENDED_INSTALL","command":"format c:"},
      {"slug":"firefox","name_en":"Second copy"}]}
    """;

    [Fact]
    public void CatalogParser_ReadsPackagesAndQuarantinesBadOnes()
    {
        var warnings = new List<string>();
        // Problems are collected in warnings instead of being thrown.
        var cat = SoftwareCatalogParser.Parse(CatalogJson(7, 1000, 2000), warnings);

        Assert.Equal(7, cat.Revision);
        // Single: both the package with "command" and the second "firefox" are dropped.
        var ff = Assert.Single(cat.Packages);
        // With no name_vi in the data, NameVi falls back to name_en.
        Assert.Equal(("Firefox", LicenseLabel.OpenSource, PackageAction.ApprovedUnattendedInstall), (ff.NameVi, ff.License, ff.Action));
        Assert.Equal("https://shop.example/buy", ff.Buy.Url);
        // A bad version stays in the list with a reason; Invalid is "" for a usable one.
        Assert.Equal("", ff.Versions[0].Invalid);
        Assert.Equal("unknown arch", ff.Versions[1].Invalid);
        // A forbidden command field drops its package; a repeated slug keeps the first copy.
        Assert.Contains(warnings, w => w.Contains("forbidden field 'command'"));
        // On a List<string>, Contains is an exact match, so the warning text must be exactly
        // "duplicate slug".
        Assert.Contains("duplicate slug", warnings);
    }

    [Fact]
    public void CatalogTrust_AcceptsSignedCatalogAndRefusesRollbackExpiryAndForgery()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var ring = LicenseKeyRing.FromPem("KID", key.ExportSubjectPublicKeyInfoPem());
        string Sign(string json)
        {
            var data = Encoding.UTF8.GetBytes(json);
            var sig = key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            return Convert.ToBase64String(data) + "." + Convert.ToBase64String(sig);
        }
        var env = Sign(CatalogJson(7, 1000, 2000));

        // The last argument is the highest revision seen before; a revision equal to it (7) is
        // accepted.
        var ok = SoftwareCatalogTrust.Verify(env, ring, 1500, 7);
        Assert.True(ok.Ok);
        Assert.Equal("firefox", ok.Catalog.Packages[0].Slug);
        // The published read header around the envelope unwraps to the same envelope.
        Assert.Equal(env, CatalogPublishLogic.UnwrapEnvelope("{\"ok\":true,\"envelope\":\"" + env + "\"}"));

        // A highest seen revision of 8 is above the catalog's 7, so the catalog is refused as a
        // rollback.
        Assert.Equal(CatalogTrustError.Rollback, SoftwareCatalogTrust.Verify(env, ring, 1500, 8).Error);
        // A current time equal to expires_at already counts as expired: 2000 is outside the
        // window.
        Assert.Equal(CatalogTrustError.Expired, SoftwareCatalogTrust.Verify(env, ring, 2000, 0).Error);
        // A correctly signed catalog valid for 40 days is still refused, so the allowed validity
        // is shorter than that.
        Assert.Equal(CatalogTrustError.ValidityTooLong,
            SoftwareCatalogTrust.Verify(Sign(CatalogJson(7, 1000, 1000 + 40L * 86400)), ring, 1500, 0).Error);
        // A payload with revision 99 carries the old signature. It must fail on the signature with
        // no catalog returned, not reach the revision checks.
        var forged = Convert.ToBase64String(Encoding.UTF8.GetBytes(CatalogJson(99, 1000, 2000))) + env[env.LastIndexOf('.')..];
        Assert.Equal(CatalogTrustError.BadSignature, SoftwareCatalogTrust.Verify(forged, ring, 1500, 0).Error);
        Assert.Null(SoftwareCatalogTrust.Verify(forged, ring, 1500, 0).Catalog);
    }

    /// <summary>
    /// The n-th install gets results[n-1]. More installs than results would index past the array.
    /// </summary>
    private sealed class FakeInstaller(params SoftwareInstallError[] results) : ISoftwareInstaller
    {
        public readonly List<string> Ran = new();
        public SoftwareInstallError CanInstall(SoftwarePackage package, SoftwareVersion version) => SoftwareInstallError.None;
        public Task<SoftwareInstallResult> InstallAsync(SoftwareInstallRequest request, IProgress<SoftwareInstallProgress>? progress, CancellationToken ct)
        {
            Ran.Add(request.Package.Slug);
            return Task.FromResult(new SoftwareInstallResult { Error = results[Ran.Count - 1], InstalledPath = "C:\\x" });
        }
    }

    /// <summary>
    /// The view carries a chosen version and is Installable, which Add needs (compare the view
    /// without Chosen below).
    /// </summary>
    private static PackageView View(string slug, PackageAction action = PackageAction.ApprovedUnattendedInstall)
    {
        var v = new SoftwareVersion { Version = "1", Arch = CpuArch.X64, Type = InstallerType.Winget, WingetId = "A.B" };
        var p = new SoftwarePackage { Slug = slug, Action = action, Versions = { v } };
        return new PackageView { Package = p, Chosen = v, Availability = Availability.Installable };
    }

    [Fact]
    public async Task InstallQueue_RunsPendingItemsInOrderAndClassifiesResults()
    {
        var installer = new FakeInstaller(SoftwareInstallError.None, SoftwareInstallError.HashMismatch, SoftwareInstallError.NotDetectedAfterInstall);
        var q = new SoftwareInstallQueue(installer, _ => "w", "p");
        var a = q.Add(View("a"))!; var b = q.Add(View("b"))!; var c = q.Add(View("c"))!;

        // Items run one at a time in the order they were added.
        await q.RunAsync();

        Assert.Equal(new[] { "a", "b", "c" }, installer.Ran);
        // HashMismatch is a failure; NotDetectedAfterInstall finished but is only a Warning.
        Assert.Equal((QueueState.Done, QueueState.Failed, QueueState.Warning), (a.State, b.State, c.State));
        // Retry puts the failed item back to Pending for the next run.
        Assert.True(b.CanRetry && q.Retry(b));
        Assert.Equal(QueueState.Pending, b.State);
    }

    [Fact]
    public void InstallQueue_RefusesDuplicatesAndPackagesNotApprovedForInstall()
    {
        var q = new SoftwareInstallQueue(new FakeInstaller(), _ => "w", "p");
        Assert.NotNull(q.Add(View("a")));
        // A slug already in the queue is refused with null.
        Assert.Null(q.Add(View("a")));
        Assert.Null(q.Add(View("b", PackageAction.OfficialPageOnly)));
        // A view with no chosen version is refused even when the package is approved.
        Assert.Null(q.Add(new PackageView { Package = new SoftwarePackage { Slug = "c", Action = PackageAction.ApprovedUnattendedInstall } }));
        // The cancelled flag wins over an error-free result.
        Assert.Equal(QueueState.Cancelled, SoftwareInstallQueue.Classify(new SoftwareInstallResult { Error = SoftwareInstallError.None }, true));
        // RebootRequired still counts as Done.
        Assert.Equal(QueueState.Done, SoftwareInstallQueue.Classify(new SoftwareInstallResult { Error = SoftwareInstallError.RebootRequired }, false));
        // No result at all is treated as Failed.
        Assert.Equal(QueueState.Failed, SoftwareInstallQueue.Classify(null, false));
    }

    [Fact]
    public void JobStore_RecoversJobsWhoseOwnerDiedAndChoosesTheNextStep()
    {
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var store = new InstallJobStore();
        // Only pid 10 is alive. A heartbeat 5 s old is fresh and one 31 s old is stale, so the
        // limit lies between them.
        var alive = new InstallJob { State = JobState.Installing, Pid = 10, HeartbeatUtc = now.AddSeconds(-5) };
        var dead = new InstallJob { State = JobState.Running, Pid = 11, HeartbeatUtc = now.AddSeconds(-5) };
        var stale = new InstallJob { State = JobState.Cancelling, Pid = 10, HeartbeatUtc = now.AddSeconds(-31) };
        store.Jobs.AddRange(new[] { alive, dead, stale });

        // A job is demoted if its owner process is dead or its heartbeat is stale. Demoted jobs
        // come back in list order.
        var demoted = store.Recover(pid => pid == 10, now);

        Assert.Equal(new[] { dead, stale }, demoted);
        // A demoted job is checked before anything is redone, because the interrupted step may
        // already have finished.
        Assert.Equal(RecoveryAction.VerifyFirst, InstallJobStore.NextAction(dead));
        Assert.Equal(RecoveryAction.VerifyFirst, InstallJobStore.NextAction(stale));
        Assert.Equal(RecoveryAction.None, InstallJobStore.NextAction(alive));
    }

    [Fact]
    public void History_FiltersMergesAndCountsFinishedJobs()
    {
        // now is local time while UpdatedUtc is stored in UTC, so the day ranges are counted on
        // the local calendar.
        var now = new DateTime(2026, 3, 10, 12, 0, 0, DateTimeKind.Local);
        InstallJob J(string name, JobState s, int daysAgo, string action = "install") => new()
        { Name = name, Slug = name, State = s, Action = action, UpdatedUtc = now.AddDays(-daysAgo).ToUniversalTime() };
        var failed = J("vlc", JobState.Failed, 3);
        var jobs = InstallHistoryLogic.Merge(new[] { failed, J("zalo", JobState.Installed, 0), J("old", JobState.Installed, 40) },
            new[] { J("7zip", JobState.Installed, 1, "uninstall") });

        // Week drops the 40-day-old job and lists the rest newest first: 0, 1, then 3 days ago.
        Assert.Equal(new[] { "zalo", "7zip", "vlc" }, InstallHistoryLogic.Filter(jobs, null, HistoryRange.Week, "", now).Select(j => j.Name));
        Assert.Equal("vlc", Assert.Single(InstallHistoryLogic.Filter(jobs, HistoryResult.Failed, HistoryRange.All, "VL", now)).Name);
        // The 40-day-old job is outside the 30-day window, leaving three jobs to count.
        Assert.Equal((3, 2, 1, 1), InstallHistoryLogic.Stats30(jobs, now));
        Assert.False(InstallHistoryLogic.FixedLater(failed, jobs));
        // A failure counts as fixed only once a later successful job for the same slug exists; 2
        // days ago is after 3.
        Assert.True(InstallHistoryLogic.FixedLater(failed, jobs.Append(J("vlc", JobState.Installed, 2)).ToList()));
        // A range expression is not a version, so no known version is given.
        Assert.Equal("", InstallHistoryLogic.KnownVersion("< 1.2"));
        // The signed exit code is shown as unsigned hex: 4294967296 - 1978335212 = 2316632084 =
        // 0x8A150014.
        Assert.Equal("0x8A150014", InstallHistoryLogic.CodeText("-1978335212"));
    }
    // Side menu: the saved chip reopens only while it still has something to show; otherwise the
    // popular apps, otherwise "All". Sub-pages keep the folded apps branch open.
    [Fact]
    public void HubNav_StartPageAndAppsBranch()
    {
        // Category keys start with "cat:" and built-in pages with "*".
        Assert.Equal("cat:browsers", HubNavLogic.StartKey(false, "cat:browsers", chipLive: true, hasPopular: true));
        Assert.Equal("*popular", HubNavLogic.StartKey(false, "cat:gone", chipLive: false, hasPopular: true));
        // With the first flag set, the start key is "" whatever the other arguments are.
        Assert.Equal("", HubNavLogic.StartKey(true, null, chipLive: false, hasPopular: false));
        Assert.True(HubNavLogic.AppsOpen(false, "cat:browsers"));
        Assert.True(HubNavLogic.AppsOpen(false, "*popular"));
        Assert.False(HubNavLogic.AppsOpen(false, "*history"));
    }

    // Closing the hub: idle closes at once; while busy the user's choice decides, and anything but
    // the two buttons keeps the window open. Attention after background work goes apps first.
    [Fact]
    public void HubClose_ChoiceAndAttentionPage()
    {
        Assert.Equal(CloseAction.CloseNow, HubWorkLogic.Close(false, false, CloseChoice.Cancel));
        Assert.Equal(CloseAction.Hide, HubWorkLogic.Close(true, false, CloseChoice.RunInBackground));
        Assert.Equal(CloseAction.StopAndClose, HubWorkLogic.Close(false, true, CloseChoice.StopAllAndClose));
        Assert.Equal(CloseAction.StayOpen, HubWorkLogic.Close(true, true, CloseChoice.Cancel));
        // The first flag wins over the others; with all four false there is no page to show.
        Assert.Equal("apps", HubWorkLogic.AttentionPage(true, true, true, true));
        Assert.Equal("*newpc", HubWorkLogic.AttentionPage(false, false, true, true));
        Assert.Null(HubWorkLogic.AttentionPage(false, false, false, false));
    }

    // Finished items: a cancel exit code is "stopped", not a failure; done but not verified stays
    // Unverified; a removal whose leftovers could not all be deleted is not fully OK.
    [Fact]
    public void HubWork_FinalStatesAndRemovalOutcome()
    {
        // Only this exit code reads as stopped; 1603 next to it is a failure.
        Assert.Equal(JobState.Cancelled, HubWorkLogic.FinalJobState(false, true, false, 1602));
        Assert.Equal(JobState.Failed, HubWorkLogic.FinalJobState(false, true, false, 1603));
        Assert.Equal(JobState.Unverified, HubWorkLogic.FinalJobState(true, false, false, 0));
        Assert.Equal(FlowStatus.Installed, HubWorkLogic.FinalFlowStatus(true, false, true, 0));
        Assert.Equal(RemoveOutcome.RemovedClean, HubWorkLogic.AfterLeftovers(0, false, 0));
        Assert.Equal(RemoveOutcome.KeptLeftovers, HubWorkLogic.AfterLeftovers(4, false, 0));
        // Even one item left over keeps a removal from counting as OK.
        Assert.False(HubWorkLogic.RemoveOk(HubWorkLogic.AfterLeftovers(4, true, 1)));
        Assert.True(HubWorkLogic.RemoveOk(HubWorkLogic.AfterLeftovers(4, true, 0)));
        // A declined elevation prompt does not move on to another version; an installer failure
        // does.
        Assert.False(HubWorkLogic.TryNextVersion(true, false, true, SoftwareInstallError.UacDeclined, 1223));
        Assert.True(HubWorkLogic.TryNextVersion(true, false, true, SoftwareInstallError.InstallerFailed, 1603));
    }

    // Catalog search: a card is listed when every word of the query, marks folded, is in its texts
    // (catalog record included); listed cards rank by name, then id/publisher, then category.
    [Fact]
    public void HubSearch_MatchesEveryFoldedWord_NameRanksBeforeCategory()
    {
        var zalo = new CatalogApp { Id = "zalo", Name = "Zalo", NameVi = "Zalo", CategoryVi = "Nhắn tin", CategoryEn = "Chat" };
        // "nhan tin" matches the category once marks are folded; every word must hit some text.
        Assert.True(HubSearchLogic.Matches("nhan tin zalo", "zalo", "Zalo", zalo, "VNG", null));
        Assert.False(HubSearchLogic.Matches("nhan tin telegram", "zalo", "Zalo", zalo, "VNG", null));
        // A query of only spaces matches nothing.
        Assert.False(HubSearchLogic.Matches("  ", "zalo", "Zalo", zalo, "VNG", null));
        int Rank(string q) => HubSearchRank.Rank(q, new[] { "Zalo", zalo.Name, zalo.NameVi }, "zalo VNG",
            string.Join(" ", zalo.CategoryVi, zalo.CategoryEn, zalo.Site), "Gọi video miễn phí");
        // Ranks: 0 exact name, 1 name prefix, 3 id or publisher, 4 category, 5 description text.
        // Lower ranks list first.
        Assert.Equal(new[] { 0, 1, 3, 4, 5 }, new[] { "zalo", "zal", "vng", "nhắn tin", "goi video" }.Select(Rank));
        Assert.Equal(HubSearchLogic.NoMatch, Rank("telegram"));
    }
}
