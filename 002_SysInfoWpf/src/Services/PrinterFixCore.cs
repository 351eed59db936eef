using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

/// <summary>
/// Thuần logic "chẩn đoán máy in" dựa trên bit trạng thái Windows PrinterStatus và dữ liệu
/// hệ thống (Spooler / hàng đợi / cổng / driver / mạng) do nơi gọi đo và truyền vào.
/// Tách ra để unit-test không cần mạng / máy in thật.
/// </summary>
public static class PrinterFixCore
{
    // ── PrinterStatus (PRINTER_STATUS) ──
    public const int StPaused = 0x00000001;
    public const int StError = 0x00000002;
    public const int StPendingDeletion = 0x00000004;
    public const int StPaperJam = 0x00000008;
    public const int StPaperOut = 0x00000010;
    public const int StManualFeed = 0x00000020;
    public const int StPaperProblem = 0x00000040;
    public const int StOffline = 0x00000080;
    public const int StIoActive = 0x00000100;
    public const int StBusy = 0x00000200;
    public const int StPrinting = 0x00000400;
    public const int StOutputBinFull = 0x00000800;
    public const int StNotAvailable = 0x00001000;
    public const int StWaiting = 0x00002000;
    public const int StProcessing = 0x00004000;
    public const int StInitializing = 0x00008000;
    public const int StWarmingUp = 0x00010000;
    public const int StTonerLow = 0x00020000;
    public const int StNoToner = 0x00040000;
    public const int StPagePunt = 0x00080000;
    public const int StUserIntervention = 0x00100000;
    public const int StOutOfMemory = 0x00200000;
    public const int StDoorOpen = 0x00400000;
    public const int StServerUnknown = 0x00800000;
    public const int StPowerSave = 0x01000000;
    public const int StServerOffline = 0x02000000;

    // Job-level status bits (JOB_STATUS) — phát hiện job kẹt trong hàng đợi.
    public const int JobPaused = 0x00000001;
    public const int JobError = 0x00000002;
    public const int JobDeleting = 0x00000004;
    public const int JobSpooling = 0x00000008;
    public const int JobPrinting = 0x00000010;
    public const int JobOffline = 0x00000020;
    public const int JobPaperOut = 0x00000040;
    public const int JobPrinted = 0x00000080;
    public const int JobDeleted = 0x00000100;
    public const int JobBlocked = 0x00000200;
    public const int JobUserIntervention = 0x00000400;
    public const int JobRestart = 0x00000800;

    /// <summary>
    /// The language flag is read on each call. Most texts in this file are not passed through this
    /// helper.
    /// </summary>
    static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// <summary>Phân tích toàn bộ dữ liệu máy in thành danh sách triệu chứng (đa chỉ báo, không yes/no).</summary>
    public static List<PrinterIssue> AnalyzeQueue(QueueInput q)
    {
        // Null input yields an empty list rather than an exception.
        var issues = new List<PrinterIssue>();
        if (q == null) return issues;

        // Each set bit adds its own entry, so a jam together with paper out gives two issues.
        // Hardware bits are checked first so they lead the list.
        int s = q.PrinterState;

        // ── Trạng thái lỗi vật lý (máy in báo trực tiếp — KHÔNG phải hàng đợi). Đưa lên đầu. ──
        if ((s & StPaperJam) != 0)
            issues.Add(Hw(IssueKind.PaperJam, "Kẹt giấy (Paper Jam)",
                "Máy in báo kẹt giấy (PrinterState PAPER_JAM 0x8) — giấy mắc trong máy, job không in được.",
                "Mở nắp trước của máy in, lấy hết giấy kẹt ra (kéo nhẹ theo chiều giấy chạy, không giật ngược), đóng kín nắp, rồi bấm “Kiểm tra lại”. Xem màn hình máy in để biết vị trí kẹt chính xác (khay giấy / nắp trước / khay ra)."));
        if ((s & StPaperOut) != 0)
            issues.Add(Hw(IssueKind.PaperOut, "Hết giấy (Paper Out)",
                "Máy in báo hết giấy (PrinterState PAPER_OUT 0x10).",
                "Nạp giấy đúng khổ vào khay giấy (xem màn hình máy in để biết khay nào hết), rồi bấm “Kiểm tra lại”."));
        if ((s & StPaperProblem) != 0)
            issues.Add(Hw(IssueKind.PaperProblem, "Lỗi giấy (Paper Problem)",
                "Máy in báo lỗi giấy (PrinterState PAPER_PROBLEM 0x40) — sai khổ giấy / giấy lệch / khay sai.",
                "Kiểm tra khổ giấy + khay giấy đúng với lệnh in, rồi bấm “Kiểm tra lại”."));
        if ((s & StNoToner) != 0)
            issues.Add(Hw(IssueKind.NoToner, "Hết mực/toner (No Toner)",
                "Máy in báo hết mực/toner (PrinterState NO_TONER 0x40000).",
                "Thay hộp mực/toner mới (xem màn hình máy in để biết màu nào hết), rồi bấm “Kiểm tra lại”."));
        // Built inline because it is the only hardware entry marked IsWarning, so
        // HasPrimaryHardwareFault ignores it. It still has IsHardwareFault set, so it also
        // suppresses the generic ERROR entry at the end.
        if ((s & StTonerLow) != 0)
            issues.Add(new PrinterIssue
            {
                Kind = IssueKind.TonerLow,
                Title = "Mực thấp (Toner Low)",
                Detail = "Máy in báo mực thấp (PrinterState TONER_LOW 0x20000) — cảnh báo, chưa chặn in.",
                Fixable = false, IsHardwareFault = true, IsWarning = true,
                ManualAction = "Chuẩn bị hộp mực mới (xem màn hình máy in để biết màu nào thấp); vẫn in tiếp được cho tới khi hết mực — sau khi thay mực, bấm “Kiểm tra lại”."
            });
        if ((s & StDoorOpen) != 0)
            issues.Add(Hw(IssueKind.DoorOpen, "Cửa máy in đang mở (Door Open)",
                "Máy in báo cửa/nắp đang mở (PrinterState DOOR_OPEN 0x400000).",
                "Đóng kín tất cả cửa/nắp máy in (nắp trước + nắp trên), rồi bấm “Kiểm tra lại”."));
        if ((s & StOutputBinFull) != 0)
            issues.Add(Hw(IssueKind.OutputBinFull, "Khay giấy ra đã đầy (Output Bin Full)",
                "Máy in báo khay giấy ra đã đầy (PrinterState OUTPUT_BIN_FULL 0x800).",
                "Lấy hết giấy ở khay giấy ra, rồi bấm “Kiểm tra lại”."));
        if ((s & StOutOfMemory) != 0)
            issues.Add(Hw(IssueKind.OutOfMemory, "Máy in hết bộ nhớ (Out of Memory)",
                "Máy in báo hết bộ nhớ (PrinterState OUT_OF_MEMORY 0x200000) — file in quá nặng.",
                "Chia nhỏ file in / giảm độ phân giải / in từng phần, rồi bấm “Kiểm tra lại”."));
        if ((s & StManualFeed) != 0)
            issues.Add(Hw(IssueKind.ManualFeed, "Đang chờ nạp giấy tay (Manual Feed)",
                "Máy in đang chờ nạp giấy tay (PrinterState MANUAL_FEED 0x20).",
                "Nạp 1 tờ giấy vào khe nạp tay theo hướng dẫn trên màn hình máy in, rồi bấm “Kiểm tra lại”."));
        if ((s & StUserIntervention) != 0)
            issues.Add(Hw(IssueKind.UserIntervention, "Máy in cần can thiệp (User Intervention)",
                "Máy in báo cần can thiệp người dùng (PrinterState USER_INTERVENTION 0x100000).",
                "Xem màn hình / đèn báo trên máy in và làm theo hướng dẫn của máy, rồi bấm “Kiểm tra lại”."));
        if ((s & StNotAvailable) != 0)
            issues.Add(Hw(IssueKind.NotAvailable, "Máy in không khả dụng (Not Available)",
                "Máy in báo không khả dụng (PrinterState NOT_AVAILABLE 0x1000) — có thể tắt nguồn / rút cáp / chưa nhận USB.",
                "Kiểm tra máy in đã bật nguồn, cáp USB/mạng cắm chặt (đèn mạng sáng), rồi bấm “Kiểm tra lại”."));
        // Reuses the NotAvailable kind, so with both bits set the list holds two entries of the
        // same Kind.
        if ((s & StServerUnknown) != 0)
            issues.Add(Hw(IssueKind.NotAvailable, "Máy chủ in không xác định (Server Unknown)",
                "Máy in báo máy chủ in không xác định (PrinterState SERVER_UNKNOWN 0x800000).",
                "Kiểm tra máy chủ in / máy chia sẻ máy in có đang bật và cùng mạng không, rồi bấm “Kiểm tra lại”."));

        // ── Hàng đợi tạm dừng / Use Printer Offline ──
        if (q.IsPaused || (s & StPaused) != 0)
            issues.Add(new PrinterIssue
            {
                Kind = IssueKind.QueuePaused,
                Title = "Hàng đợi đang tạm dừng (Paused)",
                Detail = "Hàng đợi bị tạm dừng — job xếp hàng nhưng không in.",
                Fixable = true,
                ManualAction = ""
            });

        // Independent of the paused check, so a queue can produce both entries.
        if (q.WorkOffline)
            issues.Add(new PrinterIssue
            {
                Kind = IssueKind.WorkOffline,
                Title = "Máy in đang ở chế độ “Use Printer Offline”",
                Detail = "Cờ WorkOffline đang bật — Windows giữ job lại thay vì gửi tới máy in.",
                Fixable = true,
                ManualAction = ""
            });

        // ── Spooler ──
        if (!q.SpoolerRunning)
        {
            // Manual hoặc Automatic nhưng không chạy → thử khởi động lại. Chỉ Disabled mới cần bật lại StartType.
            if (string.Equals(q.SpoolerStartType, "Disabled", StringComparison.OrdinalIgnoreCase))
                issues.Add(new PrinterIssue
                {
                    Kind = IssueKind.SpoolerDisabled,
                    Title = "Print Spooler bị đặt Disabled",
                    Detail = "Dịch vụ Print Spooler đang dừng VÀ bị đặt Disabled — không tự chạy lại được.",
                    Fixable = true,
                    ManualAction = ""
                });
            else
                issues.Add(new PrinterIssue
                {
                    Kind = IssueKind.SpoolerStopped,
                    Title = "Print Spooler đang dừng",
                    Detail = "Dịch vụ Print Spooler không chạy — không in được gì (lỗi 0x000006ba khi in).",
                    Fixable = true,
                    ManualAction = ""
                });
        }
        else if (q.SpoolerRestartFailures >= 2)
        {
            // Spooler đang chạy nhưng QA98 vừa phải khởi động lại nhiều lần trong cùng lượt.
            issues.Add(new PrinterIssue
            {
                Kind = IssueKind.SpoolerCrashLoop,
                Title = "Spooler vừa chạy đã dừng lại (nghi driver/print processor hỏng)",
                Detail = "Spooler đã khởi động lại " + q.SpoolerRestartFailures +
                         " lần nhưng vẫn dừng — QA98 DỪNG vòng lặp khởi động lại để không lặp vô hạn.",
                Fixable = false,
                ManualAction = "Gỡ driver máy in nghi hỏng (có đồng ý) / đặt lại print processor về winprint, rồi khởi động lại spooler. " +
                               "Nếu không rõ driver nào, dùng “Mở trình khắc phục sự cố Windows” để leo thang. " +
                               "Sau đó bấm “Kiểm tra lại”."
            });
        }

        // ── Job kẹt (con trỏ đầu hàng đợi) ──
        if (q.StuckJobCount > 0)
        {
            // NeedsConsent: xóa hàng đợi làm mất các tài liệu đang kẹt → bắt buộc hỏi trước.
            string jobs = q.StuckJobNames != null && q.StuckJobNames.Count > 0
                ? "Tài liệu kẹt: " + string.Join(", ", q.StuckJobNames.Take(10)) + (q.StuckJobNames.Count > 10 ? " …" : "")
                : "";
            // At most 10 names are shown, followed by " …" when there are more: 12 names show the
            // first 10. The title count comes from StuckJobCount, not from the list length.
            issues.Add(new PrinterIssue
            {
                Kind = IssueKind.StuckJobs,
                Title = "Hàng đợi kẹt: " + q.StuckJobCount + " job không in được (Error/Deleting/Spooling)",
                Detail = "Có job kẹt ở đầu hàng đợi, chặn các job sau. Xóa hàng đợi sẽ MẤT các tài liệu này — cần đồng ý trước. " + jobs,
                Fixable = true,
                NeedsConsent = true,
                ManualAction = ""
            });
        }

        // ── Cổng WSD (mồ côi sau đổi IP — gốc số 1 mất mạng) ──
        if (q.PortIsWsd)
        {
            issues.Add(new PrinterIssue
            {
                Kind = IssueKind.PortWsd,
                Title = "Đang dùng cổng WSD (dễ mất kết nối)",
                Detail = "Cổng " + (string.IsNullOrWhiteSpace(q.PortName) ? "WSD" : q.PortName) + " dùng WSD — phụ thuộc multicast discovery, hay bị “mồ côi” sau khi router đổi IP/DHCP.",
                Fixable = false,
                ManualAction = "Tìm IP hiện tại của máy in (màn hình máy in / trang cấu hình mạng / router), rồi bấm “Chuyển sang cổng TCP/IP” với địa chỉ đó. " +
                               "Giữ cổng WSD cũ cho tới khi cổng mới in được. Sau đó bấm “Kiểm tra lại”."
            });
        }

        // ── Mạng / SNMP false-offline ──
        if (q.PrinterReachable == false)
        {
            // Both unreachable branches require IsNetwork, so a local printer with
            // PrinterReachable false adds nothing. A null reachability adds no network entry at
            // all. The SNMP false-offline case needs all four of these: reachable true, SNMP on,
            // the Offline bit set and a network printer.
            if (q.PortSnmpEnabled && q.IsNetwork)
            {
                // SNMP bật nhưng máy "Offline" — có thể là false-offline, NHƯNG ping/TCP thất bại thì
                // không phải sửa được → báo đúng là không tới được.
                issues.Add(new PrinterIssue
                {
                    Kind = IssueKind.OfflineUnreachable,
                    Title = "Máy in báo Offline và không tới được",
                    Detail = "Ping/TCP tới máy in thất bại — kiểm tra nguồn/cáp/mạng trước, đừng chỉ gạt cờ Offline.",
                    Fixable = false,
                    ManualAction = "Kiểm tra máy in đã bật, cùng Wi-Fi/mạng với máy tính, cáp mạng cắm chặt; " +
                                   "khởi động lại máy in + router, rồi bấm “Kiểm tra lại”."
                });
            }
            else if (q.IsNetwork)
            {
                // The only entry in this method whose instructions change with the language
                // setting.
                issues.Add(new PrinterIssue
                {
                    Kind = IssueKind.NetworkUnreachable,
                    Title = "Máy in mạng không tới được",
                    Detail = "Ping/TCP tới máy in thất bại (router / Wi-Fi / DHCP / tường lửa).",
                    Fixable = false,
                    ManualAction = L("Khởi động lại máy in + router, kiểm tra cùng Wi-Fi/mạng con, kiểm tra tường lửa; rồi bấm “Kiểm tra lại”. " +
                                   "Nếu là máy in chia sẻ và báo lỗi 0x0000011b: nên đồng bộ cập nhật 2 máy / dùng driver Type 4 / kết nối trực tiếp bằng IP. " +
                                   "QA98 KHÔNG tự hạ RpcAuthnLevelPrivacyEnabled khi chưa hỏi — chỉ nút “Sửa lỗi máy in chia sẻ LAN” / bước chia sẻ của “Sửa tất cả” đặt về 0 sau khi bạn đồng ý (có hoàn tác).",
                        "Restart the printer + router, check both are on the same Wi-Fi/subnet, check the firewall; then click “Check again”. " +
                                   "For a shared printer with error 0x0000011b: update both PCs to the same level / use a Type 4 driver / connect directly by IP. " +
                                   "QA98 never lowers RpcAuthnLevelPrivacyEnabled without asking — only the “LAN shared printer fix” button / the sharing step of “Fix all” sets it to 0 after you agree (undoable)."),
                });
            }
        }
        else if (q.PrinterReachable == true && q.PortSnmpEnabled && (s & StOffline) != 0 && q.IsNetwork)
        {
            // Có thể reach được (ICMP/TCP) NHƯNG SNMP lại báo Offline → có khả năng SNMP false-offline.
            issues.Add(new PrinterIssue
            {
                Kind = IssueKind.SnmpFalseOffline,
                Title = "Báo Offline nhưng ping được (SNMP false-offline)",
                Detail = "Máy in tới được qua mạng nhưng vẫn báo Offline — có thể do SNMP trên cổng TCP/IP báo sai.",
                Fixable = true,
                ManualAction = ""
            });
        }

        // ── Driver ──
        if (!q.DriverInstalled)
        {
            // Raised whenever DriverInstalled is false, independent of every other check. A blank
            // DriverName shows a placeholder instead.
            issues.Add(new PrinterIssue
            {
                Kind = IssueKind.DriverMissing,
                Title = "Driver của máy in thiếu / không tải được (“Driver is unavailable”)",
                Detail = "Driver “" + (string.IsNullOrWhiteSpace(q.DriverName) ? "(không rõ tên)" : q.DriverName) + "” không có trong danh sách driver đã cài.",
                Fixable = false,
                ManualAction = "Chọn file INF của driver hãng (nút “Cài driver từ file INF…”) hoặc tải driver từ trang hãng, rồi cài lại. " +
                               "QA98 không tự bịa driver, không gỡ driver đang dùng nếu không có đồng ý. Sau đó bấm “Kiểm tra lại”."
            });
        }

        // ── Mặc định sai ──
        if (q.IsDefault && q.IsVirtual && q.HasPhysicalPrinter)
        {
            // Raised only when a physical printer exists. A virtual default on a machine without
            // one adds nothing.
            issues.Add(new PrinterIssue
            {
                Kind = IssueKind.DefaultIsVirtual,
                Title = "Máy in mặc định đang là máy in ảo",
                Detail = "Mặc định hiện là máy in ảo (Print to PDF / XPS / Fax / OneNote) trong khi máy có máy in vật lý — job có thể đi nhầm chỗ.",
                Fixable = false,
                ManualAction = "Chọn máy in vật lý trong danh sách rồi bấm “Đặt làm máy in mặc định”. Sau đó bấm “Kiểm tra lại”."
            });
        }

        // PrinterStatus ERROR 0x2 chỉ báo lỗi chung khi chưa có lỗi vật lý cụ thể nào.
        if ((s & StError) != 0 && !issues.Any(i => i.IsHardwareFault))
            issues.Add(new PrinterIssue
            {
                Kind = IssueKind.GenericError,
                Title = "Máy in báo lỗi chung (ERROR)",
                Detail = "PrinterState có cờ ERROR 0x2 nhưng không có cờ lỗi cụ thể nào.",
                Fixable = false,
                ManualAction = "Xem màn hình / đèn báo trên máy in; nếu máy in tự báo lỗi, xử lý theo máy in. Bấm “Kiểm tra lại” sau khi xử lý."
            });

        // The order of the list follows the order of the checks. The generic ERROR entry comes
        // last because it depends on the entries added before it.
        return issues;
    }

    /// <summary>Tạo issue lỗi vật lý (kẹt/hết/mở nắp...) — không tự sửa, hướng dẫn user thao tác tay.</summary>
    static PrinterIssue Hw(IssueKind kind, string title, string detail, string manualAction)
        => new PrinterIssue { Kind = kind, Title = title, Detail = detail, Fixable = false, IsHardwareFault = true, ManualAction = manualAction };

    /// <summary>Có lỗi vật lý chính (không phải chỉ cảnh báo)?</summary>
    public static bool HasPrimaryHardwareFault(List<PrinterIssue> issues)
        => issues != null && issues.Any(i => i.IsHardwareFault && !i.IsWarning);

    /// <summary>Phân loại job kẹt trong hàng đợi.</summary>
    public static bool IsStuckJob(int jobStatusMask, double ageMinutes)
    {
        // Error or Deleting makes a job stuck at any age, e.g. mask 0x2 with age 0 returns true.
        if ((jobStatusMask & (JobError | JobDeleting)) != 0) return true;          // Error hoặc đang xóa dở
        // Spooling alone counts from five minutes on, inclusive: age 4.9 returns false and 5.0
        // returns true. Paused, Printing and the other bits never make a job stuck by themselves.
        if ((jobStatusMask & JobSpooling) != 0 && ageMinutes >= 5) return true;    // Spooling quá 5 phút không đi
        return false;
    }

    /// <summary>Nhận dạng máy CANON dòng LBP/CAPT theo tên hàng đợi/driver: có "CAPT" hoặc
    /// khớp một mã model LBP thuộc dòng CAPT.</summary>
    public static bool IsCanonCaptPrinter(string queueName, string driverName)
    {
        // Queue and driver names are joined, uppercased and stripped of every space, so "LBP 2900"
        // in either name is tested as "LBP2900". A null name just adds nothing to the
        // concatenation.
        string n = (queueName + " | " + driverName).ToUpperInvariant().Replace(" ", "");
        // Unless the joined text holds one of these two gate tokens, the method returns false even
        // when "CAPT" is present.
        if (!n.Contains("CANON") && !n.Contains("LBP")) return false;
        if (n.Contains("CAPT")) return true;
        // The model list is not anchored, so text that continues after a listed code still
        // matches. For example, "LBP6030W" matches through 6030.
        return Regex.IsMatch(n, "LBP(1120|2900|3000|3010|3018|3050|3100|3108|3150|3200|3250|3300|5000|5050|6000|6018|6020|6030|7010C|7018C|9100C)");
    }

    /// <summary>Một cổng in USB hiện có (vd "USB007") — tên cổng đổi theo từng lần cắm nên lấy lúc chạy.</summary>
    public sealed class UsbPrintPort
    {
        public bool Present;          // cổng còn tồn tại trong Windows
        public string PortName = "";  // "USB007"
        public string DeviceId = "";  // "USB\VID_04A9&... \...USBPRINTnnn..."
        /// <summary>
        /// True when DeviceId contains this text in any case. DeviceId must stay non-null because
        /// IndexOf is called on it directly.
        /// </summary>
        public bool IsCanon => DeviceId.IndexOf("VID_04A9", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>Chọn cổng USB khả dụng cho máy CANON. Ưu tiên cổng đang gán (còn hợp lệ), nếu không thì
    /// cổng USB có thật (ưu tiên số thấp). null nếu không có cổng nào → hỏi user cắm lại USB.</summary>
    public static string PickCaptPort(string currentPort, System.Collections.Generic.IEnumerable<UsbPrintPort> ports)
    {
        // Candidates must be present, pass the IsCanon device-ID test and have a non-blank name. A
        // null sequence or null entries give no candidates rather than an exception.
        var usable = (ports ?? Enumerable.Empty<UsbPrintPort>()).Where(p => p != null && p.Present && p.IsCanon && !string.IsNullOrWhiteSpace(p.PortName)).ToList();
        if (usable.Count == 0) return null;
        // The current port is kept only if it is still among the usable ports. It is trimmed and
        // compared case-insensitively, and the listed name is returned, so " usb002 " yields
        // "USB002".
        var stillValid = usable.FirstOrDefault(p => string.Equals(p.PortName, (currentPort ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        // The fallback uses ordinal string order, not numeric order. It picks the lowest number
        // only while names have the same digit width, e.g. "USB001" before "USB007".
        return stillValid != null ? stillValid.PortName
             : usable.OrderBy(p => p.PortName, StringComparer.OrdinalIgnoreCase).First().PortName;  // deterministic
    }

    /// <summary>Cổng WSD (WSD-...) là cấu trúc dễ "mồ côi" sau khi router đổi IP/DHCP → FLAG.</summary>
    public static bool IsWsdPort(string portName) => !string.IsNullOrWhiteSpace(portName) && portName.Trim().StartsWith("WSD-", StringComparison.OrdinalIgnoreCase);

    /// <summary>Nhận dạng máy in ảo từ tên/driver/port (Print to PDF, XPS, Fax, OneNote, Send To OneNote...).</summary>
    public static bool IsVirtualPrinter(string queueName, string driverName, string portName)
    {
        string n = (queueName + " | " + driverName).ToLowerInvariant();
        string p = (portName ?? "").Trim().ToLowerInvariant();
        // The queue-name-only overload runs first, so a queue whose name contains "fax" or "xps"
        // is virtual whatever its port is.
        if (IsVirtualPrinter(queueName)) return true;
        if (Regex.IsMatch(n, @"\bpdf\b|xps|onenote|evernote|\bfax\b|document writer|image writer|snagit|cutepdf|bullzip|dopdf|novapdf|microsoft print to")) return true;
        // With a blank port, a name that passed neither name test is treated as physical.
        if (p.Length == 0) return false;                 // không biết cổng → dựa tên/driver là đủ
        // Cổng ảo đã biết → ảo; cổng có tiền tố thiết bị/LAN/TCPIP hoặc IP thuần → vật lý.
        if (p == "nul:" || p == "file:" || p == "portprompt:") return true;
        // Known virtual port names are tested before the physical prefixes, so a port containing
        // "pdf" counts as virtual whatever it starts with.
        if (p.StartsWith("xpsport") || p.StartsWith("shrfax") || p.StartsWith("onenote") || p.Contains("pdf")) return true;
        bool physical = p.StartsWith("usb") || p.StartsWith("lpt") || p.StartsWith("com") || p.StartsWith("dot4") || p.StartsWith("wsd")
                     || p.StartsWith("ip_") || p.StartsWith("tcp") || p.StartsWith(@"\\") || p.StartsWith("http")
                     || Regex.IsMatch(p, @"^\d{1,3}(\.\d{1,3}){3}");
        // An unrecognised port is virtual only if it both ends in ":" and contains "_", e.g.
        // "NAME_1:". Any other unknown port defaults to physical.
        if (!physical && p.EndsWith(":") && p.Contains("_")) return true;   // cổng ảo dạng TÊN_n:
        return false;
    }

    public static bool IsVirtualPrinter(string queueName)
    {
        // Null or blank names are never virtual.
        if (string.IsNullOrWhiteSpace(queueName)) return false;
        string n = queueName.ToLowerInvariant();
        return n.Contains("print to pdf") || n.Contains("xps") || n.Contains("fax")
            || n.Contains("onenote") || n.Contains("microsoft print") || n.Contains("send to onenote");
    }

    /// <summary>Hướng dẫn theo Event ID (PrintService/Admin hoặc System) — chỉ CHẨN ĐOÁN, không tự sửa.</summary>
    public static string EventIdHint(int eventId, string logName)
    {
        // The log name is matched by substring ignoring case, and the PrintService table is
        // checked before the System table.
        string lg = (logName ?? "").ToLowerInvariant();
        if (lg.Contains("printservice"))
        {
            return eventId switch
            {
                808 => "Spooler không tải được file driver (thiếu DLL / driver hỏng) — cần cài lại driver.",
                215 => "Cài đặt driver máy in thất bại.",
                851 => "Chính sách Point-and-Print từ chối cài driver (cần IT/quyết định phía host).",
                315 => "Chia sẻ máy in thất bại.",
                372 => "Job in thất bại.",
                373 => "Job in bị hủy.",
                812 => "Spooler không tải được print processor.",
                _ => "Lỗi máy in #" + eventId + " (xem chi tiết trong Event Viewer → Microsoft-Windows-PrintService/Admin).",
            };
        }
        if (lg.Contains("system"))
        {
            return eventId switch
            {
                7031 => "Dịch vụ Print Spooler bị crash (tự dừng bất ngờ).",
                7032 => "Spooler crash và được khởi động lại.",
                7000 => "Spooler không khởi động được.",
                7009 => "Spooler khởi động quá chậm (timeout).",
                _ => "Lỗi hệ thống #" + eventId + " (xem chi tiết trong Event Viewer → System).",
            };
        }
        // An unknown log yields only the number, with no pointer to Event Viewer.
        return "Lỗi #" + eventId + ".";
    }

    /// <summary>Giải mã mã lỗi Win32 liên quan tới in ấn.</summary>
    public static string ErrorCodeHint(string code)
    {
        // Null or blank input yields an empty string, not the generic text.
        if (string.IsNullOrWhiteSpace(code)) return "";
        // Every "0x" and any leading zeros are removed, so both "0x7E" and "0x0000007e" become
        // "7e" and match. Decimal input such as "126" is not converted.
        string c = code.Trim().ToLowerInvariant().Replace("0x", "").TrimStart('0');
        return c switch
        {
            "7e" => "0x0000007e ERROR_MOD_NOT_FOUND — thiếu file DLL của driver / driver sai kiến trúc (thường là phía host/máy chủ in). Sửa ở phía host: cài lại driver đúng kiến trúc. PrintService/Admin 808 với 0x7e là cùng lỗi này.",
            "11b" => L("0x0000011b — máy khách/máy chủ bất đồng mức xác thực RPC (PrintNightmare, CVE-2021-1678). Cách an toàn (IT/phía host): đồng bộ cập nhật + khởi động lại 2 máy, dùng driver Type 4 / package-aware, hoặc kết nối trực tiếp bằng IP. QA98 KHÔNG tự hạ RpcAuthnLevelPrivacyEnabled khi chưa hỏi — bước sửa chia sẻ LAN chỉ đặt về 0 sau khi bạn đồng ý (có hoàn tác).",
                      "0x0000011b — client/server disagree on the RPC authentication level (PrintNightmare, CVE-2021-1678). Safe fix (IT/host side): update + restart both PCs, use a Type 4 / package-aware driver, or connect directly by IP. QA98 never lowers RpcAuthnLevelPrivacyEnabled without asking — the LAN sharing fix sets it to 0 only after you agree (undoable)."),
            "2" => "0x00000002 ERROR_FILE_NOT_FOUND — hàng đợi hỏng / thiếu file driver. Xóa hàng đợi (có đồng ý) + cài lại driver.",
            "6ba" => "0x000006ba — Print Spooler không chạy. Khởi động lại spooler + đặt StartType = Automatic.",
            "6" => "0x00000006 ERROR_INVALID_HANDLE — profile máy in hỏng / handle cũ. Dừng spooler, xóa hàng đợi, gỡ hàng đợi + driver (có đồng ý), thêm lại máy in.",
            "3e3" => "0x000003e3 ERROR_OPERATION_ABORTED — spool hỏng / driver lệch / cổng lỗi (không có bài Microsoft riêng cho mã này). Khởi động lại spooler + xóa hàng đợi + cài lại driver + kiểm tra cổng.",
            "709" => "0x00000709 ERROR_INVALID_PRINTER_NAME — kết nối máy in chia sẻ qua CNAME alias thay vì hostname thật, hoặc xung đột máy in mặc định. Kết nối lại bằng UNC \\\\HostnameThật\\\\ShareName; tắt “Let Windows manage my default printer” trước khi đặt mặc định.",
            "bc4" => "0x00000bc4 — không tìm thấy máy in (thường sau Win11 22H2+, RPC-over-TCP). Sửa ở cấp IT policy: Configure RPC connection settings → RPC over named pipes — QA98 không tự đổi policy này.",
            _ => "Mã Win32 chung “" + code + "” — cần đối chiếu ngữ cảnh (mã này không riêng cho máy in).",
        };
    }

    /// <summary>
    /// Every entry built here with IsHardwareFault set has Fixable false.
    /// </summary>
    public sealed class PrinterIssue
    {
        public IssueKind Kind;
        public string Title;          // tiêu đề ngắn
        public string Detail;         // mô tả tầng
        public bool Fixable;          // true = Fix nút tự sửa được
        public bool NeedsConsent;     // true = thao tác cần người dùng đồng ý trước
        public bool IsHardwareFault;  // true = lỗi VẬT LÝ (kẹt giấy/hết giấy/hết mực/mở nắp...) — KHÔNG tự sửa được bằng phần mềm,
                                      // phải hướng dẫn user thao tác tay.
        public bool IsWarning;        // true = chỉ CẢNH BÁO (vd Toner Low) — máy vẫn in được 1 lúc, không coi là sự cố chặn in.
        public string ManualAction;   // câu hướng dẫn CỤ THỂ theo nguyên nhân (vd "kéo giấy kẹt ra" / "rút-cắm lại cáp USB")
    }

    /// <summary>
    /// A fresh instance has SpoolerRunning and DriverInstalled false, so analysing it unfilled
    /// yields SpoolerStopped and DriverMissing entries.
    /// </summary>
    public sealed class QueueInput
    {
        public int PrinterState;          // cờ PrinterStatus
        public bool WorkOffline;
        public bool IsPaused;
        public int JobCount;
        public int StuckJobCount;
        public bool SpoolerRunning;
        /// <summary>
        /// Read only while the spooler is running. Two or more failures add the crash-loop entry,
        /// which has Fixable false.
        /// </summary>
        public int SpoolerRestartFailures;
        public bool DriverInstalled;
        public bool PortIsWsd;
        public bool PortSnmpEnabled;
        public bool? PrinterReachable;    // null = chưa biết
        public bool IsDefault;
        public bool IsVirtual;
        public bool IsNetwork;
        public bool HasPhysicalPrinter;   // có máy in vật lý nào trên máy này không
        /// <summary>
        /// Starts as an empty list, and AnalyzeQueue also accepts null here.
        /// </summary>
        public List<string> StuckJobNames = new List<string>();   // tên tài liệu đang kẹt (đầu hàng đợi) — để hiển thị user thấy
        /// <summary>
        /// Only "Disabled" (case-insensitive) selects SpoolerDisabled. Any other value, including
        /// empty, is treated as a stopped service that can be restarted.
        /// </summary>
        public string SpoolerStartType = "";   // Automatic / Manual / Disabled
        public string DriverName = "";
        public string PortName = "";
    }

    /// <summary>Loại sự cố.</summary>
    public enum IssueKind
    {
        /// <summary>
        /// Members have no explicit values, so each one's number is its position, and inserting a
        /// member renumbers all later ones.
        /// </summary>
        QueuePaused,
        WorkOffline,
        SnmpFalseOffline,
        OfflineUnreachable,
        SpoolerStopped,
        SpoolerDisabled,
        SpoolerCrashLoop,
        StuckJobs,
        PortWsd,
        PortUnreachable,
        DriverMissing,
        NoDefaultPrinter,
        DefaultIsVirtual,
        PaperJam,        // kẹt giấy — vật lý
        PaperOut,        // hết giấy
        PaperProblem,    // lỗi giấy — sai khổ / lệch / khay sai
        NoToner,         // hết mực/toner
        TonerLow,        // mực thấp — cảnh báo, in tạm được
        DoorOpen,        // mở nắp/cửa máy in
        OutputBinFull,   // khay giấy ra đã đầy
        OutOfMemory,     // hết bộ nhớ
        UserIntervention,// cần can thiệp người dùng
        ManualFeed,      // đang chờ nạp giấy tay
        NotAvailable,    // không khả dụng / chưa nhận máy in
        NetworkUnreachable,// máy in mạng không tới được
        GenericError,
    }
}
