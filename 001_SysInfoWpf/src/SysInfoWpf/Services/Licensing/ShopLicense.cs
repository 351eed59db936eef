/*
 * Turns a licensing policy, a validated lease and a clock-rollback flag into a display status, and
 * formats the remaining time and expiry for users. ShopStatus.From picks one kind by checking, in
 * order: policy not enforced, clock rollback, no lease, perpetual, then time left. Text and
 * LeftText render that status. ShopRequest builds a pipe-separated canonical string from request
 * and hardware fields for signing.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Localization;

namespace SysInfoWpf.Services.Licensing
{
    // =============================================
    // CHẾ ĐỘ BẢN QUYỀN DOANH NGHIỆP (SHOP) — CLIENT
    // =============================================

    // Trạng thái bản quyền hiển thị cho người dùng.
    public sealed class ShopStatus
    {
        /// <summary>
        /// Text also returns this for any kind it does not list explicitly.
        /// </summary>
        public const string NotActivatedText =
            "Chưa kích hoạt bản quyền — bấm Kích hoạt bản quyền để đăng nhập tài khoản EVVOVO";
        public const string ClockText =
            "Đồng hồ máy bị chỉnh — kết nối Internet để kiểm tra lại";
        public const string ReconfirmText =
            "Bản quyền vĩnh viễn offline cần xác nhận lại — hãy kết nối Internet 1 lần để tiếp tục dùng";

        /// <summary>
        /// From sets PlanName and Source from the lease, turning null into an empty string.
        /// </summary>
        public string PlanName = "";
        public string Source = "";

        // Hiển thị (XAML/VM) thay vì đổi chuỗi từng cái một.
        public string SourceText()
        {
            string source = Source;
            // The first match among the four table strings wins; an unmatched or empty Source
            // yields an empty label.
            if (source == StringTable.StringResource204()) return "Lần xác nhận gần nhất";
            if (source == StringTable.StringResource176()) return "Kích hoạt (lần sau có mạng sẽ tự xác nhận)";
            if (source == StringTable.StringResource205()) return "Mới kích hoạt (chưa xác nhận Internet)";
            if (source == StringTable.StringResource206()) return "Vừa xác nhận";
            return "";
        }
        public string SourceShort()
        {
            string source = Source;
            // Two different sources share the same short label here, so SourceShort alone cannot
            // tell them apart.
            if (source == StringTable.StringResource204()) return "Mạng";
            if (source == StringTable.StringResource176()) return "Offline";
            if (source == StringTable.StringResource205()) return "Xác nhận lần đầu";
            if (source == StringTable.StringResource206()) return "Mạng";
            return "";
        }

        /// Thời gian còn lại ở dạng "HH:MM:SS" (<24h) hoặc "Nd 00:00:00" (≥24h).
        public static string LeftText(long seconds, int daysLeft)
        {
            // For example, 3725 seconds gives "Còn 01:02:05". Negative values and values of 86400
            // or more fall through to the day form, so daysLeft 2 gives "Còn 2d 00:00:00".
            if (seconds >= 0 && seconds < 86400)
                return "Còn " + (seconds / 3600).ToString("00", CultureInfo.InvariantCulture) + ":"
                    + (seconds / 60 % 60).ToString("00", CultureInfo.InvariantCulture)
                    + ":" + (seconds % 60).ToString("00", CultureInfo.InvariantCulture);
            return "Còn " + daysLeft + "d 00:00:00";
        }
        /// <summary>
        /// ExpiresAt, DaysLeft and SecondsLeft are filled only for Activated; every other kind
        /// leaves them at 0.
        /// </summary>
        public ShopStatusKind Kind;
        public long ExpiresAt;
        public int DaysLeft;
        public long SecondsLeft;

        public static ShopStatus From(ShopPolicy policy, ShopLease validLease,
            bool clockRollback, long effectiveNow)
        {
            // The check order matters: an unenforced policy wins over a clock rollback, and a
            // rollback wins over a missing lease.
            policy ??= ShopPolicy.Floor();
            if (!policy.Enforce) return new ShopStatus { Kind = ShopStatusKind.NotRequired };
            if (clockRollback) return new ShopStatus { Kind = ShopStatusKind.ClockRollback };
            if (validLease == null) return new ShopStatus { Kind = ShopStatusKind.NotActivated };

            string plan = validLease.Plan ?? "";
            string src = validLease.Src ?? "";

            // Bản vĩnh viễn: gắn cờ perpetual hoặc hạn hiển thị = 0.
            if (validLease.Perpetual)
                return new ShopStatus
                {
                    Kind = ShopStatusKind.Perpetual,
                    PlanName = plan,
                    Source = src
                };

            // A zero display expiry is treated the same as the perpetual flag.
            long displayExpiry = validLease.DisplayExpiresAt;
            if (displayExpiry == 0)
                return new ShopStatus
                {
                    Kind = ShopStatusKind.Perpetual,
                    PlanName = plan,
                    Source = src
                };

            // A lease whose expiry has already passed reads as NotActivated, the same as having no
            // lease. Days round up: 90000 seconds gives 90000/86400 ≈ 1.04, so DaysLeft is 2,
            // while exactly 86400 gives 1.
            long seconds = displayExpiry - effectiveNow;
            if (seconds <= 0)
                return new ShopStatus { Kind = ShopStatusKind.NotActivated };

            // seconds KHÔNG clamp ở 86400: >=24h → "Nd 00:00:00";
            // <24h → "HH:MM:SS".
            return new ShopStatus
            {
                Kind = ShopStatusKind.Activated,
                ExpiresAt = displayExpiry,
                SecondsLeft = Math.Max(0, seconds),
                // Đủ 24h = 1 NGÀY, phần lẻ làm tròn lên.
                DaysLeft = (int)Math.Max(0,
                    Math.Ceiling(seconds / 86400.0)),
                PlanName = plan,
                Source = src
            };
        }

        /// <summary>
        /// NotRequired counts as inactive here, even though Text shows it with a check mark.
        /// </summary>
        public bool IsActive => Kind == ShopStatusKind.Activated || Kind == ShopStatusKind.Perpetual;

        // Render text theo đồng hồ user (và nhãn VĨNH VIỄN cho bản vĩnh viễn).
        // Dùng chung cho UI + overlay.
        public string Text(Func<long, DateTime> toLocal = null)
        {
            switch (Kind)
            {
                case ShopStatusKind.Activated:
                    // Without a converter, the expiry is shown in UTC. Under 24 hours left it
                    // shows a time of day; otherwise it shows a date.
                    DateTime local = toLocal != null
                        ? toLocal(ExpiresAt)
                        : DateTimeOffset.FromUnixTimeSeconds(ExpiresAt).UtcDateTime;
                    return "✓ Đang hoạt động — " + LeftText(SecondsLeft, DaysLeft)
                        + " (hết hạn lúc " + local.ToString(SecondsLeft < 86400
                            ? "HH:mm:ss" : "dd/MM/yyyy", CultureInfo.InvariantCulture) + ")";
                case ShopStatusKind.Perpetual:
                    return "✓ Đang hoạt động — VĨNH VIỄN";
                case ShopStatusKind.ClockRollback: return ClockText;
                case ShopStatusKind.NotRequired: return "✓ Đang hoạt động";
                default: return NotActivatedText;
            }
        }
    }

    // Chuỗi cần ký (tách trường bằng '|').
    public static class ShopRequest
    {
        /// <summary>
        /// Fields are joined in a fixed order, so any change to order or format changes the signed
        /// string. A null hw becomes a new ShopHwSet. The Tpm segment is added only when it is
        /// non-empty, and the version segment only when appVersion is non-null. For example,
        /// appVersion "1.2" with tampered false ends the string with "|v1.2|notamper".
        /// </summary>
        public static string Canonical(string mode, long ts, string nonce,
            string ssidProof, ShopHwSet hw, string installId,
            string appVersion = null, bool tampered = false)
        {
            hw ??= new ShopHwSet();
            return "EVVOVO-USBv1|" + mode + "|" + ts.ToString(CultureInfo.InvariantCulture)
                + "|" + nonce + "|" + ssidProof + "|" + hw.Uuid + "|" + hw.SystemSerial
                + "|" + hw.Board + "|" + installId
                + (string.IsNullOrEmpty(hw.Tpm) ? "" : "|" + hw.Tpm)
                + (appVersion == null ? "" : "|v" + appVersion + "|"
                   + (tampered ? "tampered" : "notamper"));
        }
    }
}
