using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Bộ NÃO thuần (không đụng hệ thống) cho việc quản lý Windows Update.
    /// </summary>
    internal static class WindowsUpdateAuthority
    {
        public const int DefaultServiceStart = 3; // 3 = Manual (nấc mặc định trên Windows mới)

        // Dịch vụ bổ sung ngoài dịch vụ Update chính.
        public static readonly IReadOnlyList<string> ExtraServices = new[] { "PushToInstall" };

        // Từ khóa NHẬN RA phần mềm NGOÀI (kiểm tra SAU danh sách an toàn).
        static readonly string[] LongKeys =
        {
            "stopupdates", "greatis", "windowsupdateblocker", "wumgr", "sordum", "updatesdisabler",
            "winupdatesdisabler", "oosu10", "shutup10", "updateblocker", "su10guard", "stopupdates10"
        };
        // Danh sách AN TOÀN — không bao giờ bị coi là "phần mềm lạ".
        static readonly string[] SafeKeys =
        {
            "microsoft", "evvovo", "valrolio", "lapcheck", "windows defender", "windowsdefender"
        };

        /// <summary>
        /// Khớp MỘT-TỪ-TRỌN cho vài tên rất ngắn mà chứa-chuỗi sẽ quét nhầm.
        /// </summary>
        static readonly string[] ShortExact = { "wub", "wubx64", "wubexe", "wubx64exe", "wubx86" };

        /// <summary>
        /// Đưa tên THÔ về dạng chữ thường, chỉ giữ chữ và số (bỏ khoảng trắng, gạch, chấm).
        /// QUAN TRỌNG: nhờ vậy "Stop Update 10" và "Stop-Update-10" đều thành "stopupdate10".
        /// </summary>
        public static string Normalize(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return new string(
                text.ToLowerInvariant()
                    .Where(char.IsLetterOrDigit)
                    .ToArray());
        }

        /// <summary>
        /// Một tác vụ/binary có phải là SẢN PHẨM CHẶN BÊN NGOÀI hay không.
        /// </summary>
        public static bool IsForeignBlockerName(string name)
        {
            // Safe keys are matched on the lowercased raw name, before normalising, so spaces
            // still count. That is why "windows defender" and "windowsdefender" are both listed.
            var raw = (name ?? "").ToLowerInvariant();
            if (raw.Length == 0) return false;

            // An toàn trước.
            foreach (var s in SafeKeys)
                if (raw.Contains(s)) return false;

            var n = Normalize(raw);
            // A name made only of punctuation, such as "---", normalises to empty and is never a
            // blocker.
            if (n.Length == 0) return false;

            // Tên cực ngắn: CHỈ trùng-trọn.
            if (ShortExact.Contains(n)) return true;

            // Long keys are substrings of the normalised name. "Stop Updates 10" becomes
            // "stopupdates10", which contains "stopupdates".
            foreach (var k in LongKeys)
                if (n.Contains(k)) return true;
            return false;
        }

        /// <summary>
        /// Một DÒNG trong hosts có phải là <b>chặn Windows Update</b> hay không:
        /// tên máy chủ Update trỏ về địa chỉ loopback/0.0.0.0.
        /// </summary>
        public static bool IsUpdateHostsBlockLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return false;
            var t = line.Trim();
            if (t.StartsWith("#")) return false;
            string low = t.ToLowerInvariant();
            string[] hosts =
            {
                "update.microsoft.com", "windowsupdate.com", "windowsupdate.microsoft.com",
                "delivery.mp.microsoft.com", "download.windowsupdate.com"
            };
            // The host test is a substring match, so "windowsupdate.com" also covers its
            // subdomains. A line with no update host is rejected before its address is looked at.
            if (!hosts.Any(h => low.Contains(h))) return false;
            // Trỏ về loopback/0.0.0.0 = chặn.
            return low.StartsWith("0.0.0.0") || low.StartsWith("127.") ||
                   low.StartsWith("::1") || low.StartsWith("::");
        }

        // Các tên chính sách dùng để CHẶN Windows Update (nhánh WindowsUpdate).
        public static readonly IReadOnlyList<string> ForeignPolicyValuesWu = new[]
        {
            "DisableOSUpgrade", "DoNotConnectToWindowsUpdateInternetLocations", "DisableWindowsUpdateAccess",
            "SetDisableUXWUAccess",
            "ExcludeWUDriversInQualityUpdate", "SetPolicyDrivenUpdateSourceForFeatureUpdates",
            "SetPolicyDrivenUpdateSourceForQualityUpdates", "ManagePreviewBuildsPolicyValue",
            "WUServer", "WUStatusServer", "UpdateServiceUrlAlternate",
            "DeferFeatureUpdates", "DeferQualityUpdates", "DeferFeatureUpdatesPeriodInDays",
            "DeferQualityUpdatesPeriodInDays", "BranchReadinessLevel",
            "PauseFeatureUpdatesStartTime", "PauseQualityUpdatesStartTime", "PauseUpdatesStartTime"
        };
        // Các tên chính sách dùng để CHẶN Windows Update (nhánh AU).
        public static readonly IReadOnlyList<string> ForeignPolicyValuesAu = new[]
        {
            "NoAutoUpdate", "AUOptions", "UseWUServer", "NoAutoRebootWithLoggedOnUsers",
            "ScheduledInstallDay", "ScheduledInstallTime"
        };

        // Các tác vụ lập lịch mặc định tắt (không tính là dấu vết).
        public static readonly IReadOnlyList<string> DefaultDisabledTasks = new[]
        {
            @"\Microsoft\Windows\WaaSMedic\PerformRemediation"
        };

        // Các tệp đích IFEO liên quan Windows Update.
        public static readonly IReadOnlyList<string> IfeoTargets = new[]
        {
            "wuauclt.exe", "usoclient.exe", "MoUsoCoreWorker.exe", "WaaSMedicAgent.exe",
            "SIHClient.exe", "UpdateAssistant.exe", "upfc.exe", "Windows10UpgraderApp.exe",
            "Windows10Upgrade.exe", "WindowsUpdateAssistant.exe"
        };

        /// <summary>
        /// Tư vấn hành động nên làm tiếp theo.
        /// </summary>
        /// <param name="isAdmin">Evvovo có đang chạy Administrator không.</param>
        /// <param name="blocked">Các tín hiệu chặn đồng bộ (khi nói "đã chặn").</param>
        /// <param name="partial">Chặn nhưng KHÔNG đồng bộ → trạng thái dở dang nguy hiểm.</param>
        /// <param name="guardEnabled">Guard đã được tạo hay chưa (không có Guard = bị Windows bật lại).</param>
        /// <param name="qa98WantsBlock">Evvovo chủ đích muốn chặn.</param>
        /// <param name="allowStoreSaved">Lựa chọn "cho Store" đã lưu (null = chưa từng chọn).</param>
        /// <param name="storePolicyBlocked">Chính sách hiện chặn Store.</param>
        /// <param name="doNotConnect">DoNotConnect đang bật.</param>
        /// <param name="wuauservDisabled">wuauserv đang Disabled.</param>
        /// <param name="softPaused">Còn Pause kiểu cũ.</param>
        /// <param name="foreignCount">Số dấu vết công cụ chặn NGOÀI còn tồn tại.</param>
        public static Advice Recommend(bool isAdmin, bool blocked, bool partial, bool guardEnabled,
            bool qa98WantsBlock, bool? allowStoreSaved, bool storePolicyBlocked, bool doNotConnect,
            bool wuauservDisabled, bool softPaused, int foreignCount)
        {
            // The admin check comes first, so no other state is reported without admin rights.
            // NeedsAction is false for this plan.
            if (!isAdmin)
                return new Advice
                {
                    Plan = Plan.NeedAdmin,
                    Title = "Cần quyền Administrator",
                    Detail = "Mở lại EVVOVO bằng Run as administrator để EVVOVO có thể nắm quyền điều khiển Windows Update.",
                    ActionLabel = ""
                };

            // Quyết định chế độ Store: lựa chọn đã lưu thắng; nếu chưa có thì hỏi hệ thống.
            bool allowStore = allowStoreSaved ?? (!storePolicyBlocked && !doNotConnect);

            // Partial is tested before blocked, so a state flagged as both is reported as
            // unfinished.
            if (partial)
            {
                var miss = new List<string>();
                // Each gap is judged against the chosen Store mode. In Store mode an open service
                // and a missing DoNotConnect are expected and are not listed; a leftover Store
                // block is listed instead.
                if (!wuauservDisabled && !allowStore) miss.Add("wuauserv chưa bị khóa");
                if (!doNotConnect && !allowStore) miss.Add("thiếu DoNotConnect");
                if (storePolicyBlocked && allowStore) miss.Add("còn cờ WU Access chặn Store");
                if (!guardEnabled) miss.Add("chưa có Guard");
                // Generic wording is used when every individual check passes but the caller still
                // flagged partial.
                string what = miss.Count > 0 ? string.Join(", ", miss) : "các lớp chặn không khớp nhau";
                string extra = foreignCount > 0
                    ? $" Có {foreignCount} dấu vết phần mềm chặn khác — có thể chính chúng đã ghi đè."
                    : "";
                return new Advice
                {
                    Plan = Plan.FinishBlock,
                    AllowStore = allowStore,
                    Title = "Đang ở trạng thái lai (dở dang)",
                    Detail = "Các lớp chặn không đồng bộ (" + what + ")." + extra +
                             " EVVOVO sẽ vô hiệu hóa phần mềm ngoài, chốt lại chế độ " +
                             (allowStore ? "chặn nhưng cho Microsoft Store" : "chặn cứng") +
                             " rồi tự kiểm tra lại.",
                    ActionLabel = "Hoàn tất chặn"
                };
            }

            if (blocked)
            {
                // Foreign traces are checked before the Guard, so with both problems the advice
                // names the foreign tools.
                if (foreignCount > 0)
                    return new Advice
                    {
                        Plan = Plan.ReapplyBlock,
                        AllowStore = allowStore,
                        Title = "Đã chặn, nhưng còn phần mềm chặn khác",
                        Detail = "Phát hiện " + foreignCount + " dấu vết công cụ ngoài. Chúng có thể giành quyền và đổi cấu " +
                                 "hình lúc khác. EVVOVO sẽ vô hiệu hóa chúng rồi giữ chặn.",
                        ActionLabel = "Dọn & giữ chặn"
                    };
                if (!guardEnabled)
                    return new Advice
                    {
                        Plan = Plan.ReapplyBlock,
                        AllowStore = allowStore,
                        Title = "Đã chặn, nhưng chưa có Guard",
                        Detail = "Nếu Windows tự bật lại dịch vụ, không có gì áp lại chặn. EVVOVO sẽ tạo lại Guard.",
                        ActionLabel = "Bật Guard"
                    };
                return new Advice
                {
                    Plan = Plan.Healthy,
                    Title = "Chặn ổn định",
                    Detail = "Chính sách, dịch vụ, tác vụ và Guard đều khớp. Không phát hiện phần mềm chặn khác.",
                    ActionLabel = ""
                };
            }

            // Đang MỞ nhưng còn phần mềm chặn khác hoặc Pause → mở thật cho sạch.
            if (foreignCount > 0 || softPaused)
                return new Advice
                {
                    Plan = Plan.ForceOpen,
                    Title = foreignCount > 0 ? "Đang mở, nhưng có phần mềm chặn khác" : "Đang mở, nhưng còn Pause kiểu cũ",
                    Detail = foreignCount > 0
                        ? "Phát hiện " + foreignCount + " dấu vết công cụ ngoài; chúng có thể chặn cập nhật ngầm. " +
                          "EVVOVO sẽ vô hiệu hóa chúng và mở Windows Update thật."
                        : "Windows Update còn bị Pause tới năm 2099. EVVOVO sẽ gỡ Pause và mở thật.",
                    ActionLabel = "Dọn & mở thật"
                };
            return new Advice
            {
                Plan = Plan.Healthy,
                Title = "Windows Update đang mở bình thường",
                Detail = "Không có chặn, Pause hay phần mềm chặn khác.",
                ActionLabel = ""
            };
        }

        /// <summary>
        /// Phán quyết NGHIÊM NGẶT: chỉ khi mọi tín hiệu chặn cứng/mềm đều thông thoáng
        /// mới gọi là "MỞ THẬT".
        /// Quy ước tham số: true = dấu vết KHÓA Windows Update đang hiện diện.
        /// </summary>
        public static bool IsTrulyOpen(bool autoPolicyOff, bool disableOsUpgrade, bool doNotConnect,
            bool wuAccessBlocked, bool wuauservDisabled, bool usoDisabled, bool medicDisabled,
            bool softPaused, bool hardBackup)
        {
            // Open only when all nine trace flags are false; any single true flag means not open.
            return !autoPolicyOff && !disableOsUpgrade && !doNotConnect && !wuAccessBlocked &&
                   !wuauservDisabled && !usoDisabled && !medicDisabled && !softPaused && !hardBackup;
        }

        /// <summary>
        /// Có tồn tại dấu vết KHÓA Windows Update hay không (kể cả tác vụ bị tắt hoặc
        /// phần mềm chặn ngoài).
        /// </summary>
        public static bool HasLockTrace(bool autoPolicyOff, bool disableOsUpgrade, bool doNotConnect,
            bool wuAccessBlocked, bool wuauservDisabled, bool usoDisabled, bool medicDisabled,
            bool softPaused, bool hardBackup, int tasksDisabled, int blockingForeignCount)
            => !IsTrulyOpen(autoPolicyOff, disableOsUpgrade, doNotConnect, wuAccessBlocked,
                   wuauservDisabled, usoDisabled, medicDisabled, softPaused, hardBackup)
               || tasksDisabled > 0
               || blockingForeignCount > 0;

        /// <summary>
        /// Đọc trạng thái Enabled trong phần Settings của XML tác vụ (null = không phải XML tác vụ).
        /// </summary>
        public static bool? ParseTaskEnabled(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml)) return null;
            try
            {
                // XDocument.Parse rejects whitespace before an XML declaration, so the text is
                // trimmed first. Elements are matched by LocalName, so a namespaced Task document
                // still matches.
                var root = System.Xml.Linq.XDocument.Parse(xml.Trim()).Root;
                if (root == null || root.Name.LocalName != "Task") return null;
                var settings = root.Elements().FirstOrDefault(e => e.Name.LocalName == "Settings");
                var enabled = settings?.Elements().FirstOrDefault(e => e.Name.LocalName == "Enabled");
                // A missing Settings or Enabled element counts as enabled. Only the literal
                // "false", in any case and ignoring surrounding spaces, counts as disabled; a
                // value such as "0" reads as enabled.
                return enabled == null ? true : !string.Equals(enabled.Value.Trim(), "false", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Không phân tích được: tìm riêng đoạn Settings chứ không quét toàn văn.
                int i = xml.IndexOf("<Settings", StringComparison.OrdinalIgnoreCase);
                // Fallback when parsing throws. Text with no "<Settings" is null unless "<Task"
                // appears anywhere, in which case it reads as enabled.
                if (i < 0) return xml.IndexOf("<Task", StringComparison.OrdinalIgnoreCase) < 0 ? (bool?)null : true;
                int j = xml.IndexOf("</Settings>", i, StringComparison.OrdinalIgnoreCase);
                // Without a closing tag, the slice runs to the end of the text, so an Enabled tag
                // outside Settings is still searched.
                string slice = j > i ? xml.Substring(i, j - i) : xml.Substring(i);
                // The match is exact, so "<Enabled> false </Enabled>" is not found and reads as
                // enabled.
                return slice.IndexOf("<Enabled>false</Enabled>", StringComparison.OrdinalIgnoreCase) < 0;
            }
        }

        /// <summary>
        /// Tác vụ trong danh sách TẮT MẶC ĐỊNH KHÔNG tính dấu vết — trừ khi có hard backup của Evvovo.
        /// </summary>
        public static bool CountsAsTaskLockTrace(string taskPath, bool qa98HardBackup)
            => qa98HardBackup || !DefaultDisabledTasks.Any(t => string.Equals(t, (taskPath ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Kế hoạch hành động sinh từ tư vấn.
        /// </summary>
        public enum Plan
        {
            Healthy,        // Không cần làm gì
            NeedAdmin,      // Phải có quyền Admin trước
            ReapplyBlock,   // Giữ nguyên chặn nhưng dọn phần mềm lạ + đóng lỗ hở
            FinishBlock,    // Hoàn tất một nửa chặn bị treo
            ForceOpen       // Gỡ phần mềm chặn/Pause để mở thật
        }

        /// <summary>Khuyến nghị hành động.</summary>
        public sealed class Advice
        {
            public Plan Plan { get; set; }
            public bool AllowStore { get; set; }
            public string Title { get; set; }
            public string Detail { get; set; }
            public string ActionLabel { get; set; }
            /// <summary>
            /// Only the three plans that change the system need an action; Healthy and NeedAdmin
            /// have an empty ActionLabel.
            /// </summary>
            public bool NeedsAction => Plan != Plan.Healthy && Plan != Plan.NeedAdmin;
        }
    }
}
