/*
 * Builds Vietnamese help content for a hardware-information tooltip from a field label, an
 * optional key and the value shown to the user. Enrich is the only public entry point. It
 * normalises its inputs, then runs three steps in a fixed order: replace the explanatory texts,
 * add a neutral verdict, and attach an on/off meaning panel. Each step picks a rule by plain
 * lowercase substring matching on the label, where the first matching branch wins, and on the
 * value for the verdict and toggle state. ParseNum supplies the number that the verdict thresholds
 * use. When en is true, the texts and verdict are left unchanged and the toggle is set to null.
 */
using System;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services
{
    public static class HelpEvaluator
    {
        /// <summary>
        /// Captures the first signed number whose digit groups may be joined by '.' or ','. For
        /// "1.234,5 mW" it yields "1.234,5", and for "-12 °C" it yields "-12". The pattern itself
        /// does not decide which separator is decimal; that is left to the parser in ParseNum.
        /// </summary>
        static readonly Regex FirstNum = new Regex(@"-?\d+(?:[.,]\d+)*", RegexOptions.Compiled);

        /// <summary>
        /// Parse số hiển thị đầu tiên trong chuỗi theo định dạng số của giao diện.
        /// </summary>
        static double? ParseNum(string s)
        {
            // Returns null in three cases: blank input, text with no digits, and a match the UI
            // number parser rejects. Callers must therefore treat null as "no number", not as
            // zero.
            if (string.IsNullOrWhiteSpace(s)) return null;
            var m = FirstNum.Match(s);
            if (!m.Success) return null;
            // Only the matched digits are passed on, so units and words such as "%", "Hz" or "mW"
            // never reach the parser.
            return LanguageManager.TryParseUiNumber(m.Value, out var d)
                ? d
                : (double?)null;
        }

        /// <summary>
        /// Bổ sung nội dung giải thích, Verdict và Ý nghĩa Trạng thái Bật/Tắt cho Tooltip.
        /// </summary>
        public static void Enrich(ValrolioTip tip, string key, string field, string rawValue, bool en)
        {
            // A null tip makes the whole call a no-op.
            if (tip == null) return;

            // The key is later compared exactly (for example "sto.health", "disp.hz",
            // "ram.channel"), so it is trimmed and lowercased here. A null key becomes empty and
            // matches none of those comparisons.
            string k = (key ?? "").Trim().ToLowerInvariant();
            // The field falls back to the tip's Title, and the value falls back to tip.Value. f
            // keeps its original casing because the generic toggle prints it. fl is used for all
            // label matching.
            string f = (field ?? tip.Title ?? "").Trim();
            string fl = f.ToLowerInvariant();
            string val = (rawValue ?? tip.Value ?? "").Trim();

            // The order matters. EnsureObjectiveVerdict returns early when tip.VerdictLabel is
            // already set, so a verdict placed on the tip earlier is kept.
            EnhanceTexts(tip, k, f, fl, val, en);
            EnsureObjectiveVerdict(tip, k, f, fl, val, en);
            // SetStateToggle is called even when no toggle rule matched, with a null argument.
            var state = BuildStateToggle(k, f, fl, val, en);
            tip.SetStateToggle(state);
        }

        static void EnhanceTexts(ValrolioTip tip, string k, string f, string fl, string val, bool en)
        {
            // In English mode, the tip's existing texts are left untouched.
            if (en) return;

            string what = null;
            string tier2 = null;

            // Branches are tested top to bottom and only the first match applies. Because matching
            // uses Contains, a label only needs to include the fragment somewhere. Short English
            // fragments such as "rate", "wear" or "usable" can therefore claim labels that also
            // contain later fragments.
            if (fl.Contains("nguồn điện hiện tại") || fl.Contains("current power source"))
            {
                what = "Xác định mạch nguồn chính (Power Rail) của bo mạch chủ đang lấy điện trực tiếp từ bộ chuyển đổi nguồn AC Adapter (cắm sạc) hay từ khối pin Lithium bên trong máy. Khi cắm AC đạt đủ công suất, mạch sạc (Charger IC) cấp nguồn trực tiếp cho toàn hệ thống (System Load) đồng thời nạp dòng bổ sung cho pin nếu pin chưa đầy; khi pin đạt 100%, mạch tự ngắt dòng nạp và duy trì chạy bằng nguồn AC.";
                tier2 = "Cho biết máy đang chạy bằng điện cắm sạc trực tiếp hay đang dùng điện dự trữ từ pin.";
            }
            else if (fl.Contains("tốc độ nạp/xả") || fl.Contains("rate"))
            {
                // Reached for any label containing "rate", ahead of the voltage branch below. A
                // label containing both "rate" and "voltage" gets this text.
                what = "Công suất dòng điện tức thời (tính bằng mW hoặc W) đang đi vào (Charge Rate) hoặc đi ra khỏi (Discharge Rate) cell pin, đọc trực tiếp từ chip quản lý năng lượng (Smart Battery BMS / EC). Khi xả pin, con số này phản ánh tổng tiêu thụ điện thực tế của toàn bộ máy (CPU + GPU + màn hình + SSD + quạt). Khi pin đã đầy 100% và đang cắm sạc, tốc độ nạp/xả bằng 0 mW vì máy lấy điện trực tiếp từ bộ sạc AC.";
                tier2 = "Giống như đồng hồ đo công suất điện: cho biết mỗi giây pin đang nạp vào hay tiêu thụ bao nhiêu Watt điện.";
            }
            else if (fl.Contains("điện áp pin") || fl.Contains("voltage"))
            {
                what = "Hiệu điện thế thực tế giữa hai cực của khối pin (tính bằng Volt - V). Pin laptop thường ghép nối tiếp 3 cell (điện áp danh định ~11.1V – 11.4V, khi sạc đầy đạt ~12.6V – 13.2V) hoặc 4 cell (danh định ~14.8V – 15.4V, khi đầy đạt ~16.8V – 17.6V). Điện áp thay đổi tự nhiên theo mức phần trăm pin và tải tiêu thụ hiện tại.";
                tier2 = "Áp lực dòng điện của khối pin hiện tại, phụ thuộc vào số cell pin thiết kế của hãng và mức phần trăm pin đang có.";
            }
            else if (fl.Contains("dung lượng thiết kế") || fl.Contains("design capacity"))
            {
                what = "Tổng năng lượng định mức (tính bằng mWh - miliwatt-giờ) mà nhà sản xuất thiết kế cho khối pin khi xuất xưởng, được lưu cố định trong bộ nhớ EEPROM của mạch quản lý pin (BMS). Giá trị này là mốc chuẩn để đối chiếu với dung lượng sạc đầy thực tế.";
                tier2 = "Thể tích bình chứa năng lượng nguyên bản của viên pin theo công bố kỹ thuật từ nhà sản xuất.";
            }
            else if (fl.Contains("dung lượng sạc đầy") || fl.Contains("full charge capacity") || fl.Contains("dung lượng pin hiện tại"))
            {
                what = "Tổng năng lượng thực tế (mWh) mà khối pin lưu trữ được ở mức nạp hiện tại hoặc khi nạp đầy 100% theo ghi nhận của chip đo nhiên liệu (Fuel Gauge IC). Chỉ số này biến thiên tự nhiên theo chu kỳ hóa học của cell Lithium-ion/Li-Po và cả khi bạn bật chế độ giới hạn mức sạc bảo vệ pin của hãng.";
                tier2 = "Lượng điện năng thực tế đang có hoặc tích trữ được trong viên pin ở thời điểm hiện tại.";
            }
            else if (fl.Contains("độ chai") || fl.Contains("wear") || fl.Contains("sức khỏe pin"))
            {
                // Listed before the power-plan and memory branches. Battery-wear labels containing
                // "sức khỏe pin" are caught here.
                what = "Tỷ lệ chênh lệch phần trăm giữa Dung lượng sạc đầy thực tế (Full Charge Capacity) và Dung lượng thiết kế ban đầu (Design Capacity). Trong quá trình phản ứng điện hóa Lithium-ion, lớp màng SEI trên cực âm dày lên theo thời gian làm thay đổi dung lượng lưu trữ tối đa.";
                tier2 = "Phản ánh tỷ lệ dung lượng lưu trữ hiện tại của viên pin so với thông số thiết kế ban đầu khi xuất xưởng.";
            }
            else if (fl.Contains("gói nguồn") || fl.Contains("power plan"))
            {
                what = "Cấu hình điều phối năng lượng của hệ điều hành Windows (Power Scheme GUID) quyết định cách bộ lập lịch CPU (SpeedShift / EPP), xung nhịp boost, thời gian nghỉ PCIe ASPM và độ sáng màn hình phản ứng trước tải công việc.";
                tier2 = "Chế độ điều tiết năng lượng đang được chọn trong Windows (Cân bằng, Hiệu năng cao hoặc Tiết kiệm điện).";
            }
            else if (fl.Contains("windows dùng được") || fl.Contains("usable"))
            {
                what = "Dung lượng bộ nhớ vật lý thực tế mà nhân hệ điều hành Windows (NT Kernel) có thể cấp phát cho ứng dụng sau khi trừ đi phần bộ nhớ dành riêng cho phần cứng (Hardware Reserved: BIOS/UEFI, bộ đệm iGPU tích hợp, bảng ACPI và vùng nhớ MMIO).";
                tier2 = "Phần dung lượng RAM thực tế sẵn sàng cho Windows và các phần mềm sử dụng.";
            }
            else if (fl.Contains("kiểu cắm") || fl.Contains("form factor") || fl.Contains("khả năng nâng cấp"))
            {
                what = "Kiểu đóng gói vật lý của mô-đun bộ nhớ theo chuẩn JEDEC: SODIMM (thanh RAM rời nhỏ gọn cho laptop, có khe cắm tháo lắp được), DIMM/UDIMM (thanh RAM rời cho máy bàn PC), hoặc Soldered/BGA (chip nhớ LPDDR hàn trực tiếp lên bo mạch chủ để tối ưu độ mỏng nhẹ và tốc độ truyền dẫn tín hiệu).";
                tier2 = "Cho biết RAM trên máy thuộc dạng thanh cắm rời trên khe hay chip nhớ gắn cố định trên bo mạch.";
            }
            else if (fl.Contains("secure boot"))
            {
                what = "Cơ chế xác thực chữ ký số trong chuẩn firmware UEFI 2.3.1+: kiểm tra chữ ký mật mã của trình nạp khởi động (Bootloader), nhân hệ điều hành (OS Kernel) và các driver mức nhân trước khi cho phép thực thi, ngăn chặn mã độc tấn công tầng khởi động (Bootkit / Rootkit).";
                tier2 = "Chốt kiểm soát an ninh ngay lúc bật máy: chỉ cho phép hệ điều hành và trình điều khiển có chữ ký hợp lệ được khởi chạy.";
            }
            else if (fl.Contains("tpm") || fl.Contains("trusted platform"))
            {
                // Checked after Secure Boot. A label mentioning both fragments gets the Secure
                // Boot text.
                what = "Vi xử lý mật mã chuyên dụng (Trusted Platform Module chuẩn ISO/IEC 11889, dạng chip rời dTPM hoặc tích hợp trong firmware CPU fTPM / Intel PTT). Lưu trữ an toàn khóa mã hóa BitLocker, chứng chỉ số, PIN Windows Hello và đo lường tính toàn vẹn chuỗi khởi động.";
                tier2 = "Két sắt phần cứng bảo vệ các khóa mã hóa, mã PIN đăng nhập và dữ liệu bảo mật của hệ thống.";
            }
            else if (fl.Contains("memory integrity") || fl.Contains("hvci") || fl.Contains("vbs") || fl.Contains("cô lập nhân"))
            {
                what = "Bảo mật dựa trên ảo hóa (Virtualization-Based Security - VBS) và Toàn vẹn mã được bảo vệ bởi Hypervisor (HVCI): tạo một vùng bộ nhớ cô lập an toàn (Secure World) để kiểm tra mọi trang bộ nhớ nhân trước khi cấp quyền thực thi, ngăn chặn kỹ thuật tiêm mã độc vào Kernel.";
                tier2 = "Lớp lá chắn ảo hóa bảo vệ bộ nhớ nhân Windows khỏi sự can thiệp trái phép từ phần mềm độc hại.";
            }
            else if (fl.Contains("bitlocker"))
            {
                what = "Công nghệ mã hóa toàn bộ phân vùng (Full Volume Encryption) của Microsoft sử dụng thuật toán AES-XTS 128/256-bit kết hợp với khóa phần cứng trong chip TPM để bảo vệ dữ liệu tĩnh trên ổ cứng khi thiết bị thất lạc.";
                tier2 = "Khóa mã hóa bảo vệ dữ liệu trên ổ đĩa để người lạ không thể đọc trộm tệp khi tháo ổ cứng sang máy khác.";
            }

            // The tip is rewritten only when a branch matched; unmatched labels keep their current
            // texts. Every other slot is passed back from the tip's own current values, so only
            // the Tier1 text and the Tier2 text change. Each branch sets tier2, and the ?? keeps
            // the existing Tier2 if it were null.
            if (what != null)
            {
                tip.Set(tip.Title, tip.Abbr,
                              tip.Tier1Label, what,
                              tip.ValueLabel, tip.Value,
                              tip.MeaningLabel, tip.Meaning,
                              tip.Tier2Label, tier2 ?? tip.Tier2,
                              tip.SourceLabel, tip.SourceTag, tip.SourceText);
            }
        }

        static void EnsureObjectiveVerdict(ValrolioTip tip, string k, string f, string fl, string val, bool en)
        {
            // No verdict is added for an empty value or an "N/A" placeholder. The exact "N/A"
            // comparison is case-sensitive, while the "N/A " prefix test ignores case. So "n/a (no
            // sensor)" is skipped, but a bare "n/a" continues.
            if (string.IsNullOrWhiteSpace(val) || val == "N/A" || val.StartsWith("N/A ", StringComparison.OrdinalIgnoreCase)) return;
            // A tip that already carries a verdict label is never overwritten. English mode adds
            // no verdict at all.
            if (en || !string.IsNullOrEmpty(tip.VerdictLabel)) return;

            // Every branch below replaces these defaults.
            string vLbl = en ? "Recorded Spec" : "Thông số ghi nhận";
            string vText = "";
            // The value is parsed once and shared by all branches. Branches that need a number
            // return without a verdict when n is null.
            var n = ParseNum(val);

            // Worked example: "72 %" parses to 72, which is below 80 and at least 35. It gets "Mức
            // năng lượng hiện tại: 72%" with the standard-zone text. A value of 34.9 falls to the
            // low-zone text; 80 or more gets the high-zone text.
            if (fl.Contains("mức pin") || fl.Contains("battery level"))
            {
                if (n == null) return;
                double num = n.Value;
                vLbl = en ? $"Battery Level: {num:0}%" : $"Mức năng lượng hiện tại: {num:0}%";
                if (num >= 80) vText = "Dung lượng điện dự trữ trong pin đang ở mức cao, sẵn sàng đáp ứng thời gian hoạt động dài hoặc các tác vụ di động.";
                else if (num >= 35) vText = "Pin đang ở vùng năng lượng vận hành tiêu chuẩn, cân bằng tốt giữa khả năng cấp dòng và chu kỳ nạp xả.";
                else vText = "Pin đang ở vùng dung lượng thấp hơn trong chu kỳ sử dụng hiện tại; khi cắm bộ sạc AC, mạch quản lý nguồn sẽ tự động nạp bổ sung.";
            }
            else if (fl.Contains("độ chai") || fl.Contains("wear") || fl.Contains("sức khỏe pin"))
            {
                // This must stay ahead of the generic health branch below, because "sức khỏe pin"
                // also contains "sức khỏe". Battery labels take this text; storage health falls
                // through to the S.M.A.R.T. branch.
                vLbl = en ? "Battery Capacity State" : "Trạng thái dung lượng pin";
                vText = "Chỉ số phản ánh tỷ lệ dung lượng lưu trữ thực tế hiện tại so với mức thiết kế xuất xưởng (" + val + "). Đây là đặc tính vật lý tự nhiên của pin hóa học Lithium qua các chu kỳ nạp xả.";
            }
            else if (fl.Contains("sức khỏe") || k == "sto.health" || fl.Contains("health"))
            {
                // n is passed on even when null. Unlike the other numeric branches, this one does
                // not return on an unparsable value.
                vLbl = MeasuredText.SmartHealthLabel(n, en);
                vText = "Chỉ số phần trăm tuổi thọ ghi nhận từ bộ đếm nội bộ của firmware ổ cứng dựa trên tổng lượng dữ liệu đã ghi (TBW) so với định mức thiết kế của nhà sản xuất.";
            }
            else if (fl.Contains("nhiệt độ") || k.Contains("temp"))
            {
                // Units are not checked; the parsed number is used as it stands.
                if (n == null) return;
                double num = n.Value;
                // Thresholds: below 55 is cool, 55 to 78 inclusive is standard, and above 78 is
                // high load. For example, 54.9 is cool, 78 is standard and 78.5 is high.
                vLbl = num < 55 ? "Mức nhiệt mát mẻ" : (num <= 78 ? "Mức nhiệt vận hành tiêu chuẩn" : "Mức nhiệt tải cao");
                vText = "Cảm biến ghi nhận " + val + ". Ở trạng thái làm việc thực tế, nhiệt độ linh kiện biến thiên linh hoạt theo mức tải xung nhịp và tốc độ điều tốc của hệ thống tản nhiệt.";
            }
            else if (fl.Contains("điện áp") || fl.Contains("voltage"))
            {
                // Voltage is tested before rate here, while the text step tests rate first. A
                // label containing both fragments takes its texts and its verdict from different
                // branches.
                vLbl = "Điện áp hoạt động ổn định";
                vText = "Giá trị điện áp hiện tại (" + val + ") nằm trong dải điều phối năng lượng của mạch quản lý nguồn (VRM / BMS) cho cấu hình phần cứng này.";
            }
            else if (fl.Contains("tốc độ nạp/xả") || fl.Contains("rate"))
            {
                // n == 0 on a nullable double is false when n is null, so an unparsable value
                // without the "Không sạc/xả" phrase reads as active flow. For example, "0 mW"
                // gives the AC bypass label and "-8,5 W" gives the flowing label.
                vLbl = val.Contains("Không sạc/xả") || (n == 0) ? "Chế độ cấp nguồn trực tiếp (AC Bypass)" : "Đang luân chuyển dòng năng lượng";
                vText = val.Contains("Không sạc/xả") || (n == 0)
                    ? "Pin đã nạp đầy và hệ thống đang lấy điện trực tiếp từ bộ sạc AC, giúp cell pin ở trạng thái nghỉ hoàn toàn."
                    : "Mạch đo dòng ghi nhận mức công suất trao đổi tức thời là " + val + " theo đúng tải hoạt động hiện tại của máy.";
            }
            else if (fl.Contains("tần số quét") || k == "disp.hz")
            {
                if (n == null) return;
                double num = n.Value;
                // The label has three bands (≥120, ≥75, below 75), but the text below has only two
                // (≥120 and everything else). For example, 60 is standard, 90 is smooth with
                // standard text, and 144 is high.
                vLbl = num >= 120 ? $"Tần số quét cao ({num:0} Hz)" : (num >= 75 ? $"Tần số quét mượt ({num:0} Hz)" : $"Tần số quét tiêu chuẩn ({num:0} Hz)");
                vText = num >= 120
                    ? $"Màn hình làm tươi {num:0} khung hình/giây, mang lại chuyển động cuộn trang, con trỏ chuột và hình ảnh cực kỳ mượt mà."
                    : $"Màn hình vận hành ở tần số {num:0} Hz, đảm bảo hiển thị ổn định và tiết kiệm năng lượng cho các tác vụ làm việc và giải trí.";
            }
            else if (fl.Contains("độ sáng") || k == "disp.nits")
            {
                // Both the raw value and the possibly-null number are handed to MeasuredText for
                // the label.
                vLbl = MeasuredText.NitsVerdictLabel(val, n);
                vText = "Độ chói tối đa " + val + " đáp ứng tốt nhu cầu hiển thị nội dung rõ ràng trong môi trường làm việc.";
            }
            else if (fl.Contains("số giờ đã chạy") || k == "sto.poh")
            {
                vLbl = "Thống kê thời gian vận hành";
                vText = "Bộ đếm S.M.A.R.T. ghi nhận tổng thời gian ổ đĩa được cấp nguồn tích lũy là " + val + ".";
            }
            else
            {
                // This is the catch-all for any other label with a usable value. Nearly every
                // non-English call with a value and no prior verdict label therefore ends with a
                // verdict.
                if (!string.IsNullOrEmpty(tip.VerdictLabel)) return;
                vLbl = "Thông số hệ thống trên máy";
                vText = "Hệ thống ghi nhận giá trị thực tế là " + val + ". Thông số này phản ánh đúng cấu hình phần cứng và trạng thái thiết lập hiện hành của thiết bị.";
            }

            // Every verdict here uses HelpLevel.Ok. The label and the text are each passed twice
            // with identical values.
            var verdict = new HelpVerdict(HelpLevel.Ok, vLbl, vLbl, vText, vText);
            // The verdict is attached under the label HelpCatalog.Ui returns for "value".
            tip.SetVerdict(HelpCatalog.Ui("value", en), verdict, en);
        }

        static StateToggleInfo BuildStateToggle(string k, string f, string fl, string val, bool en)
        {
            // English mode produces no toggle, so Enrich stores null.
            if (en) return null;
            // The value is lowercased once, and every state test below is a substring or regex
            // test on this copy.
            string vLow = (val ?? "").ToLowerInvariant();

            // The first matching label branch returns, so later branches never see that label.
            // Branches differ on an empty value. SMT, Secure Boot, memory integrity, BitLocker,
            // HDR and DHCP read it as off. Virtualization, SLAT, DEP, TPM and TRIM read it as on,
            // because they only look for negations. The power-source and channel branches fall to
            // battery mode and single channel.
            if (fl.Contains("siêu phân luồng") || fl.Contains("hyper-threading") || fl.Contains("smt"))
            {
                // Only explicit on words count here, unless a negation is present, so an empty or
                // unrecognised value reads as off.
                bool isOn = (vLow.Contains("bật") || vLow.Contains("có") || vLow.Contains("enabled") || vLow.Contains("supported")) && !vLow.Contains("không") && !vLow.Contains("tắt") && !vLow.Contains("not") && !vLow.Contains("unsupported");
                return new StateToggleInfo
                {
                    Header = "🔀 Ý NGHĨA TRẠNG THÁI BẬT / TẮT (SIÊU PHÂN LUỒNG - SMT / HT)",
                    CurrentState = isOn ? "Trạng thái hiện tại: ĐANG BẬT (Enabled)" : "Trạng thái hiện tại: ĐANG TẮT / KHÔNG DÙNG (Disabled)",
                    WhenOnTitle = "🟢 Khi BẬT (Enabled):",
                    WhenOnText = "Mỗi nhân vật lý (P-core) được chia thành 2 luồng xử lý logic (Threads) chạy song song, tận dụng tối đa các đơn vị thực thi đang rảnh. Tăng 15% – 30% hiệu năng đa nhiệm, render video, giải nén và biên dịch mã nguồn.",
                    WhenOffTitle = "⚪ Khi TẮT (Disabled):",
                    WhenOffText = "Mỗi nhân vật lý chỉ chạy duy nhất 1 luồng trực tiếp (1:1). Giảm nhẹ nhiệt độ và điện năng tiêu thụ, đồng thời dồn toàn bộ bộ nhớ đệm L1/L2 cho luồng đơn nhân."
                };
            }
            // "ảo hóa" is part of "ảo hóa bảo mật", so a label with that phrase is caught here
            // before the memory-integrity branch further down.
            if (fl.Contains("ảo hóa") || fl.Contains("virtualization") || fl.Contains("vt-x") || fl.Contains("amd-v") || fl.Contains("svm"))
            {
                bool isOn = !vLow.Contains("tắt") && !vLow.Contains("không") && !vLow.Contains("disabled");
                return new StateToggleInfo
                {
                    Header = "🔀 Ý NGHĨA TRẠNG THÁI BẬT / TẮT (ẢO HÓA PHẦN CỨNG VT-x / AMD-V)",
                    CurrentState = isOn ? "Trạng thái hiện tại: ĐANG BẬT (Enabled trong BIOS)" : "Trạng thái hiện tại: ĐANG TẮT (Disabled trong BIOS)",
                    WhenOnTitle = "🟢 Khi BẬT (Enabled):",
                    WhenOnText = "CPU mở tập lệnh ảo hóa phần cứng trực tiếp, cho phép chạy mượt máy ảo (VMware, VirtualBox, Hyper-V), WSL2 (Linux trên Windows), Docker, giả lập Android (BlueStacks, LDPlayer) và tính năng bảo mật Cô lập nhân (Core Isolation / VBS).",
                    WhenOffTitle = "⚪ Khi TẮT (Disabled):",
                    WhenOffText = "Các phần mềm máy ảo 64-bit, WSL2, Docker và trình giả lập Android sẽ không thể khởi chạy hoặc chạy rất chậm bằng chế độ giả lập phần mềm. Các tác vụ văn phòng và duyệt web thông thường không bị ảnh hưởng."
                };
            }
            if (fl.Contains("slat") || fl.Contains("ept") || fl.Contains("npt") || fl.Contains("dịch địa chỉ"))
            {
                // Only the Vietnamese negations "tắt" and "không" turn this off.
                bool isOn = !vLow.Contains("tắt") && !vLow.Contains("không");
                return new StateToggleInfo
                {
                    Header = "🔀 Ý NGHĨA TRẠNG THÁI BẬT / TẮT (SLAT - EPT / RVI)",
                    CurrentState = isOn ? "Trạng thái hiện tại: ĐANG BẬT (Có hỗ trợ)" : "Trạng thái hiện tại: ĐANG TẮT",
                    WhenOnTitle = "🟢 Khi BẬT (Enabled):",
                    WhenOnText = "Phần cứng MMU của CPU tự động dịch địa chỉ bộ nhớ khách sang địa chỉ vật lý máy chủ, giảm tới 90% chi phí quản lý bộ nhớ của Hyper-V, WSL2 và máy ảo hiện đại.",
                    WhenOffTitle = "⚪ Khi TẮT (Disabled):",
                    WhenOffText = "Trình quản lý máy ảo phải dùng bảng trang bóng (Shadow Page Tables) bằng phần mềm, tốn nhiều CPU hơn và Hyper-V trên Windows 10/11 sẽ từ chối khởi tạo."
                };
            }
            // Short fragments such as "dep" and "nx" are matched anywhere inside the lowercase
            // label.
            if (fl.Contains("dep") || fl.Contains("data execution") || fl.Contains("nx") || fl.Contains("xd bit"))
            {
                bool isOn = !vLow.Contains("tắt") && !vLow.Contains("không") && !vLow.Contains("disabled");
                return new StateToggleInfo
                {
                    Header = "🔀 Ý NGHĨA TRẠNG THÁI BẬT / TẮT (BẢO VỆ BỘ NHỚ DEP / NX-BIT)",
                    CurrentState = isOn ? "Trạng thái hiện tại: ĐANG BẬT (Đang bảo vệ)" : "Trạng thái hiện tại: ĐANG TẮT",
                    WhenOnTitle = "🟢 Khi BẬT (Enabled):",
                    WhenOnText = "CPU đánh dấu các vùng bộ nhớ chứa dữ liệu (Stack / Heap) là 'Không được phép chạy lệnh' (No-Execute), chặn đứng kỹ thuật tấn công tràn bộ đệm (Buffer Overflow) mà không làm giảm tốc độ máy.",
                    WhenOffTitle = "⚪ Khi TẮT (Disabled):",
                    WhenOffText = "Hệ thống bỏ kiểm tra cờ NX trên trang bộ nhớ, chỉ dùng khi cần chạy một số phần mềm kế thừa rất cũ viết từ thập niên 2000 không tương thích chuẩn DEP."
                };
            }
            if (fl.Contains("secure boot") || fl.Contains("khởi động an toàn"))
            {
                // "có" counts as on only when "tắt" is absent, and no on word counts when "không"
                // or "chưa" is present.
                bool isOn = (vLow.Contains("bật") || vLow.Contains("enabled") || (vLow.Contains("có") && !vLow.Contains("tắt"))) && !vLow.Contains("không") && !vLow.Contains("chưa");
                return new StateToggleInfo
                {
                    Header = "🔀 Ý NGHĨA TRẠNG THÁI BẬT / TẮT (UEFI SECURE BOOT)",
                    CurrentState = isOn ? "Trạng thái hiện tại: ĐANG BẬT (Enabled)" : "Trạng thái hiện tại: ĐANG TẮT (Disabled)",
                    WhenOnTitle = "🟢 Khi BẬT (Enabled):",
                    WhenOnText = "BIOS/UEFI kiểm tra chữ ký số của Bootloader và driver nhân ngay khi bật máy, bảo vệ hệ thống khỏi mã độc khởi động (Bootkit) và đáp ứng yêu cầu bắt buộc của Windows 11 cũng như các hệ thống chống gian lận game (Vanguard, FaceIt).",
                    WhenOffTitle = "⚪ Khi TẮT (Disabled):",
                    WhenOffText = "Cho phép khởi động các bản Linux tùy chỉnh, USB cứu hộ đời cũ hoặc nạp driver tự ký (Unsigned Driver) phục vụ lập trình, nhưng một số tựa game yêu cầu Secure Boot sẽ báo nhắc bật lại."
                };
            }
            if (fl.Contains("tpm") || fl.Contains("trusted platform"))
            {
                // Because the value is lowercased, a displayed "N/A" matches "n/a" and reads as
                // off.
                bool isOn = !vLow.Contains("không") && !vLow.Contains("tắt") && !vLow.Contains("n/a");
                return new StateToggleInfo
                {
                    Header = "🔀 Ý NGHĨA TRẠNG THÁI BẬT / TẮT (CHIP BẢO MẬT TPM 2.0)",
                    CurrentState = isOn ? "Trạng thái hiện tại: ĐANG BẬT (Sẵn sàng)" : "Trạng thái hiện tại: ĐANG TẮT / ẨN",
                    WhenOnTitle = "🟢 Khi BẬT (Enabled):",
                    WhenOnText = "Kích hoạt kho lưu trữ khóa mật mã phần cứng cho Windows Hello (vân tay, khuôn mặt, mã PIN), tự động mở khóa BitLocker trong suốt khi khởi động đúng máy và đáp ứng chuẩn bảo mật Windows 11.",
                    WhenOffTitle = "⚪ Khi TẮT (Disabled):",
                    WhenOffText = "Các tính năng phụ thuộc vào chip mật mã phần cứng (như tự động mở khóa BitLocker hoặc tạo khóa bảo mật thiết bị) sẽ tạm ngưng; nếu ổ đang mã hóa BitLocker sẽ yêu cầu nhập Recovery Key 48 số."
                };
            }
            if (fl.Contains("cô lập nhân") || fl.Contains("memory integrity") || fl.Contains("hvci") || fl.Contains("vbs") || fl.Contains("ảo hóa bảo mật"))
            {
                // Only positive words count. Any value without "bật", "đang chạy", "enabled" or
                // "running" reads as off.
                bool isOn = vLow.Contains("bật") || vLow.Contains("đang chạy") || vLow.Contains("enabled") || vLow.Contains("running");
                return new StateToggleInfo
                {
                    Header = "🔀 Ý NGHĨA TRẠNG THÁI BẬT / TẮT (MEMORY INTEGRITY / VBS)",
                    CurrentState = isOn ? "Trạng thái hiện tại: ĐANG BẬT (Đang kích hoạt)" : "Trạng thái hiện tại: ĐANG TẮT (Chưa kích hoạt)",
                    WhenOnTitle = "🟢 Khi BẬT (Enabled):",
                    WhenOnText = "Tăng cường bảo mật tối đa cho nhân Windows bằng lớp ảo hóa Hypervisor, cô lập thông tin đăng nhập (LSA) và chặn các driver có lỗ hổng can thiệp vào bộ nhớ hệ thống.",
                    WhenOffTitle = "⚪ Khi TẮT (Disabled):",
                    WhenOffText = "Bỏ qua lớp kiểm duyệt trang nhớ qua Hypervisor, giúp giảm khoảng 2% – 5% độ trễ bộ nhớ trong các tác vụ ép xung hoặc chơi game nặng và cho phép nạp các driver phần cứng cấp thấp đời cũ."
                };
            }
            if (fl.Contains("bitlocker") || fl.Contains("mã hóa ổ"))
            {
                // The \bon\b test accepts "on" only as a whole word, so letters inside longer
                // words do not count. "unencrypted" is excluded explicitly because it contains
                // "encrypted". For example, "Encrypted (On)" is on, while "Not encrypted" and
                // "Unencrypted" are off.
                bool isOn = (vLow.Contains("bật") || vLow.Contains("đã mã hóa") || Regex.IsMatch(vLow, @"\bon\b") || vLow.Contains("encrypted")) && !vLow.Contains("not") && !vLow.Contains("unencrypted") && !vLow.Contains("tắt");
                return new StateToggleInfo
                {
                    Header = "🔀 Ý NGHĨA TRẠNG THÁI BẬT / TẮT (MÃ HÓA Ổ ĐĨA BITLOCKER)",
                    CurrentState = isOn ? "Trạng thái hiện tại: ĐANG BẬT (Đã mã hóa bảo vệ)" : "Trạng thái hiện tại: ĐANG TẮT (Không mã hóa)",
                    WhenOnTitle = "🟢 Khi BẬT (Enabled):",
                    WhenOnText = "Toàn bộ dữ liệu trên phân vùng được mã hóa AES tự động bằng tập lệnh AES-NI của CPU. Nếu tháo ổ cứng sang máy khác sẽ không thể đọc được tệp nếu không có mật khẩu hoặc mã khôi phục 48 chữ số.",
                    WhenOffTitle = "⚪ Khi TẮT (Disabled):",
                    WhenOffText = "Dữ liệu lưu ở dạng nguyên bản (Plaintext): dễ dàng tháo ổ sang máy khác hoặc dùng USB cứu hộ truy cập trực tiếp mà không cần nhập khóa khôi phục, đồng thời thuận tiện khi chia tách phân vùng."
                };
            }
            if (fl.Contains("trim") || fl.Contains("write cache") || fl.Contains("đệm ghi"))
            {
                bool isOn = !vLow.Contains("tắt") && !vLow.Contains("không") && !vLow.Contains("disabled");
                return new StateToggleInfo
                {
                    Header = "🔀 Ý NGHĨA TRẠNG THÁI BẬT / TẮT (TỐI ƯU HÓA Ổ CỨNG TRIM / CACHE)",
                    CurrentState = isOn ? "Trạng thái hiện tại: ĐANG BẬT (Tối ưu tốc độ)" : "Trạng thái hiện tại: ĐANG TẮT",
                    WhenOnTitle = "🟢 Khi BẬT (Enabled):",
                    WhenOnText = "Windows báo ngay các khối dữ liệu đã xóa cho bộ điều khiển SSD dọn dẹp sẵn (Garbage Collection) và tận dụng bộ nhớ đệm RAM/SLC để duy trì tốc độ ghi cao nhất và kéo dài độ bền cell NAND.",
                    WhenOffTitle = "⚪ Khi TẮT (Disabled):",
                    WhenOffText = "Mọi lệnh ghi được đẩy thẳng xuống chip nhớ mà không qua tầng đệm hoặc dọn trước: an toàn khi rút nóng thiết bị lưu trữ rời nhưng tốc độ ghi liên tục sẽ thấp hơn."
                };
            }
            if (fl.Contains("nguồn điện hiện tại") || fl.Contains("trạng thái nguồn") || fl.Contains("ac adapter"))
            {
                // Any value containing "ac", "cắm sạc", "điện lưới" or "đầy" selects AC mode;
                // everything else, including an empty value, selects battery mode.
                bool isAC = vLow.Contains("ac") || vLow.Contains("cắm sạc") || vLow.Contains("điện lưới") || vLow.Contains("đầy");
                return new StateToggleInfo
                {
                    Header = "🔀 Ý NGHĨA CHẾ ĐỘ NGUỒN (CẮM SẠC AC ↔ CHẠY PIN)",
                    CurrentState = isAC ? "Chế độ hiện tại: ĐANG CẮM SẠC ĐIỆN LƯỚI (AC Mode)" : "Chế độ hiện tại: ĐANG DÙNG ĐIỆN PIN (Battery Mode)",
                    WhenOnTitle = "🔌 Khi CẮM SẠC (AC Power):",
                    WhenOnText = "Hệ thống được cấp nguồn trực tiếp từ Adapter, cho phép CPU và GPU mở khóa giới hạn công suất PL1/PL2 và xung nhịp Boost tối đa. Khi pin đã đạt 100%, mạch sạc tự động chuyển sang chế độ Bypass (dùng điện AC trực tiếp, không nạp nhồi vào pin).",
                    WhenOffTitle = "🔋 Khi RÚT SẠC DÙNG PIN (DC Battery):",
                    WhenOffText = "Hệ thống tự động điều chỉnh xung nhịp, điện áp và độ sáng hợp lý để tối ưu hóa thời lượng sử dụng di động và giữ dòng xả ổn định cho cell pin."
                };
            }
            if (k == "ram.channel" || fl.Contains("kênh bộ nhớ") || fl.Contains("channel"))
            {
                // Two-channel and four-channel wording both select the multi-channel panel. For
                // example, "Dual Channel" and "Quad" are multi-channel, and "Single Channel" is
                // single.
                bool isDual = vLow.Contains("dual") || vLow.Contains("đôi") || vLow.Contains("quad") || vLow.Contains("4 kênh") || vLow.Contains("2 kênh");
                return new StateToggleInfo
                {
                    Header = "🔀 Ý NGHĨA CHẾ ĐỘ KÊNH NHỚ (DUAL CHANNEL ↔ SINGLE CHANNEL)",
                    CurrentState = isDual ? "Chế độ hiện tại: KÊNH ĐÔI / ĐA KÊNH (Dual / Multi-Channel)" : "Chế độ hiện tại: KÊNH ĐƠN (Single Channel)",
                    WhenOnTitle = "🟢 Khi chạy KÊNH ĐÔI (Dual Channel):",
                    WhenOnText = "Bộ điều khiển bộ nhớ trong CPU truy cập đồng thời 2 kênh truyền dữ liệu 64-bit (hoặc 4 kênh 32-bit trên DDR5), nhân đôi băng thông bộ nhớ lý thuyết, giúp tăng mạnh tốc độ xử lý đa nhiệm và hiệu năng đồ họa tích hợp (iGPU).",
                    WhenOffTitle = "⚪ Khi chạy KÊNH ĐƠN (Single Channel):",
                    WhenOffText = "Dữ liệu truyền qua 1 đường kênh đơn lẻ: đáp ứng đầy đủ các tác vụ văn phòng, học tập, lướt web và sẵn sàng nâng cấp lên Dual Channel bất cứ lúc nào khi cắm thêm thanh RAM thứ hai."
                };
            }
            if (fl.Contains("hdr") || k == "disp.hdr")
            {
                // && binds tighter than ||, so this is "bật" OR ("hỗ trợ" AND NOT "không"). "Hỗ
                // trợ" reads as on, and "Không hỗ trợ" reads as off.
                bool isOn = vLow.Contains("bật") || vLow.Contains("hỗ trợ") && !vLow.Contains("không");
                return new StateToggleInfo
                {
                    Header = "🔀 Ý NGHĨA TRẠNG THÁI BẬT / TẮT (DẢI TƯƠNG PHẢN ĐỘNG RỘNG HDR)",
                    CurrentState = isOn ? "Trạng thái hiện tại: HỖ TRỢ / ĐANG BẬT HDR" : "Trạng thái hiện tại: CHẾ ĐỘ TIÊU CHUẨN SDR",
                    WhenOnTitle = "🟢 Khi BẬT HDR (High Dynamic Range):",
                    WhenOnText = "Mở rộng dải độ sáng và độ sâu màu (10-bit), tái hiện chi tiết vùng sáng rực và vùng tối sâu trong phim điện ảnh HDR10/Dolby Vision và các tựa game hiện đại.",
                    WhenOffTitle = "⚪ Khi TẮT HDR (Chạy chế độ SDR tiêu chuẩn):",
                    WhenOffText = "Hiển thị dải màu sRGB tiêu chuẩn ổn định, đồng nhất màu sắc cho công việc văn phòng, thiết kế đồ họa web và tiết kiệm điện năng đèn nền màn hình hơn."
                };
            }
            if (fl.Contains("dhcp"))
            {
                // Only positive words count. Any value containing "có" also qualifies.
                bool isOn = vLow.Contains("bật") || vLow.Contains("có") || vLow.Contains("enabled") || vLow.Contains("yes");
                return new StateToggleInfo
                {
                    Header = "🔀 Ý NGHĨA TRẠNG THÁI BẬT / TẮT (CẤP ĐỊA CHỈ MẠNG TỰ ĐỘNG DHCP)",
                    CurrentState = isOn ? "Trạng thái hiện tại: ĐANG BẬT DHCP (IP Động tự động)" : "Trạng thái hiện tại: ĐANG TẮT DHCP (IP Tĩnh thủ công)",
                    WhenOnTitle = "🟢 Khi BẬT DHCP (Dynamic IP):",
                    WhenOnText = "Máy tự động nhận địa chỉ IP, Subnet Mask, Gateway và DNS từ Router ngay khi cắm dây mạng hoặc bắt Wi-Fi, kết nối tức thì ở mọi nơi mà không lo trùng IP.",
                    WhenOffTitle = "⚪ Khi TẮT DHCP (Static IP):",
                    WhenOffText = "Sử dụng địa chỉ IP cố định do người dùng tự đặt: hữu ích khi làm máy chủ nội bộ, chia sẻ máy in LAN hoặc mở cổng (Port Forwarding) cố định trên Router."
                };
            }

            // This is the generic fallback, used only when the value begins with one of these
            // words followed by a word boundary. "Enabled (UEFI)" matches, while "none" does not,
            // since "no" is followed by a letter. Values starting with a number or other text get
            // no toggle.
            if (Regex.IsMatch(vLow, @"^(đang bật|bật|đang tắt|tắt|có|không|enabled|disabled|yes|no|on|off|hỗ trợ|không hỗ trợ)\b"))
            {
                // The prefix alone decides the state. "off" does not start with "on", and "không
                // hỗ trợ" starts with "không", so both read as off.
                bool isOn = vLow.StartsWith("đang bật") || vLow.StartsWith("bật") || vLow.StartsWith("có") || vLow.StartsWith("enabled") || vLow.StartsWith("yes") || vLow.StartsWith("on") || vLow.StartsWith("hỗ trợ");
                return new StateToggleInfo
                {
                    Header = "🔀 Ý NGHĨA TRẠNG THÁI BẬT / TẮT (" + f.ToUpperInvariant() + ")",
                    CurrentState = isOn ? "Trạng thái trên máy: ĐANG BẬT / CÓ HIỆU LỰC (" + val + ")" : "Trạng thái trên máy: ĐANG TẮT / KHÔNG KÍCH HOẠT (" + val + ")",
                    WhenOnTitle = "🟢 Ý nghĩa khi BẬT (Có / Kích hoạt):",
                    WhenOnText = "Tính năng hoặc cơ chế phần cứng '" + f + "' được kích hoạt và tham gia trực tiếp vào quá trình xử lý, cung cấp đầy đủ tập lệnh/chức năng tương ứng cho hệ điều hành và ứng dụng.",
                    WhenOffTitle = "⚪ Ý nghĩa khi TẮT (Không / Ngắt):",
                    WhenOffText = "Hệ thống bỏ qua hoặc không sử dụng cơ chế '" + f + "', vận hành theo nhánh tiêu chuẩn của Windows để giảm tải tài nguyên hoặc phù hợp với thiết kế phần cứng hiện tại."
                };
            }

            // When no label rule and no leading state word matched, no toggle is returned.
            return null;
        }
    }
}
