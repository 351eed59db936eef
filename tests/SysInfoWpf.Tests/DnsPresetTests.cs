using SysInfoWpf.Services;
using Xunit;

namespace SysInfoWpf.Tests;

// Network repair: the DNS preset page marks which preset an adapter uses and checks an applied one.
public class DnsPresetTests
{
    [Fact]
    public void ActivePreset_MapsEitherAddressOfAPairToItsPrimary()
    {
        Assert.Equal("dhcp", DnsPresetLogic.ActivePreset("  ", ""));
        Assert.Equal("8.8.8.8", DnsPresetLogic.ActivePreset("8.8.4.4, 8.8.8.8", ""));
        Assert.Equal("", DnsPresetLogic.ActivePreset("9.9.9.9", ""));
    }

    [Fact]
    public void NicOutcome_FailsOnWrongIpv4PrimaryAndIsPartialOnAnyOtherMiss()
    {
        Assert.Equal(DnsPresetLogic.DnsOutcome.Failed, DnsPresetLogic.NicOutcome(false, true, true, true));
        Assert.Equal(DnsPresetLogic.DnsOutcome.Partial, DnsPresetLogic.NicOutcome(true, true, false, true));
        Assert.Equal(DnsPresetLogic.DnsOutcome.Success, DnsPresetLogic.NicOutcome(true, true, true, true));
    }
}
