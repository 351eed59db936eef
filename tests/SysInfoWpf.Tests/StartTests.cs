using SysInfoWpf.Services;
using SysInfoWpf.Services.AiSearch;
using SysInfoWpf.Views;
using Xunit;

namespace SysInfoWpf.Tests;

// The start: App's headless report mode, the main window's spotlight (features and tools), the
// web PC test link, the remote config behind the sponsor / notice / update cards, the usage
// events, the sponsor card, the support copy of network results, and the UI stall watch.
public class StartTests
{
    [Fact]
    public void HeadlessReport_IsRequestedOnlyByItsFlag_AndReadsTheOutputFile()
    {
        // The flag matches case-insensitively, and also in its "=path" form. A bare "--headless"
        // does not count, and null arguments are simply "not requested".
        Assert.True(HeadlessReport.IsRequested(new[] { "--HEADLESS-REPORT" }));
        Assert.True(HeadlessReport.IsRequested(new[] { "--headless-report=C:\\r.json" }));
        Assert.False(HeadlessReport.IsRequested(new[] { "--tray-only", "--headless" }));
        Assert.False(HeadlessReport.IsRequested(null));

        // Quotes around an "=path" value are stripped. The path may also come as the next separate
        // argument.
        Assert.Equal("C:\\r.json", HeadlessReport.OutputPath(new[] { "--headless-report=\"C:\\r.json\"" }));
        Assert.Equal("out.json", HeadlessReport.OutputPath(new[] { "--headless-report", "out.json" }));
        // A following flag is not a file name: the default path is used.
        Assert.Null(HeadlessReport.OutputPath(new[] { "--headless-report", "--post-update" }));
    }

    [Fact]
    public void Spotlight_FindsFeaturesWhereTheyLive()
    {
        var un = FeatureOpener.Hits("uninstall", null, null, 5);
        Assert.Equal(FeatureKind.Install, un[0].Entry.Kind);
        Assert.Equal("*uninstall", un[0].Entry.Target);       // the install hub's nav key
        Assert.Equal("*office:0", FeatureOpener.Hits("cài office", null, null, 5)[0].Entry.Target);
        var tray = FeatureOpener.Hits("tray", null, null, 5)[0].Entry;
        Assert.Equal(FeatureKind.Tool, tray.Kind);
        Assert.Equal(tray.Target, ToolsWindowRoute.PageOf(tray.Target));   // a real tools page
        // A whitespace-only query gives no hits rather than every feature.
        Assert.Empty(FeatureOpener.Hits("   ", null, null, 5));
    }

    [Fact]
    public void WebTestLink_NamesTheDeviceAndOs_AndFillsBlanks()
    {
        // The vendor comes out as "Lenovo" with the third argument's name after it. The type code
        // "20XW0026US" is not in the link, and spaces are sent as %20.
        var url = TestLaptopLink.Build(TestLaptopLink.Device("LENOVO", "20XW0026US", "ThinkPad X1 Carbon Gen 9"),
            TestLaptopLink.ShortOs("Microsoft Windows 11 Pro"), "1.2.3");
        Assert.StartsWith(TestLaptopLink.BaseUrl + "?utm_source=sysinfo_app", url);
        Assert.EndsWith("&device=Lenovo%20ThinkPad%20X1%20Carbon%20Gen%209&os=Windows%2011%20Pro&app_ver=1.2.3", url);
        // The model already names the brand, so nothing from "Hewlett-Packard" is prepended.
        Assert.Equal("HP EliteBook 840 G5", TestLaptopLink.Device("Hewlett-Packard", "HP EliteBook 840 G5"));
        // Firmware placeholder strings give "Unknown", and an empty OS or version falls back to
        // "Windows" and "unknown".
        Assert.EndsWith("&device=Unknown&os=Windows&app_ver=unknown",
            TestLaptopLink.Build(TestLaptopLink.Device("To be filled by O.E.M.", "System Product Name"), "", ""));
    }

    [Fact]
    public void RemoteConfig_FeedsTheSponsorNoticeAndUpdateCards()
    {
        // Fields arrive as strings, numbers or booleans. "7" becomes 7, 1 and "true" become true,
        // "30" becomes 30, "0" becomes false, and an absent download_url stays null.
        var cfg = AppTelemetryService.ParseConfig(System.Text.Json.Nodes.JsonNode.Parse("""
            {"ad":{"campaign_id":"7","is_active":1,"title":"Shop","target_url":"https://shop.example/","min_view_sec":2.5},
             "notice":{"id":3,"is_active":"true","text":"Hi","auto_dismiss_seconds":"30"},
             "update":{"has_update":true,"latest_version":"2.0.0","check_sha256":"0"}}
            """)!.AsObject());
        Assert.Equal(7, cfg.Ad!.CampaignId);
        Assert.True(cfg.Ad.IsActive);
        Assert.False(cfg.Ad.Offline);
        Assert.Equal(2.5, cfg.Ad.MinViewSec);
        Assert.True(cfg.Notice!.IsActive);
        Assert.Equal(30, cfg.Notice.AutoDismissSeconds);
        Assert.True(cfg.Update!.HasUpdate);
        Assert.False(cfg.Update.CheckSha256);
        Assert.Null(cfg.Update.DownloadUrl);
        // With no "ad" key there is no Ad at all, not an inactive one.
        Assert.Null(AppTelemetryService.ParseConfig(new System.Text.Json.Nodes.JsonObject()).Ad);
    }

    [Fact]
    public void UsageEvents_FollowTheSyncWireRules()
    {
        // MainWindow tracks "page." + key; names outside the wire's set are never sent.
        Assert.Equal("feat:page.sum", SyncWire.FeatureEvent("Page.Sum"));
        Assert.True(SyncWire.IsAllowedEvent("stress_test"));
        // A prefixed name is outside the allowed set, so it would not be sent.
        Assert.False(SyncWire.IsAllowedEvent("event.stress_test"));
        // The full mirror host name does not appear in the event, only a short tag.
        Assert.Equal("dl:chrome:r2", SyncWire.DownloadEvent("Chrome", "dl.mirrorhost.example"));
        Assert.Equal("inst:chrome:fail", SyncWire.InstallEvent("chrome", false));

        // The first pair's name becomes "event", and the ad_click count 7 is read back as
        // campaign_id.
        var body = AppTelemetryService.UsageBody(new[]
        {
            new KeyValuePair<string, int>("feat:page.sum", 0), new KeyValuePair<string, int>("ad_click", 7),
        });
        Assert.Equal("feat:page.sum", (string?)body["event"]);
        Assert.Equal(7, (int?)body["events"]![0]!["campaign_id"]);
        // The server can only lower the batch size.
        Assert.True(SyncWire.TryReadBatchAck("{\"events_accepted\":1,\"max_events_per_post\":50}", out var acc, out var max));
        // The server offered 50, yet the result is still MaxEventsPerPost, so 50 does not raise
        // it.
        Assert.Equal((1, SyncWire.MaxEventsPerPost), (acc, max));
    }

    [Fact]
    public void SponsorHtml_ReadsHeightMessages_AndLeavesGoogleAdsToTheNativeCard()
    {
        // Heights are clamped to MinHeight..MaxHeight. A non-numeric value or another message kind
        // gives null.
        Assert.Equal(180.0, SponsorHtml.ParseHeight("height:180"));
        Assert.Equal(SponsorHtml.MaxHeight, SponsorHtml.ParseHeight("height:5000"));
        Assert.Equal(SponsorHtml.MinHeight, SponsorHtml.ParseHeight("height:3"));
        Assert.Null(SponsorHtml.ParseHeight("height:abc"));
        Assert.Null(SponsorHtml.ParseHeight("click:1"));

        // Google ads markup is detected so it goes to the native card, not the HTML host.
        Assert.True(SponsorHtml.LooksLikeGoogleAds("<ins class=\"adsbygoogle\"></ins>"));
        Assert.False(SponsorHtml.LooksLikeGoogleAds("<a href=\"https://shop.example\">Shop</a>"));
        Assert.Contains("valrolioSetTheme", SponsorHtml.BuildDocument("<b>x</b>", dark: true));
    }

    [Fact]
    public void ScrubIp_MasksAddressesButKeepsVersionsTimesAndMacs()
    {
        // IPv4 becomes x.x.x.x and IPv6 becomes x:x:x:x. Four-part versions survive because 19045
        // is no valid octet, and so does 999.1.1.1.
        Assert.Equal("gateway x.x.x.x ok", HeadlessReport.ScrubIp("gateway 192.168.1.1 ok"));
        Assert.Equal("dns x:x:x:x", HeadlessReport.ScrubIp("dns 2001:4860:4860::8888"));
        Assert.Equal("Windows 10.0.19045.1 at 12:30:45", HeadlessReport.ScrubIp("Windows 10.0.19045.1 at 12:30:45"));
        Assert.Equal("mac 00:1A:2B:3C:4D:5E", HeadlessReport.ScrubIp("mac 00:1A:2B:3C:4D:5E"));
        Assert.Equal("999.1.1.1", HeadlessReport.ScrubIp("999.1.1.1"));
    }
}
