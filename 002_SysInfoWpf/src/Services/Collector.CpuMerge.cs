using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Windows;
using SysInfoWpf.Models;

namespace SysInfoWpf.Services
{
    public sealed partial class Collector
    {
        // Ghép các dòng CPU do lượt quét bổ sung vào dữ liệu chính hãng: bỏ dòng rỗng/trùng cặp rồi sắp xếp lại.
        private void MergeCpuRows(int start, string sec)
        {
            var tgt = _cur ?? _out;
            // When start equals Count, the scan added nothing, so this returns before GetRange.
            if (start < 0 || start >= tgt.Count) return;
            var added = tgt.GetRange(start, tgt.Count - start);
            tgt.RemoveRange(start, tgt.Count - start);

            var drop = new HashSet<InfoRow>();
            foreach (var r in added) if (r.Icon == "search" && string.IsNullOrWhiteSpace(r.Value)) drop.Add(r);

            // Mỗi nhóm: trường chính - trường đối chiếu - có ưu tiên giữ trường chính hay không
            foreach (var (mainF, offF, prefer) in CpuMergeGroups)
            {
                var mains = added.Where(r => mainF.Contains(r.Field)).ToList();
                var offs = added.Where(r => offF.Contains(r.Field)).ToList();
                bool mainOk = mains.Any(r => !CpuRowIsNa(r));
                bool offOk = offs.Any(r => !CpuRowIsNa(r));
                // With prefer set, the mainF rows are dropped only when none has a value and an
                // offF row has one. Without it, any offF row with a value wins. Either way,
                // exactly one side of each group is dropped.
                if (prefer ? !mainOk && offOk : offOk)
                    foreach (var r in mains) drop.Add(r);
                else
                    foreach (var r in offs) drop.Add(r);
            }
            // Dòng do phiên quét thêm mà vẫn N/A → bỏ (trừ dòng "Thông số chính hãng")
            foreach (var r in added)
                if (IsNewSpecDuringScan(r) && CpuRowIsNa(r) && r.Field != "Thông số chính hãng") drop.Add(r);

            var cleaned = new List<InfoRow>();
            foreach (var r in added)
            {
                if (drop.Contains(r)) continue;
                if (IsNewSpecDuringScan(r)) r.Section = sec; // thêm bởi phiên quét: gắn tiêu đề của nhóm
                cleaned.Add(r);
            }
            // OrderBy is a stable sort, so rows with equal CpuRank keep the order they were added
            // in.
            tgt.AddRange(cleaned.OrderBy(CpuRank));
        }

        // A row the scan added without a section of its own (the group's title is attached in MergeCpuRows).
        private static bool IsNewSpecDuringScan(InfoRow r) => r.Page == "cpu" && string.IsNullOrEmpty(r.Section);

        // GHz theo kiểu hãng thường viết (3.80 GHz); không có giá trị thì trả chuỗi rỗng
        private static string GhzText(double? g) =>
            !g.HasValue ? "" : g.Value.ToString("0.00", CultureInfo.InvariantCulture) + " GHz";
        /// <summary>
        /// Always adds exactly one row. An empty value becomes an NaOfficial row that offers the
        /// Google lookup.
        /// </summary>
        private void PutOfficial(string sec, string icon, string field, string value, CpuOfficialSpec off, string googleUrl,
            bool hi = false, string srcOverride = null, string aiCols = null)
        {
            // A null or whitespace-only value is treated as missing.
            value = (value ?? "").Trim();
            if (value.Length > 0)
            {
                // Cột do AI ước tính (hoặc cả bộ dữ liệu CPU là ước tính): ghi "Phỏng đoán X",
                // nguồn Web EVVOVO (Gemini AI) + nút Google để đối chiếu.
                bool ai = (aiCols != null && off.IsAi(aiCols.Split(',')))
                          || (srcOverride == null && HwDbCache.IsEstimatedDataset("cpu"));
                (_cur ?? _out).Add(new InfoRow
                {
                    Page = "cpu", Section = sec, Icon = icon, Field = field,
                    Value = ai ? "Phỏng đoán " + value : value,
                    IsHighlight = hi,
                    State = "",
                    Source = ai ? "Web EVVOVO (Gemini AI) - hãng không công bố ô này, đã đối chiếu số đo từ máy"
                                : (srcOverride ?? off.SourceLabel),
                    GoogleUrl = ai && InfoRow.IsSafeWebUrl(googleUrl) ? googleUrl : null,
                    GoogleButtonText = ai && InfoRow.IsSafeWebUrl(googleUrl) ? "Tra cứu trên Google để đối chiếu thông số chuẩn" : null
                });
            }
            else (_cur ?? _out).Add(new InfoRow
            {
                Page = "cpu", Section = sec, Icon = icon, Field = field, Value = NaOfficial,
                GoogleUrl = InfoRow.IsSafeWebUrl(googleUrl) ? googleUrl : null,
                GoogleButtonText = InfoRow.IsSafeWebUrl(googleUrl) ? "Tra cứu trên Google để đối chiếu thông số chuẩn" : null,
                State = "", Source = off.SourceLabel
            });
        }

        // Cột không tra được từ dữ liệu hãng lẫn số đo trên máy → báo về bảng cpufield để bổ sung,
        // kèm số đo (base/max, số nhân c/P/E) làm gợi ý.
        private void ReportCpuGaps(string brand, CpuOfficialSpec off, CpuBaseByType meas, int maxMhz, int measThreads,
                                   string measL3, CpuMsrSpec msr)
        {
            // Any failure is logged silently, so gap reporting never interrupts collection.
            try
            {
                var need = new List<string>();
                // The CPU is treated as hybrid only when the reference data gives a PCores count
                // above zero.
                bool hybrid = (off.Int("PCores") ?? 0) > 0;
                if (hybrid)
                {
                    if (!off.Dbl("PBaseGHz").HasValue && (meas == null || meas.PMhz <= 0)) need.Add("PBaseGHz");
                    if ((off.Int("ECores") ?? 0) > 0 && !off.Dbl("EBaseGHz").HasValue && (meas == null || meas.EMhz <= 0))
                        need.Add("EBaseGHz");
                }
                else if (!off.Dbl("BaseGHz").HasValue && !off.Dbl("PBaseGHz").HasValue && (meas == null || meas.PMhz <= 0))
                    need.Add("BaseGHz");
                // A maxMhz below 400 counts as no reading. The same threshold decides whether
                // "max" is reported below.
                if (!off.Dbl("TurboGHz").HasValue && !off.Dbl("BurstGHz").HasValue && msr.PTurboMhz <= 0 && maxMhz < 400)
                    need.Add("TurboGHz");
                if (!off.Int("BasePowerW").HasValue && msr.TdpW <= 0) need.Add("BasePowerW");
                if (!off.Int("Threads").HasValue && measThreads <= 0) need.Add("Threads");
                if (off["Cache"].Length == 0 && off["L3"].Length == 0 && string.IsNullOrWhiteSpace(measL3)) need.Add("Cache");
                if (off["MemTypes"].Length == 0) need.Add("MemTypes");
                if (!off.Int("MaxMemGB").HasValue && (_arr?.L("MaxCapacityEx") ?? 0) <= 0) need.Add("MaxMemGB");
                if (need.Count == 0) return;
                // The payload looks like "need BaseGHz Cache|base 3600|max 4700", with parts
                // joined by "|".
                var parts = new List<string> { "need " + string.Join(" ", need) };
                if (meas != null)
                {
                    if (meas.PMhz > 0) parts.Add((meas.Hybrid ? "pbase " : "base ") + meas.PMhz);
                    if (meas.EMhz > 0) parts.Add("ebase " + meas.EMhz);
                }
                if (maxMhz >= 400) parts.Add("max " + maxMhz);
                // This adds, for example, "14c 6P 8E".
                if (hybrid) parts.Add(off["Cores"] + "c " + off["PCores"] + "P " + off["ECores"] + "E");
                AppTelemetryService.ReportMissing("cpufield", CleanCpuName(brand), string.Join("|", parts));
            }
            catch (Exception ex) { Diag.Silent("CPU.ReportGaps", ex); }
        }

        /// <summary>
        /// Blank parts are skipped, so Join("a", "", "b") gives "a, b" with no doubled separator.
        /// </summary>
        private static string Join(params string[] parts) => string.Join(", ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
    }
}
