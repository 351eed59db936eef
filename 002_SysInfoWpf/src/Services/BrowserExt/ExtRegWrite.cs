namespace SysInfoWpf.Services.BrowserExt;

/// <summary>One registry value to write under HKLM to install an extension:
/// <c>Path</c>\<c>Name</c> = <c>Value</c> (see <see cref="BrowserExtLogic.InstallWrites"/>).</summary>
public sealed record ExtRegWrite(string Path, string Name, string Value);
