/*
 * Builds the Task Scheduler XML that runs the executable with Arg once a day and ten minutes after
 * each logon, then returns it as a UTF-16 string. Parse reads task XML back into a TaskInfo,
 * taking the namespace from the root element. Matches compares that TaskInfo with the wanted
 * settings. It uses the same minute clamp as Build, so a task built from given inputs and then
 * parsed compares equal to those inputs.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace SysInfoWpf.Services.AutoUpdate;

/// <summary>
/// Creates/reads the Task Scheduler task that runs the automatic update (`--auto-update`).
/// </summary>
public static class AutoUpdateTaskXml
{
    public const string TaskName = "EVVOVO Auto Update";
    /// <summary>
    /// Build writes this as the whole Arguments value. Matches only needs it as one of the
    /// space-separated tokens.
    /// </summary>
    public const string Arg = "--auto-update";
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <summary>dailyMinutes: phut tu 00:00 (moc kiem tra moi ngay); allowOnBattery: cho phep chay khi pin.</summary>
    public static string Build(string exePath, string userId, int dailyMinutes, bool allowOnBattery,
        DateTime today)
    {
        // IsPathFullyQualified rejects relative paths. The working directory is also derived from
        // exePath.
        if (string.IsNullOrWhiteSpace(exePath) || !Path.IsPathFullyQualified(exePath))
        {
            throw new ArgumentException("exePath must be a full path", nameof(exePath));
        }
        if(string.IsNullOrWhiteSpace(userId))
        {
            throw new ArgumentException("userId required", nameof(userId));
        }
        // Keeps the start inside one day: 0 is 00:00 and 1439 is 23:59. For example, 1500 becomes
        // 1439 and -5 becomes 0.
        dailyMinutes = Math.Clamp(dailyMinutes, 0, 1439);
        // For example, dailyMinutes 90 gives today at 01:30:00. The boundary is written without a
        // time-zone offset.
        var start = today.Date.AddMinutes(dailyMinutes);

        // Every element goes into the task namespace, so the whole document shares the one
        // namespace that Parse later reads from the root.
        static XElement E(string n, params object[] c) => new(Ns + n, c);
        static string B(bool v) => v ? "true" : "false";

        // The declaration says UTF-16, which agrees with the Utf16Writer used below. The logon
        // trigger's PT10M delays the run by 10 minutes after logon.
        var doc = new XDocument(new XDeclaration("1.0", "UTF-16", null), E("Task",
            new XAttribute("version", "1.2"),
            E("RegistrationInfo",
                E("Author", "EVVOVO"),
                E("Description", "EVVOVO: tu cap nhat phan mem nen (EVVOVO background app updates). Tat trong EVVOVO > Cai dat."),
                E("URI", "\\" + TaskName)),
            E("Triggers",
                E("CalendarTrigger",
                    E("StartBoundary", start.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)),
                    E("Enabled", "true"),
                    E("ScheduleByDay", E("DaysInterval", "1"))),
                E("LogonTrigger",
                    E("Enabled", "true"),
                    E("UserId", userId),
                    E("Delay", "PT10M"))),
            E("Principals",
                E("Principal", new XAttribute("id", "Author"),
                    E("UserId", userId),
                    E("LogonType", "InteractiveToken"),
                    E("RunLevel", "HighestAvailable"))),
            E("Settings",
                E("MultipleInstancesPolicy", "IgnoreNew"),              // lan kiem tra sau khong chay chong
                E("DisallowStartIfOnBatteries", B(!allowOnBattery)),
                E("StopIfGoingOnBatteries", "false"),
                E("AllowHardTerminate", "true"),
                E("StartWhenAvailable", "true"),                        // bu lan lo khi may tat truoc gio
                E("RunOnlyIfNetworkAvailable", "true"),
                E("IdleSettings", E("StopOnIdleEnd", "false"), E("RestartOnIdle", "false")),
                E("AllowStartOnDemand", "true"),
                E("Enabled", "true"),
                E("Hidden", "false"),
                E("RunOnlyIfIdle", "false"),
                E("WakeToRun", "false"),
                E("ExecutionTimeLimit", "PT2H"),
                E("Priority", "7")),
            E("Actions", new XAttribute("Context", "Author"),
                E("Exec",
                    E("Command", exePath),
                    E("Arguments", Arg),
                    E("WorkingDirectory", Path.GetDirectoryName(exePath) ?? "")))));
        // XDocument.Save takes the declared encoding from the writer's Encoding, so the returned
        // text says utf-16.
        using var w = new Utf16Writer();
        doc.Save(w);
        return w.ToString();
    }

    public sealed class TaskInfo
    {
        public string Command = "";
        public string Arguments = "";
        /// <summary>
        /// Stays null when no HH:mm time is found in StartBoundary.
        /// </summary>
        public int? DailyMinutes;
        public bool DisallowOnBattery;
        public bool HasLogonTrigger;
        public bool Highest;
    }

    /// <summary>Doc xml cua task (schtasks /xml) de xac minh — khong phuc thuoc dinh dang ngon ngu/ngay.</summary>
    public static TaskInfo? Parse(string xml)
    {
        try
        {
            // A null input becomes an empty string, which fails to parse and ends up in the catch
            // below.
            var root = XDocument.Parse(xml ?? "").Root;
            if (root == null)
            {
                return null;
            }
            var ns = root.Name.Namespace;
            string V(XElement? e) => e?.Value?.Trim() ?? "";
            var exec = root.Element(ns + "Actions")?.Element(ns + "Exec");
            var info = new TaskInfo
            {
                Command = V(exec?.Element(ns + "Command")).Trim('"'),
                Arguments = V(exec?.Element(ns + "Arguments")),
                DisallowOnBattery = V(root.Element(ns + "Settings")?.Element(ns + "DisallowStartIfOnBatteries")) == "true",
                HasLogonTrigger = root.Element(ns + "Triggers")?.Element(ns + "LogonTrigger") != null,
                Highest = V(root.Element(ns + "Principals")?.Element(ns + "Principal")
                    ?.Element(ns + "RunLevel")) == "HighestAvailable",
            };
            var sb = V(root.Element(ns + "Triggers")?.Element(ns + "CalendarTrigger")?.Element(ns + "StartBoundary"));
            // The first "T" followed by HH:mm is used and seconds are ignored. For example,
            // "...T01:30:00" gives 1*60+30 = 90.
            var m = System.Text.RegularExpressions.Regex.Match(sb, @"T(\d{2}):(\d{2})");
            if (m.Success)
            {
                info.DailyMinutes = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 60
                                    + int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            }
            return info;
        }
        catch (Exception)
        {
            // Any failure, including malformed XML, yields null, and Matches treats null as not
            // matching.
            return null;
        }
    }

    /// <summary>Task hien tai co dung y vua tao (de biet can cap nhat khi doi phan mem)?</summary>
    public static bool Matches(TaskInfo? t, string exePath, int dailyMinutes, bool allowOnBattery)
    {
        // The path comparison ignores case. Extra arguments are tolerated as long as one token
        // equals Arg.
        if (t == null || !string.Equals(t.Command, exePath, StringComparison.OrdinalIgnoreCase)
            || !t.Arguments.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Contains(Arg, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }
        // Clamping mirrors Build, so asking for 1500 matches a task built with 1500 (stored as
        // 1439). The logon trigger and HighestAvailable are required because Build always writes
        // them.
        return t.DailyMinutes == Math.Clamp(dailyMinutes, 0, 1439)
               && t.DisallowOnBattery == !allowOnBattery && t.HasLogonTrigger && t.Highest;
    }

    private sealed class Utf16Writer : StringWriter
    {
        public override Encoding Encoding => Encoding.Unicode;
    }
}
