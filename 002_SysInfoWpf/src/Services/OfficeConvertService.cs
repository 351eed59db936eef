/*
 * Converts Office documents to PDF, or back to Office formats, by driving locally installed Word,
 * Excel or PowerPoint through COM on one dedicated STA thread. ConvertAsync starts the thread and
 * hands its outcome back through a Task. Run then walks the files in order and keeps at most one
 * Office instance per application, created when a file first needs it and reused after that.
 * ConvertOne opens, saves and closes each document on that instance. Every instance that was
 * created is quit and released once the loop ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SysInfoWpf.Services.Office;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// 문서 변환기의 Office 엔진 — 로컬에 깔린 Office(Word/Excel/PowerPoint)를
    /// COM 자동화로 구동해 Office↔PDF 변환을 수행한다.
    ///
    ///  • 전용 STA 스레드에서만 COM 호출.
    ///  • COM 멤버는 dynamic(이름 있는 인자)으로 호출.
    ///  • 자동화 보안(AutomationSecurity=msoAutomationSecurityForceDisable)을 설정하지 못한 인스턴스는
    ///    바로 닫고 변환하지 않는다.
    ///  • 엔진/문서는 반드시 FinalReleaseComObject로 해제(예외 경로 포함).
    /// </summary>
    public static class OfficeConvertService
    {
        /// <summary>
        /// The ProgID check only asks whether the COM class is registered; no Office process is
        /// started.
        /// </summary>
        public static bool IsAvailable(OfficeConvApp app)
            => app != OfficeConvApp.None
               && System.Type.GetTypeFromProgID(ProgId(app)) != null;

        /// <summary>
        /// Every value other than Word and Excel maps to PowerPoint, so callers must filter out
        /// None first, as IsAvailable does.
        /// </summary>
        private static string ProgId(OfficeConvApp app) => app switch
        {
            OfficeConvApp.Word => "Word.Application",
            OfficeConvApp.Excel => "Excel.Application",
            _ => "PowerPoint.Application",
        };

        /// <summary>변환 작업을 전용 STA 스레드에서 수행(COM은 STA).</summary>
        public static Task<List<OfficeConvResult>> ConvertAsync(
            IReadOnlyList<string> files, bool toPdf,
            Action<int, int, string>? progress, CancellationToken ct)
        {
            // Bridges the result computed on the STA thread back to the awaiting caller; a fault
            // inside Run becomes a faulted Task rather than an unhandled thread exception.
            var tcs = new TaskCompletionSource<List<OfficeConvResult>>();
            var thread = new Thread(() =>
            {
                try { tcs.SetResult(Run(files, toPdf, progress, ct)); }
                catch (Exception ex) { tcs.SetException(ex); }
            })
            {
                // Marked as a background thread so a conversion that is still running does not
                // keep the process alive at exit.
                IsBackground = true,
                Name = "OfficeConvert"
            };
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start();
            return tcs.Task;
        }

        /// <summary>STA 스레드 본체 — 대상 앱별 Office 인스턴스를 처음 필요할 때 한 번 생성해
        /// 파일을 차례로 변환하고, 파일별 실패는 결과에 기록한다(문서 1건 실패가 다른 파일을 깨지 않게).
        /// PowerPoint가 이미 떠 있으면 사용자의 인스턴스에 관여하지 않도록 그 파일을 건너뛴다.
        /// 끝나면 생성한 인스턴스를 모두 Quit·해제한다.</summary>
        private static List<OfficeConvResult> Run(
            IReadOnlyList<string> files, bool toPdf, Action<int, int, string>? progress, CancellationToken ct)
        {
            // Each file adds exactly one entry (cancelled, skip, error or output path), so results
            // line up one to one with files and keep their order.
            var results = new List<OfficeConvResult>();
            var owned = new Dictionary<OfficeConvApp, dynamic>(); // 대상 포맷별 지연 생성 인스턴스
            try
            {
                for (var i = 0; i < files.Count; i++)
                {
                    var file = files[i];
                    // Cancellation is checked once per file, never in the middle of a conversion,
                    // and every remaining file is still reported as "cancelled".
                    if (ct.IsCancellationRequested)
                    {
                        results.Add(new OfficeConvResult(file, "", "cancelled"));
                        continue;
                    }
                    // This call is outside the per-file try, so an exception thrown by the
                    // callback ends the whole run and faults the Task after the finally block has
                    // cleaned up.
                    progress?.Invoke(i, files.Count, file);

                    var app = OfficeConvertLogic.AppFor(file);
                    // A first Plan call without VBA information only filters out unsupported
                    // files; ConvertOne calls Plan again once it knows whether the document
                    // contains VBA.
                    if (OfficeConvertLogic.Plan(file, toPdf) == null)
                    { results.Add(new OfficeConvResult(file, "", "skip")); continue; }

                    try
                    {
                        // If creating an instance fails, nothing is stored for that app, so the
                        // next file of the same app tries again and may fail with the same error.
                        if (!owned.TryGetValue(app, out var inst))
                        {
                            // The running-PowerPoint check happens only when the instance is about
                            // to be created, not again for later files.
                            if (app == OfficeConvApp.PowerPoint && PowerPointRunning())
                                throw new InvalidOperationException("app-open");
                            inst = Activator.CreateInstance(Type.GetTypeFromProgID(ProgId(app))
                                                            ?? throw new InvalidOperationException("no-app"))!;
                            // Stays at -1 if the property cannot be set or read back, so a missing
                            // property is rejected just like a wrong value.
                            var setSec = -1;
                            try { inst.AutomationSecurity = 3; setSec = (int)inst.AutomationSecurity; }
                            catch { /* 일부 버전 속성 미지원 — 읽기로 검증 */ }
                            if (setSec != 3)
                            {
                                // 자동화 보안을 강제로 끌 수 없는 인스턴스로는 문서를 열지 않는다.
                                try { inst.Quit(); } catch { }
                                try { Marshal.FinalReleaseComObject(inst); } catch { }
                                throw new InvalidOperationException("macro-policy");
                            }
                            if (app == OfficeConvApp.Word)
                            { try { inst.WordBasic.DisableAutoMacros(1); } catch { } }
                            if (app == OfficeConvApp.Excel)
                                // 자동화 창은 보이지 않으므로 이벤트 매크로도 억제.
                                try { inst.EnableEvents = false; } catch { }
                            try
                            {
                                // Word is given the integer 0 and the other apps are given false;
                                // any failure to set it is ignored.
                                inst.DisplayAlerts = app == OfficeConvApp.Word
                                    ? (object)0
                                    : false;
                            }
                            catch { }
                            if (app != OfficeConvApp.PowerPoint)
                                // PowerPoint는 Visible=false를 지원하지 않으므로 설정하지 않음.
                                try { inst.Visible = false; } catch { }
                            owned[app] = inst;
                        }
                        results.Add(new OfficeConvResult(file, ConvertOne(app, inst, file, toPdf), ""));
                    }
                    catch (Exception ex)
                    {
                        Diag.Log("OfficeConvert", "Warn", file, ex);
                        // COM errors are reported by HResult in hex, for example -2147467259
                        // becomes "0x80004005"; any other exception is reported by its message.
                        results.Add(new OfficeConvResult(file, "",
                            ex is COMException c ? $"0x{c.HResult:X8}" : ex.Message));
                    }
                }
                // A final callback with index equal to count, for example (3, 3, ""), marks
                // completion.
                progress?.Invoke(files.Count, files.Count, "");
            }
            finally
            {
                // Runs on both success and failure, so each instance this run created is quit and
                // has its COM reference released.
                foreach (var inst in owned.Values)
                {
                    try { inst.Quit(); } catch { }
                    try { Marshal.FinalReleaseComObject(inst); } catch { }
                }
            }
            return results;
        }

        private static bool PowerPointRunning()
        {
            var p = Process.GetProcessesByName("POWERPNT");
            // The Process objects are disposed right away; only the array length is used
            // afterwards.
            foreach (var x in p) x.Dispose();
            return p.Length > 0;
        }

        /// <summary>열기→SaveAs→닫기. 예외는 호출부로 전파(COM 예외 포함).</summary>
        private static string ConvertOne(OfficeConvApp app, dynamic a, string f, bool toPdf)
        {
            switch (app)
            {
                case OfficeConvApp.Word:
                {
                    dynamic doc = a.Documents.Open(FileName: f, ConfirmConversions: false, ReadOnly: true,
                                                   AddToRecentFiles: false, Visible: false);
                    try
                    {
                        var hasVba = false;
                        // HasVBProject is read after opening; if reading it fails, the document is
                        // treated as having no VBA.
                        try { hasVba = doc.HasVBProject; } catch { }
                        // The null-forgiving operator depends on Run having already rejected files
                        // for which Plan returns null.
                        var p = OfficeConvertLogic.Plan(f, toPdf, hasVba)!;
                        // File.Exists is passed in as the existence test that OutputPath uses to
                        // choose the target name.
                        var outp = OfficeConvertLogic.OutputPath(f, p.OutExt, File.Exists);
                        if (p.Pdf)
                            doc.ExportAsFixedFormat(OutputFileName: outp, ExportFormat: p.Format);
                        else
                            doc.SaveAs2(FileName: outp, FileFormat: p.Format, AddToRecentFiles: false);
                        return outp;
                    }
                    finally { try { doc.Close(SaveChanges: 0); } catch { } Marshal.FinalReleaseComObject(doc); }
                }
                case OfficeConvApp.Excel:
                {
                    dynamic book = a.Workbooks.Open(Filename: f, UpdateLinks: 0, ReadOnly: true, AddToMru: false);
                    try
                    {
                        var hasVba = false;
                        try { hasVba = book.HasVBProject; } catch { }
                        var p = OfficeConvertLogic.Plan(f, toPdf, hasVba)!;
                        var outp = OfficeConvertLogic.OutputPath(f, p.OutExt, File.Exists);
                        if (p.Pdf)
                            book.ExportAsFixedFormat(0, Filename: outp);
                        else
                            book.SaveAs(Filename: outp, FileFormat: p.Format, AddToMru: false);
                        return outp;
                    }
                    finally { try { book.Close(SaveChanges: false); } catch { } Marshal.FinalReleaseComObject(book); }
                }
                default: // PowerPoint — 창을 열지 않고(WithWindow:false) 다른 이름으로 저장
                {
                    dynamic pres = a.Presentations.Open(f, WithWindow: 0, ReadOnly: -1, Untitled: 0);
                    try
                    {
                        var hasVba = false;
                        try { hasVba = pres.HasVBProject; } catch { }
                        var p = OfficeConvertLogic.Plan(f, toPdf, hasVba)!;
                        var outp = OfficeConvertLogic.OutputPath(f, p.OutExt, File.Exists);
                        // PowerPoint uses SaveAs for both PDF and Office targets; only p.Format
                        // selects between them.
                        pres.SaveAs(outp, FileFormat: p.Format);
                        return outp;
                    }
                    finally { try { pres.Close(); } catch { } Marshal.FinalReleaseComObject(pres); }
                }
            }
        }
    }
}
