namespace SysInfoWpf.Services.Wizard;

/// <summary>Mô hình state + các phép thuần của wizard.</summary>
public sealed class WizardState
{
    public WizardStep Step;
    public PickMode Mode;
    public bool Agreed, Running;
    public readonly List<string> Selected = [];
    public readonly Dictionary<string, WizardItemState> Items = new(StringComparer.Ordinal);
    public bool RequireAgree = true;
}

public sealed class WizardItemState
{
    public WizardItemState() { }
    public WizardItemState(string id, WizardItemKind kind, string text = "", string detail = "", double? percent = null) {
        Id = id ?? ""; Kind = kind; Text = text ?? ""; Detail = detail ?? ""; Percent = percent;
    }
    public string Id = "", Text = "", Detail = "";
    public WizardItemKind Kind;
    public double? Percent;
}

public static class WizardLogic
{
    public const int GridChunk = 60;

    /// <summary>
    /// An empty "before" list never counts as the same, so a first fill always rebuilds. The
    /// comparison is ordinal and depends on order.
    /// </summary>
    public static bool SameShown(IReadOnlyList<string> before, IReadOnlyList<string> after) =>
        before is not null && after is not null && before.Count > 0 && before.Count == after.Count &&
        before.SequenceEqual(after, StringComparer.Ordinal);

    /// <summary>
    /// Keeps what was already built, but builds at least one chunk, and never more than total. With
    /// chunk 60: before 0 and total 200 gives 60; before 150 and total 100 gives 100.
    /// </summary>
    public static int RebuildCount(int builtBefore, int total, int chunk) =>
        Math.Max(0, Math.Min(total, Math.Max(builtBefore, Math.Min(chunk, total))));

    /// <summary>Đổi 1 mục.</summary>
    public static bool Toggle(WizardState s, string id) {
        // Action mode has no selection to change.
        if (s is null || string.IsNullOrEmpty(id) || s.Mode == PickMode.Action) return false;
        // Picking a selected id deselects it. In Single mode a new pick replaces the old one.
        if (s.Selected.Remove(id)) return true;
        if (s.Mode == PickMode.Single) s.Selected.Clear();
        s.Selected.Add(id); return true;
    }

    public static bool CanNext(WizardState s) =>
        s is not null && s.Mode != PickMode.Action && s.Selected.Count > 0 && !s.Running;

    public static bool CanStart(WizardState s) =>
        s is not null && s.Selected.Count > 0 && !s.Running && (!s.RequireAgree || s.Agreed);

    public static bool CanFinish(WizardState s) => s is not null && !s.Running;

    /// <summary>
    /// Chuyển bước với điều kiện an toàn — review cần có ít nhất 1 mục đã chọn (nếu không thì về
    /// <see cref="WizardStep.Pick"/>), chạy cần đã có mục (nếu không thì giữ bước hiện tại).
    /// </summary>
    public static WizardStep Go(WizardState s, WizardStep to) {
        if (s is null) return WizardStep.Pick;
        // Review needs a selection and a mode other than Action; otherwise the wizard goes back to
        // Pick.
        if (to == WizardStep.Review && (s.Selected.Count == 0 || s.Mode == PickMode.Action)) to = WizardStep.Pick;
        // The Run step without a running batch or any items keeps the current step.
        if (to == WizardStep.Run && !s.Running && s.Items.Count == 0) to = s.Step;
        s.Step = to; return to;
    }

    public static void Begin(WizardState s, IEnumerable<string> ids) {
        s.Items.Clear();
        // Duplicate ids collapse into one entry.
        foreach (string id in ids ?? []) s.Items[id] = new(id, WizardItemKind.Waiting);
        // Agreement is cleared, so the next start asks for it again.
        s.Running = true; s.Agreed = false; s.Step = WizardStep.Run;
    }

    public static void Report(WizardState s, WizardItemState st) {
        // Ids that were not registered by Begin are ignored.
        if (s is null || st is null || !s.Items.ContainsKey(st.Id)) return;
        s.Items[st.Id] = st;
    }

    /// <summary>
    /// Đánh dấu một lần chạy đã dừng — mục còn dang dở (Waiting/Running) được gắn nhãn theo
    /// <paramref name="cancelled"/> để nút "thử lại" biết cần chạy lại những việc nào.
    /// </summary>
    public static void End(WizardState s, bool cancelled) {
        s.Running = false;
        // Keys are copied first because entries are replaced inside the loop.
        foreach (string id in s.Items.Keys.ToList()) {
            if (s.Items[id].Kind is WizardItemKind.Waiting or WizardItemKind.Running)
                s.Items[id] = new(id, cancelled ? WizardItemKind.Stopped : WizardItemKind.Failed, "", s.Items[id].Detail);
        }
    }

    /// <summary>Tập mục cần chạy lại = Stopped + Failed.</summary>
    public static List<string> RetrySet(WizardState s) => s is null
        ? []
        : s.Items.Values.Where(i => i.Kind is WizardItemKind.Stopped or WizardItemKind.Failed)
            .Select(i => i.Id).ToList();

    /// <summary>Đếm mục theo từng nhóm — dùng cho nhãn kết quả &amp; nút "thử lại".</summary>
    public static (int Done, int Failed, int InFlight, int Total) Counts(WizardState s) {
        if (s is null) return (0, 0, 0, 0);
        int done = s.Items.Values.Count(i => i.Kind is WizardItemKind.Done or WizardItemKind.Skipped);
        int failed = s.Items.Values.Count(i => i.Kind is WizardItemKind.Failed or WizardItemKind.Stopped);
        int stopped = s.Items.Values.Count(i => i.Kind == WizardItemKind.Stopped);
        // Stopped items count under Failed. With 3 Done, 1 Failed and 2 Stopped, this returns
        // Failed 3 and InFlight 4.
        return (done, failed, done + failed - stopped, s.Items.Count);
    }

    public static bool Stopped(WizardState s) => s is { Running: false } && s.Items.Values.Any(i => i.Kind == WizardItemKind.Stopped);

    public static bool RetryIsPrimary(WizardState s) => s is { Running: false } &&
        RetrySet(s).Count > 0;

    /// <summary>% tổng của lô — mỗi mục là 1 đơn vị, Running đóng góp theo %.</summary>
    public static double OverallPercent(WizardState s) {
        if (s is null || s.Items.Count == 0) return 0;
        // Done, Skipped and Failed each count as a full unit. For example, 2 Done, 1 Running at
        // 50% and 1 Waiting give 2.5/4, which is 62.5.
        double sum = s.Items.Values.Sum(i => i.Kind switch {
            WizardItemKind.Waiting or WizardItemKind.Stopped => 0d,
            WizardItemKind.Running => Math.Clamp(i.Percent ?? 0, 0, 100) / 100,
            _ => 1d,
        });
        return Math.Round(sum * 100 / s.Items.Count, 1);
    }

    /// <summary>
    /// Average time per finished item times the items left, rounded up. For example, 90 s with 3 of
    /// 10 finished gives 30 × 7 = 210 s.
    /// </summary>
    public static TimeSpan? Eta(TimeSpan elapsed, int finished, int total) =>
        finished <= 0 || total <= finished || elapsed <= TimeSpan.Zero ? null :
        TimeSpan.FromSeconds(Math.Ceiling(elapsed.TotalSeconds / finished * (total - finished)));

    /// <summary>Ước theo tốc độ tính đến lần xong gần nhất, trừ thời gian đã trôi từ lúc đó.</summary>
    public static TimeSpan? Eta(TimeSpan elapsed, int finished, int total, TimeSpan sinceLastFinish) {
        // A time since the last finish that is negative or longer than elapsed is treated as zero.
        if (sinceLastFinish is { } t && (t < TimeSpan.Zero || t > elapsed)) sinceLastFinish = TimeSpan.Zero;
        var win = elapsed - sinceLastFinish;
        if (finished <= 0 || total <= finished || win <= TimeSpan.Zero) return null;
        double avg = win.TotalSeconds / finished;
        // When the wait since the last finish is longer than the average, no estimate is shown.
        if (sinceLastFinish.TotalSeconds > avg) return null;
        // For example, elapsed 100 s, since 10 s and 3 of 10 finished give avg 30 and left 30 × 7
        // − 10 = 200 s. Under 1 s gives null.
        double left = avg * (total - finished) - sinceLastFinish.TotalSeconds;
        return left >= 1 ? TimeSpan.FromSeconds(Math.Ceiling(left)) : null;
    }

    /// <summary>Rút gọn tên mục - tối đa <paramref name="max"/>, phần thừa thành "+N" ở cuối.</summary>
    public static string ShortNames(IEnumerable<string> names, int max = 3) {
        var all = (names ?? []).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        // Blank names are dropped before counting. Five names with max 3 give "a, b, c +2".
        return all.Count <= max ? string.Join(", ", all) : $"{string.Join(", ", all.Take(max))} +{all.Count - max}";
    }

    /// <summary>Số mục ở đầu cụm mà ta có thể nhét vào nếu đưa thêm 1 cái "+N".</summary>
    public static int VisibleChips(IReadOnlyList<double> widths, double avail, int activeIndex, double moreWidth) {
        if (widths is null || widths.Count == 0) return 0;
        // When everything fits, no "+N" chip is needed.
        if (widths.Sum() <= avail) return widths.Count;
        // Reserves room for the larger of the "+N" chip and the active chip plus 16.
        double more = Math.Max(moreWidth, activeIndex >= 0 && activeIndex < widths.Count ? widths[activeIndex] + 16d : 0d);
        double acc = 0; int n = 0;
        while (n < widths.Count && acc + widths[n] + more <= avail) acc += widths[n++];
        return n;
    }

    /// <summary>
    /// Số cột + độ rộng mỗi ô để fill khít bề ngang.
    /// </summary>
    public static (int Cols, double Cell) Columns(double width, double minCell, double gap) {
        // At least one column. For example, width 1000, minCell 220 and gap 8 give 4 columns of
        // 242.
        int n = Math.Max(1, (int)(width / Math.Max(1d, minCell)));
        return (n, Math.Floor(width / n) - gap);
    }

    /// <summary>Hàng cuối không đủ cột thì giãn các ô còn lại cho đầy bề ngang.</summary>
    public static double LastRowWidth(int n, int cols, double cw, double gap) {
        int rem = cols > 0 ? n % cols : 0;
        // For example, 10 items, 4 columns, cw 242 and gap 8 leave 2 items, each floor(4 × 250 /
        // 2) − 8 = 492 wide. A full last row keeps cw.
        return rem == 0 ? cw : Math.Floor(cols * (cw + gap) / rem) - gap;
    }
}
