using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using SysInfoWpf.Services;
using SysInfoWpf.Services.AutoUpdate;
using SysInfoWpf.Services.Prefs;
using SysInfoWpf.Services.SettingsFile;
using Xunit;

namespace SysInfoWpf.Tests;

public class SettingsTests
{
    private static PrefsDoc Doc(params (string k, JsonNode v)[] items)
    {
        var d = new PrefsDoc();
        foreach (var (k, v) in items) d.Items[k] = new PrefItem { V = v, T = 1 };
        return d;
    }

    // ---- settings file export / import ----

    [Fact]
    public void Settings_file_round_trip_keeps_file_keys_and_leaves_out_this_pc_only_keys()
    {
        var doc = Doc(("ui.theme", JsonValue.Create("dark")!), ("tech.shared_cache_dir", JsonValue.Create(@"D:\cache")!),
                      ("consent.telemetry", JsonValue.Create("1")!));
        var m = SettingsFileFormat.Build(doc, "PC1", "1.0", "mine", DateTime.UtcNow);
        var open = SettingsFileFormat.Parse(SettingsFileFormat.Serialize(m));

        Assert.Equal(SettingsOpenStatus.Ok, open.Status);
        Assert.Equal("dark", open.Model!.PrefsOf("general")!["ui.theme"]!.GetValue<string>());
        Assert.NotNull(open.Model.PrefsOf("machine")?["tech.shared_cache_dir"]);
        Assert.DoesNotContain("consent.telemetry", SettingsFileFormat.Serialize(m));
    }

    [Fact]
    public void Settings_file_rejects_tampered_foreign_and_newer_files()
    {
        var json = SettingsFileFormat.Serialize(SettingsFileFormat.Build(Doc(("ui.theme", JsonValue.Create("dark")!)), "PC", "1.0", "", DateTime.UtcNow));
        var tampered = SettingsFileFormat.Parse(json.Replace("\"dark\"", "\"light\""));
        Assert.Equal(SettingsOpenStatus.Rejected, tampered.Status);
        Assert.Null(tampered.Model);

        var tray = SettingsFileFormat.Parse("{\"format\":\"qa98-tray-design\"}");
        Assert.Equal(SettingsFileKind.TrayDesign, tray.Kind);
        var newer = SettingsFileFormat.Parse("{\"format\":\"qa98-settings\",\"format_version\":99,\"groups\":{}}");
        Assert.Equal(SettingsOpenStatus.NeedsNewerApp, newer.Status);
    }

    // ---- version policy ----

    private static (ECDsa key, string pem) Key()
    {
        var k = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (k, k.ExportSubjectPublicKeyInfoPem());
    }

    private static string Sign(ECDsa k, string doc) => Convert.ToBase64String(k.SignData(Encoding.UTF8.GetBytes(doc), HashAlgorithmName.SHA256));

    [Fact]
    public void Version_policy_locks_a_build_below_the_signed_minimum()
    {
        var (k, pem) = Key();
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var doc = $"{{\"seq\":5,\"issued\":{now},\"min_version\":\"2.0\",\"url\":\"https://example.com/dl\"}}";
        var s = new VpState();

        Assert.Equal(VpAcceptResult.Accepted, VersionPolicy.TryAccept(s, doc, Sign(k, doc), out _, pem, 0));
        var v = VersionPolicy.Evaluate(s, "1.9.3", now, 180);
        Assert.True(v.Locked);
        Assert.Equal(VpLockKind.Version, v.Kind);
        Assert.Equal("https://example.com/dl", v.DownloadUrl);
        Assert.False(VersionPolicy.Evaluate(s, "2.0.0", now, 180).Locked);
        Assert.False(VersionPolicy.Evaluate(s, "1.9.3", now + 181L * 86400, 180).Locked);   // too old to apply
    }

    [Fact]
    public void Version_policy_refuses_forged_replayed_and_stale_documents()
    {
        var (k, pem) = Key();
        var (other, _) = Key();
        var doc = "{\"seq\":3,\"issued\":1000,\"lock\":\"service\"}";
        var s = new VpState { Seq = 3 };

        Assert.Equal(VpAcceptResult.BadSignature, VersionPolicy.TryAccept(s, doc, Sign(other, doc), out _, pem, 0));
        Assert.Equal(VpAcceptResult.Replayed, VersionPolicy.TryAccept(s, doc, Sign(k, doc), out _, pem, 0));
        var newer = "{\"seq\":4,\"issued\":1000,\"lock\":\"service\"}";
        Assert.Equal(VpAcceptResult.Stale, VersionPolicy.TryAccept(s, newer, Sign(k, newer), out _, pem, 2000));
        Assert.Equal(VpAcceptResult.Empty, VersionPolicy.TryAccept(s, "", "", out _, pem, 0));
        Assert.Equal("", s.Doc);
        Assert.False(VersionPolicy.Evaluate(s, "1.0", 1000, 180).Locked);
    }

    [Fact]
    public void Version_policy_store_seal_detects_tampering_and_drops_documents_of_another_key()
    {
        var (k, pem) = Key();
        var (_, otherPem) = Key();
        var seal = RandomNumberGenerator.GetBytes(32);
        var doc = "{\"seq\":1,\"issued\":1,\"lock\":\"service\"}";
        var s = new VpState { Seq = 1, Doc = doc, Sig = Sign(k, doc), HighWater = 77 };
        var text = VersionPolicy.Serialize(seal, s);

        var back = VersionPolicy.Deserialize(seal, text, pem, 0);
        Assert.Equal(doc, back.Doc);
        Assert.Equal(77, back.HighWater);
        Assert.ThrowsAny<Exception>(() => VersionPolicy.Deserialize(RandomNumberGenerator.GetBytes(32), text, pem, 0));
        var foreign = VersionPolicy.Deserialize(seal, text, otherPem, 0);
        Assert.True(foreign.DroppedForeignKey);
        Assert.Equal("", foreign.Doc);

        var merged = VersionPolicy.Merge(new[] { foreign, back });
        Assert.Equal(doc, merged.Doc);
        Assert.True(merged.DroppedForeignKey);
    }

    // ---- themes ----

    [Fact]
    public void Custom_theme_colours_survive_their_share_string_and_bad_fields_fall_back()
    {
        var c = new CustomColors { Dark = true, Accent = "#EF4444", Background = "#111111", Surface = "#1F1F1F", Text = "#F5F5F5" };
        var back = ThemeCustom.Parse(ThemeCustom.Serialize(c));
        Assert.True(back.Dark);
        Assert.Equal("#EF4444", back.Accent);
        Assert.Equal("#111111", back.Background);

        var bad = ThemeCustom.Parse("dark|nothex|#111111|#1F1F1F|#F5F5F5");
        Assert.Equal(CustomColors.Defaults(true).Accent, bad.Accent);
        Assert.Equal(13, ThemeCustom.Core(new CustomColors()).Length);
        Assert.Equal("#F3F5F9", ThemeCustom.Core(new CustomColors())[0]);
    }

    // ---- preference sync: roamed device defaults ----

    [Fact]
    public void Roam_defaults_carry_device_values_to_a_new_pc_and_skip_invalid_ones()
    {
        var roam = RoamDefaults.Build(Doc(("ui.scale", JsonValue.Create(125)!), ("account.email", JsonValue.Create("a@b.c")!)));
        Assert.Single(roam);

        var target = Doc(("ui.scale", JsonValue.Create(100)!));
        var changed = RoamDefaults.ApplyInitial(target, roam, 5);
        Assert.Equal(new[] { "ui.scale" }, changed);
        Assert.Equal(125, target.Items["ui.scale"].V!.GetValue<int>());
        Assert.False(target.Items["ui.scale"].Dirty);

        Assert.Empty(RoamDefaults.ApplyInitial(target, new JsonObject { ["ui.scale"] = 130 }, 6));   // not 100/110/125
    }

    [Fact]
    public void Push_error_keeps_the_edit_for_the_next_push_unless_the_server_refuses_the_value()
    {
        var doc = Doc(("ui.theme", JsonValue.Create("dark")!), ("ui.mica", JsonValue.Create(true)!));
        foreach (var it in doc.Items.Values) it.Dirty = true;
        var sent = PrefsMerge.BuildPush(doc);
        var res = new PushResult { Errors = { ("ui.theme", "busy"), ("ui.mica", "bad_value") } };
        PrefsMerge.ApplyPushResult(doc, sent, res);
        Assert.Equal(new[] { "ui.theme" }, PrefsMerge.BuildPush(doc).Select(i => i.K));
        Assert.True(doc.Items["ui.mica"].Blocked);
        Assert.False(doc.Items["ui.mica"].Dirty);
    }

    // ---- scheduled auto-update rules ----

    [Fact]
    public void Auto_update_restore_point_and_app_decisions_follow_the_settings()
    {
        Assert.Equal(RestoreOutcome.SkippedAskMode, AutoUpdateSession.Plan(RestorePointMode.AskEachTime, 4, true));
        Assert.Equal(RestoreOutcome.SkippedByMode, AutoUpdateSession.Plan(RestorePointMode.Never, 4, true));
        Assert.Equal(RestoreOutcome.NotNeeded, AutoUpdateSession.Plan(RestorePointMode.AlwaysWhen3Plus, 2, true));
        Assert.Equal(RestoreOutcome.ProtectionOff, AutoUpdateSession.Plan(RestorePointMode.AlwaysWhen3Plus, 3, false));
        Assert.Null(AutoUpdateSession.Plan(RestorePointMode.AlwaysWhen3Plus, 3, true));

        Assert.Equal(AppDecision.Pending, AutoUpdatePolicy.Decide(AppPolicy.Ask, true, true, false, false));
        Assert.Equal(AppDecision.SkipRunning, AutoUpdatePolicy.Decide(AppPolicy.Auto, true, false, false, true));
        Assert.Equal(AppDecision.Skip, AutoUpdatePolicy.Decide(AppPolicy.Auto, false, false, false, false));
    }

    // ---- app self-update (check / apply update) ----

    [Fact]
    public void Update_offer_is_taken_only_when_newer_hashed_and_https_or_a_trusted_browser_link()
    {
        static RemoteUpdateInfo U(string ver, string url, string? type = null) => new()
        { HasUpdate = true, LatestVersion = ver, DownloadUrl = url, Sha256 = new string('a', 64), PackageType = type };
        Assert.True(UpdateService.IsActionable(U("999.0", "https://dl.example/app.zip")));
        Assert.False(UpdateService.IsActionable(U("0.0.1", "https://dl.example/app.zip")));       // downgrade
        Assert.False(UpdateService.IsActionable(U("999.0", "http://dl.example/app.zip")));        // not HTTPS
        Assert.False(UpdateService.IsActionable(new RemoteUpdateInfo { HasUpdate = true, LatestVersion = "999.0", DownloadUrl = "https://dl.example/app.zip" }));   // no hash
        Assert.True(UpdateService.IsActionable(U("999.0", "https://www.vendor-site.example/dl", "browser_link")));
        Assert.False(UpdateService.IsActionable(U("999.0", "https://xvendor-site.example/dl", "browser_link")));
        Assert.False(UpdateInstallLogic.IsTrustedBrowserLink("https://vendor-site.example@evil.example/"));
        Assert.False(UpdateInstallLogic.IsTrustedBrowserLink("http://vendor-site.example/"));
    }

    // ---- scheduled auto-update task ----

    [Fact]
    public void Auto_update_task_xml_reads_back_as_the_task_it_was_built_for()
    {
        var exe = Path.Combine(Path.GetTempPath(), "EVVOVO", "app.exe");
        var t = AutoUpdateTaskXml.Parse(AutoUpdateTaskXml.Build(exe, "PC\\an", 510, false, new DateTime(2026, 3, 1)));
        Assert.True(AutoUpdateTaskXml.Matches(t, exe, 510, false));
        Assert.False(AutoUpdateTaskXml.Matches(t, exe, 540, false));            // time changed: re-register
        Assert.False(AutoUpdateTaskXml.Matches(t, exe, 510, true));             // battery setting changed
        Assert.False(AutoUpdateTaskXml.Matches(t, exe + ".old", 510, false));   // another exe
        Assert.Null(AutoUpdateTaskXml.Parse("<not xml"));
        Assert.Throws<ArgumentException>(() => AutoUpdateTaskXml.Build("app.exe", "u", 0, true, DateTime.Today));
    }

    // ---- tray design (slot text as the design store and settings keep it) ----

    [Fact]
    public void Tray_slot_text_repairs_combinations_the_menus_never_make()
    {
        Assert.Equal(TrayIconKind.Text1, TrayIconSlot.Parse("1|Text2|CpuLoad|None")!.Kind);
        Assert.Equal(TrayIconKind.Tile, TrayIconSlot.Parse("1|Alternate|CpuLoad|CpuLoad")!.Kind);
        Assert.Equal("", TrayIconSlot.Parse("1|Custom|CpuLoad|None|None|..\\x.png")!.CustomImage);
        Assert.Null(TrayIconSlot.Parse("1|Bar"));
    }

    // ---- tray icon face (what a live icon draws) ----

    [Fact]
    public void Tray_two_line_icon_shows_both_readings_and_redraws_only_on_a_visible_change()
    {
        var slot = TrayIconSlot.Parse("1|Text2|NetDown|NetUp")!;
        var down = new TrayMetricValue { Metric = TrayMetric.NetDown, Short = "12", Frac = 0.50f, Level = 0 };
        var up = new TrayMetricValue { Metric = TrayMetric.NetUp, Short = "0.7", Level = 2 };
        var f = TrayIconRenderer.Face(slot, down, up, null, false);
        Assert.Equal(("12", "0.7"), (f.Text1, f.Text2));
        Assert.NotEqual(f.C1, f.C2);                       // each line coloured by its own level

        down.Frac = 0.505f;                                // same 1/50 step: same key, no redraw
        Assert.Equal(f.Key, TrayIconRenderer.Face(slot, down, up, null, false).Key);
        down.Short = "13";
        Assert.NotEqual(f.Key, TrayIconRenderer.Face(slot, down, up, null, false).Key);
    }
}
