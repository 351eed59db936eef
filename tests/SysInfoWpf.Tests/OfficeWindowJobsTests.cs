using System.Xml.Linq;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Office;
using Xunit;

namespace SysInfoWpf.Tests;

/// <summary>The Office Tools cards as the window wires them: Uninstall Office,
/// languages, app resets and the update channel.</summary>
public class OfficeWindowJobsTests
{
    [Fact]
    public void UninstallCard_OfficesOwnFullRemovalPlansMicrosoftsTool()
    {
        // The uninstall page builds its service the way BuildUninstallTab does; without it the card stays off.
        var detector = new OfficeDetectService();
        // Deep mode is checked against a Click-to-Run product; its plan hands removal to the ODT
        // remove method, and the service gets the detector plus the ODT provider the uninstall tab
        // also passes.
        var service = new OfficeUninstallService(detector, (IOdtProvider)new OfficeDeployService(detector));
        var c2r = new OfficeInstalledProduct { Id = "O365ProPlusRetail", DisplayName = "Microsoft 365", Source = OfficeProductSource.ClickToRun };
        var deep = service.Plan(OfficeUninstallMode.DeepOfficial, new[] { c2r }).Single();
        Assert.Equal(OfficeUninstallMethod.OdtRemove, deep.Method);
        Assert.Contains("EVERY", deep.ExplainEn);
        // The Standard plan's English text must say "only", so the two modes read differently on
        // the card.
        Assert.Contains("only", service.Plan(OfficeUninstallMode.Standard, new[] { c2r }).Single().ExplainEn);
    }

    [Fact]
    public void Languages_AddOnlyMissing_RemoveNeverTheLast_ConfigMatchesTheInstall()
    {
        var one = new[] { "en-us" };
        Assert.True(OfficeToolsLogic.CanAddLanguage(one, "vi-vn"));
        // Language tags compare without case, so "EN-US" counts as already installed and cannot be
        // added twice.
        Assert.False(OfficeToolsLogic.CanAddLanguage(one, "EN-US"));
        // The last remaining language can never be removed; with two, either one can go.
        Assert.False(OfficeToolsLogic.CanRemoveLanguage(one, "en-us"));
        Assert.True(OfficeToolsLogic.CanRemoveLanguage(new[] { "en-us", "vi-vn" }, "vi-vn"));
        var add = XElement.Parse(OfficeToolsLogic.LanguageConfigXml("vi-vn", true)!).Element("Add")!;
        // The added language is pinned to the installed build through Version="MatchInstalled".
        Assert.Equal("MatchInstalled", (string?)add.Attribute("Version"));
        Assert.Equal("vi-vn", (string?)add.Element("Product")!.Element("Language")!.Attribute("ID"));
        Assert.NotNull(XElement.Parse(OfficeToolsLogic.LanguageConfigXml("vi-vn", false)!).Element("Remove"));
    }

    [Theory]
    [InlineData("Word", "reset-word")]
    [InlineData("Excel", "reset-excel")]
    [InlineData("PowerPoint", "reset-ppt")]
    public void ResetCard_AppNameReachesBackedUpKeysAndAlwaysAsks(string app, string id)
    {
        var keys = OfficeToolsLogic.ResetKeys(app);
        Assert.NotEmpty(keys);
        Assert.All(keys, k => Assert.NotNull(OfficeToolsLogic.RegExportArgs(k, @"C:\b\x.reg")));
        Assert.Equal(OfficeToolsLogic.ToolConfirm.Always, OfficeToolsLogic.ConfirmFor(id));
    }

    [Fact]
    public void ChannelButton_VolumeAndOneTimeEditionsAreBlocked_FailureIsShownWithItsCode()
    {
        Assert.False(OfficeToolsLogic.CanChangeChannel(new InstalledOffice { Channel = "PerpetualVL2021" }));
        // The channel guard also looks at release IDs: a 2024 retail product on Current is still
        // refused.
        Assert.False(OfficeToolsLogic.CanChangeChannel(new InstalledOffice { Channel = "Current", ProductReleaseIds = new[] { "ProPlus2024Retail" } }));
        Assert.True(OfficeToolsLogic.CanChangeChannel(new InstalledOffice { Channel = "Current", ProductReleaseIds = new[] { "O365ProPlusRetail" } }));
        // Both renders the text in each UI language; the English one must carry the setting's
        // error code.
        var failed = LanguageManager.Both(() => OfficeToolsLogic.ChannelText(new OfficeToolsLogic.ChannelResult(OfficeToolsLogic.ChannelStep.SettingFailed, 17), "Current")).En;
        Assert.Contains("17", failed);
    }
}
