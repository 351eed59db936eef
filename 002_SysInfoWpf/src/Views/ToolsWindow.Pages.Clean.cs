using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Prefs;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Clean": temp files, Zalo folders, the Recycle Bin, old Windows
/// update files (StorageToolsService), duplicate files and large files left unused
/// (DuplicateFinderService).</summary>
public sealed partial class ToolsWindow
{
    private StorageToolsService.TempPreview? _tempPreview;
    private List<DuplicateFileGroup>? _dups;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? root, uint flags);

    partial void BuildCleanPage(StackPanel p)
    {
        var junk = Section(p, L("Dọn rác", "Junk cleanup"),
            L("Quét tệp tạm và bộ nhớ đệm trước, xem dung lượng rồi mới xóa.", "Scan temp files and caches first, check the size, then delete."));
        var log = Log(null);
        // The file-age mode (StorageToolsService.IsOldEnough: 0 older than 1 hour, 1 every unlocked
        // temp file, 2 older than 7 days), kept in the pref clean.temp_age; the scans take it.
        var age = new ComboBox { Name = "CmbTempAge", MinWidth = 220, Margin = new Thickness(0, 0, 8, 8), ToolTip = L("Chế độ lọc tuổi tệp", "File-age mode") };
        foreach (var m in new[] { L("An toàn (tệp cũ hơn 1 giờ)", "Safe (files older than 1 hour)"), L("Tất cả tệp tạm không bị khóa", "All unlocked temp files"), L("Chỉ tệp cũ hơn 7 ngày", "Only files older than 7 days") })
            age.Items.Add(m);
        age.SelectedIndex = (int)UserPrefs.Current.Get<long>("clean.temp_age", 0);
        age.SelectionChanged += (_, _) => UserPrefs.Current.Set("clean.temp_age", (long)age.SelectedIndex);
        junk.Children.Add(age);
        static StorageToolsService.TempPreview Scan() => StorageToolsService.PreviewTempByMode(CancellationToken.None, (int)UserPrefs.Current.Get<long>("clean.temp_age", 0));
        Act(junk, log, "BtnScanTemp", L("Quét rác Temp", "Scan temp files"), async () =>
        {
            _tempPreview = await Task.Run(Scan);
            var sb = new StringBuilder(L("Có thể dọn ", "Can free ") + StorageToolsService.FormatBytes(_tempPreview.Bytes)
                + " (" + _tempPreview.EligibleFiles.Count + L(" tệp)", " files)"));
            foreach (var c in StorageToolsService.GroupTempCategories(_tempPreview.Categories).Take(12)) sb.Append("\n   ").Append(c.Category).Append(": ").Append(c.SizeText);
            return sb.ToString();
        }, main: true);
        Act(junk, log, "BtnCleanTemp", L("Dọn rác Temp", "Clean temp files"), async () =>
        {
            var pv = _tempPreview ?? await Task.Run(Scan);
            if (!Ask(L("Dọn rác Temp", "Clean temp files"), L("Xóa ", "Delete ") + pv.EligibleFiles.Count + L(" tệp tạm (", " temp files (") + StorageToolsService.FormatBytes(pv.Bytes) + ")?")) return null;
            var r = await Task.Run(() => StorageToolsService.DeletePreviewedTemp(pv, CancellationToken.None));
            _tempPreview = null;
            return L("Đã xóa ", "Deleted ") + r.Deleted + L(" tệp, giải phóng ", " files, freed ") + StorageToolsService.FormatBytes(r.Bytes)
                + (r.Skipped > 0 ? L(", bỏ qua ", ", skipped ") + r.Skipped + L(" tệp đang dùng", " files in use") : "");
        });
        Act(junk, log, "BtnEmptyRecycleBin", L("Làm trống Thùng rác", "Empty the Recycle Bin"), async () =>
        {
            if (!Ask(L("Làm trống Thùng rác", "Empty the Recycle Bin"), L("Xóa vĩnh viễn mọi mục trong Thùng rác của mọi ổ?", "Permanently delete everything in the Recycle Bin of every drive?"), true)) return null;
            // 7 = no confirmation, no progress UI, no sound.
            int hr = await Task.Run(() => SHEmptyRecycleBin(IntPtr.Zero, null, 7));
            return hr == 0 || hr == unchecked((int)0x8000FFFF) ? L("Đã làm trống Thùng rác.", "Recycle Bin emptied.") : L("Không làm trống được (mã ", "Could not empty it (code ") + hr.ToString("X8") + ")";
        });
        Act(junk, log, "BtnCleanupWindowsUpdate", L("Dọn file cập nhật cũ (DISM)", "Clean old update files (DISM)"), async () =>
        {
            if (!Ask(L("Dọn file cập nhật cũ", "Clean old update files"), L("Chạy DISM /StartComponentCleanup (có thể mất vài phút, cần quyền Administrator).", "Runs DISM /StartComponentCleanup (may take a few minutes, needs Administrator)."))) return null;
            return await RunToolAsync("dism.exe", "/online /cleanup-image /startcomponentcleanup");
        });

        var zalo = Section(p, L("Quản lý Zalo", "Zalo folders"), L("Tìm thư mục dữ liệu Zalo và dung lượng của chúng.", "Finds Zalo's data folders and their sizes."));
        List<StorageToolsService.FolderUsage>? zaloRows = null;
        Act(zalo, log, "BtnScanZalo", L("Quét dung lượng Zalo", "Scan Zalo usage"), async () =>
        {
            var rows = zaloRows = await Task.Run(() => StorageToolsService.FindZalo(CancellationToken.None));
            if (rows.Count == 0) return L("Không tìm thấy dữ liệu Zalo.", "No Zalo data found.");
            var sb = new StringBuilder(L("Zalo dùng ", "Zalo uses ") + StorageToolsService.FormatBytes(StorageToolsService.SumTopLevel(rows)));
            foreach (var r in rows.Take(15)) sb.Append("\n   ").Append(r.Path).Append(": ").Append(r.Size);
            return sb.ToString();
        });
        // Only the rows that are Zalo's received-files folders are recycled (chat data stays).
        Act(zalo, log, "BtnRecycleZalo", L("Chuyển tệp Zalo đã nhận vào Thùng rác", "Send Zalo's received files to the Recycle Bin"), async () =>
        {
            var rows = zaloRows ?? await Task.Run(() => StorageToolsService.FindZalo(CancellationToken.None));
            var dirs = rows.Where(r => StorageToolsService.IsReceivedFiles(r.Path)).Select(r => r.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (dirs.Count == 0) return L("Không tìm thấy thư mục \"Zalo Received Files\".", "No \"Zalo Received Files\" folder found.");
            var files = await Task.Run(() => dirs.SelectMany(d => System.IO.Directory.EnumerateFiles(d, "*",
                new System.IO.EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })).ToList());
            if (files.Count == 0) return L("Thư mục tệp Zalo đã nhận đang trống.", "Zalo's received-files folder is empty.");
            long bytes = await Task.Run(() => files.Sum(f => new System.IO.FileInfo(f).Length));
            if (!Ask(L("Dọn tệp Zalo đã nhận", "Clean Zalo's received files"), L("Chuyển ", "Send ") + files.Count + L(" tệp (", " files (") + StorageToolsService.FormatBytes(bytes)
                + L(") trong ", ") in ") + string.Join(", ", dirs) + L(" vào Thùng rác?", " to the Recycle Bin?"))) return null;
            var r = await RunStaResult(() => DuplicateFinderService.DeleteFilesToRecycleBinEx(files));
            zaloRows = null;
            return L("Đã chuyển ", "Recycled ") + r.Deleted + L(" tệp, bỏ qua ", " files, skipped ") + r.Skipped
                + (r.Warnings.Count > 0 ? "\n   " + string.Join("\n   ", r.Warnings.Take(10)) : "");
        });
        Opener(zalo, null, L("Mở thư mục Zalo", "Open the Zalo folder"), () =>
            ShellLaunch.OpenFolder(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "Zalo Received Files")));

        var dup = Section(p, L("Tìm tệp trùng lặp", "Find duplicate files"), null, "PnlDup");
        Act(dup, log, "BtnDupScan", L("Quét tệp trùng…", "Scan for duplicates…"), async () =>
        {
            var root = PickFolder(L("Chọn thư mục để tìm tệp trùng", "Pick a folder to search for duplicates"));
            if (root == null) return null;
            _dups = await DuplicateFinderService.ScanDuplicatesAsync(root, 1024 * 1024, CancellationToken.None, null);
            if (_dups.Count == 0) return L("Không có tệp trùng (≥ 1 MB) trong ", "No duplicates (≥ 1 MB) in ") + root;
            long waste = _dups.Sum(g => g.FileSize * Math.Max(0, g.Files.Count - 1));
            var sb = new StringBuilder(_dups.Count + L(" nhóm trùng, thừa ", " duplicate groups, ") + StorageToolsService.FormatBytes(waste) + L("", " wasted"));
            foreach (var g in _dups.Take(20))
                sb.Append("\n   ").Append(g.FileSizeFormatted).Append(" × ").Append(g.Files.Count).Append(": ").Append(string.Join(" | ", g.Files.Select(f => f.FullPath)));
            return sb.ToString();
        });
        Act(dup, log, "BtnDupDelete", L("Chuyển bản trùng vào Thùng rác", "Send the copies to the Recycle Bin"), async () =>
        {
            if (_dups == null || _dups.Count == 0) return L("Hãy quét tệp trùng trước.", "Scan for duplicates first.");
            // Keeps the newest file of each group and recycles the others.
            var extra = _dups.SelectMany(g => g.Files.OrderByDescending(f => f.LastModified).Skip(1)).Select(f => f.FullPath).ToList();
            if (!Ask(L("Xóa tệp trùng", "Delete duplicates"), L("Giữ bản mới nhất mỗi nhóm, chuyển ", "Keep the newest file of each group and send ") + extra.Count + L(" bản còn lại vào Thùng rác?", " other copies to the Recycle Bin?"))) return null;
            var r = await RunStaResult(() => DuplicateFinderService.DeleteFilesToRecycleBinEx(extra));
            _dups = null;
            return L("Đã chuyển ", "Recycled ") + r.Deleted + L(" tệp, bỏ qua ", " files, skipped ") + r.Skipped
                + (r.Warnings.Count > 0 ? "\n   " + string.Join("\n   ", r.Warnings.Take(10)) : "");
        });

        var stale = Section(p, L("Tệp lớn lâu không dùng", "Large files left unused"), L("Tệp từ 100 MB, không đổi trong 180 ngày.", "Files of 100 MB or more, unchanged for 180 days."), "PnlStale");
        Act(stale, log, "BtnStaleScan", L("Quét tệp lớn cũ…", "Scan for old large files…"), async () =>
        {
            var root = PickFolder(L("Chọn thư mục để quét", "Pick a folder to scan"));
            if (root == null) return null;
            var items = await DuplicateFinderService.ScanStaleLargeFilesAsync(root, 100L * 1024 * 1024, 180, CancellationToken.None, null);
            if (items.Count == 0) return L("Không có tệp lớn lâu không dùng trong ", "No old large files in ") + root;
            var sb = new StringBuilder(items.Count + L(" tệp, tổng ", " files, ") + StorageToolsService.FormatBytes(items.Sum(i => i.SizeBytes)));
            foreach (var i in items.Take(30)) sb.Append("\n   ").Append(i.SizeFormatted).Append("  ").Append(i.DaysInactive).Append(L(" ngày  ", " days  ")).Append(i.FullPath);
            return sb.ToString();
        });

        p.Children.Add(log);
    }

    private string? PickFolder(string title)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = title };
        return dlg.ShowDialog(this) == true ? dlg.FolderName : null;
    }

    private static async Task<T> RunStaResult<T>(Func<T> work)
    {
        T result = default!;
        await RunStaAsync(() => result = work());
        return result;
    }

    /// <summary>Runs a console tool hidden and returns its exit code and output, read in the tool's
    /// own encoding (WindowsRepairService.OutputEncodingOf). With <paramref name="progress"/>, a line
    /// that holds a percentage (SFC, DISM) reports it there instead of joining the output.</summary>
    private static Task<string> RunToolAsync(string exe, string args, IProgress<int>? progress = null) => Task.Run(() =>
    {
        var enc = WindowsRepairService.OutputEncodingOf(exe);
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = enc, StandardErrorEncoding = enc,
        };
        using var pr = Process.Start(psi)!;
        var err = pr.StandardError.ReadToEndAsync();
        var output = new StringBuilder();
        for (string? line; (line = pr.StandardOutput.ReadLine()) != null;)
        {
            var pct = progress == null ? null : RepairProgressParser.ParsePercent(line);
            if (pct != null) progress!.Report(RepairProgressParser.MapToOverall(pct.Value, 0, 100));
            else output.AppendLine(line.Replace("\0", ""));
        }
        pr.WaitForExit();
        string text = (output + "\n" + err.Result).Trim();
        if (text.Length > 4000) text = text[^4000..];
        return (pr.ExitCode == 0 ? "✔ " : "✖ ") + exe + " (" + pr.ExitCode + ")\n" + text;
    });
}
