using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using SysInfoWpf.Models.RamDeepTest;

namespace SysInfoWpf.Services.RamDeepTest;

/// <summary>
/// Imports a RAM deep-test report (report.json written by the boot-time engine or another
/// machine) into the session store as a report plus a catalog run.
/// </summary>
public sealed class RamDeepReportImporter
{
    public sealed record ImportResult(RamDeepSessionStore.ImportStatus Status, string Message);

    /// <summary>Reports larger than this are refused before reading.</summary>
    public const long MaxReportBytes = 64L * 1024 * 1024;

    private readonly RamDeepSessionStore _store;
    public RamDeepReportImporter(RamDeepSessionStore store) { _store = store; }

    public ImportResult ImportFile(string path)
    {
        RamDeepReport? report;
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) return new(RamDeepSessionStore.ImportStatus.Failed, "Không thấy file: " + path);
            if (fi.Length > MaxReportBytes) return new(RamDeepSessionStore.ImportStatus.Invalid, "File báo cáo quá lớn.");
            report = JsonSerializer.Deserialize<RamDeepReport>(File.ReadAllText(path));
        }
        catch (JsonException) { return new(RamDeepSessionStore.ImportStatus.Invalid, "File không phải báo cáo RAM hợp lệ (JSON lỗi)."); }
        catch (Exception ex) { Diag.Silent("RamDeepImport", ex); return new(RamDeepSessionStore.ImportStatus.Failed, "Không đọc được file: " + Diag.UserReason(ex)); }
        if (report is null || report.SchemaVersion != 1)
            return new(RamDeepSessionStore.ImportStatus.Invalid, "Báo cáo không đúng schema (schema_version phải là 1).");
        if (!Guid.TryParse(report.SessionUuid, out _))
            return new(RamDeepSessionStore.ImportStatus.Invalid, "Báo cáo thiếu session_uuid hợp lệ.");
        if (_store.HasSession(report.SessionUuid))
            return new(RamDeepSessionStore.ImportStatus.Duplicate, $"Phiên {report.SessionUuid} đã có trong kho.");
        try
        {
            report.Errors ??= new();
            _store.SaveReport(report);
            _store.SaveRun(new RamDeepRun
            {
                SessionUuid = report.SessionUuid,
                Preset = report.Preset,
                Seed = report.Seed,
                State = report.Result == RamDeepResultState.ExecutionFailed ? RamDeepSessionState.Failed : RamDeepSessionState.Completed,
                Result = report.Result,
                CreatedUtc = report.StartedUtc,
                ErrorCount = report.Errors.Count + report.DroppedErrorCount,
                DroppedErrorCount = report.DroppedErrorCount,
                IsTruncated = report.IsTruncated,
                IsPartial = report.IsPartial,
                Coverage = report.Coverage ?? new(),
                Notes = new() { "Nhập từ file: " + Path.GetFileName(path) },
                Errors = report.Errors.Take(200).ToList(),
            });
            return new(RamDeepSessionStore.ImportStatus.Imported, $"Đã nhập phiên {report.SessionUuid} ({report.Result}).");
        }
        catch (Exception ex) { Diag.Silent("RamDeepImport.Save", ex); return new(RamDeepSessionStore.ImportStatus.Failed, "Không lưu được báo cáo: " + Diag.UserReason(ex)); }
    }
}
