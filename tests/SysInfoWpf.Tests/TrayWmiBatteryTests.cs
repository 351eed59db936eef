using System;
using System.Reflection;
using System.Runtime.InteropServices;
using SysInfo.Services;
using SysInfoWpf.Services;
using SysInfoWpf.Views;
using Xunit;

namespace SysInfoWpf.Tests;

// The WMI fault count behind the self-repair and the battery test history table (row texts,
// details, delete). The tray's GPU temperature cell reads App.Sensors, which needs WPF at run time.
public class TrayWmiBatteryTests
{
    // ---------- one test a job ----------

    private static int WmiErrors() =>
        (int)typeof(SelfHealService).GetField("_wmiErrors", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    [Fact]
    public void Wmi_ARealFaultIsCountedOncePerQuery_AMissingClassIsNot()
    {
        string q = "Test_" + Guid.NewGuid().ToString("N");
        int before = WmiErrors();
        // The RPC server is unavailable: WMI itself is down.
        var down = new COMException("The RPC server is unavailable.", unchecked((int)0x800706BA));
        Wmi.Failed(@"root\cimv2", "Test", q, down);
        Assert.Equal(before + 1, WmiErrors());
        Wmi.Failed(@"root\cimv2", "Test", q, down);
        Assert.Equal(before + 1, WmiErrors());

        // WBEM_E_INVALID_CLASS: a class this machine lacks; access denied without admin.
        Wmi.Failed(@"root\wmi", "Test", q, new COMException("Invalid class", unchecked((int)0x80041010)));
        Wmi.Failed(@"root\x", "Test", q, new UnauthorizedAccessException());
        Assert.Equal(before + 1, WmiErrors());
    }

    private static BatterySession Session(BatterySessionStatus status) => new()
    {
        Id = Guid.NewGuid().ToString("N"),
        StartTime = new DateTime(2026, 3, 5, 14, 7, 0),
        ElapsedSec = 3725,
        DropPercent = 20,
        DesignCapacityMWh = 50000,
        FullChargeCapacityMWh = 40000,
        Status = status,
        Steps = { new BatterySessionStep { FromPercent = 90, ToPercent = 89, DurationSec = 60, RateKnown = true, RateMW = 8000 } },
    };

    [Fact]
    public void BatteryHistory_RowShowsTheSessionsColumnsAndItsDetails()
    {
        var s = Session(BatterySessionStatus.TargetReached);
        var (vi, en) = LanguageManager.Both(() =>
        {
            var r = BatteryHistoryRows.Row(s, null);
            return string.Join(" | ", r.StartText, r.DurationText, r.DropText, r.RateText, r.DesignText, r.FullText,
                r.WearText, r.HealthText, r.ViewText, r.DeleteText, r.CanDelete);
        });
        Assert.Equal("05/03/2026 14:07 | 01:02:05 | 20% / 8.000 mWh | 8.000 mW | 50.000 mWh | 40.000 mWh | 20,0% | Khá | Xem chi tiết | Xóa | True", vi);
        Assert.Equal("05/03/2026 14:07 | 01:02:05 | 20% / 8,000 mWh | 8,000 mW | 50,000 mWh | 40,000 mWh | 20.0% | Fair | View Details | Delete | True", en);

        var detail = LanguageManager.Both(() => BatteryHistoryRows.Detail(s)).Vi;
        Assert.Contains("Số nấc % ghi nhận: 1", detail);
        Assert.Contains("Trạng thái phiên: Hoàn tất", detail);
        Assert.Contains("Lý do kết thúc: N/A", detail);
    }

    // ---------- rules and error paths ----------

    [Fact]
    public void BatteryHistory_WithoutCapacitiesShowsNA()
    {
        var s = Session(BatterySessionStatus.Stopped);
        s.DesignCapacityMWh = 0; s.FullChargeCapacityMWh = 0; s.Steps.Clear();
        var r = LanguageManager.Both(() => { var x = BatteryHistoryRows.Row(s, null); return string.Join(" | ", x.DropText, x.RateText, x.DesignText, x.WearText, x.HealthText); }).Vi;
        Assert.Equal("20% | N/A | N/A | N/A | N/A", r);
    }

    [Fact]
    public void BatteryHistory_DeleteRefusesTheRunningSessionWithoutAsking()
    {
        var s = Session(BatterySessionStatus.Stopped);
        var row = BatteryHistoryRows.Row(s, runningId: s.Id);
        Assert.False(row.CanDelete);
        Assert.Equal("Đang test", LanguageManager.Both(() => BatteryHistoryRows.Row(s, s.Id).HealthText).Vi);

        string? refused = null;
        bool asked = false;
        Assert.False(BatteryHistoryRows.Delete(row, s.Id, m => refused = m, _ => asked = true));
        Assert.Equal(LanguageManager.T("bh.err.running"), refused);
        Assert.False(asked);
    }
}
