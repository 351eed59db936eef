using System.Globalization;

namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>
/// Code is a fixed key per issue kind: "disk", "admin", "running" or "reboot".
/// </summary>
public sealed record PreCheckIssue(PreCheckLevel Level, string Code, string Vi, string En);

/// <summary>Một gói trong đợt cài cần kiểm tra trước.</summary>
public sealed record PreCheckItem(
    string Name, InstallerType Type, long SizeBytes, bool MachineWide, bool Installed);

/// <summary>Đầu vào kiểm tra trước khi cài. FreeBytes null = không biết dung lượng trống (bỏ qua kiểm tra đĩa).</summary>
public sealed record PreCheckInput(
    IReadOnlyList<PreCheckItem> Items,
    long? FreeBytes,
    bool IsAdmin,
    bool PendingReboot,
    IReadOnlyCollection<string> RunningProcesses);

/// <summary>Kiểm tra trước khi cài một đợt: chỉ phát hiện và báo — thiếu chỗ trống trên đĩa, cần quyền
/// quản trị, ứng dụng đang mở, Windows đang chờ khởi động lại.</summary>
public static class InstallPreCheck
{
    /// <summary>Khoảng trống dự phòng cộng thêm vào tổng dung lượng các gói.</summary>
    public const long MarginBytes = 64L * 1024 * 1024;

    public static List<PreCheckIssue> Run(PreCheckInput input)
    {
        var o = new List<PreCheckIssue>();
        // A null input counts as an empty batch. With no items, no issue is reported, not even a
        // pending restart.
        var items = input?.Items ?? Array.Empty<PreCheckItem>();
        if (items.Count == 0) return o;

        // Chỉ cộng các gói có kích thước biết trước (SizeBytes > 0).
        long total = items.Where(i => i.SizeBytes > 0).Sum(i => i.SizeBytes);
        // Example: packages of 100 MiB and 200 MiB plus the 64 MiB margin need 364 MiB, so 350 MiB
        // free raises Block. If no package has a known size, or FreeBytes is null, the disk check
        // is skipped.
        if (total > 0 && input!.FreeBytes is long free && free < total + MarginBytes)
        {
            var need = Mb(total + MarginBytes); var have = Mb(free);
            o.Add(new PreCheckIssue(PreCheckLevel.Block, "disk",
                $"Ổ đĩa không đủ chỗ: cần khoảng {need} MB cho các gói tải thẳng, còn trống {have} MB. Dọn bớt ổ rồi cài lại.",
                $"Not enough disk space: about {need} MB needed for the direct packages, {have} MB free. Free up space, then install again."));
        }

        // input is non-null here, because a null input already returned above.
        if (!input!.IsAdmin)
        {
            // MachineWide packages are listed even when already installed, and this is only Info.
            var names = items.Where(i => i.MachineWide).Select(i => i.Name).ToList();
            if (names.Count > 0)
            {
                var joined = string.Join(", ", names);
                o.Add(new PreCheckIssue(PreCheckLevel.Info, "admin",
                    $"Cần quyền quản trị (Windows sẽ hỏi UAC): {joined}",
                    $"Administrator rights needed (Windows will show a UAC prompt): {joined}"));
            }
        }

        // Gói đã cài mà ứng dụng của nó đang chạy.
        var run = items.Where(i => i.Installed && LooksRunning(i.Name, input.RunningProcesses)).Select(i => i.Name).ToList();
        if (run.Count > 0)
        {
            var joined = string.Join(", ", run);
            o.Add(new PreCheckIssue(PreCheckLevel.Warn, "running",
                $"Ứng dụng đang mở: {joined}. Nên lưu việc đang làm và đóng chúng trước — trình cài có thể lỗi hoặc đóng ngang ứng dụng.",
                "Apps currently open: " + joined + ". Save your work and close them first — the installer may fail or close them abruptly."));
        }

        // Raised as Warn only when the batch holds an MSI package; otherwise it is Info.
        if (input.PendingReboot)
        {
            bool msi = items.Any(i => i.Type == InstallerType.Msi);
            o.Add(msi
                ? new PreCheckIssue(PreCheckLevel.Warn, "reboot",
                    "Windows đang chờ khởi động lại: gói MSI trong đợt này có thể lỗi. Nếu lỗi, khởi động lại máy rồi cài lại.",
                    "Windows is waiting for a restart: the MSI packages in this batch may fail. If they do, restart the PC and install again.")
                : new PreCheckIssue(PreCheckLevel.Info, "reboot",
                    "Windows đang chờ khởi động lại.", "Windows is waiting for a restart."));
        }
        return o;
    }

    /// <summary>So tên tiến trình (bỏ ".exe", chữ thường) với tên lõi của app, tên lõi bỏ dấu cách,
    /// hoặc từ cuối của tên lõi; tên ngắn hơn 4 ký tự không tính.</summary>
    public static bool LooksRunning(string appName, IEnumerable<string>? processes)
    {
        var core = SoftwareDetectLogic.CoreName(appName);
        // Core names shorter than 4 characters never match, and neither do process names that
        // short.
        if (core.Length < 4 || processes is null) return false;
        var tight = core.Replace(" ", "");
        // With no space, LastIndexOf gives -1 and last is the whole core. Example: core "photo
        // viewer" gives tight "photoviewer" and last "viewer", so process "Viewer.EXE" (becoming
        // "viewer") matches.
        var last = core[(core.LastIndexOf(' ') + 1)..];
        foreach (var raw in processes)
        {
            var p = (raw ?? "").Trim().ToLowerInvariant();
            if (p.EndsWith(".exe", StringComparison.Ordinal)) p = p[..^4];
            if (p.Length < 4) continue;
            // The comparison is exact and ordinal. The process side is lowercased, but core is
            // used as CoreName returns it.
            if (p == core || p == tight || (last.Length >= 4 && p == last)) return true;
        }
        return false;
    }

    /// <summary>
    /// Integer division rounds down, so 1,610,612,735 bytes gives "1,535". N0 with the invariant
    /// culture groups thousands with commas.
    /// </summary>
    private static string Mb(long b) => (b / (1024 * 1024)).ToString("N0", CultureInfo.InvariantCulture);
}
