/*
 * Gives the deep scan real filesystem and shortcut access behind IDeepFs, turning I/O failures
 * into false or empty results instead of exceptions. Files walks a directory tree into one list.
 * ShortcutTarget reads .lnk targets through a WScript.Shell COM object that is created on first
 * use and kept in _shell, so the instance should be disposed after its last shortcut call.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SysInfoWpf.Services.Uninstall;

/// <summary>Filesystem + shell real cho <see cref="IDeepFs"/>.</summary>
internal sealed class RealDeepFs : IDeepFs
{
    private object _shell;    // WScript.Shell — khởi tạo muộn, giải phóng trong Dispose

    public bool DirExists(string p) { try { return Directory.Exists(p); } catch (Exception) { return false; } }
    public bool FileExists(string p) { try { return File.Exists(p); } catch (Exception) { return false; } }

    public IEnumerable<string> Dirs(string p)
    {
        try { return Directory.Exists(p) ? Directory.GetDirectories(p) : Array.Empty<string>(); }
        catch (Exception ex) { Diag.Silent("DeepFs.Dirs", ex); return Array.Empty<string>(); }
    }

    public IEnumerable<string> Files(string p, bool recursive)
    {
        var list = new List<string>();
        // The root is depth 0 and recursion stops after a folder at depth 7 has added its files.
        // An unreadable folder is skipped, but files gathered before the error stay in the list.
        void Walk(string d, int depth)
        {
            try
            {
                list.AddRange(Directory.GetFiles(d));
                if (!recursive || depth > 6) return;
                foreach (var s in Directory.GetDirectories(d))
                {
                    // Bỏ qua reparse point (junction/symlink) — tránh kéo dữ liệu ngoài
                    // phạm vi thư mục cài và rơi vòng lặp.
                    if ((new DirectoryInfo(s).Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    Walk(s, depth + 1);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }
        if (DirExists(p)) Walk(p, 0);
        return list;
    }

    public string ShortcutTarget(string lnk)
    {
        try
        {
            // If the ProgID is not registered, the thrown exception is caught below and the result
            // is an empty string.
            _shell ??= Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", false)
                ?? throw new InvalidOperationException("WScript.Shell"))!;
            dynamic sc = ((dynamic)_shell).CreateShortcut(lnk);
            string t = sc.TargetPath as string ?? "";
            // Only the shortcut object is released here; the shell stays for later calls.
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sc);
            return t;
        }
        catch (Exception ex) { Diag.Silent("DeepFs.Shortcut", ex); return ""; }
    }

    public void Dispose()
    {
        try { if (_shell != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(_shell); }
        catch (Exception) { }
        _shell = null;
    }
}
