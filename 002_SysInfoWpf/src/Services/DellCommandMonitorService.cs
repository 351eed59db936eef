using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace SysInfoWpf.Services;

/// <summary>
/// Cài Dell Command | Monitor khi máy Dell không có namespace root\dcim\sysman → không đọc được quạt qua
/// sensor thường. DCM là phần mềm miễn phí của Dell. Luồng cài:
/// tải từ URL Dell → kiểm tra SHA-256 + chữ ký số của Dell → cài silent → dò lại để sensor hiện ngay.
/// </summary>
public static class DellCommandMonitorService
{
    /// <summary>
    /// Gate serialises only the reset and start of the detection task; the other flags are volatile
    /// and written by the task.
    /// </summary>
    private static readonly object Gate = new();
    private static Task? _detect;
    private static volatile bool _known;     // đã biết DCM có không (xong detect)
    private static volatile bool _isDell;
    private static volatile bool _present;   // DCM cài sẵn (namespace sysman nhận query)
    /// <summary>
    /// An int rather than a bool so Interlocked.Exchange can claim it atomically.
    /// </summary>
    private static int _installing;          // 0/1: chống bấm 2 lần
    private static string _mfg = "";

    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    public static bool Known => _known;
    public static bool IsDell => _isDell;
    public static bool Present => _present;
    public static bool ForcedMissing =>
        DellCommandMonitorLogic.IsForcedMissing(Environment.GetEnvironmentVariable(DellCommandMonitorLogic.ForceMissingVar));
    public static bool Installing => Volatile.Read(ref _installing) == 1;

    /// <summary>Phát hiện nền, 1 lần.</summary>
    public static void EnsureDetected()
    {
        lock (Gate)
        {
            if (_detect is not null) return;
            _detect = Task.Run(Detect);
        }
    }

    /// <summary>Xoá kết luận cũ — gọi sau khi cài xong để phát hiện lại.</summary>
    public static void Invalidate()
    {
        lock (Gate)
        {
            _detect = null;
            // _isDell and _present keep their old values until Detect rewrites them; clearing
            // _known keeps ShouldOffer from acting on them meanwhile.
            _known = false;
        }
    }

    private static void Detect()
    {
        try
        {
            var cs = Wmi.First("Win32_ComputerSystem", "root\\cimv2", null, "Fan", "Manufacturer");
            _mfg = cs?.S("Manufacturer") ?? "";
            _isDell = DellCommandMonitorLogic.IsDellManufacturer(_mfg);
            // The namespace is probed only on a matching manufacturer; otherwise _present stays
            // false.
            _present = _isDell && ProbePresent();
        }
        catch (Exception ex) { Diag.Silent("DellCommandMonitor.Detect", ex); }
        finally { _known = true; }
    }

    /// <summary>DCM "cài sẵn" khi namespace root\dcim\sysman nhận query lớp DCIM_NumericSensor.</summary>
    private static bool ProbePresent()
    {
        try
        {
            var scope = new System.Management.ManagementScope("root\\dcim\\sysman");
            scope.Connect();
            using var cls = new System.Management.ManagementClass(scope, new System.Management.ManagementPath("DCIM_NumericSensor"), null);
            cls.Get(); // chạm namespace; thiếu DCM sẽ ném ngoại lệ
            return true;
        }
        catch (Exception ex) { Diag.Silent("DellCommandMonitor.Probe", ex); return false; }
    }

    /// <summary>Có nên hiện lựa chọn cài DCM; false khi chưa dò xong.</summary>
    public static bool ShouldOffer(bool hasFanFromOtherSource)
    {
        EnsureDetected();
        // The first call usually returns false because detection runs in the background; callers
        // must ask again later.
        if (!_known) return false;
        return DellCommandMonitorLogic.ShouldOfferInstall(_mfg, _present, ForcedMissing, hasFanFromOtherSource);
    }

    /// <summary>Đã đọc được quạt từ nguồn khác DCM chưa — bỏ qua quạt GPU và sensor do DCM cấp.
    /// Khi đã có thì không cần đưa nút Cài.</summary>
    public static bool HasFanFromOtherSource(SensorReading[]? snap)
    {
        if (snap is null) return false;
        foreach (var s in snap)
        {
            // Any value not above zero, NaN included, is not treated as a readable fan.
            if (s is null || s.Kind != SensorKind.Fan || !(s.Value > 0)) continue;
            if (Services.LaptopFanService.IsGpuFan(s)) continue;
            if (string.Equals(s.Hardware, "Dell Command | Monitor", StringComparison.OrdinalIgnoreCase)) continue;
            return true;
        }
        return false;
    }

    public static string NoticeText => L(
        "Quạt: cần Dell Command | Monitor (phần mềm miễn phí của Dell) để đọc tốc độ quạt.",
        "Fan: Dell Command | Monitor (free Dell software) is needed to read fan speed.");

    public static string InstallButtonText => L("Cài đặt", "Install");

    public static string ConfirmText => L(
        $"Cài Dell Command | Monitor {DellCommandMonitorLogic.Version} để đọc tốc độ quạt?\n\n" +
        $"• Tải từ máy chủ của Dell: dl.dell.com (khoảng {DellCommandMonitorLogic.ApproxSizeMb} MB).\n" +
        "• Áp dụng điều khoản giấy phép của Dell.\n" +
        "• Windows có thể hỏi quyền quản trị (Administrator).\n" +
        "• Tệp được kiểm tra SHA-256 và chữ ký số của Dell Technologies Inc. trước khi chạy; sai thì xoá, không cài.",
        $"Install Dell Command | Monitor {DellCommandMonitorLogic.Version} to read fan speed?\n\n" +
        $"• Downloaded from Dell's server: dl.dell.com (about {DellCommandMonitorLogic.ApproxSizeMb} MB).\n" +
        "• Dell's license terms apply.\n" +
        "• Windows may ask for administrator rights.\n" +
        "• The file's SHA-256 and Dell Technologies Inc. digital signature are checked before it runs; if either fails, it is deleted and not installed.");
    public static string ConfirmTitle => L("Cài Dell Command | Monitor", "Install Dell Command | Monitor");

    public sealed class Result
    {
        public bool Ok;
        public string Message = "";
    }

    /// <summary>Tải → kiểm tra → silent install. progress dùng cho dòng trạng thái UI; ct huỷ giữa chừng.
    /// Từ chối cài và xoá file tải khi hash hoặc chữ ký không khớp.</summary>
    public static async Task<Result> InstallAsync(IProgress<string>? progress, CancellationToken ct = default)
    {
        // Only the caller that sees the previous value 0 proceeds; the finally block releases it.
        if (Interlocked.Exchange(ref _installing, 1) == 1)
            return new Result { Message = L("Đang cài, vui lòng chờ.", "Installation already in progress.") };

        // A fresh 12-hex-character folder per attempt, so a log folder kept from an earlier
        // failure never collides with a new download.
        var temp = System.IO.Path.Combine(AppPaths.Temp, "dcm-" + Guid.NewGuid().ToString("N")[..12]);
        var file = System.IO.Path.Combine(temp, DellCommandMonitorLogic.FileName);
        var log = System.IO.Path.Combine(temp, "dcm_install.log");
        var keepOnFail = false; // giữ nhật ký trình cài nếu cài lỗi/quá giờ — tiện chẩn đoán
        try
        {
            System.IO.Directory.CreateDirectory(temp);

            progress?.Report(L("Đang tải Dell Command | Monitor từ dl.dell.com...", "Downloading Dell Command | Monitor from dl.dell.com..."));
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
                using var resp = await http.GetAsync(DellCommandMonitorLogic.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    return new Result { Message = L($"Tải về lỗi: máy chủ trả mã {(int)resp.StatusCode}.", $"Download failed: server returned {(int)resp.StatusCode}.") };
                // With no Content-Length, total is -1 and no percentage is reported.
                var total = resp.Content.Headers.ContentLength ?? -1;
                await using var input = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using var output = System.IO.File.Create(file);
                var buffer = new byte[81920];
                long read = 0;
                int lastPct = -1;
                int n;
                while ((n = await input.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer, 0, n, ct).ConfigureAwait(false);
                    read += n;
                    if (total > 0)
                    {
                        // Example: 9.5 MB read of 19 MB gives 50. Each multiple of 5 is reported
                        // at most once, and one that a large chunk skips over is never reported.
                        var pct = (int)(read * 100 / total);
                        if (pct != lastPct && pct % 5 == 0)
                        {
                            lastPct = pct;
                            var mb = (read / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
                            progress?.Report(L($"Đang tải: {pct} % ({mb} MB)", $"Downloading: {pct} % ({mb} MB)"));
                        }
                    }
                }
            }

            // The download block above has disposed the output stream, so the hash reads the
            // complete, flushed file.
            progress?.Report(L("Đang kiểm tra SHA-256 và chữ ký số của Dell...", "Checking SHA-256 and Dell's digital signature..."));
            // Both checks run before anything executes. On rejection keepOnFail is still false, so
            // the finally block removes the whole folder, which is what the message says.
            if (!DellCommandMonitorLogic.Sha256Matches(file, DellCommandMonitorLogic.Sha256))
                return new Result { Message = L("Từ chối cài: SHA-256 của tệp tải về không khớp. Đã xoá tệp.", "Install refused: the downloaded file's SHA-256 does not match. The file was deleted.") };
            if (!IsDellSigned(file))
                return new Result { Message = L("Từ chối cài: chữ ký số không hợp lệ hoặc không phải của Dell Technologies Inc. Đã xoá tệp.", "Install refused: the digital signature is invalid or not from Dell Technologies Inc. The file was deleted.") };

            progress?.Report(L("Đang cài Dell Command | Monitor (có thể mất vài phút)...", "Installing Dell Command | Monitor (this may take a few minutes)..."));
            // The log path is quoted because the temp folder path may contain spaces.
            var psi = new System.Diagnostics.ProcessStartInfo(file, "/s /l=\"" + log + "\"")
            {
                UseShellExecute = true,
                WorkingDirectory = temp,
            };
            if (!Native.IsAdmin()) psi.Verb = "runas"; // xin quyền quản trị để cài
            int exit;
            try
            {
                using var proc = System.Diagnostics.Process.Start(psi);
                if (proc is null) return new Result { Message = L("Không chạy được trình cài.", "Could not start the installer.") };
                // Chặn treo chờ vô hạn nếu trình cài bị kẹt.
                using var silentCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Linked to ct, so either the 15-minute cap or the caller's cancel ends the wait;
                // the installer process itself is left running.
                silentCts.CancelAfter(TimeSpan.FromMinutes(15));
                try { await proc.WaitForExitAsync(silentCts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { keepOnFail = true; return new Result { Message = L("Trình cài chạy quá 15 phút, đã thôi chờ.", "The installer ran longer than 15 minutes; stopped waiting.") }; }
                exit = proc.ExitCode;
            }
            catch (System.ComponentModel.Win32Exception w) when (w.NativeErrorCode == 1223)
            {
                return new Result { Message = L("Đã huỷ: không cấp quyền quản trị.", "Cancelled: administrator rights were not granted.") };
            }

            if (!DellCommandMonitorLogic.IsInstallerSuccess(exit))
            {
                keepOnFail = true;
                Diag.Log("DellCommandMonitor", "Warn", "Trình cài DCM thoát mã " + exit + ", nhật ký trình cài: " + log);
                return new Result { Message = L($"Cài không thành công (mã {exit}).", $"Installation failed (code {exit}).") };
            }

            // Tự dò lại để UI cập nhật.
            Invalidate();
            EnsureDetected();
            try { App.Sensors?.ResetDellFanProbe(); } catch (Exception ex) { Diag.Silent("DellCommandMonitor.Reprobe", ex); }
            // Exit codes 2 and 3010 succeed but add the restart note.
            var reboot = exit == 0 ? "" : L(" Có thể cần khởi động lại máy.", " A restart may be required.");
            return new Result { Ok = true, Message = L("Đã cài Dell Command | Monitor. Đang đọc lại tốc độ quạt...", "Dell Command | Monitor installed. Reading fan speed again...") + reboot };
        }
        catch (OperationCanceledException)
        {
            return new Result { Message = L("Đã huỷ.", "Cancelled.") };
        }
        catch (Exception ex)
        {
            Diag.Log("DellCommandMonitor", "Warn", "Cài DCM lỗi: " + Diag.Reason(ex), ex);
            return new Result { Message = L("Cài lỗi: ", "Installation error: ") + Diag.UserReason(ex) };
        }
        finally
        {
            // Hash or signature rejection and success delete the whole folder; a failed exit code
            // or a timeout removes only the installer and keeps the log.
            if (!keepOnFail)
            {
                try { if (System.IO.Directory.Exists(temp)) System.IO.Directory.Delete(temp, true); }
                catch (Exception ex) { Diag.Silent("DellCommandMonitor.Cleanup", ex); }
            }
            else
            {
                // Cài lỗi: chỉ giữ nhật ký trình cài (chẩn đoán), bỏ file cài tải về.
                try { if (System.IO.File.Exists(file)) System.IO.File.Delete(file); }
                catch (Exception ex) { Diag.Silent("DellCommandMonitor.Cleanup", ex); }
            }
            // Released last so a second install cannot start while cleanup is still deleting
            // files.
            Volatile.Write(ref _installing, 0);
        }
    }

    /// <summary>Chữ ký số Authenticode hợp lệ và do Dell Technologies Inc. cấp.</summary>
    private static bool IsDellSigned(string path)
    {
        try
        {
            // The subject is compared only after IsTrustedFile accepts the file; any exception
            // counts as not signed.
            if (!UpdateSignature.IsTrustedFile(path)) return false;
            using var cert = X509Certificate.CreateFromSignedFile(path);
            return DellCommandMonitorLogic.IsSignedBy(cert.Subject, DellCommandMonitorLogic.SignerName);
        }
        catch (Exception) { return false; }
    }
}
