/*
 * Apply writes a tweak's target values only after it passes the security, build, policy,
 * availability and admin checks, and it records each value's original state in the Store before
 * the first write. Undo reads that record back. It restores a value only where the value still
 * holds what was written, and keeps the entries it could not restore. When there is no backup,
 * Undo can instead use the Windows defaults or the region's defaults. Both methods count verified
 * ops to choose Success, Partial or Failed.
 */
namespace SysInfoWpf.Services;

// Áp dụng và Hoàn tác, kèm sao lưu giá trị gốc trước khi ghi.
public static partial class TweakLogic
{
    /// <summary>
    /// The gates run before any read or write, and their order sets which reason the caller sees
    /// when several apply.
    /// </summary>
    public static (Outcome, string) Apply(Tweak t, IReg reg, Store store, bool isAdmin, Action<Store>? persist = null)
    {
        if (TouchesSecurity(t))
            return (Outcome.Unsupported, L("bị chặn: đụng tới thiết lập bảo mật", "blocked: touches a security setting"));
        if (!BuildOk(t))
            return (Outcome.Unsupported, BuildReason(t));
        if (IsManaged(t, reg))
            return (Outcome.Managed, L("bị chính sách quản lý, không ghi", "managed by policy, nothing written"));
        if (IsUnavailable(t, reg))
            return (Outcome.Unsupported, L("không có trên bản Windows này", "not available on this Windows"));
        if (t.NeedsAdmin && !isAdmin)
            return (Outcome.Unsupported, L("cần quyền Administrator", "needs Administrator"));
        // The existing list is reused, so a second Apply keeps the original recorded by the first
        // one instead of recording the tweak's own earlier write.
        if (!store.TryGetValue(t.Id, out var backup))
            backup = [];
        int ok = 0;
        List<string> errors = [];
        foreach (var o in t.Ops)
        {
            var cur = ReadStrict(reg, o.Ref, out var readErr);
            if (cur is null) { errors.Add(readErr!); continue; }
            // A value that already holds its target counts as done and gets no backup entry, so
            // Undo has nothing to restore for it.
            if (cur.Matches(o.Kind, o.Target)) { ok++; continue; }
            // Tính năng / dịch vụ không có trên máy: không có gì để làm.
            if (IsComponent(o.Ref.Hive) && !cur.Exists) { ok++; continue; }
            if (cur.Exists && cur.Kind == Kind.Other)
            {
                errors.Add(o.Ref.Name + ": " + L("kiểu dữ liệu lạ, không ghi đè", "unexpected data type, not overwritten"));
                continue;
            }
            // Chỉ sao lưu lần đầu, để giữ đúng giá trị gốc; lưu được bản sao lưu rồi mới ghi.
            if (!backup.Any(b => b.Ref == o.Ref))
            {
                BackupEntry entry = new()
                {
                    Hive = o.Ref.Hive, Path = o.Ref.Path, Name = o.Ref.Name,
                    Existed = cur.Exists, Kind = cur.Kind, Value = cur.Value,
                    WrittenKind = o.Kind, Written = o.Target,
                };
                backup.Add(entry);
                // The entry is saved to the store and persisted before the registry write. If
                // persist throws, the entry is removed, an empty list is dropped from the store,
                // and the loop stops, so no value is written without a saved original.
                store[t.Id] = backup;
                try { persist?.Invoke(store); }
                catch (Exception ex)
                {
                    backup.Remove(entry);
                    if (backup.Count == 0) store.Remove(t.Id);
                    errors.Add(L("không lưu được bản sao lưu giá trị gốc, dừng (không ghi tiếp)", "could not save the original-value backup, stopped (nothing more written)") + ": " + ex.Message);
                    break;
                }
            }
            try { reg.Write(o.Ref, o.Kind, o.Target); }
            catch (Exception ex) { errors.Add($"{o.Ref.Name}: {ex.Message}"); continue; }
            // The read-back goes through Safe, so a failed read counts as a mismatch.
            if (Safe(() => reg.Read(o.Ref)).Matches(o.Kind, o.Target)) ok++;
            else errors.Add($"{o.Ref.Name}: {L("đọc lại không khớp", "read-back mismatch")}");
        }
        if (backup.Count > 0) store[t.Id] = backup;
        // Example: with 3 ops and 2 verified, the result is Partial; with 0 verified, it is
        // Failed. A tweak with no ops gives 0 == 0, which is Success.
        return (ok == t.Ops.Count ? Outcome.Success : (ok > 0 ? Outcome.Partial : Outcome.Failed),
            string.Join("; ", errors));
    }

    // Hoàn tác dùng ba trạng thái rõ ràng: đã đúng giá trị gốc thì xong; còn đúng giá trị EVVOVO ghi thì
    // đặt lại; đã bị đổi bởi thứ khác hoặc đọc lỗi thì không ghi và giữ bản sao lưu.
    public static (Outcome, string) Undo(Tweak t, IReg reg, Store store, bool isAdmin, bool windowsDefaultIfNoBackup = false, Action<Store>? persist = null)
    {
        if (!store.TryGetValue(t.Id, out var backup) || backup.Count == 0)
        {
            if (windowsDefaultIfNoBackup)
            {
                if (HasWindowsDefault(t))
                    return RestoreWindowsDefault(t, reg, isAdmin);
                if (IsLocaleFormat(t))
                    return RestoreLocaleDefault(t, reg, store, LocaleDefault, SafeName(), persist);
            }
            return (Outcome.Unknown, L("không có bản sao lưu (chưa áp dụng bằng EVVOVO)", "no backup (not applied by EVVOVO)"));
        }
        if (t.NeedsAdmin && !isAdmin)
            return (Outcome.Unsupported, L("cần quyền Administrator", "needs Administrator"));
        int ok = 0;
        int relevant = 0;
        List<string> errors = [];
        List<BackupEntry> left = [];
        foreach (var b in UndoOrder(t, backup).ToList())
        {
            // Entries whose Ref is no longer among the tweak's ops are not counted and are not
            // added to left, so they drop out of the store.
            if (t.Ops.FirstOrDefault(o => o.Ref == b.Ref) is null) continue;
            relevant++;
            var cur = ReadStrict(reg, b.Ref, out var readErr);
            if (cur is null) { errors.Add(readErr!); left.Add(b); continue; }
            if (b.Existed ? cur.Matches(b.Kind, b.Value) : !cur.Exists) { ok++; continue; }
            if (!cur.Matches(b.WrittenKind, b.Written))
            {
                errors.Add(b.Name + ": " + L("đã bị thay đổi sau khi áp dụng, không ghi đè", "changed after applying, not overwritten"));
                left.Add(b);
                continue;
            }
            // Apply skips components that are missing before it backs anything up, so it never
            // records this case. Deleting a service or feature here is refused.
            if (!b.Existed && IsComponent(b.Ref.Hive))
            {
                errors.Add(b.Name + ": " + L("bản sao lưu không hợp lệ", "invalid backup"));
                left.Add(b);
                continue;
            }
            try
            {
                if (b.Existed) reg.Write(b.Ref, b.Kind, b.Value!);
                else reg.Delete(b.Ref);
            }
            catch (Exception ex) { errors.Add($"{b.Name}: {ex.Message}"); left.Add(b); continue; }
            var now = Safe(() => reg.Read(b.Ref));
            if (b.Existed ? now.Matches(b.Kind, b.Value) : !now.Exists) ok++;
            else
            {
                errors.Add($"{b.Name}: {L("đọc lại không khớp", "read-back mismatch")}");
                left.Add(b);
            }
        }
        if (left.Count > 0) store[t.Id] = left;
        else store.Remove(t.Id);
        // The store entry has already been replaced or removed by this point, even when the result
        // is Unknown.
        if (relevant == 0)
            return (Outcome.Unknown, L("bản sao lưu không khớp danh mục", "backup does not match the catalog"));
        return (ok == relevant ? Outcome.Success : (ok > 0 ? Outcome.Partial : Outcome.Failed),
            string.Join("; ", errors));
    }
}
