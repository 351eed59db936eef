using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SysInfoWpf.Services;

/// <summary>
/// Mô tả delegate đang chờ trong hàng đợi. Async → tên kiểu state machine (đoạn sau await); closure bọc
/// delegate khác → đi vào delegate bên trong; còn lại → tên method.
/// </summary>
public static class DelegateDescriber
{
    /// <summary>
    /// Caps the walk at 8 hops; past that, the method of the last delegate reached is named.
    /// </summary>
    private const int MaxDepth = 8;
    /// <summary>
    /// Delegates override Equals to compare target and method, so identity comparison is used to
    /// keep two distinct delegates from counting as one visit.
    /// </summary>
    private sealed class RefEq : IEqualityComparer<object>
    {
        public static readonly RefEq I = new();
        public new bool Equals(object? a, object? b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
    }

    public static string Describe(Delegate? d)
    {
        if (d is null) return "?";
        var seen = new HashSet<object>(RefEq.I);   // chống vòng lặp
        var cur = d;
        for (int depth = 0; depth < MaxDepth; depth++)
        {
            if (cur is null || !seen.Add(cur)) break;       // null hoặc vòng lặp → dừng
            var target = cur.Target;                          // null = static method
            if (target is null) return Name(cur.Method);
            var tt = target.GetType();
            // hộp state machine của async → lấy field StateMachine
            object? sm = null;
            try
            {
                // The public field is tried first; the non-public one only when the first is
                // absent or null.
                sm = tt.GetField("StateMachine", BindingFlags.Instance | BindingFlags.Public)?.GetValue(target)
                   ?? tt.GetField("m_stateMachine", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(target);
            }
            catch (System.Exception)
            {
                // đọc field lỗi → bỏ qua, thử delegate lồng bên trong
                sm = null;
            }
            if (sm is not null) return "đoạn sau await trong " + sm.GetType().FullName;
            // Closure bọc delegate khác: đi vào field delegate đầu tiên chưa thăm để lấy delegate bên trong.
            Delegate? next = null;
            foreach (var fld in tt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!typeof(Delegate).IsAssignableFrom(fld.FieldType)) continue;
                object? fv;
                try { fv = fld.GetValue(target); } catch (System.Exception) { continue; }
                // Only the first unvisited delegate field in reflection order is followed, so a
                // closure that points back to an earlier delegate cannot loop.
                if (fv is Delegate f && !seen.Contains(f)) { next = f; break; }
            }
            if (next is null) return Name(cur.Method);         // không có inner → dùng method outer
            cur = next;
        }
        return Name((cur ?? d).Method);
    }

    public static string Name(MethodInfo m)
    {
        if (m is null) return "?";
        var dt = m.DeclaringType;
        // Ordinal prefix match on the generic box type; its last generic argument is taken as the
        // state machine type.
        if (dt is not null && dt.IsGenericType && dt.Name.StartsWith("AsyncStateMachineBox", System.StringComparison.Ordinal))
        {
            var args = dt.GetGenericArguments();
            return "đoạn sau await trong " + args[^1].FullName;
        }
        return (dt?.FullName ?? "?") + "." + m.Name;
    }
}
