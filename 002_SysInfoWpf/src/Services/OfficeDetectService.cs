using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Automation;
using Microsoft.Win32;
using SysInfoWpf.Services.Office;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace SysInfoWpf.Services;

/// <summary>
/// Đọc trực tiếp cấu hình Office cục bộ, không proxy tới App-Control.
/// Khóa sống ở HKLM (ClickToRun) nên chạy được với quyền người dùng thường.
///
/// Gồm cả phần đọc cài đặt/tiến trình (tab Chi tiết) và phần trạng thái kích hoạt
/// (tab Kích hoạt): OSPP.VBS và vNextDiag.ps1 là công cụ hợp lệ của Microsoft,
/// có trong mọi bản Office để IT chẩn đoán ngay trên máy người dùng.
/// Hai công cụ này KHÔNG tạo hay lưu khóa kích hoạt giả.
/// </summary>
public sealed class OfficeDetectService : IOfficeDetector, IOfficeInventoryReader
{
    private const string C2RConfig = @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration";
    private const string C2RReleaseIds = @"SOFTWARE\Microsoft\Office\ClickToRun\ProductReleaseIDs";
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// The language is picked when each message is built, so text produced earlier keeps its
    /// language.
    /// </summary>
    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    public InstalledOffice Detect()
    {
        var result = new InstalledOffice();
        try
        {
            var c2r = ReadClickToRun(result);
            var msi = ReadMsiProducts();
            result.MsiProducts = msi;
            result.HasVisio = result.ProductReleaseIds.Any(OfficeDetectLogic.IsVisio)
                              || msi.Any(OfficeDetectLogic.IsVisio);
            result.HasProject = result.ProductReleaseIds.Any(OfficeDetectLogic.IsProject)
                                || msi.Any(OfficeDetectLogic.IsProject);
            result.Kind = OfficeDetectLogic.KindOf(c2r, msi.Count > 0);
        }
        catch (Exception ex)
        {
            result.Kind = OfficeInstallKind.Unknown;
            result.Error = L($"Không đọc được thông tin Office trong registry: {ex.Message}",
                             $"Could not read Office information from the registry: {ex.Message}");
        }
        // This runs outside the try block, so running apps are still reported when the registry
        // read fails.
        result.RunningApps = ReadRunningApps();
        return result;
    }

    /// <summary>Đọc cấu hình Click-to-Run (64-bit trước, rồi 32-bit); trả về true khi có sản phẩm được khai báo.</summary>
    private static bool ReadClickToRun(InstalledOffice result)
    {
        // The first view that declares at least one release id wins. The 32-bit view is consulted
        // only when the 64-bit key is missing or empty.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var cfg = hklm.OpenSubKey(C2RConfig);
            if (cfg == null) continue;
            var ids = OfficeDetectLogic.SplitReleaseIds(cfg.GetValue("ProductReleaseIds") as string);
            if (ids.Count == 0) continue;
            result.ProductReleaseIds = ids;
            result.Version = cfg.GetValue("VersionToReport") as string ?? "";
            result.Platform = cfg.GetValue("Platform") as string ?? "";
            result.Channel = OfficeDetectLogic.ChannelName(cfg.GetValue("UpdateChannel") as string,
                                                           cfg.GetValue("CDNBaseUrl") as string);
            result.Languages = OfficeDetectLogic.ParseCultures(ReadCultureKeys(hklm),
                                                               cfg.GetValue("ClientCulture") as string);
            return true;
        }
        return false;
    }

    /// <summary>Ngôn ngữ giao diện lưu trong khóa "culture" theo từng phiên bản cấu hình Click-to-Run (mỗi nhánh kênh là một phiên bản 16.0.x.y). Phiên bản hoạt động là giá trị ActiveConfiguration; máy một phiên bản thì đọc mọi nhánh.</summary>
    private static IEnumerable<string> ReadCultureKeys(RegistryKey hklm) => ReadActiveSubKeyNames(hklm, "culture");

    /// <summary>Tên khóa con nằm dưới các nhánh Click-to-Run đang dùng, gồm mọi cấp từ tham số (vd "" cho nhánh phiên bản, "culture" cho ngôn ngữ). Giá trị ActiveConfiguration xác định phiên bản đang chạy; máy một phiên bản thì gộp mọi nhánh.</summary>
    private static IReadOnlyList<string> ReadActiveSubKeyNames(RegistryKey hklm, string sub)
    {
        using var ids = hklm.OpenSubKey(C2RReleaseIds);
        if (ids == null) return Array.Empty<string>();
        var active = ids.GetValue("ActiveConfiguration") as string;
        // With an ActiveConfiguration value, only that branch is read. Without one, every branch
        // is merged, so the same name can appear more than once.
        var branches = !string.IsNullOrEmpty(active) ? new[] { active } : ids.GetSubKeyNames();
        var list = new List<string>();
        foreach (var branch in branches)
        {
            // An empty sub means the branch key itself, so the names returned are the branch's
            // direct subkeys.
            using var c = ids.OpenSubKey(sub.Length == 0 ? branch : $@"{branch}\{sub}");
            if (c != null) list.AddRange(c.GetSubKeyNames());
        }
        return list;
    }

    /// <summary>Tên (kèm phiên bản) các sản phẩm Office MSI trong Uninstall, không trùng lặp.</summary>
    private static List<string> ReadMsiProducts()
    {
        var result = new List<string>();
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var uninstall = hklm.OpenSubKey(UninstallKey);
            if (uninstall == null) continue;
            foreach (var code in uninstall.GetSubKeyNames())
            {
                // This cheap filter on the key name runs before any subkey is opened.
                if (OfficeDetectLogic.MsiOfficeYear(code) == null) continue;
                using var sub = uninstall.OpenSubKey(code);
                if (sub == null) continue;
                var name = sub.GetValue("DisplayName") as string;
                // A missing or non-DWORD SystemComponent counts as 0.
                var system = sub.GetValue("SystemComponent") is int i ? i : 0;
                if (!OfficeDetectLogic.IsMsiOfficeProduct(code, name, system)) continue;
                var version = sub.GetValue("DisplayVersion") as string;
                var entry = string.IsNullOrEmpty(version) ? name! : $"{name} ({version})";
                // Duplicates are matched on the displayed text, ignoring case. The 64-bit view is
                // read first, so its entry is the one kept.
                if (!result.Contains(entry, StringComparer.OrdinalIgnoreCase)) result.Add(entry);
            }
        }
        return result;
    }

    private static IReadOnlyList<string> ReadRunningApps()
    {
        var names = new List<string>();
        foreach (var proc in Process.GetProcesses())
        {
            try { names.Add(proc.ProcessName); }
            catch { }   // tiến trình có thể đã thoát
            finally { proc.Dispose(); }
        }
        return OfficeDetectLogic.FilterOfficeProcesses(names);
    }

    // ===== Phần chẩn đoán: chứng tỏ chi tiết quá trình phát hiện =====

    private static List<OfficeInstalledProduct> ReadC2RProducts()
    {
        var result = new List<OfficeInstalledProduct>();
        // Only the 64-bit view is read here, unlike ReadClickToRun, which also falls back to the
        // 32-bit view.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        var entries = new Dictionary<string, (string name, string uninstall, string version, List<string> langs)>(StringComparer.OrdinalIgnoreCase);
        using (var uninstall = hklm.OpenSubKey(UninstallKey))
        {
            if (uninstall != null)
                foreach (var key in uninstall.GetSubKeyNames())
                {
                    var parsed = OfficeDetectLogic.ParseC2RArpKeyName(key);
                    if (parsed is not { } p) continue;
                    using var sub = uninstall.OpenSubKey(key);
                    var un = sub?.GetValue("UninstallString") as string ?? "";
                    if (!un.Contains("OfficeClickToRun.exe", StringComparison.OrdinalIgnoreCase)) continue; // Office, không chạm app khác
                    var (prid, lang) = p;
                    // The first Uninstall entry seen for a release id supplies name, uninstall
                    // command and version. Later entries for the same id only add their language.
                    if (!entries.TryGetValue(prid, out var e))
                        e = (OfficeDetectLogic.StripLangSuffix(sub.GetValue("DisplayName") as string ?? "", lang),
                            un,
                            sub.GetValue("DisplayVersion") as string ?? "",
                            new List<string>());
                    e.langs.Add(lang);
                    // The tuple is a copy, so a newly created entry has to be stored back. For an
                    // existing entry the shared language list has already been changed.
                    entries[prid] = e;
                }
        }

        using var cfg = hklm.OpenSubKey(C2RConfig);
        var declared = OfficeDetectLogic.SplitReleaseIds(cfg?.GetValue("ProductReleaseIds") as string);
        var ver = cfg?.GetValue("VersionToReport") as string ?? "";
        var platform = cfg?.GetValue("Platform") as string ?? "";
        var instPath = cfg?.GetValue("InstallationPath") as string ?? "";
        var clientFolder = cfg?.GetValue("ClientFolder") as string ?? "";
        // Số phiên bản cấu hình đang dùng: mỗi nhánh kênh (Current,
        // PerpetualVL2024, ...) lưu riêng bộ gói; ActiveConfiguration là nhánh đang chạy.
        var cultBranches = ReadActiveSubKeyNames(hklm, "");

        foreach (var prid in declared)
        {
            var p = NewProduct(prid, OfficeProductSource.ClickToRun);
            p.Version = ver;
            p.Platform = platform;
            // This picks the package key under the active branch whose name starts with the
            // release id followed by a dot. Its own subkeys are then parsed as cultures.
            var branch = cultBranches.FirstOrDefault(n => n.StartsWith(prid + ".", StringComparison.OrdinalIgnoreCase));
            var langs = branch == null
                ? Array.Empty<string>()
                : OfficeDetectLogic.ParseCultures(ReadActiveSubKeyNames(hklm, branch), null);
            var issues = new List<string>();
            if (entries.TryGetValue(prid, out var e))
            {
                p.DisplayName = e.name.Length > 0 ? e.name : prid;
                p.UninstallString = e.uninstall;
                if (langs.Count == 0) langs = e.langs;     // không đọc được số phiên bản → dùng thẻ lang từ Uninstall
                // Matched ids are removed here, so after this loop entries holds only Uninstall
                // items with no declared product.
                entries.Remove(prid);
            }
            else
            {
                p.DisplayName = prid;
                issues.Add(L("Không có mục gỡ trong Ứng dụng đã cài của Windows",
                             "No entry in Windows Installed apps"));
            }
            p.Languages = langs;
            // An empty ClientFolder or InstallationPath skips its check, so a missing value alone
            // never marks a product broken.
            if (clientFolder.Length > 0 && !File.Exists(Path.Combine(clientFolder, "OfficeClickToRun.exe")))
                issues.Add(L("Thiếu OfficeClickToRun.exe", "OfficeClickToRun.exe is missing"));
            if (instPath.Length > 0 && !Directory.Exists(Path.Combine(instPath, "root")))
                issues.Add(L("Thiếu thư mục cài Office (root)", "Office install folder (root) is missing"));
            SetBroken(p, issues);
            result.Add(p);
        }
        // Mục Uninstall còn sót mà mã gỡ không nằm trong danh sách phiên bản đang dùng: vẫn liệt kê, ghi nhận bất thường
        foreach (var (prid, e) in entries)
        {
            var p = NewProduct(prid, OfficeProductSource.ClickToRun);
            p.DisplayName = e.name.Length > 0 ? e.name : prid;
            p.Version = e.version;
            p.Platform = platform;
            p.Languages = e.langs;
            p.UninstallString = e.uninstall;
            SetBroken(p, new List<string> {
                L("Còn mục gỡ nhưng Click-to-Run không còn sản phẩm này",
                  "Uninstall entry remains but Click-to-Run no longer has this product") });
            result.Add(p);
        }
        return result;
    }

    private static List<OfficeInstalledProduct> ReadMsiInventory()
    {
        var result = new List<OfficeInstalledProduct>();
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var uninstall = hklm.OpenSubKey(UninstallKey);
            if (uninstall == null) continue;
            foreach (var code in uninstall.GetSubKeyNames())
            {
                if (OfficeDetectLogic.MsiOfficeYear(code) == null) continue;
                // The 64-bit view is read first, so a product code present in both views keeps its
                // 64-bit entry.
                if (result.Any(x => x.Id.Equals(code, StringComparison.OrdinalIgnoreCase))) continue; // view trùng
                using var sub = uninstall.OpenSubKey(code);
                if (sub == null) continue;
                var name = sub.GetValue("DisplayName") as string;
                var system = sub.GetValue("SystemComponent") is int i ? i : 0;
                if (!OfficeDetectLogic.IsMsiOfficeProduct(code, name, system)) continue;
                var p = NewProduct(code, OfficeProductSource.Msi);
                p.DisplayName = name!;
                p.Version = sub.GetValue("DisplayVersion") as string ?? "";
                p.Platform = OfficeDetectLogic.MsiPlatform(code);
                var lang = OfficeDetectLogic.MsiLanguage(code);
                p.Languages = lang.Length > 0 ? new[] { lang } : Array.Empty<string>();
                // The MSI id is a product code, so Visio, Project and language pack flags are
                // recomputed from the display name over the values NewProduct derived from the
                // code.
                p.IsVisio = OfficeDetectLogic.IsVisio(name!);
                p.IsProject = OfficeDetectLogic.IsProject(name!);
                p.IsLanguagePack = OfficeDetectLogic.IsLanguagePackName(name!);
                p.UninstallString = sub.GetValue("UninstallString") as string ?? "";
                var issues = new List<string>();
                var exe = OfficeDetectLogic.ExtractExePath(p.UninstallString);
                // Only a rooted executable path is checked on disk. A bare command name resolved
                // through PATH is never reported missing.
                if (p.UninstallString.Length == 0)
                    issues.Add(L("Không có chuỗi gỡ", "No uninstall command"));
                else if (Path.IsPathRooted(exe) && !File.Exists(exe))
                    issues.Add(L("Chuỗi gỡ trỏ tới tệp không tồn tại", "Uninstall command points to a missing file"));
                var instLoc = sub.GetValue("InstallLocation") as string ?? "";
                if (instLoc.Length > 0 && !Directory.Exists(instLoc))
                    issues.Add(L("Thư mục cài không còn", "Install folder no longer exists"));
                SetBroken(p, issues);
                result.Add(p);
            }
        }
        return result;
    }

    private static List<OfficeInstalledProduct> ReadStoreProducts()
    {
        var result = new List<OfficeInstalledProduct>();
        var pm = new PackageManager();
        // An empty user security id means the packages of the current user.
        foreach (var pkg in pm.FindPackagesForUser(string.Empty))
        {
            var idName = pkg.Id.Name;
            if (!OfficeDetectLogic.IsStoreOfficeListed(idName)) continue;  // resource/license package không cần liệt kê
            // FamilyName becomes the id, while the type flags are recomputed from Id.Name below.
            var p = NewProduct(pkg.Id.FamilyName, OfficeProductSource.Store);
            var dn = ""; try { dn = pkg.DisplayName; } catch { }           // PRI có thể thiếu → dùng Id.Name
            p.DisplayName = string.IsNullOrEmpty(dn) ? idName : dn;
            var v = pkg.Id.Version;
            p.Version = $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";
            p.Platform = pkg.Id.Architecture switch
            {
                Windows.System.ProcessorArchitecture.X86 => "x86",
                Windows.System.ProcessorArchitecture.Arm => "arm",
                Windows.System.ProcessorArchitecture.X64 => "x64",
                _ => "",
            };
            p.IsVisio = OfficeDetectLogic.IsVisio(idName);
            p.IsProject = OfficeDetectLogic.IsProject(idName);
            p.IsLanguagePack = OfficeDetectLogic.IsLanguagePackName(idName);
            var issues = new List<string>();
            try
            {
                // VerifyIsOK is false when Windows sets any problem flag on the package status.
                if (!pkg.Status.VerifyIsOK())
                    issues.Add(L("Windows báo gói ứng dụng có lỗi", "Windows reports the app package has a problem"));
            }
            catch { issues.Add(L("Không đọc được trạng thái gói ứng dụng", "Could not read the app package status")); }
            SetBroken(p, issues);
            result.Add(p);
        }
        return result;
    }

    private static OfficeInstalledProduct NewProduct(string id, OfficeProductSource src) => new()
    {
        Id = id, Source = src,
        IsVisio = OfficeDetectLogic.IsVisio(id),
        IsProject = OfficeDetectLogic.IsProject(id),
        IsLanguagePack = OfficeDetectLogic.IsLanguagePackName(id),
    };

    private static void SetBroken(OfficeInstalledProduct p, List<string> reasons)
    {
        // Broken state follows the reason list exactly. An empty list clears both the flag and the
        // reason.
        p.LooksBroken = reasons.Count > 0;
        p.BrokenReason = string.Join("; ", reasons);
    }

    /// <summary>
    /// PST thường nằm trong thư mục profile người dùng. Trên máy đã lên OneDrive
    /// thì Outlook Desktop hiển thị "This PC\Documents\Outlook Files", nhưng Known Folder
    /// thực sự nằm trong C:\Users\&lt;user&gt;\OneDrive\Documents. Vậy phải duyệt mọi profile trực tiếp
    /// dưới C:\Users chứ không hard-code C:\Users hay Known Folder của tiến trình chạy quyền cao.
    /// </summary>
    private static bool HasOutlookDataFiles()
    {
        var roots = new List<string>
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Outlook"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Outlook Files"),
        };

        // This is the parent of the current profile, normally the folder that holds every user
        // profile.
        var usersRoot = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        if (!string.IsNullOrEmpty(usersRoot) && Directory.Exists(usersRoot))
        {
            var direct = new EnumerationOptions { IgnoreInaccessible = true };
            foreach (var user in Directory.EnumerateDirectories(usersRoot, "*", direct))
            {
                roots.Add(Path.Combine(user, "AppData", "Local", "Microsoft", "Outlook"));
                roots.Add(Path.Combine(user, "Documents", "Outlook Files"));
                // OneDrive folders may carry a suffix after "OneDrive", which is why the pattern
                // ends in a wildcard.
                foreach (var oneDrive in Directory.EnumerateDirectories(user, "OneDrive*", direct))
                    roots.Add(Path.Combine(oneDrive, "Documents", "Outlook Files"));
            }
        }

        // "*.?st" matches .pst and .ost, along with any other three-character extension ending in
        // "st". IsOutlookDataFile narrows the result. The depth limit keeps the scan of large
        // profiles bounded.
        var options = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true, MaxRecursionDepth = 3 };
        // The current user's folders also come back from the profile enumeration, so duplicates
        // are dropped, ignoring case.
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // The scan stops at the first matching file.
                if (Directory.Exists(root) && Directory.EnumerateFiles(root, "*.?st", options).Any(OfficeDetectLogic.IsOutlookDataFile))
                    return true;
            }
            catch (Exception)
            {
                // thư mục không truy cập được không chứng minh được không có PST
            }
        }
        return false;
    }

    /// <summary>
    /// The same limit applies to each tool run. A vNextDiag timeout yields null, which lets the
    /// OSPP.VBS fallback run, so one license read can wait up to 2 × 45 = 90 seconds.
    /// </summary>
    private static readonly TimeSpan ToolTimeout = TimeSpan.FromSeconds(45);

    private static string? FindTool(string fileName)
    {
        var c2r = new List<string>();
        using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var cfg = hklm.OpenSubKey(C2RConfig))
        {
            var ip = cfg?.GetValue("InstallationPath") as string;
            if (ip is { Length: > 0 }) c2r.Add(ip);
        }
        foreach (var pf in new[]
        {
            Environment.GetEnvironmentVariable("ProgramW6432"),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        })
            if (!string.IsNullOrEmpty(pf)) c2r.Add(Path.Combine(pf, "Microsoft Office"));

        foreach (var root in c2r.Distinct(StringComparer.OrdinalIgnoreCase))
            foreach (var sub in new[] { $@"root\Office16\{fileName}", $@"Office16\{fileName}", $@"Office15\{fileName}", $@"Office14\{fileName}" })
            {
                var p = Path.Combine(root, sub);
                if (File.Exists(p)) return p;
            }
        return null;
    }

    /// <summary>Chạy công cụ Microsoft, chờ có hạn và giải mã UTF-8 bằng cách đọc bất đồng bộ.</summary>
    private static string? RunTool(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        try
        {
            using var proc = Process.Start(psi);
            if (proc == null) return null;
            // Both reads begin before waiting. If the tool filled the stdout pipe while nobody
            // read it, it would block and the wait would end only at the timeout.
            var stdout = proc.StandardOutput.ReadToEndAsync(); // đọc stdout
            var stderrDrain = proc.StandardError.ReadToEndAsync(); // drain pipe stderr để tiến trình không chết giữa chừng vì đầy buffer
            if (!proc.WaitForExit(ToolTimeout))
            {
                // A killed run returns null, and the caller treats it the same as a missing tool.
                try { proc.Kill(entireProcessTree: true); } catch { }  // công cụ có thể treo → xoá luôn cây tiến trình
                return null;
            }
            // The process has already exited here, so this returns at once. stdout.Result then
            // blocks until the pipe reaches end of stream.
            proc.WaitForExit();
            return stdout.Result;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// This runs the full Detect, including the process scan, only to obtain the install kind.
    /// </summary>
    public OfficeLicenseState ReadLicenseState() => ReadLicenseCore(Detect().Kind).State;

    private static (OfficeLicenseState State, string ToolUsed) ReadLicenseCore(OfficeInstallKind kind)
    {
        try
        {
            // No tool is started when nothing is installed.
            if (kind == OfficeInstallKind.NotInstalled) return (OfficeLicenseState.NotInstalled, "");

            OfficeLicenseState? fromVNext = null, fromOspp = null;

            // Nguồn ưu tiên: vNextDiag. Cho ra hẳn Retail/Volume/Subscription.
            var vnext = FindTool("vNextDiag.ps1");
            if (vnext != null)
            {
                var ps = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
                // The execution policy bypass applies to this powershell process only. Everything
                // after the script path ("-action list") goes to vNextDiag itself.
                var outp = RunTool(ps, "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                    "-File", vnext, "-action", "list");
                if (outp != null)
                    fromVNext = OfficeDetectLogic.StateFromVNext(OfficeDetectLogic.ParseVNextDiag(outp));
            }

            // Nguồn dự phòng: OSPP.VBS, chỉ dùng khi vNextDiag không cho kết quả.
            if (fromVNext == null)
            {
                var ospp = FindTool("OSPP.VBS");
                if (ospp != null)
                {
                    var cscript = Path.Combine(Environment.SystemDirectory, "cscript.exe");
                    // //NoLogo keeps the cscript banner out of the text handed to StateFromOspp.
                    var outp = RunTool(cscript, "//NoLogo", ospp, "/dstatus");
                    if (outp != null) fromOspp = OfficeDetectLogic.StateFromOspp(outp);
                }
            }

            // fromOspp is only set when fromVNext is null, so Combine gets at most one non-null
            // source besides the install kind.
            var state = OfficeDetectLogic.Combine(kind, fromVNext, fromOspp);
            // This records which tool produced the state, for the detail line. It is empty when
            // neither tool gave output, even if Combine still derived a state from the kind.
            var tool = fromVNext != null ? "vNextDiag.ps1" : fromOspp != null ? "OSPP.VBS" : "";
            return (state, tool);
        }
        catch (Exception)
        {
            return (OfficeLicenseState.Error, "");
        }
    }

    public OfficeInventory ReadInventory()
    {
        var errors = new List<string>();
        // Each part runs in its own try block, so one failing reader never stops the others.
        // AddRange only sees a finished list, so a reader that throws adds no products at all.
        void Part(string partVi, string partEn, Action a)
        {
            try { a(); }
            catch (Exception ex) { errors.Add(L($"{partVi}: {ex.Message}", $"{partEn}: {ex.Message}")); }
        }

        var products = new List<OfficeInstalledProduct>();
        var inv = new OfficeInventory();

        Part("Click-to-Run", "Click-to-Run", () => products.AddRange(ReadC2RProducts()));
        Part("Office MSI", "Office MSI", () => products.AddRange(ReadMsiInventory()));
        Part("Microsoft Store", "Microsoft Store", () => products.AddRange(ReadStoreProducts()));
        // If this part throws, PstFilesFound keeps its default value.
        Part("Tệp Outlook", "Outlook files", () => inv.PstFilesFound = HasOutlookDataFiles());

        inv.Products = products;
        inv.RunningApps = ReadRunningApps();
        var c2r = products.Any(p => p.Source == OfficeProductSource.ClickToRun);
        var msi = products.Any(p => p.Source == OfficeProductSource.Msi);
        // Store counts as the kind only when every product found came from the Store. Any
        // Click-to-Run or MSI product decides the kind through KindOf.
        var kind = products.Count == 0 ? OfficeInstallKind.NotInstalled
                 : c2r || msi ? OfficeDetectLogic.KindOf(c2r, msi)
                 : OfficeInstallKind.Store;

        // Trạng thái kích hoạt lấy từ đúng một nguồn kích hoạt (vNextDiag/OSPP.VBS).
        // Nếu phần đọc lỗi mà chưa tìm được sản phẩm nào thì loại cài đặt suy ra
        // (thường là "Không cài") không đáng tin, nên không lấy kết quả đó làm
        // kết luận khi có lỗi đi kèm. Dòng chi tiết cũng phải dùng cùng nguồn.
        var (license, toolUsed) = errors.Count > 0 && products.Count == 0
            ? (OfficeLicenseState.Unknown, "")
            : ReadLicenseCore(kind);
        inv.License = license;
        (inv.LicenseDetailVi, inv.LicenseDetailEn) = OfficeDetectLogic.LicenseDetail(license, toolUsed);

        inv.Error = string.Join("\n", errors);
        return inv;
    }
}
