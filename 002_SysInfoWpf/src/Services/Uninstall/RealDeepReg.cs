/*
 * Backs IDeepReg with the Windows registry, addressing keys by a root string mapped to a hive and
 * view. Base keys are opened once per root, cached in _bases, and closed by Dispose. Each query
 * opens its subkey read-only, disposes it, and returns null or an empty array when the key is
 * missing or unreadable.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace SysInfoWpf.Services.Uninstall;

/// <summary>Registry thật cho <see cref="IDeepReg"/> — một base key mỗi root.</summary>
internal sealed class RealDeepReg : IDeepReg
{
    private readonly Dictionary<string, RegistryKey> _bases = new();

    /// <summary>
    /// Any other string, including "HKLM64" and an empty one, maps to 64-bit HKLM.
    /// RootOf(CurrentUser, Registry32) gives "HKCU", which maps back to the 64-bit view.
    /// </summary>
    public static (RegistryHive Hive, RegistryView View) Map(string root) => root switch
    {
        "HKLM32" => (RegistryHive.LocalMachine, RegistryView.Registry32),
        "HKCU" => (RegistryHive.CurrentUser, RegistryView.Registry64),
        _ => (RegistryHive.LocalMachine, RegistryView.Registry64),
    };

    public static string RootOf(RegistryHive hive, RegistryView view)
        => hive == RegistryHive.CurrentUser ? "HKCU" : view == RegistryView.Registry32 ? "HKLM32" : "HKLM64";

    /// <summary>
    /// If OpenBaseKey throws, nothing is stored, so the next call for that root tries again.
    /// </summary>
    private RegistryKey Base(string root)
        => _bases.TryGetValue(root, out var b) ? b : _bases[root] = RegistryKey.OpenBaseKey(Map(root).Hive, Map(root).View);

    private RegistryKey Open(string root, string path)
    {
        try { return Base(root).OpenSubKey(path, false); }
        catch (Exception) { return null; }
    }

    public bool Exists(string root, string path) { using var k = Open(root, path); return k != null; }

    public IEnumerable<string> SubKeys(string root, string path)
    {
        using var k = Open(root, path);
        try { return k?.GetSubKeyNames() ?? Array.Empty<string>(); }
        catch (Exception) { return Array.Empty<string>(); }
    }

    public IEnumerable<string> Values(string root, string path)
    {
        using var k = Open(root, path);
        try { return k?.GetValueNames() ?? Array.Empty<string>(); }
        catch (Exception) { return Array.Empty<string>(); }
    }

    public string Str(string root, string path, string name)
    {
        using var k = Open(root, path);
        try
        {
            var v = k?.GetValue(name ?? "");
            // Multi-string values are joined with spaces, so ["a","b"] becomes "a b". Numbers and
            // byte arrays go through ToString, and a null name reads the default value.
            return v switch { string s => s, string[] m => string.Join(" ", m), null => null, _ => v.ToString() };
        }
        catch (Exception) { return null; }
    }

    public void Dispose()
    {
        foreach (var b in _bases.Values) b.Dispose();
        _bases.Clear();
    }
}
