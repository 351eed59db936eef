/*
 * Turns a finished RamDeepReport into three outputs: indented JSON, a CSV of the stored error
 * records, and a self-contained offline HTML page. The CSV and HTML writers build the whole text
 * in a StringBuilder and write it once as UTF-8 without a byte-order mark, replacing any existing
 * file at path. Text goes through CsvCell for CSV and through the HTML encoder H for HTML, while
 * numbers are formatted directly. Small helpers map result states and preset ids to Vietnamese
 * labels and byte counts to a GB string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using SysInfoWpf.Models.RamDeepTest;

namespace SysInfoWpf.Services
{
    public static partial class RamLabCore
    {
        public static class RamLabReportWriter
        {
            public static string ToJson(RamDeepReport report) => JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true });

            /// <summary>
            /// Null becomes an empty cell. A leading =, +, -, @, tab or carriage return gets an
            /// apostrophe so spreadsheet programs show the cell as text instead of evaluating it,
            /// e.g. =1+2 becomes '=1+2. Cells holding a comma, quote or line break are wrapped in
            /// quotes with inner quotes doubled, so a"b,c becomes "a""b,c".
            /// </summary>
            private static string CsvCell(string s)
            {
                if (s == null) s = "";
                if (s.Length > 0 && "=+-@\t\r".IndexOf(s[0]) >= 0) s = "'" + s;
                if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0) s = "\"" + s.Replace("\"", "\"\"") + "\"";
                return s;
            }

            /// <summary>
            /// Writes one row per stored error under a fixed 15-column header, and the header order
            /// must match the string.Join order. Pass, Worker, ByteOffset and Popcount are written
            /// raw, 64-bit values as 16 hex digits, BitIndices joined by semicolons (e.g. 1;7;63)
            /// and IsReread as 1 or 0. Dropped errors get no rows.
            /// </summary>
            public static void WriteCsvErrors(RamDeepReport report, string path)
            {
                var sb = new StringBuilder();
                sb.AppendLine("session_id,utc_timestamp,algorithm,phase,pass,seed,worker,byte_offset,expected,actual,xor_mask,popcount,bit_indices,cache_policy,is_reread");
                foreach (var e in report.Errors)
                    sb.AppendLine(string.Join(",", CsvCell(e.SessionId), CsvCell(e.UtcTimestamp.ToString("o")), CsvCell(e.Algorithm), CsvCell(e.Phase),
                        e.Pass, CsvCell(e.Seed.ToString()), e.Worker, e.ByteOffset, CsvCell(e.Expected.ToString("X16")), CsvCell(e.Actual.ToString("X16")),
                        CsvCell(e.XorMask.ToString("X16")), e.Popcount, CsvCell(string.Join(";", e.BitIndices)), CsvCell(e.CachePolicy), e.IsReread ? "1" : "0"));
                System.IO.File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            }

            /// <summary>
            /// Every string taken from the report passes through this encoder, with null treated as
            /// empty. Only formatted numbers and fixed markup are appended raw.
            /// </summary>
            private static string H(string s) => System.Net.WebUtility.HtmlEncode(s ?? "");

            /// <summary>
            /// Binary gigabytes with one decimal and a comma as decimal mark: 8,589,934,592 bytes
            /// gives "8,0 GB" and 1,610,612,736 gives "1,5 GB". Zero or negative sizes print as a
            /// dash.
            /// </summary>
            private static string Gb(long bytes) => bytes <= 0 ? "—" : (bytes / (double)(1024L * 1024 * 1024)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture).Replace(".", ",") + " GB";

            /// <summary>
            /// Any state other than the three named ones, Incomplete included, falls to the
            /// not-finished label.
            /// </summary>
            private static string ResultVi(RamDeepResultState r) => r switch
            {
                RamDeepResultState.NoErrorsDetected => "KHÔNG PHÁT HIỆN LỖI",
                RamDeepResultState.ErrorsDetected => "PHÁT HIỆN LỖI RAM",
                RamDeepResultState.ExecutionFailed => "KHÔNG CHẠY ĐƯỢC",
                _ => "CHƯA HOÀN TẤT (đã dừng giữa chừng)",
            };

            /// <summary>
            /// Case-insensitive substring match checked in this order, so an id containing both
            /// quick and loop gets the quick label. An unmatched non-empty id is returned
            /// unchanged, and null or empty prints a dash.
            /// </summary>
            private static string PresetVi(string p)
            {
                string low = (p ?? "").ToLowerInvariant();
                if (low.Contains("quick")) return "Nhanh (~5 phút)";
                if (low.Contains("standard") || low.Contains("normal")) return "Tiêu chuẩn (~30 phút)";
                if (low.Contains("extreme") || low.Contains("deep")) return "Cực sâu (~2 giờ)";
                if (low.Contains("night") || low.Contains("burn") || low.Contains("loop")) return "Qua đêm (đến khi bấm Dừng)";
                return !string.IsNullOrEmpty(p) ? p : "—";
            }

            public static void WriteHtml(RamDeepReport report, string path)
            {
                var c = System.Globalization.CultureInfo.InvariantCulture;
                // Green for no errors, red for errors and amber for every other state. The same
                // test picks the ✓, ✗ or ⚠ prefix of the verdict.
                bool ok = report.Result == RamDeepResultState.NoErrorsDetected, bad = report.Result == RamDeepResultState.ErrorsDetected;
                string verdictColor = ok ? "#059669" : (bad ? "#DC2626" : "#D97706");
                var sb = new StringBuilder();
                void Kpi(string label, string value) => sb.Append("<div class=\"kpi\"><span>").Append(H(label)).Append("</span><b>").Append(H(value)).Append("</b></div>");
                sb.Append("<!DOCTYPE html><html lang=\"vi\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>EVVOVO - Phần mềm kiểm tra máy tính - Báo cáo kiểm tra RAM</title>")
                  .Append("<style>body{font-family:'Segoe UI',Arial,sans-serif;margin:0;background:#F1F5F9;color:#0F172A}.top{background:#0F172A;color:#fff;padding:18px 28px}.top h1{margin:0;font-size:21px}.top .sub{opacity:.75;font-size:13px;margin-top:4px}")
                  .Append(".wrap{max-width:980px;margin:18px auto;padding:0 16px}.card{background:#fff;border:1px solid #E2E8F0;border-radius:12px;padding:16px 18px;margin-bottom:14px}h2{font-size:15px;margin:0 0 10px;text-transform:uppercase;letter-spacing:.3px;color:#334155}")
                  .Append(".verdict{border-left:6px solid ").Append(verdictColor).Append(";font-size:20px;font-weight:700;color:").Append(verdictColor).Append("}.kpis{display:grid;grid-template-columns:repeat(auto-fit,minmax(150px,1fr));gap:10px}.kpi{background:#F8FAFC;border:1px solid #E2E8F0;border-radius:10px;padding:10px 12px}.kpi b{display:block;font-size:19px;margin-top:3px}.kpi span{font-size:12px;color:#64748B}")
                  .Append("table{border-collapse:collapse;width:100%}td,th{border-bottom:1px solid #E2E8F0;padding:7px 8px;text-align:left;font-size:13.5px;vertical-align:top}th{color:#475569;font-weight:600}td:first-child{color:#475569;width:38%}.warn{background:#FEF3C7;border:1px solid #F59E0B;border-radius:8px;padding:10px}ul{margin:4px 0 0 18px;padding:0}li{margin:3px 0;font-size:13.5px}.foot{color:#64748B;font-size:12px;text-align:center;margin:18px 0}</style></head><body>");
                // Stored UTC times are shown in the machine's local time zone with
                // invariant-culture digits. The finish time is omitted when FinishedUtc is null.
                sb.Append("<div class=\"top\"><h1>EVVOVO - Phần mềm kiểm tra máy tính • Báo cáo kiểm tra RAM chuyên sâu</h1><div class=\"sub\">Bắt đầu ")
                  .Append(report.StartedUtc.ToLocalTime().ToString("HH:mm:ss dd/MM/yyyy", c)).Append(report.FinishedUtc.HasValue ? " • Kết thúc " + report.FinishedUtc.Value.ToLocalTime().ToString("HH:mm:ss dd/MM/yyyy", c) : "").Append(" • Mức test: ").Append(H(PresetVi(report.Preset))).Append("</div></div><div class=\"wrap\">");
                if (report.IsSimulated) sb.Append("<div class=\"card warn\">Báo cáo MÔ PHỎNG (SIMULATED) — dữ liệu giả lập để kiểm thử phần mềm, không phải lỗi phần cứng.</div>");
                // The verdict count adds dropped errors to the stored records, so it can be larger
                // than the number of rows in the error table.
                sb.Append("<div class=\"card verdict\">").Append(ok ? "✓ " : (bad ? "✗ " : "⚠ ")).Append(H(ResultVi(report.Result))).Append(" — ").Append(report.Errors.Count + report.DroppedErrorCount).Append(" lỗi</div>");
                var cov = report.Coverage; var dur = TimeSpan.FromSeconds(Math.Max(0, report.ElapsedSeconds));
                sb.Append("<div class=\"card\"><h2>Tóm tắt</h2><div class=\"kpis\">");
                Kpi("RAM lắp trong máy", Gb(cov.InstalledBytes));
                Kpi("Windows cho phép dùng", Gb(cov.UsableBytes));
                Kpi("Đã cấp phát để test", Gb(cov.AllocatedBytes));
                // The percentage appears only when something was allocated. VerifiedOfAllocated is
                // multiplied by 100, so 0.5 shows as (50%).
                Kpi("Đã kiểm tra", $"{Gb(cov.VerifiedBytes)}{(cov.AllocatedBytes > 0 ? $" ({cov.VerifiedOfAllocated * 100:0}%)" : "")}");
                // Hours come from TotalHours so runs longer than a day keep counting: 90,061 s
                // gives 25:01:01. Negative elapsed times were clamped to zero above.
                Kpi("Thời gian chạy", $"{(int)dur.TotalHours:00}:{dur.Minutes:00}:{dur.Seconds:00}");
                Kpi("Số lỗi", (report.Errors.Count + report.DroppedErrorCount).ToString(c));
                sb.Append("</div><p style=\"font-size:12.5px;color:#64748B;margin:10px 0 0\">Phần RAM không test được (").Append(Gb(cov.ExcludedBytes)).Append(") là phần Windows và các ứng dụng khác đang dùng — test trong Windows chỉ kiểm tra được vùng RAM còn trống.");
                if (cov.ExcludedReasons.Count > 0) sb.Append(" ").Append(H(string.Join(" · ", cov.ExcludedReasons)));
                sb.Append("</p></div>");
                if (report.Hardware.Count > 0)
                {
                    sb.Append("<div class=\"card\"><h2>Thông tin máy & RAM</h2><table>");
                    foreach (var kv in report.Hardware) sb.Append("<tr><td>").Append(H(kv.Key)).Append("</td><td>").Append(H(kv.Value)).Append("</td></tr>");
                    sb.Append("</table></div>");
                }
                if (cov.PatternCoverage.Count > 0)
                {
                    sb.Append("<div class=\"card\"><h2>Thuật toán đã chạy</h2><ul>");
                    foreach (var pc in cov.PatternCoverage) sb.Append("<li>").Append(H(pc)).Append("</li>");
                    sb.Append("</ul></div>");
                }
                // The heading counts only stored records; dropped errors get a separate note under
                // the table.
                sb.Append("<div class=\"card\"><h2>Lỗi phát hiện (").Append(report.Errors.Count).Append(")</h2>");
                if (report.Errors.Count == 0) sb.Append("<p style=\"margin:0;color:#059669;font-weight:600\">Không có lỗi nào trong vùng RAM đã kiểm tra.</p>");
                else
                {
                    sb.Append("<table><tr><th>Thuật toán</th><th>Pha</th><th>Vị trí (offset)</th><th>Giá trị đúng</th><th>Đọc được</th><th>Bit sai (XOR)</th></tr>");
                    foreach (var e in report.Errors)
                        sb.Append("<tr><td>").Append(H(e.Algorithm)).Append("</td><td>").Append(H(e.Phase)).Append("</td><td>0x").Append(e.ByteOffset.ToString("X", c)).Append("</td><td>").Append(e.Expected.ToString("X16")).Append("</td><td>").Append(e.Actual.ToString("X16")).Append("</td><td>").Append(e.XorMask.ToString("X16")).Append("</td></tr>");
                    sb.Append("</table>");
                    if (report.DroppedErrorCount > 0) sb.Append("<p>… và thêm ").Append(report.DroppedErrorCount.ToString()).Append(" lỗi không ghi chi tiết (đã đạt giới hạn ghi).</p>");
                }
                sb.Append("</div>");
                if (report.Timeline.Count > 0)
                {
                    sb.Append("<div class=\"card\"><h2>Diễn biến</h2><ul>");
                    foreach (var t in report.Timeline) sb.Append("<li>").Append(H(t)).Append("</li>");
                    sb.Append("</ul></div>");
                }
                // Lưu ý (bỏ trùng lặp) + bước kiểm chứng thêm
                var hintLines = new List<string>();
                // Limitations are deduplicated keeping first-seen order. Verification steps are
                // listed after them as given, without deduplication.
                foreach (var l in report.Limitations) { if (!hintLines.Contains(l)) hintLines.Add(l); }
                if (report.VerificationSteps.Count > 0 || hintLines.Count > 0)
                {
                    sb.Append("<div class=\"card\"><h2>Lưu ý & bước kiểm chứng thêm</h2><ul>");
                    foreach (var l in hintLines) sb.Append("<li>").Append(H(l)).Append("</li>");
                    foreach (var s in report.VerificationSteps) sb.Append("<li>").Append(H(s)).Append("</li>");
                    sb.Append("</ul></div>");
                }
                sb.Append("<div class=\"foot\">Mã phiên ").Append(H(report.SessionUuid)).Append(" • EVVOVO - Phần mềm kiểm tra máy tính (báo cáo offline) • © Example Author • example-author.example</div></div></body></html>");
                System.IO.File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            }

            public static string MaskSerial(string serial)
            {
                if (string.IsNullOrEmpty(serial)) return "";
                if (serial.Length <= 4) return new string('*', serial.Length);
                // Keeps the last four characters and stars the rest, so ABCD1234 becomes ****1234.
                // Four or fewer characters are fully starred, e.g. X9 becomes **.
                return new string('*', serial.Length - 4) + serial.Substring(serial.Length - 4);
            }
        }
    }
}
