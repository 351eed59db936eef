using System.Text;

namespace SysInfoWpf.Services;

// Tính toán thuần, không ghi Registry: xem trước hiển thị cho trang Tối ưu và UI.
public static partial class TweakLogic
{
    // Xem trước cho toàn bộ ca Áp dụng. Đọc giá trị hiện tại qua reg, không đụng hệ thống.
    public static string PreviewText(IEnumerable<Tweak> tweaks, IReg reg, bool isAdmin)
    {
        StringBuilder sb = new();
        foreach (var t in tweaks)
        {
            sb.Append("• ").AppendLine(Name(t));
            // The checks follow Apply's order, so the preview shows the same reason Apply would
            // give first.
            if (TouchesSecurity(t))
            { sb.AppendLine("   " + L("Bị chặn: đụng tới thiết lập bảo mật.", "Blocked: touches a security setting.")); continue; }
            if (!BuildOk(t))
            { sb.AppendLine("   " + BuildReason(t) + L(" — sẽ bỏ qua.", " — will be skipped.")); continue; }
            if (IsManaged(t, reg))
            { sb.AppendLine("   " + L("Bị chính sách quản lý (Group Policy/MDM) — sẽ bỏ qua.", "Managed by policy (Group Policy/MDM) — will be skipped.")); continue; }
            if (IsUnavailable(t, reg))
            { sb.AppendLine("   " + L("Không có trên bản Windows này — sẽ bỏ qua.", "Not available on this Windows — will be skipped.")); continue; }
            // There is no continue here. The values are still listed so the user sees what a run
            // as Administrator would change.
            if (t.NeedsAdmin && !isAdmin)
                sb.AppendLine("   " + L("Cần chạy EVVOVO bằng Administrator — sẽ bỏ qua.", "Needs EVVOVO running as Administrator — will be skipped."));
            foreach (var o in t.Ops)
            {
                var cur = Safe(() => reg.Read(o.Ref));
                // Missing services and features are skipped, as in Apply, so they are not shown as
                // being turned on.
                if (IsComponent(o.Ref.Hive) && !cur.Exists) continue;
                var mark = cur.Matches(o.Kind, o.Target) ? L("   (đã đúng)", "   (already set)") : "";
                // Giá trị dịch vụ/tính năng hiện dạng dễ đọc; kiểu lạ hoặc chưa có hiện chú thích thay cho giá trị.
                var c = cur.Exists && cur.Kind != Kind.Other ? ShowValue(o.Ref, cur.Value!) : Show(cur);
                sb.AppendLine($"   {o.Ref}: {c} → {ShowValue(o.Ref, o.Target)}{mark}");
            }
            if (t.Slow) sb.AppendLine("   " + L("Dùng DISM, có thể mất vài phút.", "Uses DISM; may take a few minutes."));
            if (Note(t).Length > 0) sb.AppendLine("   " + Note(t));
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// This is the fallback for missing values and unknown types, where there is no value to
    /// format.
    /// </summary>
    private static string Show(Snapshot s)
        => s.Exists
            ? (s.Kind != Kind.Other ? s.Value! : L("(kiểu khác)", "(other type)"))
            : L("(chưa có)", "(not set)");

    public static string OutcomeLabel(Outcome o) => o switch
    {
        Outcome.Success => L("Thành công", "Success"),
        Outcome.Partial => L("Một phần", "Partial"),
        Outcome.Failed => L("Thất bại", "Failed"),
        Outcome.Managed => L("Bị chính sách quản lý", "Managed"),
        Outcome.Unsupported => L("Không hỗ trợ", "Unsupported"),
        _ => L("Không rõ", "Unknown"),
    };
}
