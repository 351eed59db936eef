using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>
/// "Is this download a zip, or an installer wearing one?"
/// </summary>
public static class PortableDetect
{
    /// <summary>
    /// The catalog's OWN statement that a package is an installer. These rows move straight to the installer
    /// path BEFORE the payload is ever read — an explicit declaration is not "the file might be an installer",
    /// it is "this is one". Everything else in this file is for what the catalog did NOT say.
    /// </summary>
    public static bool CatalogSaysInstaller(SoftwareVersion? v)
    {
        if (v is null) return false;
        // Any one signal suffices: a Dup kind, a recorded display name or product code, or an
        // installed-state detection rule.
        return v.Kind == InstallerKind.Dup
            || v.Detect.DisplayName.Length > 0
            || v.Detect.MsiProductCode.Length > 0
            || v.Detection.Any(d => d.Type is DetectionType.Registry or DetectionType.MsiProductCode
                                               or DetectionType.FileExists or DetectionType.FileVersion
                                               or DetectionType.RegistryValue);
    }

    /// <summary>
    /// Setup words match only where no letter touches them: "Setup2" and "app-installer" match,
    /// "InstallShield" does not. The underscore and hyphen forms match anywhere.
    /// </summary>
    private static readonly Regex SetupName = new(
        @"(^|[^a-z])(setup|install(er)?|instal|inst|redist|bootstrapper)([^a-z]|$)|vc_?redist|_setup|setup_|-setup|setup-",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static bool LooksLikeSetupName(string? text) =>
        !string.IsNullOrWhiteSpace(text) && SetupName.IsMatch(text);

    // Extensions of documents and artwork shipped alongside the real root.
    private static readonly string[] DocExt =
        { ".txt", ".md", ".pdf", ".url", ".nfo", ".htm", ".html", ".rtf", ".ico", ".png", ".jpg",
          ".jpeg", ".gif", ".lnk", ".chm", ".sig", ".asc", ".sha256", ".md5" };

    // Byte markers of installer and self-extractor formats a PE header alone does not reveal.
    private static readonly byte[][] OtherInstallerMarks = new[]
    {
        Encoding.ASCII.GetBytes(";!@Install@!UTF-8!"),   // 7-Zip SFX config
        Encoding.ASCII.GetBytes("7zS.sfx"),              // 7-Zip SFX module
        Encoding.ASCII.GetBytes("7-Zip SFX"),            // 7-Zip SFX stub name
        Encoding.ASCII.GetBytes("WinRAR SFX"),           // WinRAR SFX stub name
        Encoding.ASCII.GetBytes("RarSFX"),               // WinRAR SFX module
        Encoding.ASCII.GetBytes("WiseMain"),             // Wise installer
        Encoding.ASCII.GetBytes("InstallAware"),
        Encoding.ASCII.GetBytes("Setup Factory"),
        Encoding.ASCII.GetBytes("Smart Install Maker"),
        Encoding.ASCII.GetBytes("Ghost Installer"),
        Encoding.ASCII.GetBytes("CreateInstall"),
        Encoding.ASCII.GetBytes("Install4j"),
        Encoding.ASCII.GetBytes("msiexec"),              // a stub that hands off to msiexec
        Encoding.Unicode.GetBytes("msiexec"),
    };

    /// <summary>
    /// Judged on the PE, not only the filename — and on the filename too, because that IS the catalog's own
    /// signal: if the catalog named it <c>setup</c>, it carries one.
    /// </summary>
    public static bool IsPortableExe(string file, string catalogFileName = "")
    {
        try
        {
            if (!file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;
            // PE FIRST, always.
            if (SoftwareInstallEngine.DetectExeKind(file) != SoftwareInstallEngine.ExeKind.Unknown)
                return false;

            // The file's own name and the catalog's name are both probed.
            var own = SetupName.IsMatch(Path.GetFileNameWithoutExtension(file))
                   || SetupName.IsMatch(Path.GetFileNameWithoutExtension(catalogFileName ?? ""));
            // A name hit is final; the version resource and byte scan run only for unremarkable
            // names.
            if (own) return false;

            var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(file);
            foreach (var probe in new[] { vi.FileDescription, vi.InternalName, vi.OriginalFilename, vi.Comments })
                if (SetupName.IsMatch(probe ?? "")) return false;

            if (HasMark(file, OtherInstallerMarks)) return false;

            // Judged on the data appended past the PE's own extent: that is where an SFX archive lives.
            var overlay = OverlayBytes(file);
            // Portable only when the overlay is readable and under 256 KB; -1, not a readable PE,
            // counts against.
            return overlay >= 0 && overlay < ShellOverlayLimit;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>An executable whose name marks it as a helper, updater, uninstaller or setup engine.</summary>
    private static readonly Regex HelperName = new(
        @"unins|uninst|uninstall|update|updater|upgrade|crash|report|helper|elevat|service|setup|install|register|regsvr|vcredist|dxsetup|7z\.exe$|7za|launcher_helper",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The one file inside <paramref name="dir"/> that is actually an installer — or null when there isn't
    /// exactly one to find. The payload may be several files, but there is a single head to it, and that head
    /// is where the recorded silent switches apply.
    ///
    /// <para><c>.dll</c> is a hard stop: a root that ships a library is a program, not an installer.</para>
    /// </summary>
    public static string? SetupInside(string dir)
    {
        // Doc files are dropped first. Every other file at any depth, extensionless ones included,
        // counts toward the six.
        var files = Meaningful(dir);
        if (files.Count == 0 || files.Count > 6) return null;
        // A DLL anywhere in the root is a library.
        if (files.Any(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))) return null;
        var msis = files.Where(f => f.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)).ToList();
        var exes = files.Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).ToList();
        // A lone MSI wins when at most one exe sits beside it; otherwise the exe rules decide.
        if (msis.Count == 1 && exes.Count <= 1) return msis[0];
        if (exes.Count > 2 || exes.Count == 0) return null;

        // A recognised installer engine beats a setup-like name; ties go to the first one
        // enumerated.
        var setup = exes.FirstOrDefault(e => SoftwareInstallEngine.DetectExeKind(e)
                                             != SoftwareInstallEngine.ExeKind.Unknown)
                 ?? exes.FirstOrDefault(e => SetupName.IsMatch(Path.GetFileNameWithoutExtension(e)));
        if (setup is null) return null;

        // Two files alone does not mean "one installer plus a sidecar": a second exe is absorbed only when
        // it is unambiguously a helper.
        if (exes.Count == 2)
        {
            var other = exes.First(e => e != setup);
            if (!HelperName.IsMatch(Path.GetFileName(other))) return null;
        }
        return setup;
    }

    /// <summary>
    /// The main program inside an EXTRACTED portable zip, ranked. A zip ships the real exe plus service
    /// helpers, updaters, a crash reporter and its own uninstaller — and first-file-wins launches whichever
    /// enumerated first.
    ///
    /// <para>Ranking, and why each term is there:</para>
    /// <list type="bullet">
    ///   <item>Name matches the app, highest. Tokens come from BOTH the display name and the slug.</item>
    ///   <item>Exact token equality over substring, so a helper that merely <i>contains</i> a token
    ///   cannot outrank the real exe.</item>
    ///   <item>A shallower relative path wins.</item>
    ///   <item>Architecture from the PATH, not the file: packages ship 32/64 or x64/arm64 folders holding
    ///   identically named exes.</item>
    ///   <item>A larger file wins a little.</item>
    /// </list>
    /// </summary>
    public static string? MainExe(string dir, string appName, string slug, CpuArch arch)
    {
        // Depth counts separators in the relative path: "bin\x64\foo.exe" has two and is kept,
        // while one level deeper is dropped.
        var all = Directory.GetFiles(dir, "*.exe", SearchOption.AllDirectories)
                           // At most two folders deep.
                           .Where(e => Path.GetRelativePath(dir, e).Count(c => c is '\\' or '/') <= 2)
                           .ToList();
        if (all.Count == 0) return null;

        var tokens = Tokens(appName).Concat(Tokens(slug)).Distinct().ToList();

        string? best = null;
        long bestScore = long.MinValue;
        foreach (var e in all)
        {
            var name = Path.GetFileNameWithoutExtension(e).ToLowerInvariant();
            var rel = Path.GetRelativePath(dir, e).ToLowerInvariant();
            long score = 0;
            // Worked score for tokens foo and bar: a root "foobar.exe" of 3 MB gets 40 + 6 = 46.
            // "bin\foo_updater.exe" gets -100 + 40 - 5 = -65 plus size.
            if (HelperName.IsMatch(name)) score -= 100;
            if (tokens.Any(t => name.Contains(t))) score += 40;
            if (tokens.Any(t => name == t)) score += 20;
            var depth = rel.Count(c => c is '\\' or '/');
            score -= depth * 5;
            score += ArchScore(rel, arch);
            // One point per 512 KB, capped at 20, so size stops mattering past 10 MB.
            score += Math.Min(20, (long)(new FileInfo(e).Length / (512 * 1024)));
            if (score > bestScore) { bestScore = score; best = e; }
        }
        // A best score of -50 or less returns null; a helper that matches no token scores near
        // -100.
        return bestScore > -50 ? best : null;
    }

    private static int ArchScore(string rel, CpuArch arch)
    {
        // ARM beats x64, which beats x86, in the path, so "x64\x86" counts as x64.
        var wantsArm = Regex.IsMatch(rel, @"arm64|aarch64");
        var wantsX64 = !wantsArm && Regex.IsMatch(rel, @"x64|amd64|win64|64bit|64-bit|(^|[^a-z0-9])64([^0-9]|$)");
        var wantsX86 = !wantsArm && !wantsX64 && Regex.IsMatch(rel, @"x86|win32|32bit|32-bit|(^|[^a-z0-9])32([^0-9]|$)");
        if (!wantsArm && !wantsX64 && !wantsX86) return 0;

        // On x64 an x86 folder is neutral and an ARM one costs 60; on x86 anything tagged
        // otherwise costs 60.
        return arch switch
        {
            CpuArch.Arm64 => wantsArm ? 15 : wantsX64 ? 5 : 0,
            CpuArch.X64 => wantsX64 ? 15 : wantsX86 ? 0 : -60,
            CpuArch.X86 => wantsX86 ? 15 : -60,
            _ => 0,
        };
    }

    /// <summary>
    /// Characters outside a-z and 0-9, Vietnamese letters with diacritics included, act as
    /// separators. Tokens under three letters, "the" and "app" are dropped.
    /// </summary>
    private static IEnumerable<string> Tokens(string? s) =>
        Regex.Split((s ?? "").ToLowerInvariant(), @"[^a-z0-9]+").Where(t => t.Length >= 3 && t != "the" && t != "app");

    private static List<string> Meaningful(string dir) =>
        Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
            .Where(f => !DocExt.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .ToList();

    /// <summary>
    /// The safe install folder: the English name first, the Vietnamese name second, the slug last.
    /// </summary>
    public static string FolderName(string? nameEn, string? nameVi, string slug)
    {
        foreach (var candidate in new[] { nameEn, nameVi })
        {
            if (string.IsNullOrWhiteSpace(candidate)) continue;
            // Letters of any script are kept. Trailing dots and spaces are trimmed, since Windows
            // folder names cannot end with them.
            var safe = new string(candidate.Where(c =>
                char.IsLetterOrDigit(c) || c is ' ' or '(' or ')' or '+' or '-' or '.' or '_').ToArray()).Trim(' ', '.');
            // A name over 64 characters or left empty falls to the next candidate; the slug is
            // returned unchanged.
            if (safe.Length > 0 && safe.Length <= 64 && safe.Trim('.').Length > 0) return safe;
        }
        return slug;
    }

    /// <summary>
    /// Byte length of what lies past the PE's sections — the OVERLAY, where every appended payload lives:
    /// a 7-Zip SFX archive, an InstallShield cabinet, a whole second installer. A trailing Authenticode
    /// signature is not counted.
    ///
    /// <para>Returns -1 when the file is not a readable PE: the caller must FAIL CLOSED on that.</para>
    /// </summary>
    public static long OverlayBytes(string file)
    {
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var r = new BinaryReader(fs);
        if (fs.Length < 64 || r.ReadUInt16() != 0x5A4D) return -1;
        // 0x3C holds the PE header offset; a read past the end throws an IOException.
        fs.Position = 0x3C; var pe = (long)r.ReadUInt32();
        if (pe <= 0 || pe + 24 > fs.Length) return -1;
        fs.Position = pe;  if (r.ReadUInt32() != 0x00004550u) return -1; // "PE\0\0"
        fs.Position = pe + 6;  int sections = r.ReadUInt16();
        fs.Position = pe + 20; int optSize = r.ReadUInt16();
        long optStart = pe + 24;
        if (sections <= 0 || sections > 96 || optSize < 96 || optStart + optSize > fs.Length) return -1;
        fs.Position = optStart;
        ushort optMagic = r.ReadUInt16();
        // The certificate table is data directory 4: at offset 128 in a PE32 header (0x10B) and
        // 144 in PE32+ (0x20B).
        long certDir = optMagic switch { 0x10B => optStart + 128, 0x20B => optStart + 144, _ => -1 };
        if (certDir < 0 || certDir + 8 > optStart + optSize) return -1;
        fs.Position = certDir;
        uint certOff = r.ReadUInt32(), certSize = r.ReadUInt32();

        long end = 0, shOff = optStart + optSize;
        if (shOff + (long)sections * 40 > fs.Length) return -1;
        for (int i = 0; i < sections; i++)
        {
            // Each section header is 40 bytes; the end of raw data is the furthest
            // PointerToRawData + SizeOfRawData.
            fs.Position = shOff + i * 40 + 16; // SizeOfRawData, PointerToRawData
            long raw = r.ReadUInt32(), ptr = r.ReadUInt32();
            if (raw > 0) end = Math.Max(end, ptr + raw);
        }
        if (end <= 0 || end > fs.Length) return -1;
        var overlay = fs.Length - end;
        // The certificate offset is a file offset and is subtracted only when it lies wholly past
        // the sections. Example: file 1,000,000 bytes, sections end at 900,000, a 20,000-byte
        // signature at 980,000 gives an overlay of 80,000.
        if (certSize > 0 && certOff >= end && certOff + certSize <= fs.Length) overlay -= certSize;
        return Math.Max(0, overlay);
    }

    /// <summary>Overlay at or above this and no file-type marker ⇒ InstallShield cabinet, MSI-in-EXE, 7-Zip SFX.</summary>
    private const long ShellOverlayLimit = 256 * 1024;

    private static bool HasMark(string file, byte[][] marks)
    {
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        // Only the first 16 MB are scanned, so a marker further in is missed.
        var buf = new byte[(int)Math.Min(fs.Length, 16 * 1024 * 1024)];
        int got = 0, n;
        while (got < buf.Length && (n = fs.Read(buf, got, buf.Length - got)) > 0) got += n;
        var span = buf.AsSpan(0, got);
        foreach (var m in marks)
            if (span.IndexOf(m) >= 0) return true;
        return false;
    }
}
