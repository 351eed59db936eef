/*
 * Holds one leftover entry with its check state, registry location and category, and builds a
 * display string from its kind.
 */
using Microsoft.Win32;
using SysInfoWpf.Services.Uninstall;

namespace SysInfoWpf.Services;

// Single leftover entry.
internal sealed class Leftover
{
    public bool  Checked   = true;
    public string Name     = "";
    public bool Sure       = true;
    public LeftoverKind Kind;
    public RegistryHive Hive;

    public RegistryView View;
    public string Path = "";           // full path (where the entry points for service/task/startup)

    public LeftoverCategory Category;
    public object? Deep;               // may carry the raw DeepItem
    public bool Personal => Category == LeftoverCategory.Personal;

    /// <summary>
    /// A DeepItem in Deep takes precedence; otherwise every hive other than LocalMachine shows as
    /// HKCU, a 32-bit HKLM path SOFTWARE\Foo becomes HKLM\SOFTWARE\WOW6432Node\Foo, and each '|' in
    /// a startup name becomes ' : '.
    /// </summary>
    public string Display => Deep is DeepItem d ? d.Display : Kind switch
    {
        LeftoverKind.Registry => (Hive == RegistryHive.LocalMachine ? @"HKLM\" : @"HKCU\")
            + (View == RegistryView.Registry32 && Hive == RegistryHive.LocalMachine
                ? Path.Replace(@"SOFTWARE\", @"SOFTWARE\WOW6432Node\") : Path),
        LeftoverKind.Service or LeftoverKind.Task => Name + "  →  " + Path,
        LeftoverKind.Startup => (Hive == RegistryHive.LocalMachine ? @"HKLM\" : @"HKCU\")
            + Name.Replace("|", " : ") + "  →  " + Path,
        _ => Path,
    };
}
