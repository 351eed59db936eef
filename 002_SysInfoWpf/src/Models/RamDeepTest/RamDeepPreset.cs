using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SysInfoWpf.Models.RamDeepTest;

/// <summary>
/// Một giai đoạn trong preset: thuật toán + fault model + phạm vi + cách sắp xếp.
/// Ghi rõ fault model (test pattern KHÔNG phải mô phỏng sự cố vật lý) và ordering
/// để hiểu đúng độ phủ, không gọi mọi thuật toán là "quét toàn bộ vật lý".
/// </summary>
public sealed class RamDeepPhaseSpec
{
    //id thuật toán tham chiếu (address-derived, walking, stride, ...)
    [JsonPropertyName("algorithm_id")] public string AlgorithmId { get; set; } = "";
    [JsonPropertyName("name_vi")] public string NameVi { get; set; } = "";
    //fault model người dùng hiểu rõ giữa ổn định và tin cậy cao
    [JsonPropertyName("fault_model")] public string FaultModel { get; set; } = "";
    //bề rộng giá trị được test (8/16/32/64)
    [JsonPropertyName("byte_widths")] public List<int> ByteWidths { get; set; } = new() { 8 };
    //số pattern trong thuật toán này
    [JsonPropertyName("pattern_count")] public int PatternCount { get; set; } = 1;
    // sequential | permuted | small-address-first | large-address-first | random |
    // up-down | down-up — UI ghi rõ ordering để hiểu đúng độ phủ
    [JsonPropertyName("ordering")] public string Ordering { get; set; } = "sequential";
    // single | multi-partitioned | multi — chỉ ảnh hưởng ai giữ range tại thời điểm chạy
    [JsonPropertyName("thread_partition")] public string ThreadPartition { get; set; } = "single";
    /// <summary>
    /// No built-in phase sets CachePolicy, so every built-in phase keeps the enum's default value.
    /// </summary>
    [JsonPropertyName("cache_policy")] public RamDeepCachePolicy CachePolicy { get; set; }
    // Full sweep = quét toàn bộ vùng theo phase; StressOnly chỉ chạy dưới load;
    // Dwell = giữ dữ liệu rồi verify.
    [JsonPropertyName("sweep_kind")] public RamDeepSweepKind SweepKind { get; set; }
    //dwell thời gian giữ pattern (phút), 0 = không dwell
    [JsonPropertyName("dwell_minutes")] public int DwellMinutes { get; set; }
}

/// <summary>
/// Một preset: tập giai đoạn + ngân sách + tiêu chí hoàn tất. UI hiện ước tính thời gian
/// "6–8 giờ hoặc qua đêm" theo dung lượng RAM và tốc độ thực đo; định dạng/dọn dẹp KHÔNG
/// nằm trong ước tính (kế thừa, 3.0.4).
/// </summary>
public sealed class RamDeepPreset
{
    /// <summary>
    /// Id is what tells presets apart, and BuiltIns gives each preset a distinct Id.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("name_vi")] public string NameVi { get; set; } = "";
    [JsonPropertyName("description_vi")] public string DescriptionVi { get; set; } = "";
    [JsonPropertyName("phases")] public List<RamDeepPhaseSpec> Phases { get; set; } = new();
    /// <summary>
    /// The manifest's Validate accepts only 1..100 for a pass budget.
    /// </summary>
    [JsonPropertyName("pass_budget")] public int PassBudget { get; set; } = 1;
    /// <summary>
    /// Null means no time budget. Every built-in preset sets one inside the manifest's 1..1440
    /// range.
    /// </summary>
    [JsonPropertyName("time_budget_minutes")] public int? TimeBudgetMinutes { get; set; }
    [JsonPropertyName("stop_mode")] public RamDeepStopMode StopMode { get; set; }
    /// <summary>
    /// This stays 0 in every built-in preset. Dwell time is set per phase instead: 5 for dwell and
    /// 1 for pause.
    /// </summary>
    [JsonPropertyName("dwell_minutes")] public int DwellMinutes { get; set; }
    [JsonPropertyName("sampling_note")] public string SamplingNote { get; set; } = "";
    [JsonPropertyName("completion_criteria")] public string CompletionCriteria { get; set; } = "";
    /// <summary>
    /// No built-in preset sets Seed, so every preset returned here uses this same default unless
    /// the caller changes it.
    /// </summary>
    [JsonPropertyName("seed")] public ulong Seed { get; set; } = 0x12345678UL;

    /// <summary>
    /// Khởi tạo preset built-in (Quick / Extreme / Standard / Deep / Overnight / Fault Reproduction / Custom).
    /// Preset KHÔNG hứa rộng hơn backend thực có.
    /// </summary>
    public static List<RamDeepPreset> BuiltIns()
    {
        // Each phase spec is created once per call, and the same instance is placed in several
        // presets' Phases lists. Changing a phase through one preset therefore changes it in every
        // preset from that call. Each call returns new objects.
        var addr = new RamDeepPhaseSpec
        {
            AlgorithmId = "address-derived", NameVi = "Baseline — theo địa chỉ",
            FaultModel = "Alias địa chỉ, stuck-at", Ordering = "sequential",
            SweepKind = RamDeepSweepKind.FullSweep
        };
        var walk = new RamDeepPhaseSpec
        {
            AlgorithmId = "walking", NameVi = "Transition — walking 1/0",
            FaultModel = "Lỗi bit lane, coupling", Ordering = "sequential",
            SweepKind = RamDeepSweepKind.FullSweep
        };
        var march = new RamDeepPhaseSpec
        {
            AlgorithmId = "march-c", NameVi = "March C-",
            FaultModel = "Stuck-at, transition, coupling (word-oriented software adaptation)",
            Ordering = "up-down", SweepKind = RamDeepSweepKind.FullSweep
        };
        var rnd = new RamDeepPhaseSpec
        {
            AlgorithmId = "random", NameVi = "Random tái tạo (PRNG)",
            FaultModel = "Lỗi phụ thuộc mẫu dữ liệu", Ordering = "sequential",
            SweepKind = RamDeepSweepKind.FullSweep
        };
        var move = new RamDeepPhaseSpec
        {
            AlgorithmId = "block-move", NameVi = "Transfer — block move",
            FaultModel = "Lỗi copy/di chuyển khối, overlap", Ordering = "sequential",
            SweepKind = RamDeepSweepKind.FullSweep
        };
        var stride = new RamDeepPhaseSpec
        {
            AlgorithmId = "stride", NameVi = "Access geometry — stride",
            FaultModel = "Lỗi theo stride/địa chỉ, đuôi vùng", Ordering = "permuted",
            SweepKind = RamDeepSweepKind.FullSweep
        };
        // This is the only StressOnly phase. It and handoff are the only phases that set
        // ThreadPartition to "multi"; all others keep "single".
        var sustained = new RamDeepPhaseSpec
        {
            AlgorithmId = "mixed", NameVi = "Sustained traffic — hỗn hợp",
            FaultModel = "Lỗi dưới tải cao, nhiễu truy cập", Ordering = "random",
            SweepKind = RamDeepSweepKind.StressOnly, ThreadPartition = "multi"
        };
        // Its FaultModel text names software ordering faults, so errors from this phase are not
        // described as RAM faults.
        var handoff = new RamDeepPhaseSpec
        {
            AlgorithmId = "handoff", NameVi = "Cross-worker handoff",
            FaultModel = "Lỗi ordering/barrier, data race của phần mềm (không phải lỗi RAM)",
            Ordering = "sequential", SweepKind = RamDeepSweepKind.FullSweep, ThreadPartition = "multi"
        };
        // This phase shares AlgorithmId "dwell" with pause below. The two differ only in name and
        // DwellMinutes (5 vs 1), so the id alone does not identify the phase.
        var dwell = new RamDeepPhaseSpec
        {
            AlgorithmId = "dwell", NameVi = "Dwell — giữ mẫu rồi verify",
            FaultModel = "Mất dữ liệu theo thời gian trong điều kiện refresh bình thường (KHÔNG phải raw retention)",
            Ordering = "sequential", SweepKind = RamDeepSweepKind.FullSweep, DwellMinutes = 5
        };
        // confirm appears in extreme, deep, overnight and fault-reproduction, and comes first in
        // fault-reproduction.
        var confirm = new RamDeepPhaseSpec
        {
            AlgorithmId = "confirm", NameVi = "Confirmation — kiểm tra lại vùng lỗi",
            FaultModel = "Phân biệt lỗi tái hiện / thoáng qua", Ordering = "sequential",
            SweepKind = RamDeepSweepKind.FullSweep
        };
        var marchB = new RamDeepPhaseSpec
        {
            AlgorithmId = "march-b", NameVi = "March B",
            FaultModel = "Stuck-at, transition, coupling (17N — mạnh hơn March C- 10N: M1 6 thao tác)",
            Ordering = "up-down", SweepKind = RamDeepSweepKind.FullSweep
        };
        var addrLine = new RamDeepPhaseSpec
        {
            AlgorithmId = "address-line", NameVi = "Address-line — đường địa chỉ",
            FaultModel = "Đường địa chỉ kẹt / lỗi decoder (word 0 vs word 2^k + cặp kề)",
            Ordering = "sequential", SweepKind = RamDeepSweepKind.FullSweep
        };
        var checker = new RamDeepPhaseSpec
        {
            AlgorithmId = "checkerboard", NameVi = "Checkerboard — bàn cờ 00/FF/AA/55",
            FaultModel = "Stuck-at, coupling", Ordering = "sequential",
            SweepKind = RamDeepSweepKind.FullSweep
        };
        var rndInv = new RamDeepPhaseSpec
        {
            AlgorithmId = "moving-inversions-random", NameVi = "Random + inverse — đảo mẫu ngẫu nhiên",
            FaultModel = "Lỗi phụ thuộc mẫu dữ liệu + transition (ghi mẫu ngẫu nhiên, verify, đảo, verify)",
            Ordering = "up-down", SweepKind = RamDeepSweepKind.FullSweep
        };
        var pause = new RamDeepPhaseSpec
        {
            AlgorithmId = "dwell", NameVi = "Retention pause — giữ mẫu 30 giây rồi verify",
            FaultModel = "Mất dữ liệu theo thời gian trong điều kiện refresh bình thường (KHÔNG phải raw retention)",
            Ordering = "sequential", SweepKind = RamDeepSweepKind.FullSweep, DwellMinutes = 1
        };
        // The phase counts written in CompletionCriteria and DescriptionVi (3, 15, 4, 10) must
        // match the Phases lists, and nothing checks this. Time budgets are: quick 30, standard
        // 120, deep 480 (8 h), overnight 600 (10 h), fault-reproduction and custom 60, and extreme
        // 1440 (24 h), which is the ceiling Validate accepts.
        return new List<RamDeepPreset>
        {
            //QUICK — kiểm tra nhanh toàn vùng; < 30 phút. Không phải thay thế Standard.
            new RamDeepPreset
            {
                Id = "quick", NameVi = "Nhanh — Kiểm tra nhanh",
                DescriptionVi = "Kiểm tra nhanh toàn vùng: baseline theo địa chỉ, checkerboard, random. Dùng khi cần kết quả sớm; không thay thế mức Chuẩn/Sâu.",
                Phases = new List<RamDeepPhaseSpec> { addr, checker, rnd },
                PassBudget = 1, TimeBudgetMinutes = 30,
                CompletionCriteria = "Hoàn tất cả 3 pha trong time budget, hoặc hết time budget → INCOMPLETE."
            },
            //EXTREME — mọi mẫu + mọi thuật toán: 15 pha × 2 seed, theo time budget chứ
            //  không hứa hoàn tất toàn bộ.
            new RamDeepPreset
            {
                Id = "extreme", NameVi = "Cực sâu — Kiểm tra cực sâu",
                DescriptionVi = "Mọi mẫu + mọi thuật toán: baseline, walking, March C-, March B, address-line, checkerboard, random, random+inverse, block-move, stride, retention pause 30 giây, sustained, handoff, dwell, confirm — × 2 seed. Rất lâu trên RAM lớn: UI hiện ước tính thời gian thật (hiệu chuẩn 256 MB) và hỏi xác nhận trước khi chạy.",
                Phases = new List<RamDeepPhaseSpec> { addr, walk, march, marchB, addrLine, checker, rnd, rndInv, move, stride, pause, sustained, handoff, dwell, confirm },
                PassBudget = 2, TimeBudgetMinutes = 1440,
                CompletionCriteria = "Hoàn tất tất cả 15 pha × 2 seed trong time budget. Dwell, pause, logging KHÔNG tính vào stress-active time."
            },
            //STANDARD — đủ full suite (không sampled): baseline + transition + random + transfer.
            new RamDeepPreset
            {
                Id = "standard", NameVi = "Standard — Kiểm tra chuẩn",
                DescriptionVi = "Một suite đầy đủ: baseline, transition, random, transfer. Ước tính 1–2 giờ tùy dung lượng/tốc độ (time budget, không bảo đảm hoàn tất mọi thuật toán).",
                Phases = new List<RamDeepPhaseSpec> { addr, walk, rnd, move },
                PassBudget = 1, TimeBudgetMinutes = 120,
                CompletionCriteria = "Hoàn tất cả 4 pha trong time budget, hoặc hết time budget → INCOMPLETE."
            },
            //DEEP — mọi pattern suite, tăng/giảm/stride địa chỉ, ít nhất hai seed/độc lập, single + multi-worker, dwell theo ngân sách.
            new RamDeepPreset
            {
                Id = "deep", NameVi = "Deep — Kiểm tra sâu",
                DescriptionVi = "Toàn bộ pattern suite, tăng/giảm địa chỉ, ít nhất hai seed độc lập (seed + seed^0x9E37), single-worker và multi-worker, dwell theo ngân sách.",
                Phases = new List<RamDeepPhaseSpec> { addr, walk, march, rnd, stride, move, sustained, handoff, dwell, confirm },
                PassBudget = 2, TimeBudgetMinutes = 480,
                CompletionCriteria = "Hoàn tất cả 10 pha × 2 seed trong time budget. Dwell, pause, logging KHÔNG tính vào stress-active time."
            },
            //OVERNIGHT — lịch nhiều suite/seed, mục tiêu 8–12h do người dùng chọn; giữa pha hết giờ thì báo phần còn thiếu.
            new RamDeepPreset
            {
                Id = "overnight", NameVi = "Overnight — Qua đêm",
                DescriptionVi = "Lịch nhiều suite/seed, mục tiêu 8–12 giờ do người dùng chọn. Nếu hết giờ giữa pha thì báo phần còn thiếu (INCOMPLETE).",
                Phases = new List<RamDeepPhaseSpec> { addr, walk, march, rnd, stride, move, sustained, handoff, dwell, confirm },
                PassBudget = 3, TimeBudgetMinutes = 600,
                CompletionCriteria = "Hoàn tất lịch 3 pass trong time budget đã chọn; hết giờ giữa pha → INCOMPLETE kèm phần còn thiếu."
            },
            //FAULT REPRODUCTION — confirmation cùng seed / khác seed / complement, nếu backend còn sở hữu & mapping hợp lệ.
            //  Record reread KHÔNG suy ra pattern gốc; sau reboot engine không ghi lên địa chỉ cũ.
            new RamDeepPreset
            {
                Id = "fault-reproduction", NameVi = "Fault Reproduction — Tái hiện lỗi",
                DescriptionVi = "Tập trung vùng từng lỗi (khi backend còn sở hữu và mapping còn hợp lệ). Sau reboot phải kiểm tra lại ownership, không ghi trực tiếp địa chỉ lịch sử.",
                Phases = new List<RamDeepPhaseSpec> { confirm, rnd },
                PassBudget = 3, TimeBudgetMinutes = 60,
                CompletionCriteria = "Hoàn tất pha confirmation × 3 (cùng seed, seed khác, complement). Lỗi không tái hiện vẫn tồn tại trong báo cáo."
            },
            //CUSTOM — cấu hình người dùng; cảnh báo phạm vi bị giảm (sampled/stride) ngay trong spec.
            new RamDeepPreset
            {
                Id = "custom", NameVi = "Custom — Tùy chỉnh",
                DescriptionVi = "Tự chọn thuật toán và ngân sách. Cảnh báo ngay các phạm vi bị giảm (ví dụ walking sampled chỉ quét 32 MB đầu, không phải toàn vùng).",
                Phases = new List<RamDeepPhaseSpec> { addr, march },
                PassBudget = 1, TimeBudgetMinutes = 60,
                CompletionCriteria = "Theo cấu hình người dùng đã chọn; UI hiện rõ phạm vi bị giảm trước khi chạy."
            },
        };
    }
}
