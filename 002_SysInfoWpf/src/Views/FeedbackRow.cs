using System;
using System.Text;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>One feedback item in FeedbackWindow's "mine" / "public" lists. The lists show it as
/// text (kind, status, title, body, votes, the developer's reply); the public list's vote button
/// reads it through its DataContext.</summary>
public sealed class FeedbackRow
{
    readonly AppTelemetryService.FeedbackItem _it;
    readonly bool _isPublic;

    public FeedbackRow(AppTelemetryService.FeedbackItem it, bool isPublic)
    {
        _it = it ?? throw new ArgumentNullException(nameof(it));
        _isPublic = isPublic;
        Voted = it.Voted;
        Votes = it.Votes;
    }

    public long Id => _it.Id;
    public bool Voted { get; private set; }
    public int Votes { get; private set; }
    /// <summary>A vote request for this row is in flight.</summary>
    public bool Busy { get; set; }

    /// <summary>Records a vote (or unvote) the server accepted, with the server's new total.</summary>
    public void SetVote(bool voted, int total)
    {
        Voted = voted;
        Votes = total;
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        string T(string key) { var s = LanguageManager.T(key); return s == key ? "" : s; }
        var kind = T("fb.kind." + _it.Kind);
        var status = T("fb.st." + _it.Status);
        sb.Append(kind.Length > 0 ? "[" + kind + "] " : "").Append(_it.Title);
        if (status.Length > 0) sb.Append("  ·  ").Append(status);
        if (_it.CreatedAt is { } at) sb.Append("  ·  ").Append(at.ToLocalTime().ToString("dd/MM/yyyy"));
        if (_isPublic) sb.Append("  ·  ▲ ").Append(Votes).Append(Voted ? " ✓" : "");
        if (!string.IsNullOrWhiteSpace(_it.Body)) sb.AppendLine().Append(_it.Body.Trim());
        if (!string.IsNullOrWhiteSpace(_it.Reply))
            sb.AppendLine().AppendLine().Append(T("fb.reply")).Append(_it.HasNewReply ? " •" : "").Append(": ").Append(_it.Reply.Trim());
        return sb.ToString();
    }
}
