using System.Windows.Controls;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>Tools window, page "Lunar": open the lunar calendar (LunarCalendarWindow) and its tools
/// (LunarToolsWindow).</summary>
public sealed partial class ToolsWindow
{
    partial void AddLunarCalendar(StackPanel p)
    {
        var open = Section(p, L("Lịch vạn niên", "Lunar calendar"));
        Opener(open, "BtnLunarCalendar", L("Mở lịch vạn niên", "Open the lunar calendar"), () => LunarCalendarWindow.ShowFor(this));
        Opener(open, "BtnLunarTools", L("Công cụ lịch âm (đổi ngày, nhắc nhở...)", "Lunar tools (convert dates, reminders...)"), () => LunarToolsWindow.Open(LunarToolsWindow.Tab.Day));
    }
}
