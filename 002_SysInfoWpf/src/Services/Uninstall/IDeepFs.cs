using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services.Uninstall;

/// <summary>The file system as the deep scan reads it; the real one is <see cref="RealDeepFs"/>,
/// tests pass their own.</summary>
internal interface IDeepFs : IDisposable
{
    bool DirExists(string path);
    bool FileExists(string path);
    /// <summary>Direct subfolders; empty when the folder is missing or unreadable.</summary>
    IEnumerable<string> Dirs(string path);
    /// <summary>Files of the folder, and of its subfolders when <paramref name="deep"/>.</summary>
    IEnumerable<string> Files(string path, bool deep);
    /// <summary>Target of a .lnk shortcut; "" when it can't be read.</summary>
    string ShortcutTarget(string lnk);
}
