using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SysInfoWpf.Services;

/// <summary>
/// Khôi phục các ứng dụng Microsoft quan trọng đã bị gỡ: trước hết đăng ký lại gói
/// còn trên máy; nếu không được thì cài lại BẢN CHÍNH CHỦ (Store qua wsreset -i,
/// các ứng dụng khác qua winget nguồn msstore); cuối cùng mở trang Microsoft Store.
/// Lỗi được ghi qua Diag.Log.
/// </summary>
public static class AppRestoreService
{
    /// <summary>Danh mục có thể khôi phục. PackageName = gói Appx xét có mặt không;
    /// StoreId = mã Microsoft Store (9xxxxxxxxxxx) để tải bản chính chủ qua winget.</summary>
    public static List<AppRestoreEntry> Catalog() => new()
    {
        E("Máy tính (Calculator)",        "Microsoft.WindowsCalculator", "9WZDNCRFHVN5"),
        E("Ảnh (Photos)",                 "Microsoft.Windows.Photos",    "9WZDNCRFJBH4"),
        E("Microsoft Store",              "Microsoft.WindowsStore",      "9WZDNCRFJBMP"),
        E("Paint",                        "Microsoft.Paint",             "9PCFS5B6T72H"),
        E("Notepad",                      "Microsoft.WindowsNotepad",    "9MSMLRH6LZF3"),
        E("Công cụ cắt ảnh (Snipping Tool)", "Microsoft.ScreenSketch",   "9MZ95KL8MR0L"),
        E("Máy ảnh (Camera)",             "Microsoft.WindowsCamera",     "9WZDNCRFJBBG"),
        E("Đồng hồ & Báo thức",           "Microsoft.WindowsAlarms",     "9WZDNCRFJ3PR"),
        E("Ghi âm (Sound Recorder)",      "Microsoft.WindowsSoundRecorder","9WZDNCRFHWKN"),
        E("Media Player",                 "Microsoft.ZuneMusic",         "9WZDNCRFJ3PT"),
        E("Sticky Notes",                 "Microsoft.MicrosoftStickyNotes","9NBLGGH4QGHW"),
        E("Windows Terminal",             "Microsoft.WindowsTerminal",   "9N0DX20HK701"),
        E("Trình cài ứng dụng (winget)",  "Microsoft.DesktopAppInstaller","9NBLGGH4NNS1"),
        E("Thời tiết (Weather)",          "Microsoft.BingWeather",       "9WZDNCRFJ3Q2"),
        E("Xbox",                         "Microsoft.GamingApp",         "9MV0B5HZVK9Z"),
        E("Liên kết điện thoại (Phone Link)","Microsoft.YourPhone",      "9NMPJ99VJBWV"),
    };

    private static AppRestoreEntry E(string n, string pkg, string id) =>
        new()
        {
            Name = n,
            PackageName = pkg,
            StoreId = id,
        };

    /// <summary>Kiểm tra từng mục có đang cài không (kèm biểu tượng). Không tra được thì
    /// đánh dấu chưa kiểm tra và trả về false.</summary>
    public static async Task<bool> CheckAsync(IList<AppRestoreEntry> items)
    {
        // The PowerShell query runs off the calling thread; entry fields are only set after the
        // await.
        var map = await Task.Run(() => QueryInstalled(items.Select(i => i.PackageName)));
        // On failure every entry is marked unchecked, and Installed keeps its earlier value.
        if (map == null)
        {
            foreach (var it in items)
            {
                it.Checked = false;
                it.Message = LanguageManager.IsEnglish ? "Could not check" : "Không kiểm tra được";
            }
            return false;
        }

        foreach (var it in items)
        {
            var found = map.TryGetValue(it.PackageName, out string loc);
            it.Installed = found;
            it.Message = null;
            it.Checked = true;
            // Icons are resolved once per entry and kept across later checks.
            if (found && it.AppIcon == null)
            {
                var path = loc;
                var icon = await Task.Run(() => AppIconResolver.FromAppx(path));
                if (icon != null)
                {
                    it.AppIcon = icon;
                }
            }
        }
        return true;
    }

    /// <summary>Trả về tên gói → InstallLocation của các gói Appx đang cài (Get-AppxPackage);
    /// null nếu không tra được.</summary>
    private static Dictionary<string, string> QueryInstalled(IEnumerable<string> names)
    {
        // Case-insensitive so catalog names match whatever casing Get-AppxPackage returns.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Single quotes are stripped so a name cannot end the PowerShell literal early.
            var arr = string.Join(",", names.Select(n => "'" + n.Replace("'", "") + "'"));
            var ps = "$n=@(" + arr + "); $r=@(Get-AppxPackage -ErrorAction Stop | Where-Object { $n -contains $_.Name } | Select-Object Name,InstallLocation); ConvertTo-Json -InputObject $r -Compress";
            // -EncodedCommand avoids command-line quoting of the $, braces and quotes in the
            // script. Query timeout is 60 s.
            var json = RunCapture("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Encode(ps), 60000);
            // @() makes PowerShell print "[]" when nothing matches, so empty output means the
            // process failed or timed out, not "none installed". That gives null rather than an
            // empty map.
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            using var doc = JsonDocument.Parse(json.Trim());
            // A single object at the root is wrapped as a one-item sequence, so both JSON shapes
            // go through one loop.
            IEnumerable<JsonElement> elems = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray() : new[] { doc.RootElement };
            foreach (var el in elems)
            {
                var nm = el.TryGetProperty("Name", out var p) ? p.GetString() : null;
                // A missing or null InstallLocation becomes "" and still counts as installed; only
                // the icon lookup gets no path.
                var loc = el.TryGetProperty("InstallLocation", out var lo) && lo.ValueKind == JsonValueKind.String ? lo.GetString() : "";
                if (!string.IsNullOrEmpty(nm))
                {
                    map[nm] = loc;
                }
            }
            return map;
        }
        catch (System.Exception ex)
        {
            Diag.Log("AppRestore", "Warn", "Đọc danh sách gói Appx lỗi: " + Diag.Reason(ex), ex);
            return null;
        }
    }

    public static async Task<AppRestoreStep> RestoreAsync(AppRestoreEntry it, IProgress<string> log)
    {
        // Busy is cleared in finally, so it resets on every return path and on exceptions.
        it.Busy = true;

        try
        {
            it.Message = "Tìm gói còn trên máy…";
            // B1: gói còn trên máy → đăng ký lại chính nó, KHÔNG cần mạng.
            var ok = await Task.Run(() => RegisterLocal(it.PackageName));
            if (ok)
            {
                log?.Report("✓ " + it.Name + ": đăng ký lại từ gói có sẵn trên máy (không cần mạng).");
            }
            else if (string.Equals(it.PackageName, "Microsoft.WindowsStore", System.StringComparison.OrdinalIgnoreCase))
            {
                // Store không còn thì cài lại bằng lệnh của Windows: wsreset -i.
                it.Message = "Đang cài lại Microsoft Store (wsreset -i)…";
                // The Store entry never goes through winget; only wsreset -i, with a 240 s limit.
                ok = await Task.Run(() => BloatwareService.RunProcess("wsreset.exe", "-i", 240000));
                log?.Report(ok
                    ? "✓ " + it.Name + ": đã yêu cầu Windows cài lại Store (có thể mất 1–3 phút, xuất hiện trong Start)."
                    : "✕ " + it.Name + ": wsreset -i thất bại.");
            }
            else if (!string.IsNullOrWhiteSpace(it.StoreId))
            {
                // Gói bình thường bị xóa → tải bản chính chủ từ Microsoft Store.
                it.Message = "Đang tải bản chính chủ từ Microsoft Store…";
                // --source msstore: chỉ lấy bản chính chủ; --silent/--accept-*: không hỏi gì, tự đồng ý.
                ok = await Task.Run(() => BloatwareService.RunProcess("winget.exe", "install" +
                    " --id " + it.StoreId + " --source msstore --exact --accept-package-agreements --accept-source-agreements --silent", 420000));
                if (ok)
                {
                    log?.Report("✓ " + it.Name + ": đã tải & cài qua winget (Microsoft Store).");
                }
            }

            // The Store page opens only after every automatic step has failed.
            if (ok)
            {
                return AppRestoreStep.Requested;
            }
            if (string.IsNullOrWhiteSpace(it.StoreId))
            {
                // No Store id: an empty Store page would help nobody.
                it.Message = LanguageManager.IsEnglish ? "Find this app in Microsoft Store" : "Hãy tìm ứng dụng này trong Microsoft Store";
                log?.Report("→ " + it.Name + (LanguageManager.IsEnglish
                    ? ": could not reinstall it automatically and its Store id is unknown — search for it in Microsoft Store."
                    : ": không cài tự động được và chưa biết mã Microsoft Store — hãy tìm ứng dụng trong Microsoft Store."));
                return AppRestoreStep.StoreFailed;
            }
            log?.Report("→ " + it.Name + ": không cài tự động được — mở trang Microsoft Store để bạn bấm Tải.");
            try
            {
                // UseShellExecute is needed so the ms-windows-store: URI goes to its protocol
                // handler instead of being run as a file.
                Process.Start(new ProcessStartInfo("ms-windows-store://pdp/?ProductId=" + it.StoreId) { UseShellExecute = true });
                it.Message = "Đã mở Microsoft Store — bấm Tải/Nhận";  // kết quả rõ: có nút, bấm thôi
                return AppRestoreStep.StoreOpened;
            }
            catch (System.Exception ex)
            {
                Diag.Log("AppRestore", "Warn", "Mở Microsoft Store lỗi: " + Diag.Reason(ex), ex);
                it.Message = LanguageManager.IsEnglish ? "Could not open Microsoft Store" : "Không mở được Microsoft Store";
                return AppRestoreStep.StoreFailed;
            }
        }
        finally
        {
            it.Busy = false;
        }
    }

    /// <summary>Đăng ký (Add-AppxPackage) lại chính gói đã có trên máy mà không chạm tới mạng.
    /// Ưu tiên gói đã cài (AllUsers, bản mới nhất): lấy AppxManifest.xml trong InstallLocation.
    /// Nếu không có thì dùng gói "provisioned" của hệ thống.
    /// Mã PowerShell được truyền dạng Base64 UTF-16.</summary>
    private static bool RegisterLocal(string pkg)
    {
        var n = pkg.Replace("'", "");
        // Literal braces in the interpolated parts are doubled ({{ }}). Stop turns Add-AppxPackage
        // errors into a non-zero exit. exit 0 only when the package is visible to the current user
        // afterwards; an unregistrable manifest gives exit 1.
        var ps = "$ErrorActionPreference='Stop';"
            + $"$p = Get-AppxPackage -AllUsers -Name '{n}' -ErrorAction SilentlyContinue | Sort-Object Version -Descending | Select-Object -First 1;"
            + "$m = $null; if ($p -and $p.InstallLocation) { $m = Join-Path $p.InstallLocation 'AppxManifest.xml' };"
            + "if (-not $m -or -not (Test-Path $m)) {"
            +  $"  $v = Get-AppxProvisionedPackage -Online | Where-Object {{ $_.DisplayName -eq '{n}' }} | Select-Object -First 1;"
            +  "  if ($v -and $v.InstallLocation) { $m = [Environment]::ExpandEnvironmentVariables($v.InstallLocation) } };"
            + "if ($m -and (Test-Path $m)) { Add-AppxPackage -DisableDevelopmentMode -Register $m;"
            +   $"   if (Get-AppxPackage -Name '{n}') {{ exit 0 }} }}; exit 1";
        // Success is judged from the exit code alone, within 120 s.
        return BloatwareService.RunProcess("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Encode(ps), 120000);
    }

    /// <summary>Mã hóa mã PowerShell thành Base64 UTF-16 cho -EncodedCommand.</summary>
    private static string Encode(string ps) => Convert.ToBase64String(Encoding.Unicode.GetBytes(ps));

    /// <summary>Chạy exe ẩn & TRẢ VỀ stdout (RunProcess chỉ biết mã thoát — không đủ cho list).
    /// Trả null khi lỗi hoặc quá thời gian.</summary>
    private static string RunCapture(string file, string args, int timeoutMs)
    {
        try
        {
            var psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            using var p = Process.Start(psi);
            if (p == null) return null;
            var sb = new StringBuilder();
            // Output events arrive on a pool thread while the caller waits, so sb is locked on
            // both sides.
            p.OutputDataReceived += (_, e) => { if (e.Data != null) { lock (sb) { sb.AppendLine(e.Data); } } };
            // stderr is read and thrown away so its pipe never fills and stalls the child process.
            p.ErrorDataReceived += (_, __) => { };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            if (!p.WaitForExit(timeoutMs))
            {
                // Kill can throw if the process exits just after the timeout, so that is ignored.
                try { p.Kill(); } catch { }
                return null;
            }
            p.WaitForExit();
            // The unbounded WaitForExit() after the timed wait returned true makes .NET wait until
            // the redirected output handlers have drained. Without it, the last JSON lines can
            // still be missing from sb.
            lock (sb) { return sb.ToString(); }
        }
        catch
        {
            return null;
        }
    }
}
