using SysInfoWpf.Services;
using SysInfoWpf.Views;
using Xunit;

namespace SysInfoWpf.Tests;

// The tools window: which page a tag (ShowSingle) or a search entry (ShowForEntry) opens, and the
// tools the spotlight offers before anything is typed (SpotlightSuggestions).
public class ToolsWindowTests
{
    [Fact]
    public void Tag_OpensItsOwnPage_NullOrUnknownReopensTheLastPage()
    {
        // Every page is found by search, and every page the search names is a page of the window.
        foreach (var page in ToolsWindowRoute.Pages)
            Assert.Contains(ToolsSearchCore.AllEntries, e => e.PageTag == page);
        foreach (var e in ToolsSearchCore.AllEntries)
            Assert.Equal(e.PageTag, ToolsWindowRoute.PageOf(e.PageTag));
        Assert.Equal("Tray", ToolsWindowRoute.PageOf("tray"));
        Assert.Equal("Clean", ToolsWindowRoute.PageOf("Duplicate"));
        Assert.Equal("Saver", ToolsWindowRoute.PageOf(null, "Saver"));
        Assert.Equal("Saver", ToolsWindowRoute.PageOf("NoSuchPage", "Saver"));
        Assert.Equal(ToolsWindowRoute.Pages[0], ToolsWindowRoute.PageOf(null, null));
    }

    [Fact]
    public void SearchEntry_OpensItsPage_AndScrollsToItsTool()
    {
        var dns = ToolsSearchCore.Search("doi dns", ToolsSearchCore.ToolsSearchGroup.All)[0].Entry;
        Assert.Equal(("Repair", "TxtRepairDnsStatus"), ToolsWindowRoute.TargetOf(dns));

        var dup = ToolsSearchCore.Search("tep trung lap", ToolsSearchCore.ToolsSearchGroup.All)[0].Entry;
        Assert.Equal(("Clean", "BtnDupScan"), ToolsWindowRoute.TargetOf(dup));

        var printer = ToolsSearchCore.Search("sua may in", ToolsSearchCore.ToolsSearchGroup.All)[0].Entry;
        Assert.Equal(("Printer", (string?)null), ToolsWindowRoute.TargetOf(printer));
    }

    [Fact]
    public void Suggestions_KeepTheChosenGroup_RecentFirst_OnePageEntryEach()
    {
        var recent = ToolsSearchCore.Search("doi dns", ToolsSearchCore.ToolsSearchGroup.All)[0].Entry;
        var all = ToolsWindowRoute.Suggestions(ToolsSearchCore.GroupLabel(ToolsSearchCore.ToolsSearchGroup.All), new[] { recent });
        Assert.Same(recent, all[0]);
        Assert.Equal(all.Count - 1, all.Skip(1).Select(e => e.PageTag).Distinct().Count());

        var clean = ToolsWindowRoute.Suggestions(ToolsSearchCore.GroupLabel(ToolsSearchCore.ToolsSearchGroup.Cleanup), new[] { recent });
        Assert.NotEmpty(clean);
        Assert.All(clean, e => Assert.Equal(ToolsSearchCore.ToolsSearchGroup.Cleanup, e.Group));
    }
}
