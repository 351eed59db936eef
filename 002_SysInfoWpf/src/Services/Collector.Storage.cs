/*
 * Builds the storage rows and fills in "N/A" cells with estimated values. Storage walks each disk
 * in _disks, matches it to MSFT_PhysicalDisk and reliability counters by index, and has
 * DiskInfoService parse these together with SensorService SMART samples. It then emits the
 * summary, per-disk and SMART-table rows, followed by partition usage rows and expansion-slot
 * rows. FillNaFromWeb runs over _out separately: it uses NaSubject and NaLookup to replace "N/A"
 * values with estimates, or reports the missing cell through NaReport. Rows go to _cur when set,
 * otherwise _out, and SetLastState depends on that same list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using SysInfoWpf.Models;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Collects hardware info (via WMI) into rows grouped by page.
    /// </summary>
    public sealed partial class Collector
    {
        // Chủ đề tra cứu của một hàng: tên mục bỏ nhãn thứ tự; quá ngắn thì dùng tên trang.
        public static string NaSubject(InfoRow r)
        {
            // A null Section is treated as empty, so the result falls back to Page, or "" when
            // Page is also null.
            string s = r.Section ?? "";
            // Drops everything from a "· Thông số kỹ thuật thêm" marker to the end of the section
            // name.
            s = Regex.Replace(s, @"\s*·\s*Thông số kỹ thuật thêm.*$", "");
            // Only a label with no ':' or '#' before "#n" is removed, e.g. "Ổ cứng #1  -  Samsung
            // SSD 980" becomes "Samsung SSD 980"; the section names built in EmitDiskRows have
            // this form.
            s = Regex.Replace(s, @"^[^:#]*#\d+\s*[-:]\s*", "");   // nhãn thứ tự "Ổ cứng #n - " / "... #n: "
            // The length is checked after trimming, so "  ab " (2 characters) falls back to the
            // page name.
            return s.Trim().Length >= 3 ? s.Trim() : r.Page ?? "";      // dưới 3 ký tự → dùng tên trang
        }
        // Tra giá trị phỏng đoán trong dataset NaDataset; null nếu không có bản ghi khớp.
        public static string NaLookup(string subject, string field, out string basis)
        {
            // basis is assigned before anything can fail, so callers always get a non-null string
            // even when null is returned.
            basis = "";
            try
            {
                IReadOnlyDictionary<string, string> r;
                // The lookup key joins subject and field with no separator, so different pairs can
                // produce the same key; the RowMatches check below guards against that.
                r = GuessDb.Find(NaDataset, subject + field);
                // A row is accepted only when its own Subject and Field columns pass
                // NaFieldPolicy.RowMatches for the requested pair; otherwise the result is null
                // and basis stays "".
                if (r == null || !NaFieldPolicy.RowMatches(GuessDb.Get(r, "Subject"), GuessDb.Get(r, "Field"), subject, field)) return null;
                basis = GuessDb.Get(r, "Basis");
                string v = GuessDb.Get(r, "Value");
                // A blank Value counts as no match; any other value is returned trimmed.
                return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
            }
            catch (Exception) { return null; }
        }

        // Báo ô thiếu dữ liệu về dịch vụ telemetry.
        public static bool NaReport(string subject, string field, string facts)
        {
            // The telemetry key is "subject :: field" and a null facts is sent as "". Any
            // exception is logged silently and counts as not reported.
            try { return AppTelemetryService.ReportMissing(NaDataset, subject + " :: " + field, facts ?? ""); }
            catch (Exception ex) { Diag.Silent("NaReport", ex); return false; }
        }

        // Điền ô "N/A" bằng giá trị phỏng đoán tra được; không có thì báo thiếu (tối đa 20 lần).
        private void FillNaFromWeb()
        {
            // Counts only reports that ReportMissing accepted. Once it reaches 20, further misses
            // are skipped without a call, which limits telemetry traffic to 20 per pass.
            int budget = 0;
            foreach (InfoRow row in _out)
            {
                if (row == null) continue;
                // Rows with a Live source are refreshed by live measurement, so they are never
                // overwritten with a guess.
                if (row.Live != null) continue;                // đo TỨC THỜI tự cập nhật
                if (!NaPages.Contains(row.Page ?? "")) continue;

                // A value qualifies when it is exactly "N/A" or begins with "N/A ", "N/A -" or
                // "N/A (", e.g. "N/A - ổ không công bố"; "N/Available" does not.
                string val = (row.Value ?? "").Trim();
                if (val != "N/A" && !val.StartsWith("N/A ", StringComparison.Ordinal)
                    && !val.StartsWith("N/A -", StringComparison.Ordinal)
                    && !val.StartsWith("N/A (", StringComparison.Ordinal)) continue;
                string subject = NaSubject(row);
                string field = (row.Field ?? "").Trim();
                // Rows with no field name, and fields that NaFieldPolicy.Skip excludes for the
                // row's page, are neither looked up nor reported.
                if (field.Length == 0 || NaFieldPolicy.Skip(row.Page, field)) continue;
                {
                    string basis;
                    string web = NaLookup(subject, field, out basis);
                    if (web != null)
                    {
                        // StripGuessWord removes any guess word already in the dataset value
                        // before the prefix is added. State "Est" marks the row as estimated, and
                        // the basis is appended to Source only when it is non-empty.
                        row.Value = "Phỏng đoán " + GuessNotice.StripGuessWord(web);   // không "Phỏng đoán Phỏng đoán"
                        row.State = "Est";
                        row.Source = "Web EVVOVO (Gemini AI) - phỏng đoán, máy không đọc được ô này"
                            + (basis.Length > 0 ? " · " + basis : "");
                    }
                    else if (budget < 20 && NaReport(subject, field, "page " + row.Page)) budget++;
                }
            }
        }

        // --------------------- Ổ đĩa ---------------------
        //
        // Mỗi ổ vật lý: ghép MSFT_PhysicalDisk, bộ đếm MSFT_StorageReliabilityCounter
        // và dữ liệu SMART từ SensorService; sau đó phân vùng và khe cắm mở rộng.
        private void Storage()
        {
            // Groups by DeviceId and keeps the first object, so a repeated DeviceId cannot make
            // ToDictionary throw. The keys are later matched against the Win32 disk "Index"
            // string.
            Dictionary<string, WmiObj> pdMap = Wmi.Query("MSFT_PhysicalDisk", @"root\microsoft\windows\storage", null, "Storage").GroupBy(x => x.S("DeviceId")).ToDictionary(g => g.Key, g => g.First());
            Dictionary<string, WmiObj> relMap = Wmi.Query("MSFT_StorageReliabilityCounter", @"root\microsoft\windows\storage", null, "Storage").GroupBy(x => x.S("DeviceId")).ToDictionary(g => g.Key, g => g.First());
            // MediaType codes with no entry here, and the placeholder 0 used when no physical disk
            // matched, leave mediaName null.
            Dictionary<int, string> medias = new Dictionary<int, string>
            {
                [3]  = "HDD",
                [4]  = "SSD",
                [5]  = "SCM",
            };
            Dictionary<int, string> bus = new Dictionary<int, string>
            {
                [1] = "SCSI", [2] = "ATAPI", [3] = "ATA", [4] = "1394", [6] = "Fibre",
                [7] = "USB", [8] = "RAID", [9] = "iSCSI", [10] = "SAS", [11] = "SATA",
                [12] = "SD", [13] = "MMC", [16] = "Storage Spaces", [17] = "NVMe",
            };
            // This expression always evaluates to an empty array, so if the sensor call below
            // throws, DiskInfoService gets no SMART data rather than null.
            StorageSmart[] sds = Array.Empty<StorageSmart[]>().FirstOrDefault() ?? Array.Empty<StorageSmart>();
            // Waits for the first sensor sample (bounded by 4000) before reading, so the SMART
            // data is populated when available; a failure is only logged.
            try { App.Sensors.WaitForFirstSample(4000); sds = App.Sensors.StorageSmartData; }
            catch (Exception ex) { Diag.Log("Storage", "Warn", "Không lấy được SMART từ SensorService: " + Diag.Reason(ex), ex); }
            // One context is built for the whole pass from the SMART samples and the disk count,
            // and shared by every Read call below.
            DiskInfoContext diskContext = DiskInfoService.CreateContext(sds, _disks.Count);
            List<DiskDriveInfo> disks = new();
            int num = 0;
            // Bộ đếm độ tin cậy: tra theo DeviceId, không có thì qua ASSOCIATORS OF theo ObjectId
            foreach (WmiObj d in _disks)
            {
                num++;
                // pd stays null when no MSFT_PhysicalDisk has a DeviceId equal to this disk's
                // index; media, bus and reliability lookups then all resolve to null.
                pdMap.TryGetValue(d.S("Index"), out WmiObj pd);
                medias.TryGetValue(pd == null ? 0 : (int)pd.L("MediaType"), out string mediaName);
                bus.TryGetValue(pd == null ? 0 : (int)pd.L("BusType"), out string busName);
                WmiObj rc = null;
                if (pd != null) relMap.TryGetValue(pd.S("DeviceId"), out rc);
                // Fallback when no counter is keyed by the same DeviceId: the WMI association from
                // this physical disk's ObjectId is queried instead, and the first result is used.
                if (rc == null && pd != null && pd.S("ObjectId").Length > 0)
                {
                    List<WmiObj> asoc = Wmi.Wql(@"ASSOCIATORS OF {MSFT_PhysicalDisk.ObjectId=""" + Wmi.EscapeKey(pd.S("ObjectId")) + @"""} WHERE ResultClass = MSFT_StorageReliabilityCounter", @"root\microsoft\windows\storage", "Storage", true);
                    if (asoc.Count > 0) rc = asoc[0];
                }
                DiskDriveInfo di;
                // If one disk fails to parse, that disk falls back to the raw WMI fields, while
                // the other disks and the rest of the storage table are still emitted.
                try { di = DiskInfoService.Read(diskContext, d, pd, rc, busName, mediaName); }
                catch (Exception ex)
                {
                    // 1 ổ lỗi lúc phân tích không làm hỏng CẢ bảng Ổ cứng — dùng thông tin cơ bản từ WMI.
                    Diag.Log("Storage", "Error", $"Phân tích ổ #{num} '{d.S("Model")}' lỗi: {Diag.Reason(ex)}", ex);
                    di = new DiskDriveInfo { Index = (int)d.L("Index"), Model = d.S("Model"), CapacityBytes = d.L("Size"),
                                             MediaType = mediaName ?? "", BusType = busName ?? "", Firmware = d.S("FirmwareRevision"),
                                             SerialNumber = d.S("SerialNumber") };
                }
                disks.Add(di);
                // Empty parts are dropped, so a disk with media "SSD" and bus "NVMe" shows "[SSD /
                // NVMe]", one with only "HDD" shows "[HDD]", and one with neither shows "[]".
                string hdr = string.Join(" / ", new[] { mediaName, busName }.Where(x => !string.IsNullOrEmpty(x)));
                Put(new[] { "sum", "sto" }, "Ổ cứng", "disk", "Ổ đĩa", $"{di.Model}   ({GB0(di.CapacityBytes)})   [{hdr}]", true);
                // The section label "Ổ cứng #n  -  model" is the form NaSubject strips back to the
                // model name.
                EmitDiskRows($"Ổ cứng #{num}  -  {di.Model}", d, di, rc, mediaName, busName);
            }
            // Ghép ký tự phân vùng (C:, D:...) cho từng ổ đĩa vật lý qua Win32_LogicalDiskToPartition.
            // Lỗi → bỏ qua, các thông tin khác của ổ vẫn giữ.
            try
            {
                // Drive letters are attached by matching DiskDriveInfo.Index to the physical disk
                // index parsed in ReadDriveLetters; disks with no match keep their letter list
                // unchanged.
                Dictionary<int, List<string>> letters = ReadDriveLetters();
                foreach (DiskDriveInfo di in disks)
                    if (letters.TryGetValue(di.Index, out List<string> l)) di.DriveLetters.AddRange(l);
            }
            catch (Exception ex) { Diag.Log("Storage", "Warn", "Ghép ký tự phân vùng cho ổ đĩa lỗi: " + Diag.Reason(ex), ex); }
            // DiskDrives is published only after the drive letters are merged, so readers see the
            // letters.
            DiskDrives = disks;

            // Phân vùng (ổ rời và ổ cố định có dung lượng) + dòng tổng dung lượng.
            long totalSize = 0, totalFree = 0;
            string[] pages = new[] { "sum", "sto" };
            // Only DriveType 2 (removable) and 3 (local fixed) volumes with a positive Size are
            // listed and summed; network, optical and empty volumes are excluded from the total.
            foreach (WmiObj ld in Wmi.Query("Win32_LogicalDisk", @"root\cimv2", null, "Storage").Where(x => (x.L("DriveType") == 2 || x.L("DriveType") == 3) && x.L("Size") > 0))
            {
                long size = ld.L("Size"), free = ld.L("FreeSpace");
                totalSize += size;
                totalFree += free;
                double pct = UsedPercent(size, free);
                PutPartition(pages, ld.S("DeviceID") + " (" + ld.S("FileSystem") + ")", $"{UiGB1(size)}   ({UiGB1(free)} trống)   -   đã dùng {UiN1(pct)} %   {ld.S("VolumeName")}", pct);
            }
            // The total row appears only when at least one volume was counted. Its percent comes
            // from the summed bytes, not from an average of the per-volume percents.
            if (totalSize > 0)
            {
                double pct = UsedPercent(totalSize, totalFree);
                PutPartition(pages, "Tổng dung lượng", $"{UiGB1(totalSize)}   ({UiGB1(totalFree)} trống)   -   đã dùng {UiN1(pct)} %", pct);
            }
            // Khe cắm mở rộng ở cuối danh mục Ổ cứng.
            EmitExpansionSlots();
        }

        // Tóm tắt tiếng Việt cho bảng khe M.2 / PCIe / NVMe, luôn phát dòng kể cả khi không tìm thấy khe
        private void EmitExpansionSlots()
        {
            List<ExpansionSlotInfo> slots = new List<ExpansionSlotInfo>();
            // A scan failure is logged and leaves the list empty, so the "not published" row below
            // is emitted instead of an exception.
            try { slots = DiskInfoService.ReadExpansionSlots(); }
            catch (Exception ex) { Diag.Log("Storage", "Warn", "Quét khe cắm mở rộng (Win32_SystemSlot) lỗi: " + Diag.Reason(ex), ex); }

            // This branch covers both a machine that reports no slots and a failed scan.
            if (slots.Count == 0)
            {
                // Không có Win32_SystemSlot → ghi rõ là không xác định (không suy đoán)
                Put("sto", "Khe cắm mở rộng (SMBIOS System Slots)", "disk",
                    "Khe M.2 / PCIe",
                    "N/A - SMBIOS không công bố khe M.2 / PCIe / Storage / NVMe (không suy đoán)",
                    false, false, "", "SMBIOS Type 9 (Win32_SystemSlot)");
            }
            else
            {
                // Available and in-use are counted separately, so slots that are neither are
                // included only in the total.
                int freeCount = slots.Count(x => x.IsAvailable);
                int usedCount = slots.Count(x => x.IsInUse);
                Put("sto", "Khe cắm mở rộng (SMBIOS System Slots)", "disk",
                    "Tổng số khe mở rộng",
                    $"{slots.Count} khe (Đang dùng {usedCount}, Còn trống {freeCount} khe)",
                    false, true, "", "SMBIOS Type 9 (Win32_SystemSlot)");

                foreach (ExpansionSlotInfo s in slots)
                {
                    Put("sto", "Khe cắm mở rộng (SMBIOS System Slots)", "disk",
                        s.Designation + "  [" + s.Kind + "]",
                        s.UsageText,
                        false, false, "", "SMBIOS Type 9 (Win32_SystemSlot)");
                    // SetLastState marks the row the Put just above added, so this call must
                    // follow that Put directly.
                    if (s.IsAvailable) SetLastState("Ok");
                }
            }

            // Tóm tắt các khe M.2 / Storage còn trống
            string summary = DiskInfoService.DescribeFreeStorageSlots(slots);
            if (summary.Length > 0)
            {
                Put("sto", "Khe cắm mở rộng (SMBIOS System Slots)", "disk",
                    "Khe M.2 / Storage còn trống (Available)", summary,
                    false, true, "", "SMBIOS Type 9 (Win32_SystemSlot)");
                // Marks the summary row just added as Ok; an empty summary adds no row.
                SetLastState("Ok");
            }

            // Nút "Xem khả năng nâng cấp trên Google" (link trực tiếp, không fetch)
            string url = DiskInfoService.BuildStorageUpgradeUrl(_model, _tag);
            // A null URL (no usable model or tag) means no link row is shown.
            if (url != null)
            {
                PutLink("sto", "Khe cắm mở rộng (SMBIOS System Slots)",
                    "Khả năng nâng cấp ổ cứng",
                    "Xem số khe M.2, kích thước 2230/2280 & chuẩn PCIe hỗ trợ", url,
                    "google.com");
            }
        }

        // DriveLetters (C:, D:...) cho từng ổ đĩa vật lý qua Win32_LogicalDiskToPartition (Antecedent/Dependent).
        private static Dictionary<int, List<string>> ReadDriveLetters()
        {
            Dictionary<int, List<string>> map = new Dictionary<int, List<string>>();
            foreach (WmiObj r in Wmi.Query("Win32_LogicalDiskToPartition", @"root\cimv2", null, "Storage"))
            {
                // A row is kept only when both regexes match: group 1 of the Antecedent gives the
                // disk index and group 1 of the Dependent gives the drive letter.
                Match a = RxPartOfDisk.Match(r.S("Antecedent"));
                Match b = RxLogicalLetter.Match(r.S("Dependent"));
                if (!a.Success || !b.Success) continue;
                // If the captured index is not a valid int, int.Parse throws; that exception
                // reaches the try block in Storage, which logs it and attaches no letters.
                int idx = int.Parse(a.Groups[1].Value, CultureInfo.InvariantCulture);
                // Creates the list on first sight of a disk index and reuses it for later
                // partitions of the same disk.
                if (!map.TryGetValue(idx, out List<string> l)) map[idx] = l = new List<string>();
                string letter = b.Groups[1].Value.ToUpperInvariant();
                if (!l.Contains(letter)) l.Add(letter);
            }
            // Letters are deduplicated case-insensitively through ToUpperInvariant, then sorted
            // ordinally so a disk lists "C:" before "D:" whatever order WMI returned.
            foreach (List<string> l in map.Values) l.Sort(StringComparer.Ordinal);
            return map;
        }

        // Định dạng số theo ngôn ngữ giao diện (1 chữ số thập phân).
        private static string UiN1(double x) { return x.ToString("N1", LanguageManager.Culture); }
        /// <summary>
        /// Divides by 1024³, e.g. 512110190592 bytes gives 476.9 GB; zero or negative sizes give ""
        /// so the text has no number.
        /// </summary>
        private static string UiGB1(long b) { return b <= 0 ? "" : UiN1(b / 1024d / 1024 / 1024) + " GB"; }

        /// <summary>
        /// Used share clamped to 0..100, e.g. size 100 and free 25 gives 75; free larger than size
        /// gives 0, and a zero or negative size gives 0.
        /// </summary>
        private static double UsedPercent(long size, long free) { return size > 0 ? Math.Max(0, Math.Min(100, (size - free) * 100.0 / size)) : 0; }

        // Phân vùng: cảnh báo theo ngưỡng dung lượng (≥80 % cảnh báo, >90 % lỗi)
        private void PutPartition(string[] pages, string field, string value, double pct)
        {
            // The thresholds are strict above 90 and inclusive at 80, e.g. 90.0 is "Warn", 90.1 is
            // "Error" and 79.9 has no state.
            string state = pct > 90 ? "Error" : pct >= 80 ? "Warn" : null;
            // One identical row is added per page, so a partition appears on both "sum" and "sto";
            // UsedPercentage keeps one decimal.
            foreach (string g in pages) (_cur ?? _out).Add(new InfoRow { Page = g, Section = "Phân vùng", Icon = "disk", Field = field, Value = value, UsedPercentage = Math.Round(pct, 1), State = state });
        }

        // Giờ → "1001 giờ   (~42 ngày)"
        private static string FmtHours(double h)
        {
            // Years are appended only when the days reach 365, using 365.25 days per year, e.g.
            // 10000 hours is about 416.7 days, or about 1.14 years.
            double d = h / 24.0;
            return N0(h) + " giờ   (~" + N0(d) + " ngày" + (d >= 365 ? ", ~" + N1(d / 365.25) + " năm" : "") + ")";
        }

        private void EmitDiskRows(string sec, WmiObj d, DiskDriveInfo i, WmiObj rc, string mediaName, string busName)
        {
            // The disk type reads e.g. "SSD   (chuẩn NVMe)" when both names are known, uses either
            // one alone otherwise, and falls back to the Win32 disk MediaType string when neither
            // is known.
            string smartSrc = i.SmartSource;
            // Loại ổ: media + chuẩn bus; không có thì MediaType của Win32_DiskDrive
            string media = !string.IsNullOrEmpty(mediaName) && !string.IsNullOrEmpty(busName) ? mediaName + "   (chuẩn " + busName + ")"
                         : !string.IsNullOrEmpty(mediaName) ? mediaName : !string.IsNullOrEmpty(busName) ? busName : d.S("MediaType");

            Put("sto", sec, "disk", "Model", i.Model, true);
            Put("sto", sec, "disk", "Dung lượng", GB0(i.CapacityBytes), false, true);
            Put("sto", sec, "disk", "Loại ổ", media, false, true);
            Put("sto", sec, "disk", "Chuẩn giao tiếp (Interface)", i.InterfaceText.Length > 0 ? i.InterfaceText : busName);
            // The transfer-mode row exists only for NVMe and SATA disks; without readable text it
            // shows "N/A" and its source becomes "Unsupported".
            if (i.InterfaceKind == DiskInterfaceKind.NVMe || i.InterfaceKind == DiskInterfaceKind.SATA)
            {
                Put("sto", sec, "disk", "Chế độ truyền (Transfer Mode)",
                    i.TransferModeText.Length > 0 ? i.TransferModeText : "N/A - không đọc được tốc độ link của ổ này",
                    false, true, "", i.TransferModeText.Length > 0 ? smartSrc : "Unsupported");
            }
            string bus = DiskInfoService.DescribeInterface(i);
            // Takes the same NVMe/SATA filter as above and, in addition, needs a non-empty
            // interface description. Its source also depends on whether the transfer mode was
            // read.
            if (bus.Length > 0 && (i.InterfaceKind == DiskInterfaceKind.NVMe || i.InterfaceKind == DiskInterfaceKind.SATA))
                Put("sto", sec, "disk", "Bus giao tiếp & số lane PCIe", bus,
                    false, true, "", i.TransferModeText.Length > 0 ? smartSrc : "Unsupported");
            // When FormFactor is empty but the model is known, a Google search button for that
            // model is attached to this field.
            Put("sto", sec, "disk", "Kích thước (Form factor)", i.FormFactorText);
            // Không đọc được kích thước: nút tra Google theo model ổ
            if (string.IsNullOrEmpty(i.FormFactor) && !string.IsNullOrWhiteSpace(i.Model))
                AttachGoogleButton("sto", "Kích thước (Form factor)", SpecSearch.DiskFormFactor(i.Model),
                    "Tra cứu trên Google để đối chiếu thông số chuẩn");
            Put("sto", sec, "disk", "Firmware", i.Firmware);
            Put("sto", sec, "disk", "Số Serial", i.SerialNumber);
            Put("sto", sec, "disk", "Số phân vùng", d.S("Partitions"));
            if (i.SpindleSpeedRpm != null) Put("sto", sec, "disk", "Tốc độ quay", i.SpindleSpeedRpm + " RPM");  // HDD 7200/5400
            // A known health status uses HealthSource, or the SMART source when that is empty; an
            // unknown status shows "N/A" with the reason why SMART is unavailable, or a generic
            // reason.
            if (i.HealthStatus != DiskHealthStatus.Unknown)
                Put("sto", sec, "disk", "Tình trạng sức khỏe (Health Status)", i.HealthStatusText, false, true, "",
                    i.HealthSource.Length > 0 ? i.HealthSource : smartSrc);
            else
                Put("sto", sec, "disk", "Tình trạng sức khỏe (Health Status)", "N/A - " + (i.SmartUnavailableReason.Length > 0 ? i.SmartUnavailableReason : "ổ không công bố"), false, false, "", "Unsupported");
            if (i.WindowsHealth.Length > 0)
                Put("sto", sec, "disk", "Tình trạng (Windows)", i.WindowsHealth, false, false, "", "WMI MSFT_PhysicalDisk");
            Put("sto", sec, "disk", "Trạng thái hoạt động", i.WindowsOperationalStatus, false, false, "", "WMI MSFT_PhysicalDisk"); // "OK", "Predictive Failure"
            if (i.HealthPercent != null)               // ĐỘ MÒN = 100 - % tuổi thọ còn lại
            {
                // HealthPercent is the remaining life, so wear is 100 minus it, with both clamped
                // to 0..100; e.g. 97 gives "3 % used, 97 % remaining" and 104 gives 0 and 100.
                double used = Math.Max(0, Math.Min(100, 100 - i.HealthPercent.Value)), reserve = Math.Max(0, Math.Min(100, i.HealthPercent.Value));
                Put("sto", sec, "disk", "Độ mòn (Wear)", N0(used) + " %   đã dùng   (còn " + N0(reserve) + " % tuổi thọ - theo SMART)", false, false, "", i.HealthSource);
            } else
                Put("sto", sec, "disk", "Độ mòn (Wear)", "N/A - ổ không công bố", false, false, "", "Unsupported");
            if (i.TemperatureC != null)
                Put("sto", sec, "disk", "Nhiệt độ", i.TemperatureText, false, false, "", smartSrc);
            else
                Put("sto", sec, "disk", "Nhiệt độ", "N/A - ổ không công bố nhiệt độ", false, false, "", "Unsupported");
            if (i.AvailableSparePercent != null)
                Put("sto", sec, "disk", "Dung lượng dự phòng (Available Spare)",
                    i.AvailableSparePercent.Value + " %" + (i.AvailableSpareThreshold != null ? $"   (ngưỡng {i.AvailableSpareThreshold} %)" : ""), false, false, "", smartSrc);
            // The critical warning prints as two hex digits, with "(None)" added for zero. Any
            // non-zero value is also recorded as a diagnostic event keyed by model and serial.
            if (i.CriticalWarning != null)
                Put("sto", sec, "disk", "Cảnh báo nghiêm trọng (Critical Warning)", "0x" + i.CriticalWarning.Value.ToString("X2") + (i.CriticalWarning.Value == 0 ? "   (None)" : ""), false, false, "", smartSrc);
            if (i.CriticalWarning != null && i.CriticalWarning.Value > 0)
                Diag.RecordEvent("smart-cw|" + i.Model + "|" + i.SerialNumber, "SMART", "SMART Critical Warning = 0x" + i.CriticalWarning.Value.ToString("X2") + " (" + i.Model + ")");
            Put("sto", sec, "disk", "Tổng dữ liệu đã đọc (Total host reads)", i.TotalHostReadsGB != null ? i.TotalHostReadsText : "N/A - ổ/firmware không công bố", false, false, "", i.TotalHostReadsGB != null ? smartSrc : "Unsupported");
            Put("sto", sec, "disk", "Tổng dữ liệu đã ghi (Total host writes)", i.TotalHostWritesGB != null ? i.TotalHostWritesText : "N/A - ổ/firmware không công bố", false, false, "", i.TotalHostWritesGB != null ? smartSrc : "Unsupported");
            if (i.WriteAmplification != null)
                Put("sto", sec, "disk", "Hệ số khuếch đại ghi (Write Amplification)", N1(i.WriteAmplification.Value) + " x", false, false, "", "LibreHardwareMonitor");
            Put("sto", sec, "disk", "Số lần khởi động (Power On Count)", i.PowerOnCount == null ? "N/A - ổ không công bố" : N0(i.PowerOnCount.Value) + " lần", false, false, "", i.PowerOnCount != null ? smartSrc : "Unsupported");
            Put("sto", sec, "disk", "Thời gian bật (Power On Hours)", i.PowerOnHours == null ? "N/A - ổ không công bố số giờ hoạt động" : FmtHours(i.PowerOnHours.Value), false, false, "", i.PowerOnHours != null ? smartSrc : "Unsupported");
            if (i.UnsafeShutdowns != null)
                Put("sto", sec, "disk", "Tắt máy đột ngột (Unsafe Shutdowns)", N0(i.UnsafeShutdowns.Value), false, false, "", smartSrc);
            if (i.MediaAndDataIntegrityErrors != null)
                Put("sto", sec, "disk", "Lỗi toàn vẹn dữ liệu (Media and Data Integrity Errors)", N0(i.MediaAndDataIntegrityErrors.Value), false, false, "", smartSrc);
            // Each reliability counter gets a row only when the counter object exists and carries
            // that property, so absent counters add no "N/A" rows.
            if (rc != null && rc.Has("ReadErrorsTotal")) Put("sto", sec, "disk", "Lỗi đọc (tổng)", N0(rc.D("ReadErrorsTotal")), false, false, "", "WMI MSFT_StorageReliabilityCounter");
            if (rc != null && rc.Has("ReadErrorsUncorrected")) Put("sto", sec, "disk", "Lỗi đọc không sửa được", N0(rc.D("ReadErrorsUncorrected")), false, false, "", "WMI MSFT_StorageReliabilityCounter");
            if (rc != null && rc.Has("WriteErrorsTotal")) Put("sto", sec, "disk", "Lỗi ghi (tổng)", N0(rc.D("WriteErrorsTotal")), false, false, "", "WMI MSFT_StorageReliabilityCounter");

            // Bảng SMART: NVMe mỗi chỉ số một dòng, ATA theo cột Current/Worst/Threshold/Raw.
            string sec2 = sec + "  -  Bảng SMART";
            // NVMe rows show the raw hex value, plus the decoded Display in parentheses when it is
            // non-empty and differs; attributes with no Raw show Display alone.
            foreach (SmartAttribute a in i.NvmeAttributes)
                Put("sto", sec2, "disk", a.Id + "  " + a.Name, a.Raw != null ? a.RawHex + (a.Display.Length > 0 && a.Display != a.RawHex ? "   (" + a.Display + ")" : "") : a.Display, false, false, "", a.Source);
            // ATA rows show Current, Worst, Threshold ("-" when missing), raw hex and decoded
            // value on one line.
            foreach (SmartAttribute a in i.AtaAttributes)
                Put("sto", sec2, "disk", a.Id + "  " + a.Name, $"Cur {a.Current}   Worst {a.Worst}   Thr {(a.Threshold == null ? "-" : a.Threshold.ToString())}   Raw {a.RawHex}   ({a.Display})", false, false, "", a.Source);
        }

        private void SetLastState(string state)
        {
            // Works on the same list Put and PutPartition write to, so it marks the most recently
            // added row. An empty list is left unchanged.
            var list = _cur ?? _out;
            if (list.Count > 0) list[list.Count - 1].State = state;
        }

        /// <summary>
        /// Checks only the shape of four dot-separated digit groups, not the range of each number;
        /// null is treated as "" and gives false.
        /// </summary>
        private static bool IsV4(string s) { return Regex.IsMatch(s ?? "", @"^\d+\.\d+\.\d+\.\d+$"); }
    }
}
