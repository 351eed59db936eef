/*
 * Searches Windows Update through its COM automation objects for a not-yet-installed driver update
 * whose hardware ID matches the printer, then downloads and installs that update. The work runs on
 * a thread-pool task. Hardware-ID and elevation checks come first and return early with only a
 * message set. Search, selection, download and install then run in that order, and each step
 * reports localized progress text. Cancellation and COM, cast or dynamic-binding errors are turned
 * into a WuResult message instead of escaping. The session object is released in the finally
 * block.
 */
using System.Runtime.InteropServices;

namespace SysInfoWpf.Services.Printers;

/// <summary>
/// Tìm driver chính hãng cho máy in trên Windows Update (COM
/// Microsoft.Update.Session) theo đúng Hardware ID của máy in. Bản driver chuẩn (IPP-Class /
/// WSD-Print) dạng máy in mạng không có HWID => bỏ qua.
/// </summary>
public static class PrinterWuDriverService
{
    /// <summary>
    /// Reads LanguageManager.IsEnglish on every call, so each message uses the language active when
    /// it is built.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>Máy in có mã phần cứng để tìm trên Windows Update hay không.</summary>
    public static bool CanTry(DetectedPrinter p) => PrinterDriverAutoPlan.CanTryWu(p);

    /// <summary>
    /// Found becomes true as soon as a matching update is selected, so Found true with Ok false
    /// means the driver was found but the install did not succeed.
    /// </summary>
    public sealed class WuResult
    {
        public bool Ok;
        public bool Found;
        public bool RebootNeeded;
        public string Message = "";
    }

    /// <summary>
    /// The token is checked only after the search and after the download, so the blocking COM calls
    /// themselves run to completion once started.
    /// </summary>
    public static Task<WuResult> TryInstallAsync(DetectedPrinter p, IProgress<string>? progress, CancellationToken ct) =>
        Task.Run(() =>
        {
            var r = new WuResult();
            if (!CanTry(p)) { r.Message = L("Máy in này không có mã phần cứng (máy in mạng) — không tìm được trên Windows Update.", "This printer has no hardware ID (network printer) — cannot search Windows Update."); return r; }
            if (!ElevationService.IsElevated) { r.Message = L("Cần quyền quản trị để cài driver từ Windows Update.", "Administrator rights are needed to install a driver from Windows Update."); return r; }

            // Declared outside the try so the finally block can release whatever session was
            // created, including on early returns.
            object? session = null;
            try
            {
                progress?.Report(L("Đang tìm driver trên Windows Update (có thể mất 1–3 phút)…", "Searching Windows Update for a driver (may take 1–3 minutes)…"));
                var t = Type.GetTypeFromProgID("Microsoft.Update.Session");
                if (t == null) { r.Message = L("Windows Update không có trên máy này.", "Windows Update is not available on this PC."); return r; }

                dynamic sess = session = Activator.CreateInstance(t)!;
                sess.ClientApplicationID = "EVVOVO";
                dynamic searcher = sess.CreateUpdateSearcher();
                // Returns every driver update not yet installed on this PC. The printer-specific
                // filtering happens afterwards in the loop.
                dynamic result = searcher.Search("IsInstalled=0 and Type='Driver'");
                ct.ThrowIfCancellationRequested();

                // Because the loop breaks after the first accepted match, this collection holds at
                // most one update.
                dynamic selected = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.UpdateColl")!)!;
                string title = ""; bool eulaNeedsAccept = false;
                foreach (dynamic u in (System.Collections.IEnumerable)result.Updates)
                {
                    string hwid = "";
                    // Some updates throw when this property is read; those are treated as having
                    // an empty hardware ID.
                    try { hwid = (string)u.DriverHardwareID ?? ""; }
                    catch (COMException) { }
                    if (!PrinterDriverAutoPlan.WuHwidMatches(p.HardwareIds, hwid)) continue;
                    // A match whose license is not yet accepted is skipped, but the flag lets the
                    // no-driver message send the user to Optional updates instead.
                    if (!(bool)u.EulaAccepted) { eulaNeedsAccept = true; continue; }
                    selected.Add(u);
                    if (title.Length == 0) title = (string)u.Title ?? "";
                    break;
                }
                // Message priority: license-pending first, then a scanner-specific message when
                // p.Scanner is set, otherwise the printer message.
                if ((int)selected.Count == 0)
                {
                    r.Message = eulaNeedsAccept
                        ? L("Windows Update có driver nhưng cần đồng ý điều khoản — mở Cài đặt › Windows Update › Tuỳ chọn nâng cao › Bản cập nhật tuỳ chọn để cài.", "Windows Update has a driver that needs license acceptance — open Settings › Windows Update › Advanced options › Optional updates to install it.")
                        : p.Scanner ? L("Windows Update không có driver cho máy scan này.", "Windows Update has no driver for this scanner.")
                        : L("Windows Update không có driver cho máy in này.", "Windows Update has no driver for this printer.");
                    return r;
                }
                r.Found = true;
                progress?.Report(L("Đang tải từ Windows Update: " + title, "Downloading from Windows Update: " + title));

                dynamic dl = sess.CreateUpdateDownloader();
                dl.Updates = selected;
                dl.Download();
                ct.ThrowIfCancellationRequested();

                progress?.Report(L("Đang cài: " + title, "Installing: " + title));
                dynamic inst = sess.CreateUpdateInstaller();
                inst.Updates = selected;
                dynamic ires = inst.Install();
                int code = (int)ires.ResultCode;     // 2 = Succeeded, 3 = SucceededWithErrors
                // Copied even when the install failed, so callers should not read it as a sign of
                // success.
                r.RebootNeeded = (bool)ires.RebootRequired;
                // A result code of 3 also counts as success, so Ok can be true while some parts of
                // the update reported errors.
                r.Ok = code == 2 || code == 3;
                r.Message = r.Ok
                    ? L("Đã cài driver từ Windows Update: " + title + ".", "Installed the driver from Windows Update: " + title + ".")
                    : L($"Windows Update cài {title} không thành công (mã kết quả {code}).", $"Windows Update could not install {title} (result code {code}).");
                return r;
            }
            catch (OperationCanceledException) { r.Message = L("Đã huỷ.", "Cancelled."); return r; }
            catch (Exception ex) when (ex is COMException or InvalidCastException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
            {
                Diag.Log("PrinterDriver", "Warn", "WU driver: " + Diag.Reason(ex), ex);
                r.Message = L("Không tìm được trên Windows Update (" + Diag.Reason(ex) + ").", "Could not search Windows Update (" + Diag.Reason(ex) + ").");
                return r;
            }
            finally
            {
                // Runs on every exit path and releases only when the session was actually created
                // as a COM object.
                if (session != null && Marshal.IsComObject(session)) Marshal.ReleaseComObject(session);
            }
        });
}
