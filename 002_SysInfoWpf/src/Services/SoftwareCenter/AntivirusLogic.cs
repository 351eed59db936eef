using System;
using System.Collections.Generic;
using System.Linq;

namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>Antivirus products in install lists: which apps are antivirus (and which of them guard in
/// real time), the warning shown before installing one, putting them last in the queue, and the
/// check that this program was not quarantined afterwards.</summary>
public static class AntivirusLogic
{
    /// <summary>IsAv: an antivirus product; Realtime: it guards files in real time (not an on-demand scanner).</summary>
    public readonly record struct AvInfo(bool IsAv, bool Realtime);

    /// <summary>Result of checking this program's own exe after an antivirus was installed.</summary>
    public enum SelfState { Ok, Missing, Unreadable, WriteBlocked }

    // Name/id/publisher tokens of antivirus vendors and suites.
    private static readonly string[] AvTokens =
    {
        "kaspersky", "eset", "nod32", "avast", "avg", "bitdefender", "norton", "mcafee", "avira", "sophos",
        "trend micro", "trendmicro", "bkav", "360 total security", "qihoo", "panda", "f-secure", "fsecure",
        "comodo", "webroot", "g data", "gdata", "emsisoft", "malwarebytes", "zonealarm", "totalav", "adaware",
        "antivirus", "anti-virus", "internet security", "total security",
    };

    // On-demand scanners: antivirus, but they install no real-time guard.
    private static readonly string[] ScannerTokens =
    {
        "adwcleaner", "emergency kit", "online scanner", "virus removal tool", "power eraser", "stinger",
        "rescue disk", "kvrt",
    };

    /// <summary>Classifies an app by its catalog slug, winget id, name, publisher and category.</summary>
    public static AvInfo Classify(string? slug, string? wingetId, string? name, string? publisher, string? category)
    {
        var text = string.Join(" ", new[] { slug, wingetId?.Replace('.', ' '), name, publisher }
            .Where(s => !string.IsNullOrWhiteSpace(s))).ToLowerInvariant();
        bool byCategory = category is not null
            && (category.Equals("antivirus", StringComparison.OrdinalIgnoreCase)
                || category.Equals("security", StringComparison.OrdinalIgnoreCase));
        bool isAv = byCategory || AvTokens.Any(t => ContainsWord(text, t));
        if (!isAv) return default;
        bool scanner = ScannerTokens.Any(t => text.Contains(t, StringComparison.Ordinal));
        return new AvInfo(true, !scanner);
    }

    private static bool ContainsWord(string text, string token)
    {
        for (int i = text.IndexOf(token, StringComparison.Ordinal); i >= 0; i = text.IndexOf(token, i + 1, StringComparison.Ordinal))
        {
            bool start = i == 0 || !char.IsLetterOrDigit(text[i - 1]);
            int end = i + token.Length;
            if (start && (end == text.Length || !char.IsLetterOrDigit(text[end]))) return true;
        }
        return false;
    }

    public static (string Vi, string En) WarnTitle => ("Phần mềm diệt virus", "Antivirus software");

    /// <summary>Warning before installing real-time antivirus products.</summary>
    public static (string Vi, string En) WarnText(IEnumerable<string> names)
    {
        var list = string.Join(", ", names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct());
        return ("Bạn sắp cài phần mềm diệt virus có bảo vệ thời gian thực: " + list + ".\n\n"
                + "Chỉ nên dùng một phần mềm diệt virus trên máy; hai phần mềm cùng chạy có thể làm máy chậm hoặc xung đột. "
                + "Phần mềm diệt virus cũng có thể chặn hoặc cách ly EVVOVO — khi đó hãy khôi phục và thêm EVVOVO vào danh sách tin cậy.\n\n"
                + "Phần mềm diệt virus sẽ được cài sau cùng.",
                "You are about to install antivirus software with real-time protection: " + list + ".\n\n"
                + "Use only one antivirus on a PC; two running together can slow it down or conflict. "
                + "Antivirus software may also block or quarantine EVVOVO — if so, restore it and add EVVOVO to the trusted list.\n\n"
                + "The antivirus software will be installed last.");
    }

    /// <summary>The same items with the antivirus ones moved to the end, each group keeping its order.</summary>
    public static List<T> AvLast<T>(IReadOnlyList<T> items, Func<T, bool> isAv) =>
        items.Where(i => !isAv(i)).Concat(items.Where(isAv)).ToList();

    /// <summary>When to check this program's exe after an antivirus install: at once, then after it
    /// has had time to scan.</summary>
    public static readonly TimeSpan[] SelfCheckDelays = { TimeSpan.Zero, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2) };

    /// <summary>Missing exe = quarantined; unreadable = blocked; writable before but not now = locked.</summary>
    public static SelfState DecideSelf(bool exists, bool canRead, bool canWrite, bool writableBefore) =>
        !exists ? SelfState.Missing
        : !canRead ? SelfState.Unreadable
        : writableBefore && !canWrite ? SelfState.WriteBlocked
        : SelfState.Ok;

    public static (string Vi, string En) RestoreTitle => ("Phần mềm diệt virus đang chặn EVVOVO", "Antivirus is blocking EVVOVO");

    /// <summary>How to give this program back after the antivirus took it.</summary>
    public static (string Vi, string En) RestoreGuide(string exe, SelfState state)
    {
        var (vi, en) = state switch
        {
            SelfState.Missing => ("Tệp chương trình EVVOVO đã bị phần mềm diệt virus xoá hoặc cách ly.",
                                  "The EVVOVO program file was deleted or quarantined by the antivirus."),
            SelfState.Unreadable => ("Phần mềm diệt virus đang chặn đọc tệp chương trình EVVOVO.",
                                     "The antivirus is blocking reads of the EVVOVO program file."),
            _ => ("Phần mềm diệt virus đang khoá thư mục của EVVOVO.",
                  "The antivirus is locking the EVVOVO folder."),
        };
        return (vi + "\n\nMở phần mềm diệt virus → Cách ly (Quarantine) → khôi phục tệp, rồi thêm ngoại lệ cho:\n" + exe,
                en + "\n\nOpen the antivirus → Quarantine → restore the file, then add an exclusion for:\n" + exe);
    }
}
