using SysInfoWpf.Services.AiSearch;
using SysInfoWpf.Services.SoftwareCenter.Install;
using Xunit;

namespace SysInfoWpf.Tests;

// Install hub wiring: the New PC app search keeps only text matches and AI hits, and an install
// job recovered after the app was closed mid-run keeps the time of its last heartbeat.
public class InstallHubWiringTests
{
    // New PC app search: text matches first, then only the AI hits (as the hub's own search), so
    // apps the model merely scored low stay out of the 24 places.
    [Fact]
    public void NewPcSearch_AiLeadIsTheHitsNotEveryScoredApp()
    {
        var scores = new Dictionary<string, float> { ["vlc"] = 0.81f, ["mpc"] = 0.76f, ["zalo"] = 0.40f, ["7zip"] = 0.62f };
        // As SemanticSearchService builds it for "hub.catalog".
        var ai = new AiResult(SemanticRank.Hits(scores, FeatureRank.Threshold("hub.catalog"), 0.1f, 12), scores);
        var apps = new[] { "zalo", "7zip", "potplayer", "mpc", "vlc" };

        var found = SemanticRank.Blend(apps, a => a == "potplayer", a => 0,
            a => ai.Scores.TryGetValue(a, out var s) ? s : float.NaN,
            a => SemanticRank.AiOrder(ai.Hits, a) != int.MaxValue, true);

        Assert.Equal(new[] { "potplayer", "vlc", "mpc" }, found);
    }

    // A job cut off by a closed app is saved with the time of its last heartbeat, so the history
    // shows and sorts it when it stopped, not when the hub reopened.
    [Fact]
    public void RecoveredJob_KeepsItsLastHeartbeatTimeOnDisk()
    {
        var path = Path.Combine(Path.GetTempPath(), "hubwiring-" + Guid.NewGuid().ToString("N") + ".json");
        var beat = DateTime.UtcNow.AddHours(-3);
        try
        {
            var before = new InstallJobStore();
            before.Jobs.Add(new InstallJob { Id = "j1", Name = "VLC", State = JobState.Running, Pid = 0, HeartbeatUtc = beat, UpdatedUtc = beat.AddMinutes(-5) });
            before.Save(path);

            var store = InstallJobStore.Load(path);
            var demoted = store.Recover(_ => false, DateTime.UtcNow);
            InstallJobStore.Update(path, d => { foreach (var j in demoted) d.UpsertKeepTime(j); });

            var job = Assert.Single(InstallJobStore.Load(path).Jobs);
            Assert.Equal(JobState.Interrupted, job.State);
            Assert.Equal(beat, job.UpdatedUtc);
        }
        finally { File.Delete(path); }
    }
}
