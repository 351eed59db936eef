using System;

namespace SysInfoWpf.Services
{
    // Lõi phân tích TRẠNG THÁI TPM — logic thuần, dựng kết luận từ các
    // giá trị đọc được (SpecVersion / có TPM / Bật / Kích hoạt / Sở hữu).
    public sealed class TpmStatus
    {
        /// <summary>Nhãn kết luận (tiếng Việt).</summary>
        public string Verdict;
        /// <summary>Chi tiết phiên bản/spec và các cờ trạng thái.</summary>
        public string Detail;
        /// <summary>True chỉ khi TPM 2.0 không bị báo TẮT hay CHƯA KÍCH HOẠT
        /// (đủ điều kiện Windows 11).</summary>
        public bool ReadyForWindows11;
        /// <summary>Không đọc được trạng thái TPM.</summary>
        public bool Unreadable;

        /// <summary>
        /// Hàm lõi THUẦN dựng nhãn kết luận. Các tham số `bool?` nullable cố ý:
        /// null nghĩa là 'không xác định', không bị coi là 'tắt'.
        /// </summary>
        public static TpmStatus FromParts(
            bool present,
            string specVersion,
            bool? enabled,
            bool? activated,
            bool? owned,
            string manufacturerVersion)
        {
            var major = ParseSpecVersionMajor(specVersion);
            string ver = string.IsNullOrWhiteSpace(specVersion)
                ? L("không rõ phiên bản", "unknown version")
                : "SpecVersion " + specVersion.Trim();
            // When given, the vendor text is appended in every branch, including the no-TPM
            // detail.
            string vendor = string.IsNullOrWhiteSpace(manufacturerVersion)
                ? ""
                : L(" · Hãng/phiên bản: ", " · Vendor/version: ") + manufacturerVersion.Trim();
            string flags =
                L("Bật: ", "Enabled: ") + BoolText(enabled) +
                L(" · Kích hoạt: ", " · Activated: ") + BoolText(activated) +
                L(" · Sở hữu: ", " · Owned: ") + BoolText(owned);

            // Checks run in this order: absent, then TPM 1.x, then, for 2.x, an explicit false in
            // Enabled or Activated. Owned only appears in Detail and never affects the verdict.
            if (!present)
            {
                return new TpmStatus
                {
                    Verdict = "Không có TPM trên máy này",
                    Detail =
                        "WMI Win32_Tpm không trả về thiết bị nào — máy không có chip TPM " +
                        "(hoặc TPM bị tắt sâu trong BIOS/UEFI tới mức hệ điều hành không thấy)." + vendor,
                    ReadyForWindows11 = false,
                };
            }

            if (major == "1")
            {
                return new TpmStatus
                {
                    Verdict = "Có TPM 1.2 — KHÔNG đủ cho Windows 11 (cần TPM 2.0)",
                    Detail = ver + vendor + " · " + flags,
                    ReadyForWindows11 = false,
                };
            }

            if (major == "2")
            {
                if (enabled == false) // note: explicit false only (null = unknown, never treated as off)
                {
                    return new TpmStatus
                    {
                        Verdict = "Có TPM 2.0 nhưng CHƯA BẬT (cần bật trong BIOS/UEFI)",
                        Detail = ver + vendor + " · " + flags,
                        ReadyForWindows11 = false,
                    };
                }
                if (activated == false)
                {
                    return new TpmStatus
                    {
                        Verdict = "Có TPM 2.0 nhưng CHƯA KÍCH HOẠT",
                        Detail = ver + vendor + " · " + flags,
                        ReadyForWindows11 = false,
                    };
                }
                // A null Enabled or Activated still counts as ready, so only an explicit false
                // blocks readiness.
                return new TpmStatus
                {
                    Verdict = "Sẵn sàng cho Windows 11 (TPM 2.0)",
                    Detail = ver + vendor + " · " + flags,
                    ReadyForWindows11 = true,
                };
            }

            // This is reached when the version is blank or starts with neither "1." nor "2.", for
            // example "3.0". The result is never ready.
            return new TpmStatus
            {
                Verdict = "Có TPM nhưng không xác định được phiên bản",
                Detail = ver + vendor + " · " + flags,
                ReadyForWindows11 = false,
            };
        }

        /// <summary>
        /// This is the only path that sets Unreadable, and a blank or null reason is replaced by a
        /// generic one.
        /// </summary>
        public static TpmStatus FromUnavailable(string reason)
        {
            return new TpmStatus
            {
                Verdict = "Không đọc được trạng thái TPM",
                Detail = "không đọc được: " +
                    (string.IsNullOrWhiteSpace(reason)
                        ? "không rõ nguyên nhân"
                        : reason.Trim()),
                ReadyForWindows11 = false,
                Unreadable = true,
            };
        }

        /// <summary>Lấy số phiên bản chính (major) đầu chuỗi WMI SpecVersion,
        /// vd "2.0, 0, 1.59" → "2"; "1.2, ..." → "1". Trả rỗng nếu không
        /// khớp mẫu chuẩn.</summary>
        public static string ParseSpecVersionMajor(string specVersion)
        {
            if (string.IsNullOrWhiteSpace(specVersion)) return "";
            // Only the text before the first comma counts. "2.0, 0, 1.59" gives "2", but a bare
            // "2" without a dot gives "".
            var head = specVersion.Trim().Split(',')[0].Trim();
            if (head.StartsWith("2.", StringComparison.Ordinal)) return "2";
            if (head.StartsWith("1.", StringComparison.Ordinal)) return "1";
            return "";
        }

        private static string BoolText(bool? v)
        {
            if (v == true) return L("Có", "Yes");
            if (v == false) return L("Không", "No");
            return L("Không rõ", "Unknown");
        }

        private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;
    }
}
