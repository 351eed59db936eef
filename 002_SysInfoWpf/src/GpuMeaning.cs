/*
 * Turns one spec card's key into a short plain-language explanation of what that GPU value means
 * in everyday use. The caller passes a WPF element whose DataContext must be a GpuTabViewModel.
 * Build reads that model's Gpu record and goes through one switch case per key. Most cases grade a
 * number against fixed thresholds or check a string, and many take a different branch for
 * integrated versus dedicated cards. Every sentence is written in both Vietnamese and English and
 * passed to L. An empty string is the only result that means there is nothing to say.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using SysInfoWpf.Services;

namespace SysInfoWpf;

/// <summary>
/// Diễn giải thông số của một thẻ mặc định "thường có nghĩa gì cho người không rành"
/// thay vì chỉ lặp lại con số. Mỗi thẻ được giải thích theo đúng hướng nó đi về
/// ("càng cao càng tiết kiệm" vs "càng cao càng mạnh"), không có hưởng mặc định
/// tuyệt đối tốt/xấu để một thẻ nào không phải lúc nào cũng xanh.
/// </summary>
internal static class GpuMeaning
{
    /// <summary>
    /// Passes the Vietnamese and English pair to GpuHelpText.L. Every message below goes through
    /// this helper, so an edit to one language should be matched in the other.
    /// </summary>
    private static string L(string vi, string en) => GpuHelpText.L(vi, en);
    /// <summary>
    /// Read again on every access, so numbers are formatted with whatever culture LanguageManager
    /// holds at the moment of the call.
    /// </summary>
    private static CultureInfo Ci => SysInfoWpf.Services.LanguageManager.Culture;
    /// <summary>
    /// Rounds to a whole number and adds the culture's group separator. For example, 2560 becomes
    /// "2,560" under an English culture.
    /// </summary>
    private static string N0(double v) => v.ToString("N0", Ci);
    /// <summary>
    /// Shows at most one decimal and drops a trailing zero. For example, 7.96 becomes "8" and 5.5
    /// stays "5.5".
    /// </summary>
    private static string N1(double v) => v.ToString("0.#", Ci);

    /// <summary>
    /// The key picks one case of the switch, and target supplies the view model through its
    /// DataContext. An empty string comes back for a null target, for the four skipped keys, when
    /// the DataContext is not a GpuTabViewModel, when Gpu is null, for unknown keys, and in several
    /// cases where the needed spec is missing.
    /// </summary>
    public static string Build(string key, FrameworkElement target)
    {
        // A null target gives an empty result before any key is checked.
        if (target == null) return string.Empty;
        // Các thẻ đang hiển thị ý nghĩa trực tiếp đã in ý nghĩa cá nhân hoá ngay trên
        // mặt thẻ rồi → không trả thêm dòng trùng trong hộp trợ giúp.
        if (key is "temp" or "load" or "vramuse" or "clock") return string.Empty;
        // The pattern match both checks the type and binds vm. Any other DataContext, including
        // null, ends the call with an empty result.
        if (target.DataContext is not GpuTabViewModel vm) return string.Empty;
        var gpu = vm.Gpu;
        // Every case below reads gpu without a null check, so this guard must stay ahead of the
        // switch.
        if (gpu == null) return string.Empty;
        // Read once here and reused by several cases that word integrated and dedicated cards
        // differently.
        bool dedicated = gpu.IsDedicatedGpu;

        switch (key)
        {
            // For an integrated card, shared system memory is the main figure and the dedicated
            // amount is treated as a small reserved part.
            case "vramcap":
                if (!dedicated)
                {
                    // Bytes are turned into GiB by dividing by 1024 three times. For example,
                    // 8589934592 bytes gives 8.
                    double sharedGb = gpu.SharedMemoryTotalBytes / 1024.0 / 1024.0 / 1024.0;
                    // With no shared memory reported, an integrated card gets no text at all.
                    if (sharedGb <= 0) return string.Empty;
                    double reservedBytes = gpu.DedicatedMemoryTotalBytes;
                    // The reserved amount is shown in GB from 1 GiB upward and in MB below that.
                    // For example, 536870912 bytes shows as "512 MB" and 2147483648 bytes shows as
                    // "2 GB".
                    string reserved = reservedBytes >= 1024.0 * 1024.0 * 1024.0
                        ? N1(reservedBytes / 1024.0 / 1024.0 / 1024.0) + " GB"
                        : N0(reservedBytes / 1024.0 / 1024.0) + " MB";
                    // The longer sentence needs a non-zero reserved amount. With zero reserved,
                    // only the borrowing sentence further down is returned.
                    if (reservedBytes > 0)
                        return L("Máy giữ sẵn " + reserved + " để màn hình luôn sáng rõ; khi bạn làm việc nặng, card được mượn thêm tới " + N1(sharedGb) + " GB RAM để không bị tràn bộ nhớ.",
                            "The PC keeps " + reserved + " ready so the screen always stays bright and clear; under heavy work the card can borrow up to " + N1(sharedGb) + " GB more RAM so it does not run out of memory.");
                    return L("Khi cần, card được mượn tới " + N1(sharedGb) + " GB RAM của máy để không bị tràn bộ nhớ.",
                        "When needed, the card can borrow up to " + N1(sharedGb) + " GB of the PC's RAM so it does not run out of memory.");
                }
                // Dedicated path. The memory size is graded in bands whose upper bounds sit half a
                // GB above 4, 8 and 12. So a card reporting 8.0 GB lands in the second band, 12.0
                // GB in the third, and 16 GB in the last.
                double vramGb = gpu.DedicatedMemoryTotalBytes / 1024.0 / 1024.0 / 1024.0;
                // A dedicated card with zero dedicated memory gets no text.
                if (vramGb <= 0) return string.Empty;
                string vramMeaning;
                if (vramGb <= 4.5) vramMeaning = L("Đủ cho game Full HD mức thấp - trung bình và đồ họa nhẹ; game đời mới có thể bị thiếu bộ nhớ.", "Enough for Full HD games at low - medium and light graphics; newer games may run short.");
                else if (vramGb <= 8.5) vramMeaning = L("Đủ cho game Full HD mức cao và đa số game 2K; dựng video, AI ở mức vừa phải.", "Enough for Full HD games at high settings and most 2K games; moderate video editing and AI.");
                else if (vramGb <= 12.5) vramMeaning = L("Thoải mái cho 2K mức cao, 4K mức vừa; dựng video ổn.", "Comfortable for 2K at high settings and 4K at medium; video editing is fine.");
                else vramMeaning = L("Dư dả cho 4K, hình siêu nét, dựng video nặng và AI lớn.", "Ample for 4K, ultra-sharp pictures, heavy video editing and big AI models.");
                // The size sentence comes first and the band sentence follows it. For example, 6
                // GB gives "The card has 6 GB of its own memory." followed by the second-band
                // text.
                return L("Card có " + N1(vramGb) + " GB bộ nhớ riêng. ", "The card has " + N1(vramGb) + " GB of its own memory. ") + vramMeaning;
            case "arch":
                // A missing process node counts as 0, which the checks below treat as unknown.
                int nm = gpu.ProcessNm ?? 0;
                string arch = string.IsNullOrEmpty(gpu.Architecture) ? string.Empty : gpu.Architecture;
                // When both the node and the architecture are unknown the result is empty. When
                // only the architecture is known, just its sentence is returned two lines below.
                if (nm <= 0 && arch.Length == 0) return string.Empty;
                string archPart = arch.Length > 0 ? L("Kiến trúc " + arch + ". ", arch + " architecture. ") : string.Empty;
                if (nm <= 0) return archPart;
                string nmPart;
                // Node bands are 5 nm or less, 6 to 8, 9 to 14, and above 14. For example, 7 falls
                // in the second band and 12 in the third.
                if (nm <= 5) nmPart = L("Tiến trình " + nm + " nm thuộc hàng tiên tiến nhất: chip mát, tiết kiệm điện, pin laptop trụ lâu.", "The " + nm + " nm node is among the most advanced: a cool, efficient chip that is kind to laptop battery.");
                else if (nm <= 8) nmPart = L("Tiến trình " + nm + " nm khá hiện đại: cân bằng tốt giữa hiệu năng và điện năng.", "The " + nm + " nm node is fairly modern: a good balance of performance and power.");
                else if (nm <= 14) nmPart = L("Tiến trình " + nm + " nm thuộc thế hệ trước: chạy ổn nhưng nóng và tốn điện hơn chip mới.", "The " + nm + " nm node is from an earlier generation: works fine but runs hotter and draws more power than newer chips.");
                else nmPart = L("Tiến trình " + nm + " nm khá cũ: chip nóng và tốn điện hơn so với đời mới.", "The " + nm + " nm node is quite old: the chip runs hotter and draws more power than modern ones.");
                // The architecture sentence, if any, comes before the node sentence.
                return archPart + nmPart;
            case "directx":
                // The level is trimmed and its dots become underscores, so "12.1" and "12_1"
                // compare the same. The text shown to the user uses the underscore form.
                string dxLevel = (gpu.DirectXFeatureLevel ?? string.Empty).Trim().Replace('.', '_');
                if (dxLevel.Length == 0) return string.Empty;
                string dxMeaning;
                // Only "12_2" gets the top sentence, and "12_1" or "12_0" get the second. Any
                // string starting with "11" counts as old. Every other non-empty string, such as
                // "10_1", falls to the last sentence.
                if (dxLevel == "12_2") dxMeaning = L("Mức cao nhất hiện nay: chạy được mọi game mới, kể cả hiệu ứng ánh sáng chân thực.", "The highest level today: runs every new game, including lifelike lighting effects.");
                else if (dxLevel == "12_1" || dxLevel == "12_0") dxMeaning = L("Chạy tốt hầu hết game hiện nay; vài hiệu ứng mới nhất có thể không có.", "Runs nearly all current games well; a few of the newest effects may be missing.");
                else if (dxLevel.StartsWith("11", StringComparison.Ordinal)) dxMeaning = L("Mức cũ: nhiều game đời mới sẽ không chạy hoặc chạy kém.", "Old level: many newer games will not run or will run poorly.");
                else dxMeaning = L("Mức rất cũ, không hợp với game và phần mềm đồ họa hiện đại.", "Very old level, unsuited to modern games and graphics software.");
                return L("Mức hỗ trợ " + dxLevel + ". ", "Support level " + dxLevel + ". ") + dxMeaning;
            case "cuda":
                // Any non-empty capability string is placed into the sentence exactly as stored.
                // An empty one gives no text.
                string cudaCc = gpu.CudaComputeCapability ?? string.Empty;
                if (cudaCc.Length == 0) return string.Empty;
                return L("Phiên bản " + cudaCc + ": phần mềm đồ họa, render (Blender, Premiere, DaVinci) và AI dùng CUDA sẽ tận dụng được card này. Số càng cao, hỗ trợ càng nhiều tính năng mới.",
                    "Version " + cudaCc + ": rendering / graphics software (Blender, Premiere, DaVinci) and AI that use CUDA can take advantage of this card. The higher the number, the more new features are supported.");
            case "bus":
                string linkNow = gpu.PcieLinkCurrent ?? string.Empty;
                string linkMax = gpu.PcieLinkMax ?? string.Empty;
                // Integrated cards always get this fixed text, whatever the link strings hold.
                if (!dedicated)
                    return L("Card tích hợp nằm ngay trong chip chính của máy nên không cần khe cắm, dữ liệu đi rất nhanh; bù lại card dùng chung RAM và điện với CPU.",
                        "Integrated graphics sit inside the PC's main chip, so no slot is needed and data moves very fast; in return the card shares RAM and power with the CPU.");
                // This point is reached only for a dedicated card. When neither link value could
                // be read, the result says so instead of being empty.
                if (linkNow.Length == 0 && linkMax.Length == 0)
                    return L("Chưa đọc được đường truyền của card rời này.", "The data connection of this separate card could not be read.");
                // The downshift explanation needs both values to be known and to differ when case
                // is ignored. Equal values fall through to the plain sentence below.
                if (linkNow.Length > 0 && linkMax.Length > 0 && !string.Equals(linkNow, linkMax, StringComparison.OrdinalIgnoreCase))
                    return L("Card đang chạy ở " + linkNow + ", thấp hơn mức tối đa " + linkMax + ". Thường là bình thường: lúc rảnh card tự thu hẹp đường truyền để tiết kiệm điện, khi chơi game sẽ tự mở rộng lại.",
                        "The card currently runs at " + linkNow + ", below its maximum " + linkMax + ". This is usually normal: when idle the card narrows the road to save power and widens it again in games.");
                // The current link is preferred. The maximum is shown only when the current value
                // is missing.
                string link = linkNow.Length > 0 ? linkNow : linkMax;
                return L("Card rời kết nối " + link + " với CPU: đủ rộng cho game, render và AI.",
                    "The separate card connects at " + link + " to the CPU: wide enough for games, rendering and AI.");
            case "ai":
                // Up to three sentences are joined here. Each one except the last ends with a
                // space, and Trim removes that trailing space when later parts are left out.
                var aiText = new StringBuilder();
                // The first sentence is always present and changes only with DirectML
                // availability.
                aiText.Append(gpu.DirectMlAvailable
                    ? L("Giúp máy tự động tách nền video, lọc tạp âm micro và làm nét ảnh cực nhanh mà không làm nóng CPU. ", "Lets the PC remove video backgrounds, filter microphone noise and sharpen photos extremely fast without heating up the CPU. ")
                    : L("Chưa dùng được: các việc AI sẽ do CPU làm nên chậm và nóng hơn. ", "Not available yet: AI jobs fall back to the CPU and run slower and hotter. "));
                // The `is > 0` pattern is false for null, so a missing or zero tensor core count
                // adds nothing.
                if (gpu.TensorCoresCount is > 0)
                    aiText.Append(L("Card có " + N0(gpu.TensorCoresCount.Value) + " nhân AI chuyên dụng nên các việc AI nhanh hơn rõ rệt. ",
                        "The card has " + N0(gpu.TensorCoresCount.Value) + " dedicated AI cores, so AI jobs run noticeably faster. "));
                // The estimated TOPS sentence is added the same way, with the value rounded by N1.
                if (gpu.EstimatedInt8DenseTops is > 0)
                    aiText.Append(L("Sức mạnh AI ước tính khoảng " + N1(gpu.EstimatedInt8DenseTops.Value) + " nghìn tỷ phép tính mỗi giây.",
                        "Estimated AI power is about " + N1(gpu.EstimatedInt8DenseTops.Value) + " trillion calculations per second."));
                // Trim matters when the last appended sentence is not the TOPS one, because the
                // earlier sentences end with a space.
                return aiText.ToString().Trim();
            case "tdp":
                // Khi không có TDP, dùng hạn mức điện năng (PowerManagementLimitWatts) làm dự phòng.
                double tdp = (gpu.TdpWatts is > 0) ? gpu.TdpWatts.Value : (gpu.PowerManagementLimitWatts ?? 0);
                // With no wattage at all, a dedicated card gets an empty result and an integrated
                // card gets the shared-budget explanation.
                if (tdp <= 0)
                    return dedicated ? string.Empty : L("Card tích hợp dùng chung ngân sách điện với CPU nên không có TDP riêng.", "Integrated graphics share the CPU's power budget, so there is no separate TDP.");
                string tdpMeaning;
                // Wattage bands are 15 W or less, 16 to 50, 51 to 100, and above 100. For example,
                // 35 W reads as moderate and 115 W as very high.
                if (tdp <= 15) tdpMeaning = L("Mức rất tiết kiệm: kiểu máy mỏng nhẹ, pin trâu, ít nóng.", "Very frugal: typical of thin-and-light laptops with long battery life and little heat.");
                else if (tdp <= 50) tdpMeaning = L("Mức vừa phải: laptop văn phòng mạnh hoặc laptop gaming mỏng.", "Moderate: a strong office laptop or a slim gaming laptop.");
                else if (tdp <= 100) tdpMeaning = L("Mức cao: laptop gaming hoặc card để bàn tầm trung; cần tản nhiệt tốt và sạc công suất lớn.", "High: a gaming laptop or mid-range desktop card; needs good cooling and a high-wattage charger.");
                else tdpMeaning = L("Mức rất cao: card để bàn hiệu năng cao, cần nguồn và tản nhiệt mạnh.", "Very high: a high-performance desktop card needing a strong PSU and cooling.");
                // Both language strings are identical here. Only the band sentence differs by
                // language.
                return L(N1(tdp) + " W. ", N1(tdp) + " W. ") + tdpMeaning;
            case "transistors":
                // The transistor count is stored in millions. Null or non-positive values give an
                // empty result.
                double mil = gpu.TransistorsMillion ?? 0;
                if (mil <= 0) return string.Empty;
                // From 1000 million upward the count is shown in billions. For example, 17200
                // becomes "17.2 billion" and 760 becomes "760 million". The unit word also goes
                // through L.
                string count = mil >= 1000 ? N1(mil / 1000.0) + L(" tỷ", " billion") : N0(mil) + L(" triệu", " million");
                // The size grade compares the raw millions: 20000 or more is large, 5000 or more
                // is mid-range, and anything lower is compact.
                return L("Chip có khoảng " + count + " bóng bán dẫn. ", "The chip holds about " + count + " transistors. ") +
                    (mil >= 20000 ? L("Đây là chip lớn, dành cho card hiệu năng cao.", "This is a large chip built for high-performance cards.")
                    : mil >= 5000 ? L("Quy mô tầm trung, đủ cho game Full HD - 2K.", "Mid-range scale, enough for Full HD - 2K gaming.")
                    : L("Quy mô nhỏ gọn, hợp card tiết kiệm điện hoặc tích hợp.", "Compact scale, suited to power-saving or integrated graphics."));
            case "memtype":
                string mt = gpu.MemoryType ?? string.Empty;
                // The memory type is cut at the first '(' only when that bracket is not the first
                // character. For example, "GDDR6 (x)" becomes "GDDR6", while a string that starts
                // with '(' is left whole.
                int hxParen = mt.IndexOf('(');
                if (hxParen > 0) mt = mt[..hxParen].Trim();
                // The bandwidth sentence starts with a space, so it can be appended to either
                // branch below. It is empty when bandwidth is missing or not positive.
                string bwPart = (gpu.BandwidthGbps is > 0) ? L(" Tốc độ truyền khoảng " + N0(gpu.BandwidthGbps.Value) + " GB/s: đường càng rộng thì card càng ít bị nghẽn.", " Transfer speed is about " + N0(gpu.BandwidthGbps.Value) + " GB/s: the wider the road, the less the card gets jammed.") : string.Empty;
                // An empty memory type is shown as "VRAM" in the dedicated sentence.
                if (dedicated)
                    return L("Card có bộ nhớ riêng (" + (mt.Length > 0 ? mt : "VRAM") + "), không lấy bớt RAM của máy." + bwPart,
                        "The card has its own memory (" + (mt.Length > 0 ? mt : "VRAM") + "), so it does not take RAM away from the PC." + bwPart);
                // The integrated branch ignores the memory type string and keeps only the
                // bandwidth sentence.
                return L("Card tích hợp \"mượn tạm\" RAM của máy nên RAM chạy 2 thanh song song sẽ giúp hình ảnh mượt hơn, nhưng RAM còn lại cho Windows sẽ ít đi." + bwPart,
                    "Integrated graphics \"borrow\" the PC's RAM, so two RAM sticks working together make the picture smoother, but less RAM is left for Windows." + bwPart);
            case "membw":
                double bw = gpu.BandwidthGbps ?? 0;
                // An integrated card always gets the dual-channel advice, even when a bandwidth
                // value exists.
                if (!dedicated)
                    return L("Card tích hợp dùng chung đường truyền với RAM hệ thống - lắp RAM kênh đôi (2 thanh) sẽ giúp card mạnh hơn đáng kể.",
                        "Integrated graphics share the system RAM bus - running dual-channel RAM (2 sticks) makes the GPU noticeably faster.");
                // A dedicated card with no bandwidth gets no text.
                if (bw <= 0) return string.Empty;
                string bwLevel;
                // The bands use strict less-than at 150, 300 and 600 GB/s. So exactly 300 reads as
                // "high" and 599.9 also reads as "high".
                if (bw < 150) bwLevel = L("Mức cơ bản: đủ cho game eSports và đồ họa 2D; game nặng ở 2K sẽ bị nghẽn bộ nhớ.", "Basic: fine for eSports games and 2D work; heavy games at 2K will be memory-limited.");
                else if (bw < 300) bwLevel = L("Mức khá: chơi tốt Full HD, dựng video 4K ổn.", "Decent: good for Full HD gaming and 4K video editing.");
                else if (bw < 600) bwLevel = L("Mức cao: chơi 2K mượt, render 3D và AI nhanh.", "High: smooth 2K gaming, fast 3D rendering and AI.");
                else bwLevel = L("Mức rất cao: 4K, mô hình AI lớn và cảnh 3D nặng đều thoải mái.", "Very high: 4K, large AI models and heavy 3D scenes are all comfortable.");
                // Only the band sentence goes through L. The number and "GB/s." are the same in
                // both languages.
                return N1(bw) + " GB/s. " + bwLevel;
            case "tgp":
                string range = gpu.TgpRange ?? string.Empty;
                // Integrated cards get the shared-power sentence no matter what TgpRange holds.
                if (!dedicated)
                    return L("Card tích hợp chia điện với CPU: khi CPU chạy nặng, GPU sẽ được ít điện hơn và ngược lại.",
                        "Integrated graphics share power with the CPU: when the CPU works hard, the GPU gets less and vice versa.");
                // A range counts as a wide laptop power range when it contains an en dash or a
                // hyphen with spaces on both sides. A single value with neither, for example "170
                // W", goes to the fixed-power sentence.
                if (range.IndexOf('–') >= 0 || range.IndexOf(" - ", StringComparison.Ordinal) >= 0)
                    return L("Đây là card laptop có dải điện rộng: cùng tên card nhưng máy mỏng nhẹ sẽ yếu hơn máy gaming dày. TGP thực của máy xem được trong NVIDIA Control Panel › System Information.",
                        "This is a laptop card with a wide power range: the same card name is weaker in a thin laptop than in a thick gaming one. Check your PC's actual TGP in the OEM specs or NVIDIA Control Panel › System Information.");
                if (range.Length > 0)
                    return L("Card dùng mức điện cố định " + range + " - cần bộ nguồn và tản nhiệt tương xứng.",
                        "The card uses a fixed " + range + " - needs a matching PSU and cooling.");
                // A dedicated card with an empty range gets no text.
                return string.Empty;
            case "display":
                // This case does not depend on dedicated. It only searches the outputs text.
                string outs = gpu.DisplayOutputs ?? string.Empty;
                // Any occurrence of "2.1" in the outputs string selects the newer-standard
                // sentence. The search is ordinal and not tied to a particular port name.
                if (outs.IndexOf("2.1", StringComparison.Ordinal) >= 0)
                    return L("Hỗ trợ chuẩn hình ảnh mới: xuất được màn hình 4K 240Hz hoặc 8K (nếu cổng của máy nối với card này).",
                        "Supports modern display standards: drives 4K 240Hz or 8K screens (if the PC's ports are wired to this GPU).");
                // Any other non-empty outputs text gets the generic 4K sentence. Empty outputs
                // give no text.
                if (outs.Length > 0)
                    return L("Đủ cho màn hình 4K 120-144Hz qua DisplayPort / HDMI (tùy cổng máy).",
                        "Enough for 4K 120-144Hz screens via DisplayPort / HDMI (depending on the PC's ports).");
                return string.Empty;
            case "ecc":
                string ecc = gpu.HasEccSupport ?? string.Empty;
                // ECC counts as present only when the text contains "ECC" and does not contain
                // "Non-ECC", with case ignored. An empty or unrecognised value gets the no-ECC
                // sentence rather than an empty result.
                if (ecc.Length > 0 && ecc.IndexOf("Non-ECC", StringComparison.OrdinalIgnoreCase) < 0 && ecc.IndexOf("ECC", StringComparison.OrdinalIgnoreCase) >= 0)
                    return L("Card này có ECC: phù hợp render dài, mô phỏng kỹ thuật, tính toán khoa học - nơi một lỗi bit nhỏ có thể làm hỏng cả kết quả.",
                        "This card has ECC: ideal for long renders, engineering simulation and scientific computing - where one tiny bit error could spoil the result.");
                return L("Card này không có ECC - hoàn toàn bình thường với game, học tập, văn phòng và dựng video thông thường.",
                    "This card has no ECC - perfectly normal for gaming, study, office work and everyday video editing.");
            case "video":
                string codecs = gpu.VideoCodecsSupported ?? string.Empty;
                string engine = gpu.VideoEngineName ?? string.Empty;
                if (codecs.Length == 0 && engine.Length == 0) return string.Empty;
                // The codec list is upper-cased with the invariant culture so the Contains checks
                // ignore case. HEVC is accepted under three spellings.
                string codecsUp = codecs.ToUpperInvariant();
                bool hasAv1 = codecsUp.Contains("AV1"), hasHevc = codecsUp.Contains("HEVC") || codecsUp.Contains("H.265") || codecsUp.Contains("H265");
                // The engine name becomes a lead-in only when it is known. The codec sentence is
                // always appended after it.
                string videoOut = engine.Length > 0 ? L("Bộ tăng tốc: " + engine + ". ", "Booster: " + engine + ". ") : string.Empty;
                // Either AV1 or HEVC is enough for the positive sentence. When only the engine
                // name is known and the codec list is empty, the CPU-fallback sentence is used.
                if (hasAv1 || hasHevc)
                    videoOut += L("Giúp xem YouTube 4K/8K và dựng video mượt mà, máy chạy êm và quạt không kêu to.",
                        "Helps you watch 4K/8K YouTube and edit video smoothly, with the PC running quietly and the fan staying calm.");
                else
                    videoOut += L("Các định dạng video không nằm trong danh sách hỗ trợ sẽ do CPU xử lý, khiến máy nóng và tốn pin hơn.",
                        "Video formats that are not on the supported list are handled by the CPU, making the PC hotter and draining the battery faster.");
                return videoOut;
            case "raytracing":
                // A null count means unknown and gives no text. This is different from zero, which
                // gets the explicit no-cores advice below.
                if (gpu.RayTracingCoresCount == null) return string.Empty;
                int rt = gpu.RayTracingCoresCount.Value;
                if (rt <= 0)
                    return L("Card không có nhân Ray Tracing riêng: bật Ray Tracing trong game sẽ rất giật. Cứ tắt tùy chọn này, game vẫn đẹp.",
                        "This card has no dedicated Ray Tracing cores: switching Ray Tracing on in games will be very choppy. Leave it off - games still look good.");
                return L("Có " + N0(rt) + " nhân Ray Tracing: có thể bật hiệu ứng ánh sáng - phản chiếu thực tế trong game hỗ trợ; kết hợp DLSS / FSR để giữ khung hình cao.",
                    "It has " + N0(rt) + " Ray Tracing cores: realistic lighting and reflections can be switched on in supported games; combine with DLSS / FSR to keep frame rates high.");
            case "aifw":
                string fw = gpu.AiFrameworks ?? string.Empty;
                // The CUDA check is case-sensitive and wins over the DirectML checks. This case
                // never returns an empty string.
                if (fw.IndexOf("CUDA", StringComparison.Ordinal) >= 0)
                    return L("Card NVIDIA hỗ trợ CUDA / TensorRT - hệ sinh thái AI rộng nhất: Stable Diffusion, Ollama, PyTorch, DaVinci Resolve... đều chạy thẳng.",
                        "NVIDIA card with CUDA / TensorRT - the widest AI ecosystem: Stable Diffusion, Ollama, PyTorch, DaVinci Resolve... all run directly.");
                if (!gpu.DirectMlAvailable)
                    return L("DirectML chưa khả dụng trên driver hiện tại.", "DirectML is not available on the current driver.");
                return L("Máy chạy được AI qua DirectML / ONNX Runtime (Windows Copilot, Topaz, Adobe...). Một số công cụ chỉ hỗ trợ CUDA sẽ không dùng được card này.",
                    "This PC runs AI via DirectML / ONNX Runtime (Windows Copilot, Topaz, Adobe...). Some CUDA-only tools cannot use this card.");
            case "isv":
            case "isvbadge":
                // The isv and isvbadge keys share the same text, which depends only on
                // IsWorkstationGpu.
                if (!gpu.IsWorkstationGpu)
                    return L("Card phổ thông (game / văn phòng): phần mềm kỹ thuật vẫn chạy được nhưng không có cam kết kiểm định ISV.",
                        "Consumer card (gaming / office): engineering software still runs but without ISV validation guarantees.");
                return L("Card Workstation: các phần mềm AutoCAD, SolidWorks, Revit, Maya, Blender, Premiere được hãng kiểm định chạy ổn định; hãng có bản driver NVIDIA RTX Enterprise / Studio riêng cho nhóm phần mềm này.",
                    "Workstation card: AutoCAD, SolidWorks, Revit, Maya, Blender and Premiere are vendor-validated to run stably; the vendor offers dedicated NVIDIA RTX Enterprise / Studio drivers for them.");
            case "driver":
                // Without a driver version there is no text, even when a driver date exists.
                if (string.IsNullOrEmpty(gpu.DriverVersion)) return string.Empty;
                string dvOut = L("Phiên bản " + gpu.DriverVersion + ". ", "Version " + gpu.DriverVersion + ". ");
                // The age sentence is added only when a driver date is present. Otherwise just the
                // version sentence is returned.
                if (gpu.DriverDate is { } drvDate)
                {
                    // Months are approximated as days divided by 30.4. For example, a driver 365
                    // days old gives 12.0 months and lands in the middle band.
                    double driverAgeMonths = (DateTime.Now - drvDate).TotalDays / 30.4;
                    // A date later than the current clock would give a negative age, so it is
                    // clamped to 0 and treated as recent.
                    if (driverAgeMonths < 0) driverAgeMonths = 0;
                    // Age bands are 6 months or less, up to 18, and older. The bands test the
                    // unrounded value while N0 rounds the displayed number, so 6.4 months shows as
                    // "6" and 18.3 shows as "18".
                    if (driverAgeMonths <= 6) dvOut += L("Driver còn mới (khoảng " + N0(driverAgeMonths) + " tháng tuổi): đang ở trạng thái tốt.", "The driver is recent (about " + N0(driverAgeMonths) + " months old): in good shape.");
                    else if (driverAgeMonths <= 18) dvOut += L("Driver khoảng " + N0(driverAgeMonths) + " tháng tuổi: vẫn ổn, nhưng có thể có bản mới tối ưu hơn cho game mới.", "The driver is about " + N0(driverAgeMonths) + " months old: still fine, but a newer one may be better optimized for new games.");
                    else dvOut += L("Driver đã " + N0(driverAgeMonths) + " tháng tuổi: nên cập nhật bản mới từ trang NVIDIA / AMD / Intel hoặc trang của hãng máy để có bản sửa lỗi và vá bảo mật.",
                        "The driver is " + N0(driverAgeMonths) + " months old: consider updating from the NVIDIA / AMD / Intel or PC maker's site for bug fixes and security patches.");
                }
                return dvOut;
            case "drvmissing":
                // This text uses no GPU fields, yet it is still reached only after the earlier
                // view model and Gpu checks have passed.
                return L("Hãy tải driver từ trang của hãng (nvidia.com / amd.com / intel.com) hoặc của nhà sản xuất laptop, rồi khởi động lại máy.",
                    "Download the driver from the vendor (nvidia.com / amd.com / intel.com) or the laptop maker's site, then restart.");
            case "tier":
                // Tier 1 means a chip-ID match and tier 2 means a name match. Any other value goes
                // to the default sentence about the database.
                switch (gpu.SpecMatchTier)
                {
                    case 1:
                        return L("Nhận diện chính xác theo mã chip - thông số tham chiếu đúng với card của bạn.",
                            "Identified exactly by chip ID - the reference specs match your card.");
                    case 2:
                        return L("Nhận diện theo tên card - thông số khớp dòng sản phẩm; một số mục (TGP, xung) có thể khác nhẹ theo máy.",
                            "Identified by card name - specs match the product line; some items (TGP, clocks) may differ slightly per PC.");
                    default:
                        return L("Card chưa có trong cơ sở dữ liệu - đang hiển thị thông số danh định theo đời kiến trúc. Bấm 🔍 Google để đối chiếu số chính xác.",
                            "Card not in the database yet - showing nominal specs for its architecture generation. Use 🔍 Google to verify exact numbers.");
                }
            case "type":
                // The two fixed sentences depend only on whether the card is dedicated.
                return dedicated
                    ? L("Máy bạn có card RỜI: dùng cho game, render, đồ họa nặng. Khi làm việc nhẹ, Windows có thể chuyển sang card tích hợp để tiết kiệm pin.",
                        "Your PC has a DISCRETE card for gaming, rendering and heavy graphics. For light work Windows may switch to the integrated GPU to save battery.")
                    : L("Máy bạn dùng card TÍCH HỢP: hợp văn phòng, xem phim 4K, học online, game nhẹ.",
                        "Your PC uses INTEGRATED graphics: fine for office work, 4K movies, online classes and light games.");
            case "tensor":
                // A null count becomes -1 so that "unknown" (-1) stays distinct from "none" (0) in
                // the checks below.
                int tensorCount = gpu.TensorCoresCount ?? -1;
                // A count of zero, or an unknown count without DirectML, gets the no-AI-cores
                // sentence.
                if (tensorCount == 0 || (tensorCount < 0 && !gpu.DirectMlAvailable))
                    return L("Card không có nhân AI riêng: các tính năng AI (làm nét ảnh, lọc ồn, xóa phông) sẽ chạy bằng nhân thường hoặc NPU của CPU, chậm hơn và tốn điện hơn.",
                        "No dedicated AI cores: AI features (upscaling, noise removal, background blur) run on regular cores or the CPU's NPU, slower and more power-hungry.");
                // An unknown count with DirectML available gets the "not published" sentence
                // instead.
                if (tensorCount < 0)
                    return L("Hãng chưa công bố số nhân AI cho dòng này; AI vẫn chạy qua DirectML trên nhân đồ họa thường.",
                        "The maker has not published AI core counts for this model; AI still runs via DirectML on regular graphics cores.");
                // The generation is shown only when it is positive, and it is formatted with the
                // invariant culture.
                string gen = gpu.TensorCoreGen is > 0 ? " (Gen " + gpu.TensorCoreGen.Value.ToString(CultureInfo.InvariantCulture) + ")" : string.Empty;
                // A generation of 4 or more wins over the core count. Otherwise 100 or more cores
                // selects the stronger sentence. For example, 80 cores at gen 3 gives the last
                // text, and 80 cores at gen 4 gives the first.
                string useful = gpu.TensorCoreGen is >= 4
                    ? L("hỗ trợ DLSS 3 Frame Generation / FP8 - chạy AI tạo ảnh và mô hình ngôn ngữ nhỏ rất tốt.", "supports DLSS 3 Frame Generation / FP8 - great for image-generating AI and small language models.")
                    : tensorCount >= 100
                        ? L("đủ mạnh cho DLSS / XeSS, AI tạo ảnh (Stable Diffusion) và dựng video có AI.", "strong enough for DLSS / XeSS, image-generating AI (Stable Diffusion) and AI-assisted video editing.")
                        : L("đủ cho DLSS / XeSS, lọc ồn micro, xóa phông camera; AI tạo ảnh chạy được nhưng chậm.", "enough for DLSS / XeSS, mic noise removal and background blur; image-generating AI works but slowly.");
                // The count and the optional generation form the prefix, and the chosen use
                // sentence follows it.
                return L(N0(tensorCount) + " nhân AI" + gen + ": ", N0(tensorCount) + " AI cores" + gen + ": ") + useful;
            case "clocks":
                // A null clock counts as 0 and is treated as unknown.
                double baseClock = gpu.BaseClockMhz ?? 0, boostClock = gpu.BoostClockMhz ?? 0;
                if (baseClock <= 0 && boostClock <= 0) return string.Empty;
                // The idle-versus-boost explanation needs a known base clock and a boost clock
                // strictly above it. For example, base 1200 and boost 1800 MHz qualify.
                if (baseClock > 0 && boostClock > baseClock)
                    return L("Khi đọc báo, máy chạy chậm (" + N0(baseClock) + " MHz) để tiết kiệm pin; khi chạy tác vụ nặng máy tự động tăng tốc lên " + N0(boostClock) + " MHz để xử lý nhanh nhất. Nếu máy quá nóng hoặc thiếu điện, tốc độ sẽ thấp hơn mức này.",
                        "When you read the news, the PC runs slowly (" + N0(baseClock) + " MHz) to save battery; under heavy work it speeds up by itself to " + N0(boostClock) + " MHz for the fastest processing. If the PC is too hot or short of power, the speed stays lower.");
                // Otherwise a single reference speed is shown, with boost preferred. For example,
                // when only base is 1500, it shows 1500 MHz.
                return L("Tốc độ tham chiếu khoảng " + N0(boostClock > 0 ? boostClock : baseClock) + " MHz. Card tự tăng giảm liên tục theo mức việc, độ nóng và nguồn điện.",
                    "Reference speed is about " + N0(boostClock > 0 ? boostClock : baseClock) + " MHz. The card keeps raising and lowering it according to workload, heat and power.");
            case "shaders":
                int shaders = gpu.ShadersCount ?? 0;
                // When the shader count is missing or zero, the CUDA core count is used in its
                // place.
                if (shaders <= 0) shaders = gpu.CudaCoresCount ?? 0;
                // With neither count known, the fallback sentence depends on whether the card is
                // dedicated.
                if (shaders <= 0)
                    return dedicated
                        ? L("Hãng chưa công bố số nhân của dòng này, nhưng là card rời nên thường mạnh hơn card tích hợp cùng đời.", "The maker has not published the core count for this model, but as a separate card it is usually stronger than integrated graphics of the same era.")
                        : L("Card tích hợp có số nhân vừa đủ cho nhu cầu hằng ngày: văn phòng, xem phim, học online.", "Integrated graphics have just enough cores for everyday needs: office work, movies and online classes.");
                string coreGrade;
                // Core bands are 384 or less, up to 1024, up to 2560, up to 5120, and above. For
                // example, 3072 cores read as the fourth band.
                if (shaders <= 384) coreGrade = L("đủ sức chạy mượt các tác vụ học tập, văn phòng, xem phim 4K và chơi game nhẹ (Liên Minh, Dota 2).", "handles study, office work and 4K movies smoothly, plus light games (League of Legends, Dota 2).");
                else if (shaders <= 1024) coreGrade = L("chơi tốt game Full HD mức thấp - trung bình, xem phim 4K mượt; dựng video và render còn chậm.", "plays Full HD games at low - medium settings and 4K movies smoothly; video editing and rendering are still slow.");
                else if (shaders <= 2560) coreGrade = L("chơi tốt game Full HD mức trung bình - cao; dựng video và làm đồ họa dự án nhỏ vẫn ổn.", "plays Full HD games at medium - high settings well; video editing and small graphics projects are fine.");
                else if (shaders <= 5120) coreGrade = L("chơi game Full HD tối đa, nhiều game 2K; dựng video và render nhanh.", "plays Full HD games maxed out and many 2K games; video editing and rendering are fast.");
                else coreGrade = L("chơi game 2K tối đa, nhiều game 4K; render và AI rất nhanh.", "plays 2K games maxed out and many 4K games; rendering and AI are very fast.");
                return L("Với " + N0(shaders) + " nhân, card ", "With " + N0(shaders) + " cores, the card ") + coreGrade;
            case "tmurop":
                int tmus = gpu.TmusCount ?? 0, rops = gpu.RopsCount ?? 0;
                // Only when both counts are unknown does the result say the resolution cannot be
                // judged.
                if (tmus <= 0 && rops <= 0)
                    return L("Hãng không công bố TMU / ROP cho dòng này, nên chưa đánh giá được máy hợp với độ phân giải nào.", "The maker does not publish TMU / ROP for this model, so the best screen resolution cannot be judged from them.");
                string grade;
                // The grade depends on the ROP count alone. With ROPs unknown but TMUs known, a
                // neutral sentence is used instead of a resolution band.
                if (rops <= 0) grade = L("quyết định tốc độ \"phủ màu\" 3D của card.", "sets how fast the card can \"paint\" 3D surfaces.");
                else if (rops <= 8) grade = L("vừa đủ để bạn làm việc và xem phim Full HD mượt; nếu chơi game nặng trên màn hình 2K/4K sẽ bị đuối hình.", "is just enough for smooth work and Full HD movies; heavy games on a 2K/4K screen will struggle.");
                else if (rops <= 16) grade = L("tốt cho màn hình Full HD; lên 2K bắt đầu hụt hơi, 4K sẽ giật.", "is good for a Full HD screen; 2K starts to strain it and 4K will stutter.");
                else if (rops <= 32) grade = L("thoải mái ở Full HD và chơi tốt ở 2K; 4K cần giảm chất lượng hình.", "is comfortable at Full HD and good at 2K; 4K needs lower picture quality.");
                else if (rops <= 64) grade = L("đáp ứng tốt 2K và chơi được 4K ở mức trung bình - cao.", "handles 2K well and 4K at medium - high settings.");
                else grade = L("dư sức cho màn hình 4K.", "is more than enough for a 4K screen.");
                // The prefix names both counts, only TMUs, or only ROPs, depending on which are
                // positive. For example, 128 TMUs and 64 ROPs give "A level of 128 TMUs / 64 ROPs
                // " followed by the 2K/4K grade.
                return (tmus > 0 && rops > 0 ? L("Mức " + N0(tmus) + " TMU / " + N0(rops) + " ROP ", "A level of " + N0(tmus) + " TMUs / " + N0(rops) + " ROPs ") : tmus > 0 ? L("Mức " + N0(tmus) + " TMU ", "A level of " + N0(tmus) + " TMUs ") : L("Mức " + N0(rops) + " ROP ", "A level of " + N0(rops) + " ROPs ")) + grade;
            case "fp32":
                double tf = gpu.Fp32Tflops ?? 0;
                // A missing or non-positive TFLOPS value gets an explanatory sentence rather than
                // an empty result.
                if (tf <= 0) return L("Hãng chưa công bố sức mạnh tính toán của dòng này nên chưa quy ra mức chơi game / làm đồ họa.", "The maker has not published the computing power of this model, so it cannot be translated into gaming / graphics level.");
                // Up to two decimals are kept here, unlike N1. For example, 13.45 stays "13.45".
                string tfStr = tf.ToString("0.##", Ci);
                string meaning;
                // The bands use strict less-than at 2, 6, 13 and 25 TFLOPS. So exactly 13 reads as
                // the 2K-high band.
                if (tf < 2) meaning = L("là sức mạnh tiêu chuẩn của dòng laptop mỏng nhẹ, tối ưu để máy mát và tiết kiệm pin.", "is the standard power of thin-and-light laptops, tuned to keep the PC cool and save battery.");
                else if (tf < 6) meaning = L("đủ chơi tốt game nhẹ ở Full HD và xem phim 4K rất mượt; làm đồ họa nặng sẽ chậm.", "is enough for light games at Full HD and very smooth 4K movies; heavy graphics work will be slow.");
                else if (tf < 13) meaning = L("chơi được game Full HD mức cao; dựng video và làm đồ họa vừa phải vẫn ổn.", "plays Full HD games at high settings; moderate video editing and graphics work are fine.");
                else if (tf < 25) meaning = L("chơi game 2K mức cao, dựng và xuất video nhanh, làm 3D thoải mái.", "plays 2K games at high settings, edits and exports video fast and handles 3D work comfortably.");
                else meaning = L("thuộc hạng cao: chơi game 4K, làm đồ họa nặng và chạy AI rất nhanh.", "is high-end: 4K gaming, heavy graphics work and very fast AI.");
                return L("Mức " + tfStr + " TFLOPS ", "A level of " + tfStr + " TFLOPS ") + meaning;
            // Unrecognised keys give no text.
            default:
                return string.Empty;
        }
    }
}
