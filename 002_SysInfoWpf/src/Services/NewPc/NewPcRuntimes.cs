/*
 * Holds a fixed catalogue of runtime packages offered for guided install, each tagged with a
 * family group, plus static helpers that rank, group, name, filter and probe them. Groups supplies
 * the ranked headings. GroupRank turns a group key into its position. GroupOfTask maps a task id
 * to a group: .NET Framework and C++ tasks by prefix, and "app:" tasks by looking up their winget
 * id in All. Visible narrows All using a caller-supplied catalogue test and an NVIDIA flag, which
 * HasNvidiaGpu can provide from the registry. DirectXPresent checks files through an injected
 * existence test, and DirectXPresentNow wires it to the real Windows folders.
 */
using System.IO;
using Microsoft.Win32;

namespace SysInfoWpf.Services.NewPc;

/// <summary>One guided-install runtime. Vi/En are the hardcoded fallback names, used when winget can't
/// name the package; when winget does return a name it wins.</summary>
public sealed record NewPcRuntime(string WingetId, string Vi, string En, bool Default,
                                  bool NvidiaOnly = false, string Group = "media");

/// <summary>
/// Stateless apart from the two catalogue lists, which are built once at type initialisation and
/// exposed only through read-only interfaces.
/// </summary>
public static class NewPcRuntimes
{
    // These two ids steer the pipeline rather than being winget packages — keep references,
    // not duplicated literals (NvidiaOnly triggers a GPU probe; DirectX a web installer).
    public const string DirectXId = "Microsoft.DirectX";
    /// <summary>
    /// The catalogue row with this id is the only one built with nvidiaOnly set, so it is the row
    /// Visible hides when no NVIDIA GPU is reported.
    /// </summary>
    public const string PhysXId   = "Nvidia.PhysX";

    /// <summary>
    /// Group keys. Only GroupBase is returned by code here (from GroupOfTask). The Groups table and
    /// the catalogue rows use the matching string literals, so a renamed constant must be changed
    /// there too.
    /// </summary>
    public const string GroupBase   = "base";
    public const string GroupDotNet = "dotnet";
    public const string GroupJava   = "java";
    public const string GroupWinApp = "winapp";
    public const string GroupOffice = "office";
    public const string GroupMedia  = "media";
    public const string GroupTools  = "tools";

    // Ranked family groups, in the order they are listed. The tuples are
    // (key, Vietnamese heading, English heading).
    public static readonly IReadOnlyList<(string Key, string Vi, string En)> Groups = new[]
    {
        Gr("base",   "Nền tảng Windows cơ bản", "Core Windows runtimes"),
        Gr("media",  "Đa phương tiện & game",   "Media & games"),
        Gr("dotnet", ".NET",                    ".NET"),
        Gr("java",   "Java",                    "Java"),
        Gr("winapp", "Thư viện cho ứng dụng Windows mới", "Libraries for newer Windows apps"),
        Gr("office", "Văn phòng & kế toán",     "Office & accounting"),
        Gr("tools",  "Công cụ & ngôn ngữ lập trình", "Tools & programming languages"),
    };

    // ── The catalogue ──
    public static readonly IReadOnlyList<NewPcRuntime> All = new[]
    {
        // Đa phương tiện & game
        R(DirectXId, "DirectX 9–11 cũ (June 2010) · cho game và phần mềm đồ họa đời cũ",
                     "Legacy DirectX 9–11 (June 2010) · for older games and graphics apps", true, "media"),
        R("Microsoft.XNARedist", "XNA Framework 4.0 · cho game cũ viết bằng XNA",
                                 "XNA Framework 4.0 · for older games built with XNA", false, "media"),
        R("CreativeTechnology.OpenAL", "Âm thanh 3D cho game cũ", "3D audio for older games", false, "media"),
        R(PhysXId, "Hiệu ứng vật lý cho game · chỉ máy có GPU NVIDIA",
                   "Game physics effects · only for PCs with an NVIDIA GPU", false, "media", nvidiaOnly: true),
        R("KhronosGroup.VulkanRT", "Vulkan Runtime · cho game và phần mềm đồ họa dùng Vulkan",
                                   "Vulkan Runtime · for games and graphics apps that use Vulkan", false, "media"),
        R("CodecGuide.K-LiteCodecPack.Standard", "K-Lite Codec Pack · mở được hầu hết định dạng video và âm thanh",
                                                  "K-Lite Codec Pack · plays most video and audio formats", false, "media"),
        R("HARMAN.AdobeAIR", "Adobe AIR · cho phần mềm và game cũ viết bằng AIR",
                             "Adobe AIR · for older apps and games built with AIR", false, "media"),

        // ── .NET ──
        R("Microsoft.DotNet.DesktopRuntime.10", "Cho ứng dụng Windows viết bằng .NET 10",
                                                 "For Windows apps built with .NET 10", false, "dotnet"),
        R("Microsoft.DotNet.DesktopRuntime.9",  "Cho ứng dụng Windows cần đúng .NET 9 · đã hết hỗ trợ",
                                                 "For Windows apps that need .NET 9 · no longer supported", false, "dotnet"),
        R("Microsoft.DotNet.DesktopRuntime.8",  "Cho ứng dụng Windows viết bằng .NET 8",
                                                 "For Windows apps built with .NET 8", false, "dotnet"),
        R("Microsoft.DotNet.DesktopRuntime.7",  "Cho ứng dụng Windows cần đúng .NET 7 · đã hết hỗ trợ",
                                                 "For Windows apps that need .NET 7 · no longer supported", false, "dotnet"),
        R("Microsoft.DotNet.DesktopRuntime.6",  "Cho ứng dụng Windows cần đúng .NET 6 · đã hết hỗ trợ",
                                                 "For Windows apps that need .NET 6 · no longer supported", false, "dotnet"),
        R("Microsoft.DotNet.DesktopRuntime.5",  "Cho ứng dụng Windows cần đúng .NET 5 · đã hết hỗ trợ",
                                                 "For Windows apps that need .NET 5 · no longer supported", false, "dotnet"),
        R("Microsoft.DotNet.DesktopRuntime.3_1", "Cho ứng dụng Windows cần đúng .NET Core 3.1 · đã hết hỗ trợ",
                                                 "For Windows apps that need .NET Core 3.1 · no longer supported", false, "dotnet"),
        R("Microsoft.DotNet.AspNetCore.10", "Cho ứng dụng web / dịch vụ chạy trên máy viết bằng ASP.NET Core 10",
                                             "For local web apps and services built with ASP.NET Core 10", false, "dotnet"),
        R("Microsoft.DotNet.AspNetCore.9",  "Cho ứng dụng web / dịch vụ chạy trên máy viết bằng ASP.NET Core 9",
                                             "For local web apps and services built with ASP.NET Core 9", false, "dotnet"),
        R("Microsoft.DotNet.AspNetCore.8",  "Cho ứng dụng web / dịch vụ chạy trên máy viết bằng ASP.NET Core 8",
                                             "For local web apps and services built with ASP.NET Core 8", false, "dotnet"),
        R("Microsoft.DotNet.Runtime.10", ".NET Runtime 10 · cho công cụ dòng lệnh và dịch vụ viết bằng .NET 10",
                                          ".NET Runtime 10 · for command-line tools and services built with .NET 10", false, "dotnet"),
        R("Microsoft.DotNet.Runtime.8",  ".NET Runtime 8 · cho công cụ dòng lệnh và dịch vụ viết bằng .NET 8",
                                          ".NET Runtime 8 · for command-line tools and services built with .NET 8", false, "dotnet"),

        // ── Java ──
        R("EclipseAdoptium.Temurin.21.JRE", "Java 21 · chạy phần mềm viết bằng Java", "Java 21 · runs apps built with Java", false, "java"),
        R("EclipseAdoptium.Temurin.17.JRE", "Java 17 · cho phần mềm cần đúng Java 17", "Java 17 · for apps that need Java 17", false, "java"),
        R("EclipseAdoptium.Temurin.11.JRE", "Java 11 · cho phần mềm cần đúng Java 11", "Java 11 · for apps that need Java 11", false, "java"),
        R("EclipseAdoptium.Temurin.8.JRE",  "Java 8 · cho phần mềm Java cũ (chữ ký số, công cụ doanh nghiệp…)",
                                             "Java 8 · for older Java apps (digital signing, business tools…)", false, "java"),

        // ── Khung ứng dụng Windows mới ──
        R("Microsoft.EdgeWebView2Runtime", "Hiện nội dung web trong ứng dụng (Teams, Office, Zalo…)",
                                            "Shows web content inside apps (Teams, Office, Zalo…)", false, "winapp"),
        R("Microsoft.WindowsAppRuntime.1.8", "Cho ứng dụng Windows mới viết bằng WinUI 3",
                                              "For newer Windows apps built with WinUI 3", false, "winapp"),
        R("Microsoft.WindowsAppRuntime.1.7", "Windows App Runtime 1.7 · cho ứng dụng WinUI 3 cần đúng bản 1.7",
                                              "Windows App Runtime 1.7 · for WinUI 3 apps that need version 1.7", false, "winapp"),
        R("Microsoft.WindowsAppRuntime.1.6", "Windows App Runtime 1.6 · cho ứng dụng WinUI 3 cần đúng bản 1.6",
                                              "Windows App Runtime 1.6 · for WinUI 3 apps that need version 1.6", false, "winapp"),
        R("Microsoft.UI.Xaml.2.8", "WinUI 2.8 · thư viện giao diện cho ứng dụng Microsoft Store",
                                    "WinUI 2.8 · UI library for Microsoft Store apps", false, "winapp"),
        R("Microsoft.VCLibs.Desktop.14", "Thư viện C++ cho ứng dụng đóng gói (MSIX / Microsoft Store)",
                                          "C++ libraries for packaged apps (MSIX / Microsoft Store)", false, "winapp"),

        // ── Văn phòng & cơ sở dữ liệu ──
        R("Microsoft.VSTOR", "Visual Studio Tools for Office · cho phần bổ trợ Excel / Word",
                             "Visual Studio Tools for Office · for Excel / Word add-ins", false, "office"),
        R("Microsoft.msodbcsql.18", "Trình kết nối SQL Server (ODBC 18) · cho phần mềm kế toán, bán hàng",
                                     "SQL Server connector (ODBC 18) · for accounting and sales apps", false, "office"),
        R("Microsoft.AccessDatabaseEngine.2016", "Access Database Engine 2016 · đọc tệp Access / Excel từ phần mềm khác",
                                                  "Access Database Engine 2016 · lets other apps read Access / Excel files", false, "office"),

        // ── Công cụ lập trình ──
        R("Python.Python.3.13",  "Python 3.13 · chạy script và công cụ viết bằng Python", "Python 3.13 · runs scripts and tools written in Python", false, "tools"),
        R("OpenJS.NodeJS.LTS",   "Node.js LTS · chạy công cụ viết bằng JavaScript", "Node.js LTS · runs tools written in JavaScript", false, "tools"),
        R("Microsoft.PowerShell", "PowerShell 7 · dòng lệnh mới của Microsoft", "PowerShell 7 · Microsoft's modern command shell", false, "tools"),
    };

    /// <summary>
    /// Takes group before nvidiaOnly so catalogue rows can end with an optional named nvidiaOnly
    /// argument. It then passes them in the record's positional order (nvidiaOnly, group).
    /// </summary>
    private static NewPcRuntime R(string id, string vi, string en, bool def, string group, bool nvidiaOnly = false)
        => new(id, vi, en, def, nvidiaOnly, group);

    /// <summary>
    /// Returns an unnamed triple. The Groups array element type gives it the Key/Vi/En names.
    /// </summary>
    private static (string, string, string) Gr(string key, string vi, string en) => (key, vi, en);

    /// <summary>Rank of a family group: its index in <see cref="Groups"/>, or -1 when unknown.</summary>
    public static int GroupRank(string key)
    {
        // A linear scan, so rank is table order: "base" is 0 and "tools" is 6. Matching ignores
        // case, so "MEDIA" also yields 1.
        for (var i = 0; i < Groups.Count; i++)
            if (string.Equals(Groups[i].Key, key, StringComparison.OrdinalIgnoreCase)) return i;
        // -1 is below every valid index, so an ascending order by rank places unknown keys ahead
        // of all known groups.
        return -1;
    }

    /// <summary>Which group a runtime task belongs to. .NET Framework and C++ runtime tasks belong to the
    /// foundation group; "app:" tasks are looked up in the catalogue by their winget id.</summary>
    public static string? GroupOfTask(string? taskId)
    {
        // A null or empty id has no group. Returning early also keeps the StartsWith calls below
        // off a null string.
        if (string.IsNullOrEmpty(taskId)) return null;
        // "vc" must match exactly or be followed by a colon. So "vc" and "vc:x64" are base, while
        // "vcredist" falls through to the "app:" test and returns null. Any id starting with
        // "netfx" is base.
        if (taskId.StartsWith("netfx", StringComparison.OrdinalIgnoreCase)
         || string.Equals(taskId, "vc", StringComparison.OrdinalIgnoreCase)
         || taskId.StartsWith("vc:", StringComparison.OrdinalIgnoreCase))
            return GroupBase;
        // Ids that are neither foundation tasks nor "app:" tasks have no group.
        if (!taskId.StartsWith("app:", StringComparison.OrdinalIgnoreCase)) return null;
        // Drops the four-character "app:" prefix. For example, "app:Microsoft.XNARedist" becomes
        // "Microsoft.XNARedist".
        var id = taskId[4..];
        // The winget id lookup ignores case and takes the first match. An id missing from All
        // gives null through the null-conditional, and "Microsoft.XNARedist" gives "media".
        return All.FirstOrDefault(r => string.Equals(r.WingetId, id, StringComparison.OrdinalIgnoreCase))?.Group;
    }

    /// <summary>Names a row for display: the catalogue's own strings win once winget named the package,
    /// and the hardcoded Vi/En here are only the fallback.</summary>
    public static (string Vi, string En) Describe(NewPcRuntime r, string? catalogVi, string? catalogEn)
    {
        // Null and whitespace-only names both trim to empty, so a catalogue name of "  " still
        // falls back to the row's own text.
        var vi = (catalogVi ?? "").Trim();
        var en = (catalogEn ?? "").Trim();
        // Each language falls back on its own. A catalogue English name with no Vietnamese one
        // yields (r.Vi, catalogueEn).
        return (vi.Length > 0 ? vi : r.Vi, en.Length > 0 ? en : r.En);
    }

    /// <summary>The runtimes shown for this machine: those the catalogue names, with NVIDIA-only rows
    /// only when an NVIDIA GPU is present.</summary>
    public static IEnumerable<NewPcRuntime> Visible(Func<string, bool> inCatalog, bool hasNvidia)
        => All.Where(r => (!r.NvidiaOnly || hasNvidia) && inCatalog(r.WingetId));

    /// <summary>DirectX (June 2010) present in System32 — and SysWOW64 too when the OS is 64-bit.</summary>
    public static bool DirectXPresent(Func<string, bool> exists, string system32, string? sysWow64) =>
        SymptomEngine.DirectXFiles.All(f => exists(Path.Combine(system32, f))
                                         && (string.IsNullOrEmpty(sysWow64) || exists(Path.Combine(sysWow64, f))));

    /// <summary>
    /// Runs DirectXPresent against the live file system. Any failure while resolving folders or
    /// testing files reads as "not present".
    /// </summary>
    public static bool DirectXPresentNow()
    {
        try
        {
            // Resolving the Windows folder at run time avoids assuming a drive letter.
            var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // SysWOW64 is only passed on a 64-bit OS. On 32-bit the null makes DirectXPresent
            // check System32 alone. If SymptomEngine.DirectXFiles were empty, LINQ All would
            // return true.
            return DirectXPresent(File.Exists, Path.Combine(win, "System32"),
                Environment.Is64BitOperatingSystem ? Path.Combine(win, "SysWOW64") : null);
        }
        catch (Exception ex)
        {
            // The exception goes to Diag.Silent with the "NewPc.dx" tag and is not rethrown, so
            // callers only ever see a bool.
            Diag.Silent("NewPc.dx", ex);
            // False here means DirectX counts as absent, the same as when a file is missing.
            return false;
        }
    }

    /// <summary>An NVIDIA GPU, read from the PCI device tree: a display-class device whose vendor id is
    /// 10DE and which has a Control subkey.</summary>
    public static bool HasNvidiaGpu()
    {
        // Registry access can throw, for example on a denied subkey. Any exception ends the whole
        // search with false rather than skipping that key.
        try
        {
            // OpenSubKey with one argument opens read-only. The using declarations dispose each
            // key when its scope ends.
            using var pci = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\PCI");
            // A machine without this key reports no NVIDIA GPU instead of throwing.
            if (pci == null) return false;
            // Only subkey names beginning "VEN_10DE&" are visited. The trailing ampersand requires
            // the vendor field to end right after the four hex digits.
            foreach (var vendor in pci.GetSubKeyNames().Where(n =>
                         n.StartsWith("VEN_10DE&", StringComparison.OrdinalIgnoreCase)))
            {
                // A subkey that vanishes or cannot be opened yields null here, which is handled
                // just below.
                using var ven = pci.OpenSubKey(vendor);
                // A null vendor key gives an empty list, so the loop body, and the ven!
                // dereference in it, only runs when ven was opened.
                foreach (var dev in ven?.GetSubKeyNames() ?? Array.Empty<string>())
                {
                    // dk may be null if the device subkey cannot be opened. The condition below
                    // tolerates that.
                    using var dk = ven!.OpenSubKey(dev);
                    // A null dk makes the "as string" cast null, so the equality fails and dk! is
                    // never reached. Both the class GUID and a "Control" subkey (any case) are
                    // required, and the first device meeting both ends the search.
                    if (string.Equals(dk?.GetValue("ClassGUID") as string, "{4d36e968-e325-11ce-bfc1-08002be10318}",
                                      StringComparison.OrdinalIgnoreCase)
                        && dk!.GetSubKeyNames().Contains("Control", StringComparer.OrdinalIgnoreCase))
                        return true;
                }
            }
        }
        catch (Exception ex) { Diag.Silent("NewPc.nvidia", ex); }
        // Reached when no device matched or after an exception was logged.
        return false;
    }
}
