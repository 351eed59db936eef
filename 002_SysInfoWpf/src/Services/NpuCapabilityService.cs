/*
 * Turns an NPU or GPU capability check that ended in Fail or Warn into a Remediation: a cause,
 * ordered steps, an optional update hint and a search query. The advice is chosen by the check's
 * exact title and, for a few titles, by its detail text or state. For(NpuCheck) stores the result
 * on the check itself, so the title switch normally runs once per check, while For(title, state,
 * detail) does the matching. GoogleSearchUrl and OpenGoogleSearch turn a SearchQuery into a search
 * page opened in the default browser. Checks in any other state get null, and callers must handle
 * that.
 */
using System;
using System.Diagnostics;

namespace SysInfoWpf.Services;

/// <summary>HƯỚNG DẪN SỬA và search link dài, mở Google để xem cách sửa thực tế.</summary>
public sealed class Remediation
{
    /// <summary>
    /// Fields start as empty strings and an empty array rather than null, so display code can use
    /// them directly; UpdateHint stays empty unless a case below sets it.
    /// </summary>
    public string Title = "", Cause = "";
    public string[] Steps = Array.Empty<string>();
    public string UpdateHint = "";
    /// <summary>
    /// Plain search text, not a URL; GoogleSearchUrl builds the link from it.
    /// </summary>
    public string SearchQuery = "";
}

/// <summary>
/// Holds no state of its own; every branch below builds a new Remediation, so two checks never
/// share one instance.
/// </summary>
public static class NpuRemediation
{
    /// <summary>
    /// Fallback only, used when SpecSearch.Url returns null, in which case the link carries no
    /// query at all.
    /// </summary>
    private const string GoogleBase = "https://www.google.com/search?q=";

    /// <summary>Link tìm kiếm Google cho truy vấn (để xem cách sửa chi tiết).</summary>
    public static string GoogleSearchUrl(string query)
        => SpecSearch.Url(query, preferGoogle: true) ?? GoogleBase;

    /// <summary>
    /// Returns false rather than throwing when the launch throws; true only means the shell
    /// accepted the request, not that a page loaded.
    /// </summary>
    public static bool OpenGoogleSearch(string query)
    {
        try
        {
            // UseShellExecute lets the shell hand the URL to the default browser; Process.Start
            // may return null here, hence the ?., and any Process it returns is disposed at once
            // because nothing waits on it.
            Process.Start(new ProcessStartInfo { FileName = GoogleSearchUrl(query), UseShellExecute = true })?.Dispose();
            return true;
        }
        catch { return false; }
    }

    /// <summary>Cached per check: found it once, never recompute.</summary>
    public static Remediation For(NpuCheck c)
    {
        // A null check yields null instead of throwing, the same result as a check that needs no
        // fix.
        if (c == null) return null;
        // ??= stores the remediation on the check, so later calls return that same object even if
        // the check's state or detail change afterwards; a null result is not kept, so a check
        // that moves to Fail or Warn later still gets advice.
        return c.Remediation ??= For(c.Title, c.State, c.Detail);
    }

    /// <summary>
    /// Matching uses exact, case-sensitive title text, so a title worded differently where the
    /// checks are built falls into the generic default branch. A null title or detail is treated as
    /// an empty string.
    /// </summary>
    public static Remediation For(string title, NpuCheckState state, string detail)
    {
        // Pass and any other state return null here; only Fail and Warn produce advice.
        if (state is not (NpuCheckState.Fail or NpuCheckState.Warn)) return null;
        string t = title ?? "", d = detail ?? "";

        switch (t)
        {
            case "Thiết bị NPU trong Windows":
                // The detail chooses between two causes: text starting with "Không thấy NPU"
                // (ordinal, case-sensitive) means no device was found and leads to BIOS and model
                // advice; any other detail, including an empty one, is treated as an NPU that is
                // present but reporting an error.
                return d.StartsWith("Không thấy NPU", StringComparison.Ordinal)
                    ? new Remediation
                    {
                        Title = t,
                        Cause = "Windows không thấy thiết bị NPU nào (chip không có NPU, NPU tắt trong BIOS, hoặc chưa cài driver).",
                        Steps = new[]
                        {
                            "Vào BIOS/UEFI kiểm tra mục NPU / AI Accelerator đã bật chưa (tên mục khác nhau theo hãng máy).",
                            "Kiểm tra lại model máy trên trang hỗ trợ của hãng xem chip có NPU không.",
                            "Cài driver NPU từ trang hỗ trợ của hãng máy rồi chạy lại kiểm tra trong EVVOVO."
                        },
                        SearchQuery = "laptop không nhận NPU bật NPU trong BIOS"
                    }
                    : new Remediation
                    {
                        Title = t,
                        Cause = "NPU có trong Device Manager nhưng báo lỗi — thường do driver lỗi/thiếu hoặc xung đột.",
                        Steps = new[]
                        {
                            "Mở Device Manager → tìm thiết bị NPU → xem mã lỗi cụ thể.",
                            "Gỡ driver NPU rồi cài lại bản mới nhất từ trang hỗ trợ của hãng máy.",
                            "Chạy Windows Update + khởi động lại máy, rồi chạy lại kiểm tra trong EVVOVO."
                        },
                        SearchQuery = "NPU Device Manager mã lỗi cài lại driver"
                    };

            case "Driver NPU của hãng":
                // Unlike the NPU device case, this looks for "Chưa có driver" anywhere in the
                // detail, still with an ordinal comparison.
                if (d.IndexOf("Chưa có driver", StringComparison.Ordinal) >= 0)
                    return new Remediation
                    {
                        Title = t,
                        Cause = "Chưa có driver NPU của hãng nên Windows chưa dùng được NPU.",
                        Steps = new[]
                        {
                            "Tải driver NPU đúng model máy từ trang hỗ trợ của hãng máy (Intel AI Boost / AMD Ryzen AI / Qualcomm Hexagon tùy chip).",
                            "Cài đặt driver, khởi động lại máy.",
                            "Chạy lại bài kiểm tra trong EVVOVO."
                        },
                        SearchQuery = "tải driver NPU Intel AI Boost AMD Ryzen AI Qualcomm Hexagon"
                    };
                // Every other detail for this title gets the out-of-date driver advice; no driver
                // age is tested here, yet its Cause text states the 18-month figure as fact.
                return new Remediation
                {
                    Title = t,
                    Cause = "Driver NPU đã hơn 18 tháng — bản mới thường nhanh hơn và hỗ trợ thêm mô hình AI.",
                    Steps = new[]
                    {
                        "Tải driver NPU mới nhất từ trang hỗ trợ của hãng máy hoặc Intel Download Center.",
                        "Cài đặt driver, khởi động lại máy, rồi chạy lại kiểm tra."
                    },
                    UpdateHint = "Ưu tiên driver trên trang hỗ trợ của hãng máy (đúng model) trước.",
                    SearchQuery = "cập nhật driver NPU mới nhất"
                };

            // Fixed advice whatever the state or detail; its UpdateHint tells the user to read the
            // DXCore diagnostic line before blaming the driver.
            case "Windows ML / DXCore nhìn thấy NPU":
                return new Remediation
                {
                    Title = t,
                    Cause = "EVVOVO chưa ghép được NPU với adapter DXCore nào — có thể do NPU tắt trong BIOS, driver đăng ký kiểu khác, hoặc DXCore không liệt kê adapter này.",
                    Steps = new[]
                    {
                        "Xem dòng “Chẩn đoán DXCore” bên dưới để biết DXCore thực tế thấy những adapter nào.",
                        "Kiểm tra NPU đã bật trong BIOS/UEFI chưa (mục NPU / AI Accelerator).",
                        "Cài lại sạch driver NPU bằng Intel DSA (Intel Driver & Support Assistant) hoặc gói driver trên trang hỗ trợ của hãng máy — gỡ bản cũ trước khi cài lại.",
                        "Chạy Windows Update + khởi động lại máy, rồi chạy lại bài kiểm tra trong EVVOVO."
                    },
                    UpdateHint = "Đừng vội kết luận driver cũ — xem chẩn đoán DXCore trước; nếu DXCore thấy adapter nhưng không ghép được, gửi dòng chẩn đoán đó cho hãng máy.",
                    SearchQuery = "Intel AI Boost NPU driver chưa đăng ký DXCore Windows 11"
                };

            // This case and the next ones up to the GPU checks ignore state and detail, so Warn
            // and Fail get the same text.
            case "Mở thiết bị DirectX 12 trên NPU":
                return new Remediation
                {
                    Title = t,
                    Cause = "Driver NPU chưa hỗ trợ DirectX 12 / MCDM nên EVVOVO không mở được thiết bị D3D12 trên NPU.",
                    Steps = new[]
                    {
                        "Cập nhật driver NPU mới nhất từ trang hỗ trợ của hãng máy.",
                        "Chạy Windows Update (cần Windows 11 24H2 trở lên cho NPU chỉ-ML).",
                        "Khởi động lại máy và chạy lại kiểm tra."
                    },
                    SearchQuery = "NPU D3D12CreateDevice driver MCDM Windows 11 24H2"
                };

            case "Hàng lệnh tính toán (Compute Queue)":
                return new Remediation
                {
                    Title = t,
                    Cause = "Không tạo được hàng lệnh Compute trên NPU — một số phần mềm AI có thể không gửi việc được cho NPU.",
                    Steps = new[]
                    {
                        "Cập nhật driver NPU mới nhất từ trang hỗ trợ của hãng máy.",
                        "Chạy Windows Update + khởi động lại máy.",
                        "Chạy lại kiểm tra; nếu vẫn lỗi, kiểm tra driver trên trang hỗ trợ của hãng máy."
                    },
                    SearchQuery = "NPU Compute Queue không tạo được driver"
                };

            // The Cause assumes the counter is missing because of the Windows build or the driver;
            // no version is checked here.
            case "Bộ đếm tải NPU (Task Manager)":
                return new Remediation
                {
                    Title = t,
                    Cause = "Windows chưa công bố tải NPU qua bộ đếm Task Manager.",
                    Steps = new[]
                    {
                        "Nâng cấp lên Windows 11 24H2 trở lên.",
                        "Cập nhật driver NPU mới nhất từ trang hỗ trợ của hãng máy.",
                        "Khởi động lại máy và chạy lại kiểm tra."
                    },
                    SearchQuery = "Task Manager không hiện cột NPU Windows 11 24H2"
                };

            // Any Fail or Warn on this check is explained as Windows 10; a different reason
            // reported in the detail is not read.
            case "Phiên bản Windows":
                return new Remediation
                {
                    Title = t,
                    Cause = "Máy đang chạy Windows 10 — NPU chỉ dùng được qua phần mềm riêng của hãng, thiếu nhiều tính năng AI của Windows 11.",
                    Steps = new[]
                    {
                        "Kiểm tra máy đủ điều kiện lên Windows 11 (PC Health Check trên trang Microsoft).",
                        "Nâng cấp lên Windows 11 24H2 qua Windows Update.",
                        "Cài driver NPU mới nhất rồi chạy lại kiểm tra."
                    },
                    SearchQuery = "nâng cấp Windows 10 lên Windows 11 24H2 NPU"
                };

            // Fixed GPU advice; the detail text is not consulted.
            case "Card đồ họa (GPU) cho AI":
                return new Remediation
                {
                    Title = t,
                    Cause = "Không tìm thấy card đồ họa phần cứng hỗ trợ DirectX Compute.",
                    Steps = new[]
                    {
                        "Mở Device Manager → Display adapters: kiểm tra card có bị tắt / báo lỗi không.",
                        "Cài driver GPU mới nhất từ NVIDIA / AMD / Intel hoặc trang hỗ trợ của hãng máy.",
                        "Khởi động lại máy và chạy lại kiểm tra."
                    },
                    SearchQuery = "GPU không nhận Device Manager cài driver NVIDIA AMD Intel"
                };

            // Only Fail and Warn reach this switch, so state != Fail selects exactly Warn; the
            // Warn text carries an UpdateHint saying no driver change is needed, while the Fail
            // text points at driver updates.
            case "Kiểm tra GPU có hỗ trợ AI phần cứng không":
                // Warn => that exact card lacks AI cores (real limit, needs new GPU); otherwise device/driver problem.
                return state != NpuCheckState.Fail
                    ? new Remediation
                    {
                        Title = t,
                        Cause = "GPU không có nhân AI chuyên dụng (Tensor / XMX) — AI chạy nhờ trên nhân đồ họa, chậm hơn và tốn điện hơn.",
                        Steps = new[]
                        {
                            "Dùng mô hình AI nhỏ / bản lượng tử hóa (INT8) để chạy vừa GPU này.",
                            "Đóng ứng dụng nặng khác khi chạy AI.",
                            "Muốn chạy mô hình lớn nhanh hơn, cân nhắc GPU có nhân Tensor / XMX hoặc máy có NPU."
                        },
                        UpdateHint = "Đây là giới hạn phần cứng, không phải lỗi — không cần sửa driver.",
                        SearchQuery = "GPU không có Tensor Core chạy AI mô hình nhỏ INT8"
                    }
                    : new Remediation
                    {
                        Title = t,
                        Cause = "GPU không mở được thiết bị phần cứng để kiểm tra DirectX 12 / DirectML, hoặc không hỗ trợ DirectX 12 Compute.",
                        Steps = new[]
                        {
                            "Cập nhật driver GPU mới nhất từ trang hãng card / hãng máy.",
                            "Chạy Windows Update + khởi động lại máy.",
                            "Chạy lại kiểm tra; GPU quá cũ có thể không hỗ trợ DirectX 12 Compute."
                        },
                        SearchQuery = "GPU không hỗ trợ DirectX 12 Compute DirectML driver"
                    };

            // The Cause allows that AI software may need its own DirectML copy, but the steps stay
            // limited to Windows Update and the GPU driver.
            case "DirectML / Windows ML trên GPU":
                return new Remediation
                {
                    Title = t,
                    Cause = "DirectML trên GPU chưa mở được — phần mềm AI có thể phải dùng bản DirectML đi kèm riêng.",
                    Steps = new[]
                    {
                        "Chạy Windows Update để nhận DirectML mới nhất.",
                        "Cập nhật driver GPU từ trang hãng card / hãng máy.",
                        "Chạy lại kiểm tra."
                    },
                    SearchQuery = "DirectML GPU không mở được Windows Update driver"
                };

            // The Cause is the same whatever VRAM amount was measured; the detail holding the
            // numbers is not used.
            case "Bộ nhớ phục vụ mô hình AI (VRAM / Shared RAM)":
                return new Remediation
                {
                    Title = t,
                    Cause = "VRAM riêng hạn chế cho mô hình AI lớn.",
                    Steps = new[]
                    {
                        "Đóng ứng dụng đang chiếm VRAM (game, trình duyệt nhiều tab, phần mềm render).",
                        "Chọn mô hình AI nhỏ hơn / bản lượng tử hóa (INT8 / INT4).",
                        "Trên laptop iGPU, tăng RAM hệ thống giúp phần RAM chia sẻ lớn hơn (không thay thế được VRAM thật)."
                    },
                    SearchQuery = "VRAM thấp chạy mô hình AI nhỏ INT8"
                };

            // Any failed or warned run of this benchmark gets this text; the throughput figures in
            // the detail are not read.
            case "Đo thông lượng AI Shader thực tế trên GPU":
                return new Remediation
                {
                    Title = t,
                    Cause = "Bài đo Compute Shader trên GPU không chạy xong — thường do driver, VRAM đầy, hoặc ứng dụng khác đang giữ GPU.",
                    Steps = new[]
                    {
                        "Đóng game / phần mềm render / ứng dụng đang dùng GPU.",
                        "Cập nhật driver GPU mới nhất.",
                        "Khởi động lại máy và chạy lại bài đo."
                    },
                    SearchQuery = "đo hiệu năng GPU Compute Shader lỗi driver VRAM"
                };

            case "Khả năng vận hành mô hình AI thực tế":
                return new Remediation
                {
                    Title = t,
                    Cause = "GPU chưa chạy được mô hình AI thực tế trong bài kiểm tra.",
                    Steps = new[]
                    {
                        "Cập nhật driver GPU + Windows Update, khởi động lại máy.",
                        "Thử mô hình nhỏ hơn nếu VRAM hạn chế.",
                        "Chạy lại kiểm tra."
                    },
                    SearchQuery = "GPU không chạy được mô hình AI DirectML"
                };

            // Covers a D3D12/DirectML check that did not complete; its steps are the same driver,
            // Windows Update and rerun sequence used by the other GPU cases.
            case "Kiểm tra DirectX 12 & DirectML trên GPU":
                return new Remediation
                {
                    Title = t,
                    Cause = "Chưa kiểm tra trọn vẹn D3D12 / DirectML trên GPU.",
                    Steps = new[]
                    {
                        "Cập nhật driver GPU mới nhất.",
                        "Chạy Windows Update + khởi động lại máy.",
                        "Chạy lại kiểm tra."
                    },
                    SearchQuery = "GPU DirectX 12 DirectML kiểm tra không trọn vẹn driver"
                };

            // Unknown titles still get advice: the Cause reuses the detail when it is non-empty,
            // and SearchQuery is the title itself. For example, title "X" with detail "timeout"
            // yields Cause "timeout" and query "X", while an empty title gives an empty query.
            default:
                return new Remediation
                {
                    Title = t,
                    Cause = d.Length > 0 ? d : "Bước kiểm tra này báo lỗi / cần xem.",
                    Steps = new[]
                    {
                        "Cập nhật driver của thiết bị liên quan từ trang hỗ trợ của hãng máy (không dùng driver lạ).",
                        "Chạy Windows Update + khởi động lại máy.",
                        "Chạy lại bài kiểm tra trong EVVOVO; nếu lỗi còn, tra cứu từ khóa bên dưới."
                    },
                    SearchQuery = t
                };
        }
    }
}
