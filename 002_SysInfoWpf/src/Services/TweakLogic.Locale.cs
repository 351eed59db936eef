/*
 * When a region tweak has no backup, these methods put the account's region format back to the
 * current region's defaults. LocaleRestorePlan works out which values to write without writing
 * anything. RestoreLocaleDefault then carries out that plan, backing up each value under its own
 * key and verifying each write by reading it back.
 */
namespace SysInfoWpf.Services;

// Đặt định dạng vùng về mặc định của vùng hiện tại khi không có bản sao lưu.
public static partial class TweakLogic
{
    /// <summary>
    /// Unknown means a default could not be found, so nothing is written. AlreadyDefault means
    /// every target already equals the region default. Write carries the list of values to change,
    /// which may be empty.
    /// </summary>
    public enum LocalePlanKind { Unknown, AlreadyDefault, Write }

    public static bool IsLocaleFormat(Tweak t)
        => t is not null && t.Ops.Count > 0
           && t.Ops.All(o => o.Ref.Hive == Hive.HKCU && o.Ref.Path == Intl && o.Kind == Kind.String);

    // Chỉ ghi những value còn đúng giá trị EVVOVO đặt và khác mặc định của vùng.
    public static (LocalePlanKind, List<(RegOp Op, string Value)>) LocaleRestorePlan(Tweak t, Func<RegRef, Snapshot?> read, Func<string, string?>? localeDefault)
    {
        List<(RegOp Op, string Value)> writes = [];
        if (!IsLocaleFormat(t) || localeDefault is null)
            return (LocalePlanKind.Unknown, writes);
        // A default lookup that throws becomes null through SafeDefault.
        var defaults = t.Ops.Select(o => (Op: o, Value: SafeDefault(localeDefault, o.Ref.Name))).ToList();
        // If any op lacks a default, the whole plan is Unknown, so the format is never partly
        // reset.
        if (defaults.Any(x => string.IsNullOrEmpty(x.Value)))
            return (LocalePlanKind.Unknown, writes);
        if (defaults.All(x => string.Equals(x.Value, x.Op.Target, StringComparison.Ordinal)))
            return (LocalePlanKind.AlreadyDefault, writes);
        foreach (var (op, value) in defaults)
        {
            // Example: with targets ",", "." and ";" and defaults ",", " " and ";", only sThousand
            // is considered for writing.
            if (string.Equals(value, op.Target, StringComparison.Ordinal)) continue;
            Snapshot cur;
            try { cur = read(op.Ref) ?? Snapshot.Missing; }
            catch { cur = Snapshot.Missing; }
            // Only values still holding EVVOVO's target are written. A user's own value, or a
            // failed read, is left alone.
            if (cur.Matches(op.Kind, op.Target))
                writes.Add((op, value!));
        }
        // An empty list can reach here when every differing value was already changed.
        // RestoreLocaleDefault then writes nothing and reports Success.
        return (LocalePlanKind.Write, writes);
    }

    private static string? SafeDefault(Func<string, string?> f, string name)
    {
        try { return f(name); }
        catch { return null; }
    }

    private static string? SafeName()
    {
        try { return LocaleName?.Invoke(); }
        catch { return null; }
    }

    public static (Outcome, string) RestoreLocaleDefault(Tweak t, IReg reg, Store store, Func<string, string?>? localeDefault, string? locale, Action<Store>? persist = null)
    {
        // A null, throwing or blank locale name shows as "?" in the messages.
        var region = string.IsNullOrWhiteSpace(locale) ? "?" : locale;
        var (kind, writes) = LocaleRestorePlan(t, r => reg.Read(r), localeDefault);
        if (kind == LocalePlanKind.Unknown)
            return (Outcome.Unknown, L("không có bản sao lưu (chưa áp dụng bằng EVVOVO)", "no backup (not applied by EVVOVO)"));
        if (kind == LocalePlanKind.AlreadyDefault)
            return (Outcome.Success, L($"Định dạng này là mặc định của vùng {region}; không có gì để tắt", $"This format is the default for the {region} region; nothing to turn off"));
        // The prefixed key keeps these entries apart from Apply's backup, which is stored under
        // the bare id that Undo looks up.
        var key = OffBackupPrefix + t.Id;
        if (!store.TryGetValue(key, out var backup))
            backup = [];
        List<string> errors = [];
        int ok = 0;
        foreach (var (op, value) in writes)
        {
            // The value is read again strictly, because it can change or fail to read after the
            // plan was made.
            var cur = ReadStrict(reg, op.Ref, out var readErr);
            if (cur is null) { errors.Add(readErr!); continue; }
            if (!backup.Any(b => b.Ref == op.Ref))
            {
                BackupEntry entry = new()
                {
                    Hive = op.Ref.Hive, Path = op.Ref.Path, Name = op.Ref.Name,
                    Existed = cur.Exists, Kind = cur.Kind, Value = cur.Value,
                    WrittenKind = op.Kind, Written = value,
                };
                backup.Add(entry);
                store[key] = backup;
                try { persist?.Invoke(store); }
                catch (Exception ex)
                {
                    backup.Remove(entry);
                    if (backup.Count == 0) store.Remove(key);
                    errors.Add(L("không lưu được bản sao lưu, dừng (không ghi tiếp)", "could not save the backup, stopped (nothing more written)") + ": " + ex.Message);
                    break;
                }
            }
            try { reg.Write(op.Ref, op.Kind, value); }
            catch (Exception ex) { errors.Add($"{op.Ref.Name}: {ex.Message}"); continue; }
            if (Safe(() => reg.Read(op.Ref)).Matches(op.Kind, value)) ok++;
            else errors.Add($"{op.Ref.Name}: {L("đọc lại không khớp", "read-back mismatch")}");
        }
        // Success needs zero errors. With errors, the result is Partial if at least one write was
        // verified, otherwise Failed.
        if (errors.Count > 0)
            return (ok > 0 ? Outcome.Partial : Outcome.Failed, string.Join("; ", errors));
        return (Outcome.Success, L($"Đã đặt về định dạng mặc định của vùng {region}", $"Set to the default format of the {region} region"));
    }
}
