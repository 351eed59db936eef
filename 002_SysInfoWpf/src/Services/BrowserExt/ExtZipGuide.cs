using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using SysInfoWpf.Views;

namespace SysInfoWpf.Services.BrowserExt;

/// <summary>Outcome of unpacking one personal (ZIP) extension build.</summary>
public sealed record ExtZipResult(bool Ok, string? Folder, string Vi = "", string En = "");

/// <summary>
/// Personal extension builds that no store hosts (<see cref="BrowserExtension.UsesZip"/>): the ZIP is
/// downloaded, checked against the catalog's size and SHA-256, unpacked into a folder of its own, and
/// the user is shown how to load it ("Load unpacked" on the browser's extensions page).
/// </summary>
public static class ExtZipGuide
{
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>The folder the extension is unpacked into (one per catalog entry).</summary>
    public static string FolderOf(BrowserExtension e)
        => Path.Combine(AppPaths.Local, "BrowserExtensions", e?.Id ?? "");

    /// <summary>True when <paramref name="data"/> has the catalog's size (when given) and SHA-256.</summary>
    public static bool Verify(byte[] data, long size, string sha256)
        => data != null && (size <= 0 || data.LongLength == size)
           && string.Equals(Convert.ToHexString(SHA256.HashData(data)), sha256 ?? "", StringComparison.OrdinalIgnoreCase);

    /// <summary>Unpacks <paramref name="zip"/> into <paramref name="folder"/>, replacing what was there.
    /// Every entry must land inside the folder.</summary>
    public static void Unpack(Stream zip, string folder)
    {
        var full = Path.GetFullPath(folder).TrimEnd('\\', '/');
        var tmp = full + ".new";
        if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
        Directory.CreateDirectory(tmp);
        using (var a = new ZipArchive(zip, ZipArchiveMode.Read))
        {
            foreach (var entry in a.Entries)
            {
                var dest = Path.GetFullPath(Path.Combine(tmp, entry.FullName));
                if (!dest.StartsWith(tmp + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("zip entry outside the folder: " + entry.FullName);
                if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\")) { Directory.CreateDirectory(dest); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                entry.ExtractToFile(dest, overwrite: true);
            }
        }
        if (Directory.Exists(full)) Directory.Delete(full, true);
        Directory.Move(tmp, full);
    }

    /// <summary>Downloads, checks and unpacks the extension's ZIP.</summary>
    public static async Task<ExtZipResult> InstallAsync(BrowserExtension ext)
    {
        if (ext == null || !ext.HasZip)
            return new ExtZipResult(false, null, "không có gói ZIP hợp lệ trong danh mục", "no valid ZIP package in the catalog");
        try
        {
            var data = await Http.GetByteArrayAsync(ext.ZipUrl).ConfigureAwait(false);
            if (data.LongLength > BrowserExtensionParser.MaxZipBytes || !Verify(data, ext.ZipSize, ext.ZipSha256))
                return new ExtZipResult(false, null, "tệp tải về không khớp mã kiểm tra (SHA-256) — không cài",
                    "the download does not match its checksum (SHA-256) — not installed");
            var folder = FolderOf(ext);
            using (var ms = new MemoryStream(data)) Unpack(ms, folder);
            return new ExtZipResult(true, folder);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Diag.Log("InstallHub", "Warn", "zip download " + ext.Id, ex);
            return new ExtZipResult(false, null, "không tải được gói ZIP (kiểm tra mạng)", "could not download the ZIP (check the network)");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Diag.Log("InstallHub", "Warn", "zip unpack " + ext.Id, ex);
            return new ExtZipResult(false, null, "không giải nén được: " + ex.Message, "could not unpack: " + ex.Message);
        }
    }

    /// <summary>How to load the unpacked folder; offers to open it in Explorer.</summary>
    public static void ShowInstalled(Window? owner, BrowserExtension ext, string folder, bool update)
    {
        var head = update
            ? L($"Đã cập nhật bản giải nén của {ext.DisplayName}.", $"Updated the unpacked copy of {ext.DisplayName}.")
            : L($"Đã giải nén {ext.DisplayName} vào:", $"Unpacked {ext.DisplayName} to:");
        var steps = update
            ? L("Mở trang tiện ích của trình duyệt (chrome://extensions hoặc edge://extensions) và bấm Tải lại (↻) trên tiện ích.",
                "Open the browser's extensions page (chrome://extensions or edge://extensions) and press Reload (↻) on the extension.")
            : L("1. Mở chrome://extensions (hoặc edge://extensions).\n2. Bật Chế độ nhà phát triển.\n3. Bấm \"Tải tiện ích đã giải nén\" và chọn thư mục trên.",
                "1. Open chrome://extensions (or edge://extensions).\n2. Turn on Developer mode.\n3. Click \"Load unpacked\" and pick the folder above.");
        if (AppDialog.Confirm(owner, head + "\n" + folder + "\n\n" + steps, L("Tiện ích cá nhân (ZIP)", "Personal extension (ZIP)"),
                L("Mở thư mục", "Open folder"), L("Đóng", "Close"), MessageBoxImage.Information))
            OpenFolder(folder);
    }

    /// <summary>Tells the user the copy is gone and the browser still lists it until removed there.</summary>
    public static void ShowRemoved(Window? owner, BrowserExtension e, string folder)
        => AppDialog.Show(owner,
            L($"Đã xoá bản giải nén của {e.DisplayName} ({folder}).\n\nTrình duyệt vẫn hiện tiện ích này cho tới khi bạn bấm Gỡ trên trang chrome://extensions / edge://extensions.",
              $"Deleted the unpacked copy of {e.DisplayName} ({folder}).\n\nThe browser still lists it until you press Remove on chrome://extensions / edge://extensions."),
            L("Tiện ích cá nhân (ZIP)", "Personal extension (ZIP)"), MessageBoxButton.OK, MessageBoxImage.Information);

    private static void OpenFolder(string folder)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true }); }
        catch (Exception ex) { Diag.Silent("ExtZipGuide.open", ex); }
    }
}
