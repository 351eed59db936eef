/*
 * Builds the GPU-side text catalog: every help tooltip, section heading, row label, badge, format
 * string and fallback message for the graphics card view, each in Vietnamese and English. A single
 * private static method fills one local list through a small helper lambda and returns it, so
 * nothing is kept in static state and each call produces a fresh list. Each entry pairs a dotted
 * key with a two-element array whose slot 0 holds the Vietnamese text and slot 1 the English text.
 * Help items share a key prefix and spread across the suffixes title, abbr, explain and tech,
 * while UI chrome uses prefixes such as lbl, hud, fmt and fb.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services
{
    public static partial class HelpCatalog
    {
        /// <summary>
        /// Returns the list in the order the add calls run. Entries are appended one by one and
        /// never sorted, so the sequence below is exactly the sequence the caller receives. Each
        /// call allocates a new list and new two-element arrays, so a caller that edits the result
        /// does not affect the next call.
        /// </summary>
        private static List<KeyValuePair<string, string[]>> BuildGpuTextList()
        {
            // The one accumulator every add call writes to. A List rather than a dictionary is
            // used here, so a repeated key is accepted without an exception and both entries stay
            // in the list. Which one wins is left to whatever reads the result, so a new key
            // should be checked against the existing ones by hand.
            var d = new List<KeyValuePair<string, string[]>>();
            // Maps its three arguments by position: the key first, then the Vietnamese text into
            // array slot 0, then the English text into slot 1. Because both texts are plain
            // strings, swapping them at a call site still compiles and silently swaps the
            // languages. Every add below relies on this argument order.
            Action<string, string, string> add = (k, vi, en) =>
                d.Add(new KeyValuePair<string, string[]>(k, new[] { vi, en }));

            // ---- common: section headers ----
            add("sec.explain", "DỄ HIỂU LÀ GÌ?", "IN PLAIN WORDS");
            // Section headings are all written in capitals in both languages. Changing the case of
            // one heading therefore makes it look different from its neighbours.
            add("sec.meaning", "Ý NGHĨA VỚI MÁY BẠN", "WHAT IT MEANS FOR YOUR PC");
            // Unlike the other headings, this one ends with a colon and is not in capitals. It
            // reads as a lead-in that a value is placed after, for example "On your PC:" followed
            // by a reading.
            add("sec.value", "Con số trên máy:", "On your PC:");
            // The wording of this heading matches the .tech texts of the items below (technical
            // role). The next heading's wording matches the .explain texts (everyday analogy).
            // Together they give a two-level explanation for each item.
            add("sec.tier1", "Ý NGHĨA KỸ THUẬT & TÁC DỤNG THỰC TẾ", "TECHNICAL MEANING & REAL-WORLD ROLE");
            add("sec.tier2", "GIẢI THÍCH DỄ HIỂU (VÍ VON ĐỜI THƯỜNG)", "PLAIN-LANGUAGE EXPLANATION (EVERYDAY ANALOGY)");
            // Heads the provenance footnotes. The srctext.* entries that follow are full sentences
            // that fit under it, one per kind of data origin.
            add("sec.source", "MINH BẠCH NGUỒN GỐC", "DATA PROVENANCE");

            // ---- common: footnote lines (GPU side) ----
            add("srctext.live", "Đọc trực tiếp từ driver và hệ thống theo thời gian thực.", "Read directly from the driver and the system in real time.");
            // The srctext.* family holds long footnote sentences, one per origin: live reading,
            // OS/driver, shared SoC sensor, spec lookup, formula, inferred type and package power.
            // They carry no bracket tags, unlike the shorter src.* badges further down.
            add("srctext.os", "Thông tin do Windows API và Driver chính thức của máy cung cấp.", "Information provided by the Windows API and the PC's official driver.");
            // Covers the integrated-GPU temperature case, where the number comes from the shared
            // chip package sensor. It matches the [DERIVED · SoC] level described in
            // source.explain and the temp.soc items.
            add("srctext.soc", "Đọc gián tiếp từ cảm biến nhiệt SoC (Package của CPU), không phải cảm biến GPU độc lập.", "Read indirectly from the SoC thermal sensor (CPU Package), not from an independent GPU sensor.");
            // Matches the [REF] level: values found by chip identifier in the maker's documents
            // rather than read from hardware. The same idea is repeated in src.ref, source.tech
            // and tier.tech, so a change in wording should be carried to those texts too.
            add("srctext.ref", "Tra cứu theo tài liệu kỹ thuật của hãng dựa trên mã chip (PCI Device ID). Driver Windows không hỗ trợ đọc trực tiếp thông số vật lý này từ phần cứng.", "Looked up in the maker's technical documents by chip ID (PCI Device ID). The Windows driver cannot read this physical specification directly from the hardware.");
            // States the theoretical formula cores × Boost clock × 2 that is also quoted in
            // fp32.tech. Worked example: 2,560 cores at a 1,500 MHz Boost give 2,560 × 1.5 × 10^9
            // × 2 = 7.68 × 10^12 operations per second, shown as 7.68 TFLOPS. The capitalised
            // sentence is part of the text itself.
            add("srctext.calc", "Giá trị tính theo công thức lý thuyết (số nhân × xung Boost × 2). ĐÂY LÀ THÔNG LƯỢNG LÝ THUYẾT TỐI ĐA, KHÔNG PHẢI ĐIỂM SỐ BENCHMARK ĐO ĐẠC THỰC TẾ.", "A value from the theoretical formula (cores × Boost clock × 2). THIS IS THE MAXIMUM THEORETICAL THROUGHPUT, NOT A MEASURED BENCHMARK SCORE.");
            // Says the discrete or integrated label is inferred from the dedicated and shared
            // memory figures Windows reports. It is the footnote for the type.* item and the
            // type.igpu / type.dgpu chips.
            add("srctext.type", "Phân loại card rời / tích hợp do ứng dụng suy ra từ thông tin bộ nhớ riêng / dùng chung mà Windows báo.", "The discrete / integrated classification is inferred by the app from the dedicated / shared memory information that Windows reports.");
            // Applies only to the power half of the clock and power readout. For an integrated
            // GPU, the watt figure shown is the whole package's draw, not the GPU's alone.
            add("srctext.clockpkg", "Riêng công suất: iGPU hiển thị công suất của cả gói SoC (Package), đọc gián tiếp - không phải công suất riêng của GPU.", "Power only: an iGPU shows the power of the whole SoC package, read indirectly - not the GPU's own power.");

            // ---- common: source-level footnote badges (chú giải "Nguồn dữ liệu") ----
            add("src.hw", "Đọc trực tiếp từ phần cứng máy bạn [HW]", "Read directly from your PC hardware [HW]");
            // The short badges end in bracket tags [HW], [DRV] and [REF]. This set of tags differs
            // from the five labels listed in source.explain and source.tech, so editing one set
            // does not update the other.
            add("src.drv", "Do driver hoặc Windows báo cáo [DRV]", "Reported by the driver or Windows [DRV]");
            add("src.ref", "Tra từ bảng thông số của hãng theo mã card - không đo trực tiếp [REF]", "Looked up from the maker's spec table by card ID - not measured directly [REF]");
            // The only badge with no bracket tag. It covers rows where the vendor published
            // nothing or the item does not apply to this card.
            add("src.none", "Card không công bố hoặc không áp dụng mục này", "Not published by the vendor or not applicable to this card");

            // ---- per-item: Số nhân xử lý ----
            add("shaders.title", "Số nhân xử lý", "Processing cores");
            // Abbr lines list alternate names or units. Most are identical in both languages,
            // because they are technical terms that are not translated.
            add("shaders.abbr", "Shading Units · CUDA · Stream Processors", "Shading Units · CUDA · Stream Processors");
            // Quotation marks inside these texts are escaped as \" so the C# literal does not end
            // early. When editing, keep them escaped in both language slots.
            add("shaders.explain", "Giống như số lượng \"công nhân\" cùng vẽ tranh trong một xưởng. Càng nhiều công nhân thì thời gian hoàn thành bức tranh càng nhanh. (Số nhân của các hãng hoặc các đời máy khác nhau không so sánh trực tiếp được.)", "Like the number of \"workers\" painting together in one workshop. The more workers, the sooner the picture is finished. (Core counts of different brands or generations cannot be compared directly.)");
            // The tech text names FPS as an outcome, while fp32.tech stresses that its figure is
            // not FPS. These two items describe different things: core count here and theoretical
            // throughput there.
            add("shaders.tech", "Các đơn vị số học dấu phẩy động (ALU) tính toán song song khối lượng lớn. Quyết định trực tiếp tốc độ đổ bóng, tính toán hình học 3D và thông lượng khung hình (FPS).", "Floating-point arithmetic units (ALUs) that run huge amounts of computation in parallel. They directly decide shading speed, 3D geometry processing and frame throughput (FPS).");

            // ---- per-item: TMU | ROP ----
            add("tmurop.title", "Đơn vị TMU | ROP", "TMU | ROP units");
            add("tmurop.abbr", "TMU · ROP", "TMU · ROP");
            // The explain text mentions 2K/4K resolution. The matching tech text on the next line
            // links ROP count to the resolution the GPU can sustain.
            add("tmurop.explain", "Khung cảnh 3D sau khi dựng khung dây sẽ cần \"thợ TMU\" dán màu da, cỏ cây, hoa văn lên; sau đó \"thợ ROP\" sẽ chấm từng hạt pixel mịn màng lên màn hình. Ít ROP thì chơi game ở độ phân giải 2K/4K sẽ bị tụt khung hình.", "After the 3D scene is built as a wireframe, \"TMU workers\" paste skin, grass and patterns onto it; then \"ROP workers\" dot every pixel smoothly onto the screen. With few ROPs, gaming at 2K/4K resolution will drop frames.");
            // This text contains a literal \n, so the TMU paragraph and the ROP paragraph arrive
            // as two lines within one string. The control that shows it must honour embedded line
            // breaks for the split to appear. The English slot keeps the same break.
            add("tmurop.tech", "TMU (Texture Mapping Unit): khối phần cứng lấy mẫu và phủ vân bề mặt (texture) lên khung lưới 3D, lọc khử mờ (Anisotropic Filtering).\nROP (Render Output Unit): khối xử lý điểm ảnh cuối cùng (khử răng cưa, trộn màu, kiểm tra độ sâu Z-buffer) và ghi trực tiếp vào bộ đệm khung hình (Frame Buffer). Quyết định giới hạn độ phân giải màn hình mà GPU chịu tải được.", "TMU (Texture Mapping Unit): hardware that samples textures and wraps them onto the 3D mesh, with de-blurring filters (Anisotropic Filtering).\nROP (Render Output Unit): the final pixel stage (anti-aliasing, color blending, Z-buffer depth test) that writes straight into the Frame Buffer. It sets the screen resolution the GPU can sustain.");

            // ---- per-item: Hiệu suất FP32 ----
            add("fp32.title", "Hiệu suất FP32 (TFLOPS lý thuyết)", "FP32 performance (theoretical TFLOPS)");
            add("fp32.abbr", "FP32 · TFLOPS", "FP32 · TFLOPS");
            add("fp32.explain", "Tương tự như \"dung tích xi-lanh / mã lực\" của động cơ xe. Con số càng lớn thì xe chạy càng bốc, xử lý tác vụ nặng càng khỏe.", "Like the \"engine size / horsepower\" of a car. The bigger the number, the more powerful the car feels and the better it handles heavy jobs.");
            // Repeats the cores × clock × 2 formula from srctext.calc. If the formula wording
            // changes, srctext.calc, this text and the [DERIVED] part of source.tech should change
            // together.
            add("fp32.tech", "Thước đo thông lượng tính toán số học dấu phẩy động 32-bit tối đa trong 1 giây (Peak Theoretical Compute Throughput). Dùng để đánh giá sức mạnh tính toán thô của kiến trúc chip. Đây là con số lý thuyết (số nhân × xung nhịp × 2), không phải FPS thực tế.", "The maximum 32-bit floating-point throughput per second (Peak Theoretical Compute Throughput). Used to judge the raw compute power of the chip architecture. It is a theoretical figure (cores × clock × 2), not real-world FPS.");

            // ---- per-item: Kiến trúc & Tiến trình ----
            add("arch.title", "Thế hệ chip & Độ nhỏ chip (nm)", "Chip generation & chip size (nm)");
            add("arch.abbr", "Arch · nm", "Arch · nm");
            // The title says "chip size (nm)" while the tech text explains nm as the process node.
            // The lbl.arch row label uses "Architecture & Process" for the same item.
            add("arch.explain", "Thế hệ chip là \"bản thiết kế\": đời càng mới thường càng nhanh. Số nm càng nhỏ thì chip càng mát và càng tiết kiệm điện.", "The chip generation is its \"blueprint\": a newer one is usually faster. The smaller the nm number, the cooler and more power-saving the chip.");
            add("arch.tech", "Kiến trúc (microarchitecture) là bản thiết kế khối nhân GPU: cách tổ chức đơn vị đổ bóng, bộ nhớ đệm và bộ lập lịch; quyết định hiệu năng trên mỗi xung nhịp và các tính năng hỗ trợ (Ray Tracing, AI...). Tiến trình (nm) là công nghệ khắc silicon của nhà máy, ảnh hưởng mật độ bóng bán dẫn, điện năng tiêu thụ và xung nhịp tối đa.", "The architecture (microarchitecture) is the blueprint of the GPU core: how shader units, caches and schedulers are organized; it sets performance per clock and supported features (Ray Tracing, AI...). The process node (nm) is the foundry's silicon technology, which affects transistor density, power draw and peak clock.");

            // ---- per-item: Xung nhịp Base | Boost ----
            add("clocks.title", "Xung nhịp Base ~ Boost", "Clock speed Base ~ Boost");
            add("clocks.abbr", "MHz", "MHz");
            // The example clock is written with each language's thousands separator: "1.500 MHz"
            // in Vietnamese and "1,500 MHz" in English. A translation must keep its own convention
            // rather than copy the digits verbatim.
            add("clocks.explain", "Nhịp tim của card đồ họa. Khi lướt web đọc báo thì tim đập chậm (ví dụ 300 MHz) để tiết kiệm pin; khi làm đồ họa nặng tim đập tối đa (ví dụ 1.500 MHz) để xử lý nhanh nhất.", "The heartbeat of the graphics card. While browsing the news the heart beats slowly (for example 300 MHz) to save battery; under heavy graphics work it beats at its maximum (for example 1,500 MHz) to work as fast as possible.");
            // Describes Base as a floor and Boost as a ceiling. This is the spec-sheet pair shown
            // in the lbl.clocks row, not the live clock, which has its own clock.* item further
            // down.
            add("clocks.tech", "Tần số dao động xung nhịp của khối nhân đồ họa. Xung Base là mức sàn đảm bảo ổn định dưới giới hạn TDP cơ sở; xung Boost là mức trần đẩy hiệu năng tức thời, phụ thuộc vào mức điện áp và ngưỡng nhiệt độ tản nhiệt.", "The oscillation frequency of the graphics core. Base clock is the guaranteed floor that stays stable under the base TDP limit; Boost clock is the instantaneous performance ceiling, which depends on voltage and the thermal headroom of the cooler.");

            // ---- per-item: Giao tiếp bus kết nối ----
            add("bus.title", "Đường truyền dữ liệu", "Data connection");
            add("bus.abbr", "PCIe", "PCIe");
            // Notes that integrated graphics use no slot. A bus row for an iGPU would have no PCIe
            // lane count to explain, which the tech text repeats.
            add("bus.explain", "Con đường truyền dữ liệu giữa card đồ họa và phần còn lại của máy. Card tích hợp nằm ngay trong chip chính nên không cần khe cắm; card rời cắm qua khe PCIe, số x càng lớn đường càng rộng.", "The road that carries data between the graphics card and the rest of the PC. Integrated graphics sit inside the main chip and need no slot; a separate card plugs into a PCIe slot, and the bigger the x number, the wider the road.");
            // The closing clause warns that the link can drop speed at idle. A low generation or
            // lane reading taken while idle is therefore explained by the text itself.
            add("bus.tech", "Liên kết PCI Express giữa GPU và CPU / chipset (thế hệ Gen3 / 4 / 5 × số làn x4 / x8 / x16). Băng thông bus quyết định tốc độ nạp dữ liệu từ RAM hệ thống vào VRAM. Card tích hợp nằm trong cùng SoC nên không đi qua khe PCIe; liên kết có thể tự hạ tốc độ khi nhàn rỗi để tiết kiệm điện.", "The PCI Express link between GPU and CPU / chipset (Gen3 / 4 / 5 × x4 / x8 / x16 lanes). Bus bandwidth sets how fast data moves from system RAM into VRAM. Integrated graphics sit in the same SoC and use no PCIe slot; the link may drop its speed when idle to save power.");

            // ---- per-item: Mức điện thiết kế (TDP) ----
            add("tdp.title", "Mức điện thiết kế (TDP)", "Designed power (TDP)");
            add("tdp.abbr", "TDP · Watt", "TDP · Watt");
            add("tdp.explain", "Mức điện (Watt) hãng thiết kế cho card khi chạy nặng, cũng gần bằng lượng nhiệt cần tản. Số càng cao card càng mạnh nhưng càng nóng và tốn pin.", "The electrical power (Watts) the maker designed the card for under heavy work, which is also roughly the heat to be cooled. A higher number means a stronger card, but also more heat and faster battery drain.");
            // Ties TDP to the laptop maker's power limit. The later tgp.* item covers the related
            // total graphics power range and the live limit.
            add("tdp.tech", "Thermal Design Power: công suất nhiệt tối đa (Watt) mà hệ thống tản nhiệt phải giải phóng khi GPU chạy ở tải thiết kế. Là mốc để hãng laptop đặt giới hạn công suất (power limit): cùng tên card nhưng TDP khác nhau cho hiệu năng khác nhau.", "Thermal Design Power: the maximum heat (in Watts) the cooling system must dissipate when the GPU runs at its design load. It is the anchor laptop makers use for the power limit: the same card name with a different TDP delivers different performance.");

            // ---- per-item: Số bóng bán dẫn ----
            add("transistors.title", "Số bóng bán dẫn", "Transistor count");
            add("transistors.abbr", "Transistors", "Transistors");
            add("transistors.explain", "Bóng bán dẫn là những công tắc cực nhỏ tạo nên con chip. Càng nhiều công tắc thì chip càng chứa được nhiều tính năng và càng mạnh.", "Transistors are tiny switches that make up the chip. The more switches, the more features the chip can hold and the stronger it is.");
            // Says transistor count does not give performance by itself. This keeps the row from
            // being read as a score, in the same way fp32 is qualified.
            add("transistors.tech", "Số lượng công tắc bán dẫn (tính bằng triệu / tỷ) trên die GPU. Phản ánh độ phức tạp và quy mô chip (số nhân, bộ nhớ đệm, khối chuyên dụng) nhưng không tự suy ra hiệu năng, vì còn phụ thuộc kiến trúc và xung nhịp.", "The number of semiconductor switches (millions / billions) on the GPU die. It reflects the complexity and scale of the chip (cores, caches, dedicated blocks) but does not by itself give performance, which also depends on architecture and clock.");

            // ---- per-item: Loại bộ nhớ & Tốc độ truyền ----
            add("memtype.title", "Loại bộ nhớ & Tốc độ truyền", "Memory type & transfer speed");
            add("memtype.abbr", "Shared RAM · GDDR", "Shared RAM · GDDR");
            // Both memtype.* and vramcap.* explain shared versus dedicated memory. memtype covers
            // type and speed, vramcap covers capacity; their row labels are lbl.memtype and
            // lbl.vramcap.
            add("memtype.explain", "Card tích hợp không có bộ nhớ riêng nên sẽ \"mượn tạm\" RAM của máy tính khi cần. Card rời có bộ nhớ riêng, nhanh hơn. Tốc độ truyền (GB/s) là độ rộng đường chuyển dữ liệu của bộ nhớ.", "Integrated graphics have no memory of their own, so they \"borrow\" the PC's RAM when needed. A separate card has its own, faster memory. Transfer speed (GB/s) is how wide the memory's data road is.");
            // Names bus width and transfer rate as the inputs to bandwidth. The exact formula is
            // spelled out in membw.tech further down.
            add("memtype.tech", "Loại bộ nhớ (GDDR6 / GDDR6X / LPDDR5 / DDR5 dùng chung), độ rộng bus nhớ (bit) và tốc độ truyền quyết định băng thông (GB/s): thông lượng đưa texture và frame buffer tới nhân GPU. Băng thông thấp là nút thắt cổ chai khi chơi ở độ phân giải cao.", "The memory type (GDDR6 / GDDR6X / LPDDR5 / shared DDR5), the memory bus width (bits) and the transfer rate set the bandwidth (GB/s): the throughput that feeds textures and the frame buffer to the GPU cores. Low bandwidth becomes a bottleneck at high resolutions.");

            // ---- per-item: Bộ nhớ VRAM ----
            add("vramcap.title", "Bộ nhớ VRAM", "VRAM memory");
            add("vramcap.abbr", "Shared System Memory · Dedicated VRAM", "Shared System Memory · Dedicated VRAM");
            add("vramcap.explain", "Như một chiếc \"kho chứa màu vẽ\" nằm sát bên cạnh thợ vẽ. Card tích hợp không có kho riêng nên mượn tạm mặt bằng nhà kho (RAM) của cả hệ thống.", "Like a \"paint storeroom\" right next to the painter. Integrated graphics have no storeroom of their own, so they borrow space in the whole system's warehouse (RAM).");
            // The iGPU sentence matches srctext.type. Shared capacity comes from system RAM, so
            // the capacity shown for an integrated card follows system memory rather than a fixed
            // VRAM size.
            add("vramcap.tech", "Không gian lưu trữ dữ liệu vân bề mặt (textures), vùng đệm khung hình và tập lệnh đồ họa để nhân GPU truy xuất với độ trễ cực thấp. Với iGPU, bộ nhớ được cấp phát động từ RAM hệ thống thông qua bộ điều khiển bộ nhớ (IMC).", "Storage for textures, frame buffers and graphics command data so the GPU cores can reach them with very low latency. For an iGPU, the memory is allocated dynamically from system RAM through the integrated memory controller (IMC).");

            // ---- per-item: Tăng tốc Video ----
            add("video.title", "Tăng tốc Video", "Video acceleration");
            add("video.abbr", "Intel Quick Sync · NVENC", "Intel Quick Sync · NVENC");
            add("video.explain", "Một chiếc \"đầu đĩa phim riêng biệt\" hàn chết trong chip. Khi bạn xem YouTube 4K/8K hay xuất video ngắn, máy chỉ dùng con chip này để chạy, giúp máy mát và pin bền hơn rất nhiều.", "A \"separate movie player\" soldered into the chip. When you watch 4K/8K YouTube or export a short video, the PC uses only this little chip, which keeps it cool and makes the battery last much longer.");
            // Lists the codecs as examples of what the fixed-function block decodes and encodes.
            // The explain text on the previous line gives the everyday version of the same claim.
            add("video.tech", "ASIC chuyên dụng (mạch tích hợp phần cứng độc lập) giải mã (Decode) và mã hóa (Encode) các luồng video nén chuẩn AV1, HEVC 10-bit, AVC H.264 mà không tiêu tốn chu kỳ tính toán của nhân đồ họa 3D hay CPU.", "A dedicated ASIC (an independent hardware circuit) that decodes and encodes compressed video streams such as AV1, HEVC 10-bit and AVC H.264 without spending cycles of the 3D graphics cores or the CPU.");

            // ---- per-item: Năng lực AI ----
            add("ai.title", "Năng lực trí tuệ nhân tạo", "Artificial-intelligence capability");
            add("ai.abbr", "DirectML", "DirectML");
            add("ai.explain", "Cầu nối giúp phần mềm chuyển việc xử lý AI (như xóa phông webcam, khử tiếng ồn micro, làm nét video, tính năng AI của Windows) cho card đồ họa gánh hộ CPU để máy không bị đơ.", "A bridge that lets software hand AI work (webcam background removal, microphone noise cancelling, video sharpening, Windows AI features) to the graphics card so the CPU is relieved and the PC does not freeze.");
            // Describes DirectML as a DirectX-level API. The aifw.* item later lists it alongside
            // other runtimes, and lbl.ai and lbl.aifw label the two rows separately.
            add("ai.tech", "Giao diện lập trình phần cứng cấp thấp (Low-level API) của Windows DirectX, phân bổ các phép toán ma trận của mạng nơ-ron AI sang tập lệnh tăng tốc của GPU.", "A low-level hardware API of Windows DirectX that dispatches the matrix operations of AI neural networks to the GPU's acceleration instructions.");

            // ---- per-item: Driver & Ngày phát hành ----
            add("driver.title", "Driver & Ngày phát hành", "Driver & release date");
            add("driver.abbr", "Driver", "Driver");
            add("driver.explain", "Driver là phần mềm \"phiên dịch\" giữa Windows, game và card đồ họa. Driver mới thường sửa lỗi, chạy game mới tốt hơn và an toàn hơn.", "The driver is the \"interpreter\" software between Windows, games and the graphics card. A newer driver usually fixes bugs, runs new games better and is safer.");
            // Links version and release date to feature and bug-fix level. It is the help for the
            // lbl.driver row.
            add("driver.tech", "Lớp phần mềm (driver WDDM) cho phép Windows và ứng dụng ra lệnh cho GPU qua DirectX / Vulkan / OpenGL. Phiên bản và ngày phát hành cho biết mức hỗ trợ tính năng mới, bản vá lỗi và tối ưu cho game.", "The software layer (WDDM driver) that lets Windows and applications command the GPU through DirectX / Vulkan / OpenGL. Its version and release date show the level of new-feature support, bug fixes and game optimizations.");

            // ---- per-item: DirectX & Shader ----
            add("directx.title", "DirectX & Shader", "DirectX & Shader");
            add("directx.abbr", "DirectX", "DirectX");
            add("directx.explain", "DirectX là bộ chuẩn đồ họa của Windows để game \"nói chuyện\" với card. Con số càng cao thì card chạy được càng nhiều game và hiệu ứng mới.", "DirectX is the Windows graphics standard that lets games \"talk\" to the card. The higher the number, the more new games and effects the card can run.");
            // Shows feature level and shader model as examples such as FL 12_1 and SM 6.x. These
            // are literal text, not format placeholders, so no substitution happens in them.
            add("directx.tech", "DirectX Feature Level / Shader Model là mức tính năng đồ họa mà phần cứng đáp ứng với API DirectX 12 (ví dụ FL 12_1, SM 6.x); WDDM là mô hình driver của Windows. Quyết định game có bật được các hiệu ứng như Ray Tracing, Mesh Shader, Variable Rate Shading hay không.", "DirectX Feature Level / Shader Model is the graphics feature level the hardware meets for the DirectX 12 API (for example FL 12_1, SM 6.x); WDDM is the Windows driver model. It decides whether a game can enable effects such as Ray Tracing, Mesh Shaders or Variable Rate Shading.");

            // ---- per-item: Nhân Ray Tracing ----
            add("raytracing.title", "Nhân dò tia sáng (Ray Tracing)", "Light-tracing cores (Ray Tracing)");
            add("raytracing.abbr", "Ray Tracing", "Ray Tracing");
            add("raytracing.explain", "Tính đường đi của ánh sáng thật để tạo phản chiếu và bóng đổ chân thực trong game. Việc này rất nặng nên cần nhân chuyên dụng mới chạy mượt.", "Works out how real light travels to create lifelike reflections and shadows in games. It is very heavy, so it needs dedicated cores to run smoothly.");
            // Says a card without RT cores falls back to shaders. This explains why the row can
            // show none while the card still renders.
            add("raytracing.tech", "Nhân RT (RT Core / Ray Accelerator) tăng tốc phép giao tia - tam giác và duyệt cấu trúc BVH để tính phản chiếu, bóng đổ, chiếu sáng toàn cục theo đường đi của tia sáng. Càng nhiều nhân RT thì bật Ray Tracing càng ít tụt FPS; card không có nhân RT phải chạy bằng shader nên rất chậm.", "RT cores (RT Core / Ray Accelerator) speed up ray-triangle intersection and BVH traversal to compute reflections, shadows and global illumination along light paths. More RT cores mean fewer FPS lost with Ray Tracing on; a card without them must use shaders and is very slow.");

            // ---- per-item: CUDA ----
            add("cuda.title", "Chuẩn tính toán CUDA", "CUDA computing level");
            add("cuda.abbr", "CUDA", "CUDA");
            // States that this item applies to one vendor's cards only. On other cards, the
            // src.none or fb.* fallback texts are what fit this row.
            add("cuda.explain", "Số phiên bản \"năng lực tính toán\" của card NVIDIA. Số càng cao, các phần mềm dựng video, render và AI dùng được càng nhiều tính năng. Chỉ có ở card NVIDIA.", "The \"computing level\" version number of an NVIDIA card. The higher it is, the more features video-editing, rendering and AI software can use. NVIDIA cards only.");
            add("cuda.tech", "Compute Capability (SM x.y) là phiên bản tập lệnh và tính năng tính toán của GPU NVIDIA. Quyết định thư viện CUDA, cuDNN, TensorRT và phần mềm render / AI nào chạy được trên card, và dùng được tính năng nào.", "Compute Capability (SM x.y) is the compute instruction-set and feature version of an NVIDIA GPU. It decides which CUDA, cuDNN, TensorRT and render / AI software runs on the card and which features it can use.");

            // ---- per-item: Tải GPU (HUD) ----
            add("load.title", "Tải card đồ họa", "GPU load");
            // One of the few abbr entries whose two slots differ, because the Vietnamese slot
            // translates "GPU Load". vramuse.abbr below does the same.
            add("load.abbr", "Tải GPU", "GPU Load");
            add("load.explain", "Phần trăm sức làm việc của card đang được dùng ngay lúc này: 0 % là đang rảnh, 100 % là đang dùng hết công suất.", "How much of the card's capacity is being used right now: 0 % is idle, 100 % is fully busy.");
            // Gives the rule of thumb used in the text: a GPU load of 95-100% in a game means the
            // GPU is the limit. A low GPU load with low FPS points to the CPU or RAM instead.
            add("load.tech", "Phần trăm thời gian các engine của GPU (3D, Compute, Copy, Video) bận xử lý, đo theo thời gian thực qua bộ đếm PDH / NVML. Giúp tìm nút thắt: GPU 95-100% khi chơi game nghĩa là GPU là giới hạn; GPU thấp mà FPS thấp nghĩa là nghẽn ở CPU hoặc RAM.", "The percentage of time the GPU engines (3D, Compute, Copy, Video) are busy, measured live through PDH / NVML counters. Helps find the bottleneck: GPU at 95-100% in a game means the GPU is the limit; low GPU with low FPS means the CPU or RAM is the bottleneck.");

            // ---- per-item: VRAM đang dùng (HUD) ----
            add("vramuse.title", "Bộ nhớ đồ họa đang dùng", "Graphics memory in use");
            add("vramuse.abbr", "VRAM đang dùng", "VRAM Usage");
            add("vramuse.explain", "Lượng bộ nhớ đồ họa đang bị chiếm so với tổng dung lượng. Dùng gần đầy thì game dễ giật; hạ độ phân giải hoặc chất lượng hình sẽ giảm mức dùng.", "How much graphics memory is occupied compared with the total. When nearly full, games may stutter; lowering resolution or picture quality reduces usage.");
            // For an integrated GPU, this text redefines the figure as the share of system RAM
            // used for graphics. It matches vramcap.tech.
            add("vramuse.tech", "Dung lượng bộ nhớ đồ họa đang bị chiếm (texture, frame buffer, shader cache) so với tổng dung lượng. Khi đầy, dữ liệu tràn sang RAM hệ thống qua PCIe chậm hơn nhiều, gây giật khung (stutter). Với iGPU đây là phần RAM hệ thống đang dùng cho đồ họa.", "The graphics memory currently occupied (textures, frame buffers, shader caches) versus the total. When full, data spills into system RAM over PCIe, which is much slower and causes stutter. For an iGPU this is the part of system RAM used for graphics.");

            // ---- per-item: Nhiệt độ chip đồ họa (GPU Temperature) + biến thể SoC ----
            add("temp.title", "Nhiệt độ chip đồ họa (GPU Temperature)", "Graphics chip temperature (GPU Temperature)");
            add("temp.abbr", "°C", "°C");
            // This item's entries come in the order title, abbr, tech, explain. Lookups by key are
            // unaffected, but the list order differs from the items above.
            add("temp.tech", "Nhiệt độ lõi GPU đọc từ cảm biến nhiệt riêng của GPU trên die. Khi gần ngưỡng nhiệt hoặc chạm giới hạn công suất, firmware có thể hạ xung (throttling) làm hiệu năng sụt; ngưỡng cụ thể tùy từng card và hãng laptop. Phản ánh hiệu quả tản nhiệt của máy.", "The GPU core temperature read from the GPU's own on-die thermal sensor. Near the thermal threshold or at the power limit the firmware may lower the clock (throttling), which cuts performance; exact thresholds depend on the card and the laptop maker. It reflects how well the PC is cooled.");
            add("temp.explain", "Độ nóng của chip đồ họa, đọc từ cảm biến. Khi chạm ngưỡng của hãng, card tự giảm xung nhịp để bảo vệ chip.", "How hot the graphics chip is, read from its sensor. On reaching the vendor limit, the card lowers its clock to protect itself.");
            // The first SoC variant repeats temp.title word for word. A variant therefore differs
            // from the plain item only in its abbr, tech and explain texts, and its abbr replaces
            // °C with a shared/indirect marker.
            add("temp.soc.title", "Nhiệt độ chip đồ họa (GPU Temperature)", "Graphics chip temperature (GPU Temperature)");
            add("temp.soc.abbr", "CHIA SẺ SoC / GIÁN TIẾP", "SHARED SoC / INDIRECT");
            // This variant names one fixed thermal cut-off (100 °C) and the shared PL1 / PL2 power
            // limits. The .x variant below gives a range instead, so the two tech texts are not
            // interchangeable.
            add("temp.soc.tech", "iGPU Intel thường không có cảm biến nhiệt riêng: số hiển thị là nhiệt độ chung của cả chip (CPU / SoC Package), đọc gián tiếp. iGPU không tự giảm xung ở 80 °C - ngưỡng ngắt nhiệt Intel thường là 100 °C (TjMax); sụt xung phần lớn do giới hạn điện năng chung PL1 / PL2 khi CPU và GPU cùng tải nặng.", "Intel iGPUs usually have no separate temperature sensor: the number shown is the shared temperature of the whole chip (CPU / SoC Package), read indirectly. The iGPU does not lower its clock on its own at 80 °C - the Intel thermal cut-off is usually 100 °C (TjMax); clock drops mostly come from the shared PL1 / PL2 power limit when CPU and GPU are both under heavy load.");
            add("temp.soc.explain", "Card tích hợp ở chung chip với CPU nên dùng chung nhiệt kế: số hiển thị là nhiệt độ của cả chip. Khi chạm ngưỡng của hãng, chip tự hạ tốc độ để bảo vệ linh kiện.", "Integrated graphics share the chip with the CPU, so they share the thermometer: the figure is the whole chip's temperature. On reaching the vendor limit, the chip slows down to protect itself.");
            add("temp.soc.x.title", "Nhiệt độ chip đồ họa (GPU Temperature)", "Graphics chip temperature (GPU Temperature)");
            add("temp.soc.x.abbr", "CHIA SẺ SoC / GIÁN TIẾP", "SHARED SoC / INDIRECT");
            add("temp.soc.x.tech", "iGPU nằm chung đế silicon với CPU, ứng dụng không đọc được cảm biến riêng nên số hiển thị là nhiệt độ chung của cả chip (CPU / SoC Package), đọc gián tiếp. iGPU không tự giảm xung theo con số này - chip chỉ hạ xung khi chạm ngưỡng bảo vệ của hãng CPU (tùy dòng, thường quanh 95-105 °C) hoặc giới hạn điện năng chung (Power Limit).", "The iGPU shares one silicon die with the CPU and the app cannot read a separate sensor, so the number is the shared temperature of the whole chip (CPU / SoC Package), read indirectly. The iGPU does not lower its clock on its own because of this number - the chip only throttles at the CPU maker's protection threshold (depending on the chip, usually around 95-105 °C) or at the shared power limit.");
            add("temp.soc.x.explain", "Card tích hợp ở chung chip với CPU nên dùng chung nhiệt kế: số hiển thị là nhiệt độ của cả chip. Khi chạm ngưỡng của hãng, chip tự hạ tốc độ để bảo vệ linh kiện.", "Integrated graphics share the chip with the CPU, so they share the thermometer: the figure is the whole chip's temperature. On reaching the vendor limit, the chip slows down to protect itself.");

            // ---- per-item: Xung nhịp & Công suất (HUD lưới 2x2) ----
            add("clock.title", "Xung nhịp & Công suất", "Clock & power");
            // Note that clock.* (live clock and watts in the HUD) and clocks.* (Base and Boost
            // spec values) differ only by the final letter. Editing the wrong prefix changes the
            // wrong tooltip.
            add("clock.abbr", "MHz · W", "MHz · W");
            add("clock.explain", "Nhịp tim hiện tại của card và lượng điện đang tiêu thụ. Khi nhẹ việc card tự chạy chậm để tiết kiệm điện; khi nặng việc card tăng tốc và tốn điện hơn.", "The card's current heartbeat and the electricity it is using. When work is light it slows down to save power; when work is heavy it speeds up and uses more.");
            // Both readings are described as changing constantly with load, temperature and the
            // power limit. srctext.clockpkg adds the caveat that an iGPU's watt figure covers the
            // whole package.
            add("clock.tech", "Xung nhịp đồ họa tức thời (MHz) và công suất tiêu thụ (W) đang đọc từ cảm biến. Cả hai thay đổi liên tục theo tải, điện áp, nhiệt độ và giới hạn công suất (power limit) do hãng laptop đặt.", "The instantaneous graphics clock (MHz) and power draw (W) read from sensors. Both change constantly with load, voltage, temperature and the power limit set by the laptop maker.");

            // ---- common: chú giải Nguồn dữ liệu (source-badge caption) ----
            add("source.title", "Nguồn dữ liệu", "Data sources");
            // The count "5" in this abbr must match the five labels listed in source.explain and
            // source.tech. Adding or removing a level means editing all three strings in both
            // languages.
            add("source.abbr", "5 CẤP NGUỒN", "5 SOURCE LEVELS");
            // Tells the user that dimmed italic text means no data. The fb.* fallbacks further
            // down supply the actual placeholder strings for such rows.
            add("source.explain", "Mỗi mục trong thẻ này có một nhãn nguồn ở dòng cuối của khung chú thích: [LIVE] đọc trực tiếp khi máy chạy; [OS] do Windows / driver cung cấp; [DERIVED · SoC] đọc gián tiếp từ cảm biến dùng chung với CPU; [REF] tra bảng thông số theo mã chip; [DERIVED] tính bằng công thức, không phải số đo thật. Rê chuột vào từng dòng để biết dòng đó thuộc cấp nào. Chữ nghiêng mờ nghĩa là không có dữ liệu cho mục đó.", "Every item on this card has a source label on the last line of its tooltip: [LIVE] read directly while the PC runs; [OS] provided by Windows / the driver; [DERIVED · SoC] read indirectly from a sensor shared with the CPU; [REF] looked up in a spec table by chip ID; [DERIVED] computed with a formula, not a real measurement. Hover a row to see which level it belongs to. Dimmed italic text means there is no data for that item.");
            // Maps each level to examples: live counters, OS and driver fields, the shared SoC
            // sensor, the spec lookup and the FP32 formula. These examples should stay in line
            // with the srctext.* footnotes above.
            add("source.tech", "Hệ thống 5 cấp nguồn: [LIVE] = cảm biến / bộ đếm đọc trực tiếp (tải GPU, VRAM đang dùng...); [OS] = Windows API và driver (tên GPU, phiên bản driver, DirectX, DirectML...); [DERIVED · SoC] = đọc gián tiếp từ cảm biến chung với CPU (nhiệt độ iGPU); [REF] = tra theo tài liệu của hãng dựa trên mã chip (số nhân, TMU, ROP, xung Base / Boost); [DERIVED] = suy ra bằng công thức (FP32 TFLOPS). Giúp kỹ thuật viên phân biệt số nào đo thật, số nào chỉ là tra cứu hay tính lý thuyết.", "The 5-level source system: [LIVE] = sensors / counters read directly (GPU load, VRAM in use...); [OS] = Windows API and driver (GPU name, driver version, DirectX, DirectML...); [DERIVED · SoC] = read indirectly from a sensor shared with the CPU (iGPU temperature); [REF] = looked up in the maker's documents by chip ID (cores, TMUs, ROPs, Base / Boost clock); [DERIVED] = derived with a formula (FP32 TFLOPS). It lets a technician tell measured numbers from looked-up or theoretical ones.");

            // ---- per-item: Codename (ten ma die) ----
            add("codename.title", "Mã nhân chip", "Chip codename");
            add("codename.abbr", "Codename", "Codename");
            // The chip names are examples inside the help text. The tech text on the next line
            // explains that one die is shared by several retail models.
            add("codename.explain", "Tên mã mà hãng đặt cho con chip lúc thiết kế (ví dụ AD107, Navi 33). Các card khác tên bán hàng nhưng cùng mã chip thường mạnh gần bằng nhau.", "The internal name the maker gave the chip while designing it (for example AD107, Navi 33). Cards sold under different names but with the same chip usually perform about the same.");
            add("codename.tech", "Tên mã die / chip (ví dụ AD107, Navi 33): mã silicon thực dùng chung giữa nhiều SKU thương mại. Cho biết chip gốc, qua đó suy ra số nhân tối đa, bus nhớ, tiến trình và thế hệ.", "The die / chip codename (for example AD107, Navi 33): the real silicon shared by several commercial SKUs. It identifies the base chip, from which the maximum cores, memory bus, process and generation follow.");

            // ---- per-item: Loại card đồ họa (GPU Type) ----
            add("type.title", "Loại card đồ họa", "Graphics card type");
            add("type.abbr", "iGPU · dGPU", "iGPU · dGPU");
            add("type.explain", "iGPU là card tích hợp, nằm sẵn trong chip chính: tiết kiệm điện, máy mỏng nhẹ nhưng dùng chung RAM. dGPU là card rời, có chip và bộ nhớ riêng: mạnh hơn nhiều cho game và đồ họa nặng nhưng tốn điện và nóng hơn.", "An iGPU is integrated graphics built into the main chip: power-saving and slim but sharing the PC's RAM. A dGPU is a separate card with its own chip and memory: much stronger for games and heavy graphics, but it uses more power and runs hotter.");
            add("type.tech", "iGPU: nhân đồ họa tích hợp trong cùng SoC / CPU, dùng chung RAM hệ thống và ngân sách nhiệt với CPU. dGPU: GPU rời có die, VRAM và mạch cấp nguồn riêng, thường có công suất và hiệu năng cao hơn rõ rệt.", "iGPU: graphics cores integrated in the same SoC / CPU, sharing system RAM and the thermal budget with the CPU. dGPU: a discrete GPU with its own die, VRAM and power circuitry, usually with clearly higher power and performance.");

            // ---- per-item: Trang thai hoat dong (P-State) ----
            add("pstate.title", "Trạng thái hoạt động", "Operating state");
            add("pstate.abbr", "P-State", "P-State");
            add("pstate.explain", "Mức năng lượng mà card đang chạy (P0 là hiệu năng tối đa, số càng lớn càng tiết kiệm điện). Khi không có việc nặng, card tự xuống P-State thấp để mát và đỡ tốn pin.", "The power level the card is running at (P0 is maximum performance, higher numbers save more power). With no heavy work, the card drops to a lower P-State to stay cool and save battery.");
            // Gives the state range as P0 (highest) down to P8 / P12 (idle). A larger number
            // therefore means a lower power level, as the explain text also says.
            add("pstate.tech", "Performance State (P-State): mức hoạt động điện năng của GPU, từ P0 (cao nhất) đến P8 / P12 (nhàn rỗi). Driver và firmware tự chuyển trạng thái theo tải để cân bằng hiệu năng và điện năng.", "Performance State (P-State): the power operating level of the GPU, from P0 (highest) to P8 / P12 (idle). The driver and firmware switch states automatically with load to balance performance and power.");

            // ---- per-item: Card dang nghi (Suspended) ----
            add("suspended.title", "Card đang nghỉ", "Card is suspended");
            add("suspended.abbr", "Suspended", "Suspended");
            add("suspended.explain", "Windows đang cho card rời \"ngủ\" để tiết kiệm pin. Ứng dụng tạm ngừng đọc cảm biến để không đánh thức card; khi bạn mở game hoặc phần mềm đồ họa, card sẽ tự thức dậy.", "Windows has put the separate card to \"sleep\" to save battery. The app pauses reading sensors so it does not wake the card; when you open a game or graphics app, the card wakes up by itself.");
            // Says sensor reads are paused while the card is powered down, so it is not woken. The
            // short HUD text for this state is susp.text.
            add("suspended.tech", "Runtime D3 (D3cold): Windows ngắt điện dGPU khi không có tác vụ đồ họa (Optimus / Advanced Optimus). Ứng dụng tạm ngưng đọc telemetry để tránh đánh thức card, giữ pin và nhiệt độ thấp.", "Runtime D3 (D3cold): Windows cuts power to the dGPU when there is no graphics work (Optimus / Advanced Optimus). The app pauses telemetry so it does not wake the card, keeping battery use and temperature low.");

            // ---- UI chrome: tieu de dong chip + nhan cap nguon ----
            add("lbl.shaders", "🧩 Số nhân xử lý", "🧩 Processing cores");
            // The lbl.* suffixes match the help-item prefixes above: lbl.shaders goes with
            // shaders.*, lbl.tmurop with tmurop.*, and so on. This makes each row title easy to
            // pair with its tooltip by name.
            add("lbl.tmurop", "🎨 TMUs | ROPs", "🎨 TMUs | ROPs");
            add("lbl.fp32", "🧮 Hiệu suất FP32", "🧮 FP32 performance");
            add("lbl.arch", "🏗\uFE0F Kiến trúc & Tiến trình", "🏗\uFE0F Architecture & Process");
            add("lbl.clocks", "⏱\uFE0F Xung nhịp Base | Boost", "⏱\uFE0F Clock Base | Boost");
            add("lbl.bus", "🔗 Giao tiếp bus kết nối", "🔗 Connection bus");
            add("lbl.tdp", "🔋 TDP thiết kế", "🔋 Design TDP");
            add("lbl.transistors", "🔬 Số bóng bán dẫn", "🔬 Transistor count");
            add("lbl.memtype", "💾 Loại VRAM & Băng thông", "💾 VRAM type & Bandwidth");
            add("lbl.vramcap", "📦 Dung lượng bộ nhớ", "📦 Memory capacity");
            add("lbl.video", "🎬 Tăng tốc Video", "🎬 Video acceleration");
            add("lbl.ai", "🧠 Năng lực AI", "🧠 AI capability");
            add("lbl.driver", "📀 Driver & Ngày phát hành", "📀 Driver & Release date");
            add("lbl.directx", "🪟 DirectX • Shader", "🪟 DirectX • Shader");
            add("lbl.raytracing", "✨ Nhân Ray Tracing", "✨ Ray Tracing cores");
            // Same variation selector as the other escaped labels. A symbol that already renders
            // as an emoji on its own, like the ones on most rows here, is written without it.
            add("lbl.cuda", "⚙\uFE0F CUDA Compute Capability", "⚙\uFE0F CUDA Compute Capability");

            // ---- UI chrome: tieu de 2 nhom chi so ----
            add("sec.live", "CHỈ SỐ THỜI GIAN THỰC", "LIVE METRICS");
            // The two group headings split the card into a live part (the hud.* readings) and a
            // static spec part (the lbl.* rows).
            add("sec.details", "THÔNG SỐ CHI TIẾT", "DETAILED SPECIFICATIONS");

            // ---- UI chrome: block headers (nhom thong so) ----
            add("blk.compute", "VI XỬ LÝ, SILICON & NHÂN ĐỒ HỌA", "COMPUTE, SILICON & GRAPHICS CORES");
            // The blk.* headings are in capitals, while the block.*.title entries below repeat the
            // same group names in mixed case for tooltips. A rename has to touch both keys.
            add("blk.memory", "BỘ NHỚ, BĂNG THÔNG & ĐIỆN NĂNG", "MEMORY, BANDWIDTH & POWER");

            // ---- UI chrome: HUD / type chip / suspended / source badge / google ----
            add("hud.load", "⚡ Tải GPU", "⚡ GPU Load");
            add("hud.vram", "💾 VRAM đang dùng", "💾 VRAM Usage");
            add("hud.temp", "🌡\uFE0F Nhiệt độ Core", "🌡\uFE0F Core temperature");
            add("hud.clock", "⏱\uFE0F Xung nhịp & Công suất", "⏱\uFE0F Clock & Power");
            // A subtitle under the load reading saying the figure is a total across all engines.
            // This matches the engine list in load.tech.
            add("hud.loadsub", "Tổng tải mọi engine", "Total load across all engines");
            add("type.igpu", "iGPU - Card tích hợp", "iGPU - Integrated graphics");
            add("type.dgpu", "dGPU - Card rời", "dGPU - Discrete graphics");
            // The short sleeping badge for the state explained by suspended.*. Its wording
            // mentions power saving, as the help text does.
            add("susp.text", "💤 Đang ngủ (Tiết kiệm pin)", "💤 Sleeping (power saving)");
            add("src.badge", "ⓘ Nguồn dữ liệu", "ⓘ Data sources");
            // Button text for a web search that lets the user compare specs. fb.undetermined and
            // tier.explain send the user to this same button with the magnifier symbol.
            add("btn.google", "Tra cứu trên Google để đối chiếu thông số chuẩn", "Search on Google to verify the standard specs");
            add("btn.google.tip", "Bấm vào đây để mở Google tìm kiếm và đối chiếu thông số kỹ thuật chuẩn xác từ các nguồn uy tín trên web", "Click here to open Google and cross-check the exact technical specifications from reputable sources on the web");

            // ---- UI chrome: dynamic value formats / fallbacks (GPU HUD, codename) ----
            add("fmt.vendor", "Hãng: {0}", "Vendor: {0}");
            // The fmt.* values are composite format strings with a {0} placeholder, for use with
            // string.Format or a similar call. A translation must keep {0}, and a literal brace
            // would need doubling. For example, "PCI ID: {0}" with a value passed in yields "PCI
            // ID: " followed by that value.
            add("fmt.pci", "PCI ID: {0}", "PCI ID: {0}");
            add("fmt.state", "● {0}", "● {0}");
            // fmt.state and fmt.power hold only a symbol and the placeholder. Their two language
            // slots are identical, since there is nothing to translate.
            add("fmt.power", "⚡ {0}", "⚡ {0}");
            add("fb.name", "Card đồ họa chưa nhận diện tên", "Graphics card name not recognized");
            // The fb.* entries are fallback texts for missing values, such as no name, no vendor,
            // an unreadable PCI ID or no reading yet. They pair with the dimmed italic style
            // described in source.explain.
            add("fb.notreported", "Chưa báo cáo", "Not reported");
            add("fb.vendor", "Hãng chưa nhận diện", "Vendor not recognized");
            add("fb.pciunread", "chưa đọc được", "unreadable");
            add("fb.noreading", "Chưa có số đo", "No reading yet");
            // The only fallback that points to an action: the search button. It is the text used
            // when the vendor has published nothing.
            add("fb.undetermined", "Hãng chưa công bố - bấm 🔍 Google để đối chiếu", "Not published - use 🔍 Google to verify");
            add("fb.syncing", "Đang đồng bộ cảm biến", "Syncing sensors");
            // A shorter form of fb.syncing on the previous line, for places with less room. Both
            // convey the same state.
            add("fb.syncingshort", "Đang đồng bộ", "Syncing");
            // The English text matches the Dynamic Boost wording in tgp.abbr and tgp.tech. The
            // Vietnamese slot is a translation rather than a copy of the term.
            add("fb.boost", "Tăng tốc động", "Dynamic Boost");

            // ================================================================
            // VII. BLOCK HEADERS + AI / MEDIA / CERT INFO (GPU)
            // ================================================================

            // ---- common: block headers ----
            add("block.compute.title", "Vi xử lý, Silicon & Nhân đồ họa",
                "Compute, Silicon & Graphics cores");
            // Tooltip group for the compute block, whose short heading is blk.compute. Each
            // block.* group follows the same title, abbr, explain, tech pattern as the per-item
            // help, with the call split over two source lines.
            add("block.compute.abbr", "Compute · Architecture",
                "Compute · Architecture");
            // Lists the block's rows in the same order as the row labels lbl.shaders through
            // lbl.transistors: cores, TMU/ROP, FP32, generation, clock, bus, power and
            // transistors. Keeping the two in the same order keeps the tooltip consistent with the
            // screen.
            add("block.compute.explain", "Nhóm thông số về \"bộ não\" của card đồ họa: số nhân, TMU / ROP, sức mạnh tính toán, thế hệ chip, xung nhịp, đường truyền, mức điện và số bóng bán dẫn. Đây là phần quyết định card mạnh hay yếu. Rê chuột vào từng dòng bên dưới để xem giải thích.",
                "The group of specs about the graphics card's \"brain\": cores, TMUs / ROPs, computing power, chip generation, clock speed, data connection, power level and transistor count. This decides whether the card is strong or weak. Hover over each row below for an explanation.");
            add("block.compute.tech", "Nhóm thông số kiến trúc silicon quyết định năng lực tính toán thô của GPU: ALU, TMU / ROP, FP32, kiến trúc và tiến trình, xung nhịp, bus, TDP, số bóng bán dẫn.",
                "The group of silicon-architecture specs that decide the raw compute power of the GPU: ALUs, TMU / ROP, FP32, architecture and process, clocks, bus, TDP and transistor count.");

            add("block.memory.title", "Bộ nhớ, Băng thông & Điện năng",
                "Memory, Bandwidth & Power");
            // This abbr names ECC, Bus, TGP and PCIe. Those rows have their own help items (ecc.*,
            // membw.*, tgp.*, bus.*) further up or down the list.
            add("block.memory.abbr", "VRAM · ECC · Bus · TGP · PCIe",
                "VRAM · ECC · Bus · TGP · PCIe");
            add("block.memory.explain", "Nhóm thông số về \"kho chứa\" và \"đường ống\" của card đồ họa: loại và dung lượng bộ nhớ, khả năng sửa lỗi ECC, độ rộng đường truyền, mức điện năng (TGP) và khe kết nối PCIe. Rê chuột vào từng dòng bên dưới để xem giải thích.",
                "The group of specs about the card's \"warehouse\" and \"pipes\": memory type and size, ECC error correction, bus width, power level (TGP) and the PCIe link. Hover over each row below for an explanation.");
            add("block.memory.tech", "Nhóm thông số hệ thống bộ nhớ và cấp nguồn: loại / dung lượng VRAM, ECC, bus và băng thông lý thuyết, dải TGP, giao tiếp PCIe.",
                "The memory-subsystem and power-delivery group: VRAM type / capacity, ECC, bus and theoretical bandwidth, TGP range, PCIe interface.");

            // The third block heading in capitals. Its mixed-case tooltip group follows at
            // block.ai.*.
            add("blk.ai", "AI, MEDIA CODEC & CHỨNG CHỈ ISV",
                "AI, MEDIA CODECS & ISV CERTIFICATION");

            add("block.ai.title", "AI, Media Codec & Chứng chỉ ISV",
                "AI, Media Codecs & ISV certification");
            add("block.ai.abbr", "AI TOPS · NVENC / QSV / VCN · API · ISV",
                "AI TOPS · NVENC / QSV / VCN · API · ISV");
            add("block.ai.explain", "Nhóm thông số về \"kỹ năng đặc biệt\" của card: sức mạnh AI, bộ mã hóa / giải mã video, cổng xuất hình, các thư viện đồ họa và AI hỗ trợ, cùng chứng chỉ phần mềm chuyên nghiệp. Rê chuột vào từng dòng để xem giải thích.",
                "The group of specs about the card's \"special skills\": AI power, video encoders / decoders, display outputs, supported graphics and AI libraries, and professional software certification. Hover over each row for an explanation.");
            // Qualifies AI TOPS as the INT8 / FP8 sparse figure as published by the maker. Like
            // fp32, this is a spec value, not a measurement.
            add("block.ai.tech", "Năng lực tăng tốc chuyên dụng: AI TOPS (INT8 / FP8 sparse theo hãng công bố), engine media phần cứng, chuẩn hiển thị, API đồ họa (DirectX / Vulkan / OpenGL / OpenCL), Compute Capability CUDA, framework AI và chứng nhận ISV.",
                "Dedicated acceleration: AI TOPS (INT8 / FP8 sparse as published), hardware media engines, display standards, graphics APIs (DirectX / Vulkan / OpenGL / OpenCL), CUDA Compute Capability, AI frameworks and ISV certification.");

            // ================================================================
            // VIII. SPEC-LINE TITLES AND TECH NOTES (Tensor / BW / TGP /
            //        driver-missing / lookup button rows)
            // ================================================================

            // ---- UI chrome: spec-line titles used by the specs table ----
            add("lbl.tensor", "Nhân AI (Tensor)", "AI cores (Tensor)");
            // A second batch of row labels with no leading emoji, unlike lbl.shaders through
            // lbl.cuda. Each suffix again matches its help prefix: tensor, membw, ecc, tgp,
            // display, aifw, isv.
            add("lbl.membw", "Bus | Băng thông", "Bus | Bandwidth");
            add("lbl.ecc", "Sửa lỗi ECC", "ECC error correction");
            add("lbl.tgp", "Dải điện năng TGP", "TGP power range");
            add("lbl.display", "Xuất hình", "Display outputs");
            add("lbl.aifw", "Framework AI", "AI frameworks");
            add("lbl.isv", "Chứng chỉ ISV", "ISV certification");

            // ---- inline workstation / driver-missing badges ----
            add("ws.badge", "🏅 WORKSTATION · ISV", "🏅 WORKSTATION · ISV");
            // The key drv.missing.sub (dotted) is distinct from the drvmissing.* help group below.
            // The two differ only by the dot, so they are easy to confuse when editing.
            add("drv.missing.sub", "Cài driver chính hãng (NVIDIA / AMD / Intel) để mở khóa đầy đủ thông số trực tiếp, xung nhịp và tăng tốc phần cứng.", "Install the official driver (NVIDIA / AMD / Intel) to unlock live specs, clocks and hardware acceleration.");
            // Similar to btn.google but worded as a general online lookup. Both keys exist side by
            // side.
            add("btn.lookup", "Tra cứu trực tuyến để đối chiếu thông số chuẩn", "Look up the official specs online");

            // ---- per-item: Nhan AI Tensor / XMX ----
            add("tensor.title", "Nhân AI chuyên dụng (Tensor / XMX / AI Accelerator)", "Dedicated AI cores (Tensor / XMX / AI Accelerator)");
            add("tensor.abbr", "Tensor Cores · XMX · AI Accelerators", "Tensor Cores · XMX · AI Accelerators");
            add("tensor.explain", "Giống một tổ \"thợ tính nhẩm siêu tốc\" chỉ chuyên làm phép nhân bảng lớn. Nhờ họ, máy có thể làm nét ảnh game (DLSS / XeSS), lọc tiếng ồn micro, xóa phông camera hay chạy AI tạo ảnh mà không làm chậm phần còn lại.", "Like a team of \"lightning-fast mental-math workers\" who only multiply big tables. Thanks to them the PC can sharpen game images (DLSS / XeSS), clean microphone noise, blur the webcam background or run image-generating AI without slowing everything else.");
            // Lists which number formats each tensor generation adds: TF32 and sparsity at Gen 3,
            // FP8 at Gen 4 and FP4 at Gen 5. A row showing a generation can be read against this
            // list.
            add("tensor.tech", "Khối nhân ma trận (Matrix Multiply-Accumulate) chuyên dụng, xử lý FP16 / BF16 / INT8 / FP8 với thông lượng gấp nhiều lần ALU thường. Thế hệ (Gen) quyết định định dạng số hỗ trợ: Gen 3 (Ampere) thêm TF32 / Sparsity, Gen 4 (Ada) thêm FP8, Gen 5 (Blackwell) thêm FP4.", "Dedicated matrix multiply-accumulate units for FP16 / BF16 / INT8 / FP8 at many times the throughput of regular ALUs. The generation decides supported number formats: Gen 3 (Ampere) adds TF32 / sparsity, Gen 4 (Ada) adds FP8, Gen 5 (Blackwell) adds FP4.");

            // ---- per-item: Bus & Bang thong ----
            add("membw.title", "Độ rộng Bus & Băng thông bộ nhớ", "Memory bus width & bandwidth");
            add("membw.abbr", "Memory Bus · Bandwidth (GB/s)", "Memory Bus · Bandwidth (GB/s)");
            add("membw.explain", "Như một xa lộ nối nhà kho (VRAM) với xưởng (nhân GPU). Bus là số làn xe, băng thông là tổng số xe chạy qua mỗi giây. Đường càng rộng thì texture 4K và mô hình AI càng ít bị \"kẹt xe\".", "Like a highway between the warehouse (VRAM) and the workshop (GPU cores). Bus width is the number of lanes, bandwidth is how many cars pass each second. The wider the road, the less 4K textures and AI models get \"stuck in traffic\".");
            // Worked example of the stated formula: a 128-bit bus at 16 Gbps gives (128 ÷ 8) × 16
            // = 16 × 16 = 256 GB/s. A 192-bit bus at the same rate gives 24 × 16 = 384 GB/s.
            add("membw.tech", "Băng thông lý thuyết = (độ rộng bus ÷ 8) × tốc độ dữ liệu hiệu dụng (Gbps). Quyết định tốc độ nạp texture, bộ đệm khung hình và trọng số mô hình AI; bus hẹp bù bằng bộ đệm L2 / Infinity Cache lớn.", "Theoretical bandwidth = (bus width ÷ 8) × effective data rate (Gbps). It sets how fast textures, frame buffers and AI model weights stream in; narrow buses are offset by large L2 / Infinity Cache.");

            // ---- per-item: Sua loi ECC ----
            add("ecc.title", "Bộ nhớ sửa lỗi ECC", "ECC error-correcting memory");
            add("ecc.abbr", "ECC · Error Correction Code", "ECC · Error Correction Code");
            add("ecc.explain", "Như một người soát chính tả luôn đọc lại từng trang trước khi in. Bộ nhớ ECC tự phát hiện và sửa các lỗi bit nhỏ, nên file render dài hàng giờ hay phép tính khoa học không bị hỏng giữa chừng. Card chơi game thường không cần.", "Like a proofreader who rereads every page before printing. ECC memory detects and fixes tiny bit errors, so hours-long renders or scientific calculations don't get corrupted halfway. Gaming cards usually don't need it.");
            // Gives the SECDED rule as corrects one bit and detects two. It also separates full
            // ECC from EDR, so an EDR-only card should not read as having ECC.
            add("ecc.tech", "Mã sửa lỗi (SECDED) trên VRAM: phát hiện 2 bit, sửa 1 bit sai do nhiễu / tia vũ trụ. Có trên card Workstation / Data Center (bật trong NVIDIA Control Panel, đổi lại mất ~6% dung lượng hoặc băng thông). GDDR6 / GDDR6X còn có EDR (phát hiện lỗi đường truyền) nhưng không phải ECC đầy đủ.", "SECDED error-correcting code on VRAM: detects 2-bit and corrects 1-bit errors from noise / cosmic rays. Present on Workstation / Data Center cards (enabled in NVIDIA Control Panel, costing ~6% capacity or bandwidth). GDDR6 / GDDR6X also have EDR (link error detection) but that is not full ECC.");

            // ---- per-item: Dai TGP ----
            add("tgp.title", "Dải điện năng TGP", "TGP power range");
            // Unlike most abbr entries, the Vietnamese slot mixes Vietnamese words with the
            // English terms. The two slots therefore differ here.
            add("tgp.abbr", "TGP · Tổng công suất đồ họa · Tăng tốc động", "TGP · Total Graphics Power · Dynamic Boost");
            add("tgp.explain", "Giống \"định mức xăng\" mà hãng laptop cấp cho card đồ họa. Cùng một tên card, mỗi mẫu máy có thể đặt TGP khác nhau nên xung và sức tính thực tế khác nhau.", "Like the \"fuel allowance\" the laptop maker gives the graphics card. The same card name can have a different TGP in each laptop model, so real clocks and performance differ.");
            // Says the active limit is read through the vendor's management library only when the
            // driver is present. Without it, the row falls back to the published range.
            add("tgp.tech", "Total Graphics Power: tổng công suất cấp cho GPU + VRAM. Trên laptop, nhà sản xuất chọn mức TGP trong dải hãng GPU cho phép; Dynamic Boost chuyển thêm điện từ CPU sang GPU khi chơi game. Mức đang áp dụng đọc được qua NVML (NVIDIA) khi driver có.", "Total Graphics Power: total power delivered to GPU + VRAM. On laptops the OEM picks a TGP within the GPU vendor's allowed range; Dynamic Boost shifts extra power from CPU to GPU in games. The active limit is read via NVML (NVIDIA) when the driver is present.");

            // ---- per-item: Xuat hinh ----
            add("display.title", "Chuẩn xuất hình", "Display output standards");
            add("display.abbr", "DisplayPort · HDMI", "DisplayPort · HDMI");
            add("display.explain", "Như \"cỡ ống nước\" dẫn hình ảnh ra màn hình. Chuẩn càng mới thì càng chở được màn hình độ phân giải cao, tần số quét cao (4K 144Hz, 8K) mà không phải nén hình.", "Like the \"pipe size\" carrying images to the screen. Newer standards carry higher resolutions and refresh rates (4K 144Hz, 8K) without compressing the picture.");
            // Separates what the display controller supports from the ports a laptop actually
            // wires. A row value is therefore a ceiling, not a port count.
            add("display.tech", "Chuẩn tối đa mà bộ điều khiển hiển thị của GPU hỗ trợ (DP 1.4a HBR3 32.4 Gbps, DP 2.1 UHBR tới 80 Gbps, HDMI 2.1 FRL 48 Gbps). Cổng thực tế trên laptop do nhà sản xuất nối dây (có thể qua iGPU khi chạy Optimus).", "Maximum standard supported by the GPU display controller (DP 1.4a HBR3 32.4 Gbps, DP 2.1 UHBR up to 80 Gbps, HDMI 2.1 FRL 48 Gbps). Physical ports on a laptop depend on OEM wiring (may route through the iGPU under Optimus).");

            // ---- per-item: Framework AI ----
            add("aifw.title", "Framework AI hỗ trợ", "Supported AI frameworks");
            add("aifw.abbr", "DirectML · ONNX Runtime · CUDA / TensorRT · OpenVINO · ROCm", "DirectML · ONNX Runtime · CUDA / TensorRT · OpenVINO · ROCm");
            add("aifw.explain", "Giống như các \"ngôn ngữ\" mà phần mềm AI dùng để ra lệnh cho card. Card hiểu càng nhiều ngôn ngữ thì càng nhiều ứng dụng AI (Stable Diffusion, Copilot, Topaz, DaVinci...) tận dụng được nó.", "Like the \"languages\" AI software uses to give orders to the card. The more languages the card understands, the more AI apps (Stable Diffusion, Copilot, Topaz, DaVinci...) can use it.");
            // Notes which runtimes are tied to one vendor and which are shared through DirectML.
            // This is the help for the lbl.aifw row, distinct from the ai.* item about DirectML
            // alone.
            add("aifw.tech", "DirectML (DirectX 12) là lớp AI chung của Windows; ONNX Runtime chạy mô hình qua DirectML / CUDA / OpenVINO; CUDA / cuDNN / TensorRT chỉ có trên NVIDIA; OpenVINO tối ưu cho Intel; ROCm / HIP cho AMD (giới hạn theo dòng card).", "DirectML (DirectX 12) is Windows' common AI layer; ONNX Runtime runs models via DirectML / CUDA / OpenVINO; CUDA / cuDNN / TensorRT are NVIDIA-only; OpenVINO targets Intel; ROCm / HIP targets AMD (limited by card family).");

            // ---- per-item: Chung chi ISV ----
            add("isv.title", "Chứng chỉ phần mềm chuyên nghiệp (ISV)", "Professional software certification (ISV)");
            add("isv.abbr", "ISV · Independent Software Vendor Certification", "ISV · Independent Software Vendor Certification");
            add("isv.explain", "Như \"tem kiểm định\" mà các hãng phần mềm kỹ thuật (Autodesk, Dassault, Adobe...) dán lên card sau khi thử nghiệm kỹ. Có tem này thì phần mềm thiết kế chạy ổn định, ít lỗi hiển thị và được hãng hỗ trợ khi có sự cố.", "Like a \"quality seal\" that engineering software makers (Autodesk, Dassault, Adobe...) put on a card after thorough testing. With it, design software runs stably with fewer display glitches and the vendor supports you when issues arise.");
            // States that gaming-line cards lack the certification. This is why the ISV row and
            // the ws.badge apply only to workstation cards.
            add("isv.tech", "Card Workstation (Quadro / T-series / RTX A / RTX Ada / Radeon Pro) dùng driver Studio / Enterprise được kiểm định với từng phiên bản phần mềm ISV, hỗ trợ OpenGL chuyên dụng, 10-bit color, ECC (tùy dòng). Card GeForce / Radeon RX không có chứng chỉ này.", "Workstation cards (Quadro / T-series / RTX A / RTX Ada / Radeon Pro) use Studio / Enterprise drivers validated against each ISV software release, with professional OpenGL, 10-bit color and ECC (model-dependent). GeForce / Radeon RX cards lack this certification.");

            // ---- per-item: Tang tra cuu ----
            add("tier.title", "Tầng tra cứu thông số", "Spec lookup tier");
            // Names the three recognition tiers in order of precision. Tier 1 is an exact chip ID
            // match, tier 2 a name match and tier 3 an estimate from the architecture.
            add("tier.abbr", "Tầng 1 PCI ID · Tầng 2 Regex · Tầng 3 Tham chiếu", "Tier 1 PCI ID · Tier 2 Regex · Tier 3 Reference");
            add("tier.explain", "Cho biết phần mềm nhận ra card của bạn bằng cách nào: Tầng 1 là khớp đúng \"số căn cước\" của chip (chính xác nhất); Tầng 2 là nhận theo tên; Tầng 3 là ước lượng theo đời kiến trúc - các con số khi đó là danh định, nên bấm 🔍 Google để đối chiếu.", "Shows how the app recognized your card: Tier 1 matches the chip's \"ID card\" exactly (most accurate); Tier 2 matches by name; Tier 3 estimates from the architecture generation - numbers are then nominal, so use 🔍 Google to verify.");
            // Describes tier 1 as a case-insensitive ID lookup, tier 2 as name patterns written in
            // regex style (#### standing for digits) and tier 3 as inference flagged as a nominal
            // reference. The pattern fragments here are display text only.
            add("tier.tech", "Tầng 1: tra PCI Vendor/Device ID (không phân biệt hoa thường) trong cơ sở dữ liệu nhúng. Tầng 2: bộ khớp Regex tên thương mại (T1200, RTX A####, Ada, Radeon ###M, Arc, Adreno X1, Apple M). Tầng 3: suy diễn hồ sơ kiến trúc từ dải Device ID / từ khóa, gắn cờ [REF - Tham chiếu danh định].", "Tier 1: PCI Vendor/Device ID lookup (case-insensitive) in the embedded database. Tier 2: commercial-name Regex matcher (T1200, RTX A####, Ada, Radeon ###M, Arc, Adreno X1, Apple M). Tier 3: architecture-profile inference from Device ID ranges / keywords, flagged [REF - Nominal reference].");

            // ---- per-item: the huy workstation ----
            add("isvbadge.title", "Card đồ họa Workstation", "Workstation graphics card");
            // Help group for the inline ws.badge shown next to a workstation card. It shares the
            // ISV theme with isv.*, but this one explains the badge rather than the certification
            // row.
            add("isvbadge.abbr", "Workstation · ISV Certified", "Workstation · ISV Certified");
            add("isvbadge.explain", "Card này thuộc dòng chuyên nghiệp dành cho kỹ sư, kiến trúc sư, dựng phim: ưu tiên ổn định và chính xác hơn tốc độ chơi game.", "This card belongs to the professional line for engineers, architects and video editors: it values stability and accuracy over gaming speed.");
            add("isvbadge.tech", "Nhận diện theo PCI ID / tên (Quadro, T-series, RTX A, RTX Ada, Radeon Pro). Đi kèm driver Enterprise, chứng chỉ ISV, hỗ trợ ECC / 10-bit / Mosaic tùy dòng.", "Identified by PCI ID / name (Quadro, T-series, RTX A, RTX Ada, Radeon Pro). Comes with Enterprise drivers, ISV certification and ECC / 10-bit / Mosaic support depending on model.");

            // ---- inline missing-driver card (PCI ID nhan dang, chua co WDDM D3D12/NVML/ADLX) ----
            add("drvmissing.title", "Chưa cài driver đồ họa", "Graphics driver not installed");
            add("drvmissing.abbr", "Microsoft Basic Display Adapter · PnP", "Microsoft Basic Display Adapter · PnP");
            // Tells the user the card is present but running on the basic display driver.
            // drv.missing.sub is the short call-to-action shown with it.
            add("drvmissing.explain", "Card vẫn có trong máy nhưng Windows chỉ đang dùng \"tài xế tạm\" để hiện hình cơ bản. Giống như chiếc xe đua chỉ được chạy số 1: không tăng tốc video, không chơi game mượt, không đọc được xung nhịp hay nhiệt độ. Hãy cài driver chính hãng.", "The card is in the PC but Windows only uses a \"temporary driver\" to show a basic picture. Like a race car stuck in first gear: no video acceleration, no smooth gaming, no clock or temperature readings. Install the official driver.");
            // Says the device is found by a PnP scan of the Display class by vendor/device ID, and
            // that the specs shown come from the ID database. This is the tier-1 path from
            // tier.tech.
            add("drvmissing.tech", "Thiết bị được tìm thấy qua quét PnP (Win32_PnPEntity, lớp Display) bằng PCI Vendor/Device ID nhưng chưa nạp driver WDDM của hãng - Windows dùng Microsoft Basic Display Adapter (không có D3D12 phần cứng, NVML, ADLX, Quick Sync). Thông số hiển thị lấy từ cơ sở dữ liệu theo PCI ID.", "The device was found by a PnP scan (Win32_PnPEntity, Display class) by PCI Vendor/Device ID but the vendor WDDM driver is not loaded - Windows uses Microsoft Basic Display Adapter (no hardware D3D12, NVML, ADLX, Quick Sync). Displayed specs come from the database by PCI ID.");

            // ================================================================
            // IX. HANG SAN XUAT CARD / BIOS CARD (phan cung bo mach, PCI)
            // ================================================================

            add("lbl.boardvendor", "Hãng sản xuất card", "Board manufacturer");
            // Row labels for the board maker and the card BIOS. Their help groups follow at
            // boardvendor.* and vbios.*.
            add("lbl.vbios", "BIOS card (VBIOS)", "Video BIOS (VBIOS)");

            add("boardvendor.title", "Hãng sản xuất card (Subsystem Vendor)", "Board manufacturer (Subsystem Vendor)");
            add("boardvendor.abbr", "PCI SUBSYS", "PCI SUBSYS");
            // Explains that the subsystem vendor is the last four digits of the SUBSYS part of the
            // PCI ID. This separates the board maker from the chip maker in the VEN part. Like
            // temp, this group lists tech before explain.
            add("boardvendor.tech", "Mã PCI của card gồm hãng chip (VEN) và hãng làm bo mạch / máy (Subsystem Vendor, 4 số cuối của SUBSYS). Cùng một chip NVIDIA / AMD / Intel, mỗi hãng (Dell, ASUS, MSI...) làm bo mạch, tản nhiệt và BIOS card riêng.", "A card's PCI ID holds the chip maker (VEN) and the board / system maker (Subsystem Vendor, last 4 digits of SUBSYS). For the same NVIDIA / AMD / Intel chip, each maker (Dell, ASUS, MSI...) builds its own board, cooler and card BIOS.");
            add("boardvendor.explain", "Như chiếc xe: động cơ của một hãng, còn khung xe và nội thất do hãng khác lắp ráp.", "Like a car: the engine comes from one maker, the body and interior are built by another.");

            add("vbios.title", "Phiên bản BIOS card đồ họa (VBIOS)", "Video BIOS version (VBIOS)");
            add("vbios.abbr", "VBIOS", "VBIOS");
            // Says the version string comes from the information Windows keeps for the device's
            // driver, not from reading the flash chip directly.
            add("vbios.tech", "Phần mềm điều khiển nằm sẵn trong chip nhớ của card, đặt xung, điện áp, quạt và giới hạn công suất. Chuỗi phiên bản đọc từ thông tin driver Windows lưu cho thiết bị (giống GPU-Z hiển thị).", "Firmware stored on the card's own flash chip that sets clocks, voltages, fans and power limits. The version string is read from the information Windows keeps for the device driver (as GPU-Z shows).");
            add("vbios.explain", "Như \"bộ não khởi động\" riêng của card, chạy trước cả driver.", "Like the card's own \"boot brain\", running even before the driver.");

            // ================================================================
            // X. HANG SAN XUAT CHIP NHO VRAM + LY DO HA XUNG (NVML)
            // ================================================================

            add("lbl.vrammaker", "Hãng chip nhớ VRAM", "VRAM memory vendor");

            // Help for the lbl.vrammaker row. The abbr names the driver API the text says reports
            // the real memory vendor.
            add("vrammaker.title", "Hãng sản xuất chip nhớ của card", "Graphics memory chip vendor");
            add("vrammaker.abbr", "Memory Vendor · NvAPI", "Memory Vendor · NvAPI");
            // Warns that the same card model can carry memory chips from different vendors. The
            // value therefore describes this particular card, not the model in general.
            add("vrammaker.tech", "Các chip nhớ GDDR gắn trên card do hãng khác làm (Samsung, Micron, SK Hynix...). Cùng một mẫu card có thể dùng chip của hãng khác nhau; driver NVIDIA đọc được hãng thật của card trong máy này.", "The GDDR memory chips on the card are made by another company (Samsung, Micron, SK Hynix...). The same card model may use different vendors; the NVIDIA driver reports the real one on this card.");
            add("vrammaker.explain", "Như hãng sản xuất lốp xe gắn trên một mẫu ô tô.", "Like the tyre brand fitted to a car model.");

            // Label for the live throttle reason. Its help group follows directly below.
            add("lbl.throttle", "Lý do hạ xung (thời gian thực)", "Throttle reason (live)");

            add("throttle.title", "Lý do hạ xung - PerfCap Reason", "Throttle reason - PerfCap Reason");
            add("throttle.abbr", "NVML · Clocks Event Reasons", "NVML · Clocks Event Reasons");
            // Lists the four reasons the text explains: Power, Thermal, HW Slowdown and Idle. A
            // reason shown in the row that is not on this list would have no matching explanation
            // here.
            add("throttle.tech", "Driver NVIDIA báo vì sao card đang chạy dưới xung tối đa: Power = chạm giới hạn công suất (TGP), Thermal = chạm ngưỡng nhiệt, HW Slowdown = phần cứng chủ động hạ, Idle = card đang nghỉ.", "The NVIDIA driver reports why the card runs below its maximum clock: Power = power limit (TGP) reached, Thermal = temperature limit reached, HW Slowdown = hardware-initiated slowdown, Idle = the card is idle.");
            add("throttle.explain", "Như đèn báo trên xe cho biết vì sao xe đang tự giảm tốc.", "Like a dashboard light telling you why the car is slowing itself down.");

            // Hands back the local list with every entry in insertion order. The method keeps no
            // reference to it, so the caller owns the returned list outright.
            return d;
        }
    }
}
