namespace SysInfoWpf;

/// <summary>Names the main window's sections for navigation requests from other windows.</summary>
internal static class WindowRoot
{
    /// <summary>The navigation key of the main window section <paramref name="name"/>.</summary>
    public static string Section(string name) => name;
}
