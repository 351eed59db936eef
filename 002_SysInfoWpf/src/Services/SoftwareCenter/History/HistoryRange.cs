namespace SysInfoWpf.Services.SoftwareCenter.History;

/// <summary>Time filter of the install history page. <see cref="Week"/> is the same as <see cref="Days7"/>.</summary>
public enum HistoryRange
{
    All,
    Today,
    Days7,
    Week = Days7,
    Days30,
}
