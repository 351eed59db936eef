using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.Partition;

/// <summary>
/// Follows the executor's log lines and keeps the state of each queued operation. The executor
/// marks operation i of n with "Bước i/n": "▶ Bước i/n: …" when it starts, "✔ Bước i/n: …" when it
/// is done, "✖ Lỗi Bước i/n: …" when it fails, "⏹ … Bước i/n …" when a cancel stops it before i.
/// When a run stops, every operation still pending is NotRun.
/// </summary>
public sealed class ApplyProgress
{
    private static readonly Regex Tag = new(@"Bước (\d+)/(\d+)", RegexOptions.Compiled);

    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    public ApplyProgress(int total)
    {
        Total = total;
        States = Enumerable.Repeat(OpRunState.Pending, total).ToArray();
    }

    public int Total { get; }
    public OpRunState[] States { get; }

    public void Feed(string line)
    {
        if (string.IsNullOrEmpty(line)) return;
        var m = Tag.Match(line);
        if (!m.Success || !int.TryParse(m.Groups[1].Value, out int i) || i < 1 || i > Total) return;
        var t = line.TrimStart();
        if (t.StartsWith("▶", StringComparison.Ordinal)) States[i - 1] = OpRunState.Running;
        else if (t.StartsWith("✔", StringComparison.Ordinal)) States[i - 1] = OpRunState.Done;
        else if (t.StartsWith("✖", StringComparison.Ordinal) || t.StartsWith("⏹", StringComparison.Ordinal))
        {
            if (t.StartsWith("✖", StringComparison.Ordinal)) States[i - 1] = OpRunState.Failed;
            // The run stops at the first failure: what was not reached never runs.
            for (int k = i - 1; k < Total; k++) if (States[k] == OpRunState.Pending) States[k] = OpRunState.NotRun;
        }
    }

    /// <summary>The operations of the run that did not finish (in order): what stays queued after it.</summary>
    public List<T> NotDone<T>(IList<T> ops) => ops.Where((_, k) => k >= Total || States[k] != OpRunState.Done).ToList();

    /// <summary>One line for the end of the run: how many operations were done, failed and skipped.</summary>
    public string Summary(bool success)
    {
        int done = States.Count(s => s == OpRunState.Done);
        int failed = States.Count(s => s == OpRunState.Failed);
        int notRun = States.Count(s => s is OpRunState.NotRun or OpRunState.Pending or OpRunState.Running);
        if (success && failed == 0)
            return L($"Đã xong {done}/{Total} thao tác.", $"Completed {done}/{Total} operations.");
        return L($"Đã xong {done}/{Total} thao tác · lỗi {failed} · chưa chạy {notRun}.",
                               $"Completed {done}/{Total} operations · failed {failed} · not run {notRun}.");
    }
}
