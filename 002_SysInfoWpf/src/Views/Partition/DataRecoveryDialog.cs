using System.IO;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services;
using SysInfoWpf.Services.Partition;

namespace SysInfoWpf.Views.Partition;

/// <summary>
/// Deleted-file recovery on a volume or on a lost area (read only): scans the file system found in
/// the boot sector (NTFS MFT records, FAT32/exFAT directory entries) or, on request, carves files
/// by signature; the chosen files are written to a folder on another drive.
/// </summary>
public sealed class DataRecoveryDialog : PDialog
{
    private readonly Func<IBlockDevice> _factory;
    private readonly List<char> _letters;
    private readonly char _source;
    private readonly ListBox _list = new() { Height = 320, SelectionMode = SelectionMode.Extended };
    private readonly TextBlock _status;
    private readonly ProgressBar _bar = new() { Height = 6, Maximum = 1.0, Margin = new Thickness(0, 6, 0, 6) };
    private readonly Button _scan, _deep, _save;
    private CancellationTokenSource? _cts;
    private List<DeletedFile> _found = new();
    private bool _carved;

    /// <summary>A lost area: each call of <paramref name="factory"/> opens a read-only device on it.</summary>
    public DataRecoveryDialog(Window owner, Func<IBlockDevice> factory, string title, int sector, List<char> letters)
        : this(owner, factory, title, letters, '\0') { }

    /// <summary>The volume with drive letter <paramref name="letter"/> on disk <paramref name="disk"/>.</summary>
    public DataRecoveryDialog(Window owner, char letter, int sector, int disk)
        : this(owner, VolumeFactory(letter, sector, disk), L("Khôi phục dữ liệu ổ ", "Recover data on drive ") + letter + ":",
               new List<char>(), letter) { }

    private DataRecoveryDialog(Window owner, Func<IBlockDevice> factory, string title, List<char> letters, char source)
        : base(owner, title, L("Đóng", "Close"), 760)
    {
        // The source letter is upper-cased so it compares directly with the save target's drive
        // letter.
        _factory = factory; _letters = letters; _source = char.ToUpperInvariant(source);
        Text(L("Chỉ ĐỌC ổ nguồn. Tệp cứu được phải lưu sang ổ KHÁC để không ghi đè dữ liệu còn sót.",
               "The source is only READ. Save recovered files to ANOTHER drive so nothing left is overwritten."), 12.5, false, "WarnBrush");
        _scan = new Button { Content = L("Quét tệp đã xóa", "Scan deleted files"), Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
        _deep = new Button { Content = L("Quét sâu (theo chữ ký)", "Deep scan (signatures)"), Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
        _save = new Button { Content = L("Lưu tệp đã chọn...", "Save selected..."), Padding = new Thickness(12, 4, 12, 4), IsEnabled = false };
        _scan.Click += (_, _) => RunScan(false);
        _deep.Click += (_, _) => RunScan(true);
        _save.Click += (_, _) => SaveSelected();
        Body.Children.Add(new WrapPanel { Children = { _scan, _deep, _save }, Margin = new Thickness(0, 8, 0, 0) });
        Body.Children.Add(_bar);
        _status = Text("", 12, false, "TextMutedBrush");
        Body.Children.Add(_list);
        _list.SelectionChanged += (_, _) => _save.IsEnabled = _list.SelectedItems.Count > 0;
        // Closing the dialog cancels any scan still running.
        Closing += (_, _) => _cts?.Cancel();
        Cancel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Each call reads the disk layout again and opens a new device. It throws when the disk or the
    /// letter is no longer found.
    /// </summary>
    private static Func<IBlockDevice> VolumeFactory(char letter, int sector, int disk) => () =>
    {
        var part = DiskPartitionManagerService.ReadLayout().FirstOrDefault(d => d.Number == disk)?.Parts
            .FirstOrDefault(p => char.ToUpperInvariant(p.Letter) == char.ToUpperInvariant(letter))
            ?? throw new InvalidOperationException(L("Không thấy ổ ", "Drive not found: ") + letter + ":");
        // The sector size is never below 512. The sub-range limits reads to the partition's bytes.
        return new SubRangeDevice(new PhysicalDiskDevice(@"\\.\PhysicalDrive" + disk, Math.Max(512, sector), false), part.Offset, part.Size, true);
    };

    private async void RunScan(bool deep)
    {
        // A new scan cancels the previous one. The lambda captures the local cts, so it keeps its
        // own token even after _cts is replaced.
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        // Save stays disabled until the new list has a selection (see SelectionChanged).
        _scan.IsEnabled = _deep.IsEnabled = _save.IsEnabled = false;
        _list.ItemsSource = null;
        _status.Text = L("Đang quét...", "Scanning...");
        // Progress is created on the UI thread, so its reports update the bar there.
        var progress = new Progress<double>(f => _bar.Value = f);
        try
        {
            var (files, carved) = await Task.Run(() =>
            {
                using var dev = _factory();
                void Report(double f) => ((IProgress<double>)progress).Report(f);
                if (deep) return (NtfsUndelete.DeepScanCarve(dev, dev.Length, Report, cts.Token), true);
                var boot = new byte[512];
                // The file system kind comes from the first 512 bytes alone.
                dev.Read(0, boot, 512);
                var kind = BootGeometry.Detect(boot);
                if (kind == BootFsKind.Ntfs)
                {
                    using var v = NtfsUndelete.Open(new SubRangeDevice(dev, 0, dev.Length, false));
                    return (NtfsUndelete.Scan(v, Report, cts.Token), false);
                }
                // FAT results are flagged as carved, so saving never opens an NTFS volume for them
                // and uses RecoverRaw.
                if (kind is BootFsKind.Fat32 or BootFsKind.ExFat) return (FatUndelete.Scan(dev, Report, cts.Token), true);
                throw new InvalidDataException(L("Không nhận ra hệ thống tệp - hãy dùng Quét sâu.", "File system not recognised - use Deep scan."));
            }, cts.Token);
            // Files and mode are stored together so SaveSelected recovers with the matching
            // method.
            _found = files; _carved = carved;
            // Tag holds the DeletedFile that SaveSelected reads back.
            _list.ItemsSource = files.Select(f => new ListBoxItem { Content = f.FolderPath.TrimEnd('\\') + "\\" + f.Name + "  ·  " + f.SizeText + "  ·  " + f.DateText + "  ·  " + f.Integrity, ToolTip = f.Tip, Tag = f }).ToList();
            _status.Text = L($"Tìm thấy {files.Count} tệp.", $"Found {files.Count} files.");
        }
        catch (OperationCanceledException) { _status.Text = L("Đã dừng.", "Stopped."); }
        catch (Exception ex)
        {
            Diag.Silent("DataRecovery.Scan", ex);
            _status.Text = L("Quét lỗi: ", "Scan failed: ") + Diag.UserReason(ex);
        }
        finally { _scan.IsEnabled = _deep.IsEnabled = true; _bar.Value = 0; }
    }

    private async void SaveSelected()
    {
        var picks = _list.SelectedItems.OfType<ListBoxItem>().Select(i => (DeletedFile)i.Tag).ToList();
        if (picks.Count == 0) return;
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = L("Chọn thư mục lưu (ổ khác)", "Choose a folder (another drive)") };
        if (dlg.ShowDialog(this) != true) return;
        var dest = dlg.FolderName;
        // Never onto the drive being recovered, nor (for a lost area) onto a volume of the same disk.
        char target = dest.Length > 0 ? char.ToUpperInvariant(dest[0]) : '\0';
        // A volume dialog has an empty letter list and checks only its own letter. A lost area
        // checks the letters passed in.
        if (target == _source || _letters.Any(l => char.ToUpperInvariant(l) == target))
        { PMsg.Warn(this, L("Hãy lưu sang ổ khác với ổ đang khôi phục.", "Save to a drive other than the one being recovered."), Title); return; }
        _save.IsEnabled = false;
        int ok = 0; var errors = new List<string>();
        await Task.Run(() =>
        {
            using var dev = _factory();
            // The NTFS volume is opened only for non-carved results. A null using is allowed and
            // disposes nothing.
            using var vol = _carved ? null : NtfsUndelete.Open(new SubRangeDevice(dev, 0, dev.Length, false));
            foreach (var f in picks)
            {
                // The leading backslash is trimmed so Path.Combine does not treat the folder as
                // rooted and drop dest. Invalid name characters are removed, so "a:b?.txt" becomes
                // "ab.txt".
                var path = Path.Combine(dest, RecoveryPath.Canon(f.FolderPath).TrimStart('\\'), string.Concat(f.Name.Split(Path.GetInvalidFileNameChars())));
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    // Files marked IsRawCarved go through raw recovery even inside an NTFS result.
                    if (vol != null && !f.IsRawCarved) NtfsUndelete.Recover(vol, f, path);
                    else NtfsUndelete.RecoverRaw(dev, f, path);
                    ok++;
                }
                catch (Exception ex) { errors.Add(f.Name + ": " + Diag.UserReason(ex)); }
            }
        });
        _save.IsEnabled = true;
        var msg = L($"Đã lưu {ok}/{picks.Count} tệp vào {dest}.", $"Saved {ok}/{picks.Count} files to {dest}.")
                  + (errors.Count > 0 ? "\n\n" + string.Join("\n", errors.Take(20)) : "");
        if (errors.Count > 0) PMsg.Warn(this, msg, Title); else PMsg.Info(this, msg, Title);
    }
}
