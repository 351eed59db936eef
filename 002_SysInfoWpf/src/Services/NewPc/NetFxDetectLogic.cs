namespace SysInfoWpf.Services.NewPc;

/// <summary>
/// Phát hiện .NET Framework 4.8 / 3.5 + quyết định hub — pure, không
/// đụng OS. Giá trị `Release` DWORD ≥ 528040 nghĩa là .NET Framework 4.8 đã cài.
/// </summary>
public static class NetFxDetectLogic
{
    /// <summary>Giá trị `Release` tối thiểu của .NET Framework 4.8.</summary>
    public const int Release48 = 528040;

    /// <summary>Giá trị `Release` tối thiểu của .NET Framework 4.8.1.</summary>
    public const int Release481 = 533320;

    // Build Windows từ đó .NET 3.5 được cài bằng bộ cài riêng.
    public const int StandaloneNetFx35Build = 28000;

    /// <summary>winget id của .NET Framework 4.8 Runtime.</summary>
    public const string Runtime48WingetId = "Microsoft.DotNet.Framework.Runtime";

    /// <summary>Cài .NET 4.8 qua hub chỉ khi .NET 4.8 chưa có và catalog cho phép cài.</summary>
    public static bool Install48ViaHub(int? release, bool catalogInstallable)
        => Classify48(release) != NewPcState.Present && catalogInstallable;

    /// <summary>Đọc lại registry sau khi cài: chỉ báo Success khi `Release` đạt
    /// ngưỡng 4.8, nếu không thì Failed.</summary>
    public static NewPcResult After48Install(NewPcResult hub, int? releaseAfter)
    {
        // Only Present, Success and Failed hub results are re-checked, and any other state is
        // returned unchanged. A Failed result still becomes Success if the registry now shows 4.8.
        if (hub.State != NewPcState.Present && hub.State != NewPcState.Success
            && hub.State != NewPcState.Failed)
            return hub;
        if (hub.State == NewPcState.NeedsReboot)
            return hub;
        // A null read-back is not Present, so it yields Failed.
        return Classify48(releaseAfter) == NewPcState.Present
            ? new(NewPcState.Success,
                "Đã đọc lại: .NET Framework " + VersionName(releaseAfter),
                "Read back: .NET Framework " + VersionName(releaseAfter))
            : new(NewPcState.Failed,
                "Đọc lại registry chưa thấy .NET Framework 4.8 sau khi cài",
                "Registry read-back does not show .NET Framework 4.8 after installing");
    }

    /// <summary>Present khi `Install` = 1; nếu không, build dưới
    /// <see cref="StandaloneNetFx35Build"/> dùng tính năng Windows, còn lại dùng bộ cài riêng.</summary>
    public static NetFx35Path Classify35(int? install, int osBuild) =>
        install == 1 ? NetFx35Path.Present
        : osBuild < StandaloneNetFx35Build ? NetFx35Path.WindowsFeature
        : NetFx35Path.StandaloneInstaller;

    /// <summary>Present khi `Release` ≥ <see cref="Release48"/>.</summary>
    public static NewPcState Classify48(int? release) =>
        release >= Release48 ? NewPcState.Present : NewPcState.NeedsAction;

    /// <summary>Tên phiên bản .NET Framework theo `Release`; rỗng nếu không xác định.</summary>
    public static string VersionName(int? release)
    {
        if (release is not int r) return "";
        if (r >= Release481) return "4.8.1";
        // Thresholds are tested from highest to lowest, so each value maps to the newest version
        // it reaches. Below the 4.5 threshold the result is empty.
        return r >= Release48 ? "4.8"
            : r >= 461808 ? "4.7.2"
            : r >= 461308 ? "4.7.1"
            : r >= 460798 ? "4.7"
            : r >= 394802 ? "4.6.2"
            : r >= 394254 ? "4.6.1"
            : r >= 393295 ? "4.6"
            : r >= 379893 ? "4.5.2"
            : r >= 378675 ? "4.5.1"
            : r >= 378389 ? "4.5" : "";
    }
}
