namespace SysInfoWpf.Services.BrowserExt;

/// <summary>One catalog extension as the extension search sees it: its key and the text matched
/// against a query (name, description, group, keywords).</summary>
public sealed record ExtSearchEntry(string Key, string Text);
