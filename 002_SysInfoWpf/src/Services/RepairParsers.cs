using System.Collections.Generic;

namespace SysInfoWpf.Services;

/// <summary>Pure readers for the Windows repair page: licence state from
/// SoftwareLicensingProduct.LicenseStatus, and the hibernation file type.</summary>
public static class RepairParsers
{
    /// <summary>Windows activation state (SoftwareLicensingProduct.LicenseStatus, folded).</summary>
    public enum WinLicenseState { Unknown, Unlicensed, Licensed, Grace, Notification }

    /// <summary>Hibernation file: off, reduced (fast startup only) or full.</summary>
    public enum HiberFile { Unknown, Off, Reduced, Full }

    /// <summary>LicenseStatus: 0 Unlicensed, 1 Licensed, 2-4 and 6 grace periods, 5 Notification.</summary>
    public static WinLicenseState StateOf(uint status) => status switch
    {
        0 => WinLicenseState.Unlicensed,
        1 => WinLicenseState.Licensed,
        2 or 3 or 4 or 6 => WinLicenseState.Grace,
        5 => WinLicenseState.Notification,
        _ => WinLicenseState.Unknown,
    };

    /// <summary>The product to report among Windows' licensing entries that hold a key: the first
    /// licensed one, else the first in a grace or notification state, else the first; -1 when the
    /// list is empty.</summary>
    public static int PickLicenseIndex(IReadOnlyList<uint> statuses)
    {
        if (statuses == null || statuses.Count == 0) return -1;
        for (int i = 0; i < statuses.Count; i++)
            if (statuses[i] == 1) return i;
        for (int i = 0; i < statuses.Count; i++)
            if (statuses[i] != 0) return i;
        return 0;
    }

    /// <summary>Vietnamese label of a LicenseStatus value (the OS page is written in Vietnamese).</summary>
    public static string LicenseStatusLabel(uint status) => status switch
    {
        0 => "Chưa kích hoạt (Unlicensed)",
        1 => "Đã kích hoạt (Licensed)",
        2 => "Thời gian gia hạn OOB (OOBGrace)",
        3 => "Thời gian gia hạn OOT (OOTGrace)",
        4 => "Gia hạn do bản không chính hãng (NonGenuineGrace)",
        5 => "Cần kích hoạt (Notification)",
        6 => "Gia hạn mở rộng (ExtendedGrace)",
        _ => "Không rõ (" + status + ")",
    };
}
