/*
 * Implements the Office uninstaller by handing planning to OfficeUninstallLogic.Plan and each run
 * to a fresh OfficeUninstallRunner, which receives the injected inventory and ODT providers, a new
 * Host, the default allowed roots and the system directory. Host supplies the Windows side effects
 * the runner calls: launching hidden processes and returning their exit code, checking Microsoft
 * signatures, opening one of two fixed support pages, and cleaning Office leftovers. Cleanup first
 * gathers existing folders, matching shortcuts and registry keys into one list, then recycles the
 * folders itself and passes everything else to UninstallEngine.Clean, merging counts and errors.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using SysInfoWpf.Services.Office;
using SysInfoWpf.Services.Uninstall;

namespace SysInfoWpf.Services;

/// <summary>Gỡ Office: lập kế hoạch theo chế độ đã chọn và chạy qua <c>OfficeUninstallRunner</c>.</summary>
public sealed class OfficeUninstallService : IOfficeUninstaller
{
    private readonly IOfficeInventoryReader _inventory;
    private readonly IOdtProvider           _odt;

    public OfficeUninstallService(IOfficeInventoryReader inventory, IOdtProvider odt)
    { _inventory = inventory; _odt = odt; }

    public IReadOnlyList<OfficeUninstallPlanItem> Plan(OfficeUninstallMode mode, IReadOnlyList<OfficeInstalledProduct> selected)
        => OfficeUninstallLogic.Plan(mode, selected);

    /// <summary>
    /// A new runner and Host are built on every call, so no runner state carries over from one run
    /// to the next.
    /// </summary>
    public Task<OfficeUninstallResult> RunAsync(OfficeUninstallRequest request, IProgress<OfficeUninstallProgress>? progress, CancellationToken ct)
        => new OfficeUninstallRunner(_inventory, _odt, new Host(), OfficeUninstallLogic.DefaultAllowedRoots(),
            Environment.SystemDirectory).RunAsync(request, progress, ct);

    /// <summary>Mặt nối Windows thật: chạy tiến trình ẩn, kiểm chữ ký, mở trang hỗ trợ,
    /// đọc lối tắt bằng WScript.Shell và dọn phần Office còn sót (thư mục đưa vào Recycle Bin).</summary>
    private sealed class Host : IOfficeUninstallHost, IOfficeLeftoverCleaner
    {
        /// <summary>Đọc đích của lối tắt qua WScript.Shell; trả chuỗi rỗng nếu không đọc được.</summary>
        private static string ShortcutTarget(string lnk)
        {
            try
            {
                // If the ProgID is not registered, the lookup yields null and the method returns
                // an empty string without creating a COM object.
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType is null) return "";
                dynamic shell = Activator.CreateInstance(shellType)!;
                // A null TargetPath becomes "". The finally block releases the COM object even
                // when CreateShortcut throws, and the outer catch logs the error and also returns
                // "", so callers see an unreadable shortcut the same way as one with no target.
                try { return (string)shell.CreateShortcut(lnk).TargetPath ?? ""; }
                finally { Marshal.FinalReleaseComObject(shell); }
            }
            catch (Exception ex) { Diag.Silent("OfficeClean.Target", ex); return ""; }
        }

        // Tên lối tắt thường gặp của các ứng dụng Office.
        private static readonly string[] OfficeShortcutNames =
        [
            "Word", "Excel", "PowerPoint", "Outlook", "OneNote", "Access", "Publisher", "Visio", "Project",
            "Skype for Business", "Microsoft Word", "Microsoft Excel", "Microsoft PowerPoint", "Microsoft Outlook",
            "Microsoft OneNote", "Microsoft Access", "Microsoft Publisher", "Microsoft Visio", "Microsoft Project",
            "OneNote 2016", "OneDrive for Business",
        ];

        public async Task<int> RunHiddenAsync(string fileName, IReadOnlyList<string> args)
        {
            // UseShellExecute must be false for ArgumentList and CreateNoWindow to take effect.
            var psi = new ProcessStartInfo(fileName)
            {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
            };
            // ArgumentList quotes each entry on its own, so an argument containing spaces stays
            // one argument.
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi) ?? throw new InvalidOperationException("process did not start");
            // The exit code is returned unchanged; deciding what it means is left to the runner.
            await p.WaitForExitAsync().ConfigureAwait(false);
            return p.ExitCode;
        }

        /// <summary>Kiểm tra file có chữ ký hợp lệ và do Microsoft ký. Lỗi bất kỳ → false.</summary>
        public bool IsMicrosoftSigned(string path)
        {
            try
            {
                // The trust check runs first, so an untrusted file returns false before its
                // certificate is read.
                if (!UpdateSignature.IsTrustedFile(path)) return false;
                using var cert = X509Certificate.CreateFromSignedFile(path);
                // An unsigned file makes CreateFromSignedFile throw, and the catch turns that into
                // false.
                return SymptomEngine.IsMicrosoftSubject(cert.Subject);
            }
            catch (Exception) { return false; }
        }

        /// <summary>Mở trang hỗ trợ cho bước thao tác tay. Chỉ cho phép các địa chỉ đã biết.</summary>
        public void OpenUrl(string url)
        {
            // Exact ordinal comparison against two fixed addresses; any other string throws before
            // anything is launched.
            if (url != "https://aka.ms/SaRA-officeUninstallFromPC"
                && url != "https://support.microsoft.com/office/9dd49b83-264a-477a-8fcc-2fdf5dbf61d8")
                throw new ArgumentException("url not allowed");
            // Shell execution opens the address in its default handler; the returned Process
            // handle is disposed at once.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }

        /// <summary>Dọn Office còn sót. Trả số mục đã xoá và danh sách lỗi.</summary>
        public (int Xoa, IReadOnlyList<string> Loi) CleanOfficeLeftovers()
        {
            // Returns "" when a folder path cannot be resolved; every caller filters out empty
            // results.
            string S(Environment.SpecialFolder f) { try { return Environment.GetFolderPath(f); } catch { return ""; } }
            var items = new List<Leftover>();
            // Adds a folder only if it exists, normalised to a full path without a trailing
            // backslash.
            void Folder(string p) { if (p.Length > 0 && Directory.Exists(p)) items.Add(new Leftover { Kind = LeftoverKind.Folder, Path = Path.GetFullPath(p).TrimEnd('\\') }); }

            // When both Program Files paths resolve to the same folder, the case-insensitive
            // Distinct keeps that folder from being listed twice.
            foreach (var pf in new[] { S(Environment.SpecialFolder.ProgramFiles), S(Environment.SpecialFolder.ProgramFilesX86) }.Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
                Folder(Path.Combine(pf, "Microsoft Office"));                                              // 32/64 bit
            var cad = S(Environment.SpecialFolder.CommonApplicationData);
            if (cad.Length > 0) { Folder(Path.Combine(cad, "Microsoft", "ClickToRun")); Folder(Path.Combine(cad, "Microsoft", "Office")); }
            foreach (var d in new[] { S(Environment.SpecialFolder.LocalApplicationData), S(Environment.SpecialFolder.ApplicationData) }.Where(x => x.Length > 0))
                Folder(Path.Combine(d, "Microsoft", "Office"));
            foreach (var d in new[] { S(Environment.SpecialFolder.CommonPrograms), S(Environment.SpecialFolder.Programs) }.Where(x => x.Length > 0))
                Folder(Path.Combine(d, "Microsoft Office Tools"));                                        // nhóm menu Start "Microsoft Office Tools"

            // Lối tắt trỏ vào thư mục Office, hoặc mang tên Office mà đích đã mất.
            foreach (var dir in new[] { S(Environment.SpecialFolder.DesktopDirectory), S(Environment.SpecialFolder.CommonDesktopDirectory),
                                        S(Environment.SpecialFolder.CommonPrograms), S(Environment.SpecialFolder.Programs) }.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string[] lnks;
                try { lnks = Directory.GetFiles(dir, "*.lnk", SearchOption.TopDirectoryOnly); }
                catch (Exception ex) { Diag.Silent("OfficeClean.Lnk", ex); continue; }
                foreach (var lnk in lnks)
                {
                    // Example: Excel.lnk targeting "...\Microsoft Office\root\EXCEL.EXE" is added
                    // because the target contains the Office folder. Word.lnk whose target file is
                    // gone is added because its name is listed and the target is missing.
                    // Notes.lnk with a missing target is kept because its name is not listed.
                    var target = ShortcutTarget(lnk);
                    bool repo = target.Contains(@"\Microsoft Office\", StringComparison.OrdinalIgnoreCase);
                    // Only the whole file name matches, ignoring case: "word.lnk" matches, "Word
                    // 2016.lnk" does not.
                    bool tenGoc = OfficeShortcutNames.Contains(Path.GetFileNameWithoutExtension(lnk), StringComparer.OrdinalIgnoreCase);
                    // An unreadable target counts as missing, so a listed name with an unreadable
                    // target is also queued.
                    bool ditNon = target.Length == 0 || !File.Exists(target);
                    if (repo || (tenGoc && ditNon)) items.Add(new Leftover { Kind = LeftoverKind.Shortcut, Path = lnk });
                }
            }

            // Khoá registry còn sót.
            try { using var k = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Office"); if (k != null) items.Add(new Leftover { Kind = LeftoverKind.Registry, Path = @"SOFTWARE\Microsoft\Office", Hive = RegistryHive.CurrentUser, View = RegistryView.Default }); } catch (Exception ex) { Diag.Silent("OfficeClean.RegCU", ex); }
            // The 64-bit and 32-bit views are checked separately; each key found is stored with
            // its view so the engine opens it in that same view.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                try { using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view); using var k = root.OpenSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun"); if (k != null) items.Add(new Leftover { Kind = LeftoverKind.Registry, Path = @"SOFTWARE\Microsoft\Office\ClickToRun", Hive = RegistryHive.LocalMachine, View = view }); } catch (Exception ex) { Diag.Silent("OfficeClean.Reg", ex); }

            // Thư mục đưa vào Recycle Bin; lối tắt và registry giao cho UninstallEngine.
            int xoa = 0; var loi = new List<string>();
            // Each folder goes to the Recycle Bin; error dialogs may appear, and a user cancel
            // does not throw. A failure is recorded and the loop moves on.
            foreach (var f in items.Where(i => i.Kind == LeftoverKind.Folder))
                try { Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(f.Path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin, Microsoft.VisualBasic.FileIO.UICancelOption.DoNothing); xoa++; }
                catch (Exception ex) { loi.Add(f.Path + ": " + ex.Message); Diag.Log("OfficeClean", "Warn", f.Path, ex); }
            // Shortcuts and registry keys go to the engine under one tag; its third result is not
            // used.
            var (regXoa, regLoi, _) = UninstallEngine.Clean(items.Where(i => i.Kind != LeftoverKind.Folder), "MicrosoftOffice");
            loi.AddRange(regLoi);
            // The count adds recycled folders to the engine's removals; folder errors come before
            // engine errors.
            return (xoa + regXoa, loi);
        }
    }
}
