using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SysInfoWpf.Services.Uninstall;

/// <summary>
/// String fields start as "" and are only overwritten with non-null values, so readers need no null
/// checks. Installed stays null when the date cannot be read.
/// </summary>
internal sealed class StoreApp
{
    public string Name = "";                 // PackageId.Name (định danh ngắn)
    public string DisplayName = "";
    public string Publisher = "";
    public string Version = "";
    public string FullName = "";             // định danh GỠ
    public string FamilyName = "";
    public string InstallLocation = "";      // đã ghép sẵn — không AsyncInfo nữa
    public DateTime? Installed;
}

/// <summary>
/// Ứng dụng Microsoft Store qua PackageManager (WinRT) — đường gỡ cho gói AppX
/// của người dùng hiện tại (gói AppX không có <c>UninstallString</c>).
/// </summary>
internal static class StoreAppService
{
    /// <summary>
    /// If IsFramework cannot be read, the package counts as a framework and is kept. If the
    /// resource flag or signature kind cannot be read, it counts as false.
    /// </summary>
    private static bool Removable(Windows.ApplicationModel.Package p)
    {
        bool fw = false, res = false;
        try { fw = p.IsFramework; } catch (Exception) { fw = true; }       // không đọc được = giả định hạ tầng
        try { res = p.IsResourcePackage; } catch (Exception) { }
        bool trusted = false;
        try { trusted = p.SignatureKind == Windows.ApplicationModel.PackageSignatureKind.System; } catch (Exception) { }
        return StoreAppRules.CanRemove(p.Id.Name, fw, res, false, trusted, false);
    }

    /// <summary>Danh sách gói theo từng tên mặt hàng. RUN THREAD POOL — gọi qua Task.Run.</summary>
    public static List<StoreApp> List()
    {
        try
        {
            var pm = new Windows.Management.Deployment.PackageManager();
            var raw = new List<StoreApp>();
            foreach (var p in pm.FindPackagesForUser("")) // "" = user hiện tại
            {
                try
                {
                    if (!Removable(p)) continue;
                    var v = p.Id.Version;
                    var app = new StoreApp { Name = p.Id.Name, FullName = p.Id.FullName,
                        FamilyName = p.Id.FamilyName,
                        Version = $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}" };
                    try { app.DisplayName = p.DisplayName ?? ""; } catch (Exception) { }
                    try { app.Publisher = p.PublisherDisplayName ?? ""; } catch (Exception) { }
                    try { app.InstallLocation = p.InstalledLocation?.Path ?? ""; } catch (Exception) { }
                    try { app.Installed = p.InstalledDate.LocalDateTime; } catch (Exception) { }
                    // An empty name, or an unresolved "ms-resource:" reference, falls back to the
                    // short package name.
                    if (string.IsNullOrWhiteSpace(app.DisplayName) || app.DisplayName.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase))
                        app.DisplayName = app.Name;
                    raw.Add(app);
                }
                catch (Exception ex) { Diag.Silent("StoreAppService.pkg", ex); }
            }
            // Gộp THEO HỌ GÓI (không phải theo tên hiển thị): một ứng dụng có nhiều biến
            // thể hiện nhiều dòng trùng tên — giữ 1 dòng/họ.
            return raw.GroupBy(x => x.FamilyName, System.StringComparer.OrdinalIgnoreCase)
                      .Select(g => g.First()).ToList();
        }
        catch (Exception ex)
        {
            Diag.Log("Uninstall", "Warn", "PackageManager list", ex);
            return null; // không liệt kê được — bên gọi phải phân biệt với danh sách rỗng
        }
    }

    /// <summary>Gói còn cài (lấy lại trước khi gỡ — có thể đã gỡ ở nơi khác).</summary>
    public static bool Installed(string familyName)
    {
        // A lookup error counts as still installed, so the caller does not skip a removal it
        // cannot confirm.
        try { return new Windows.Management.Deployment.PackageManager().FindPackagesForUser("", familyName).Any(); }
        catch (Exception) { return true; }
    }

    /// <summary>
    /// Gỡ một gói theo FullName. Trả cặp thông báo lỗi (tiếng Việt / tiếng Anh) để bên
    /// gọi hiện; cả hai rỗng là không có lỗi.
    /// </summary>
    public static async Task<(string fr, string en)> RemoveAsync(string fullName)
    {
        try
        {
            var pm = new Windows.Management.Deployment.PackageManager();
            var pkg = pm.FindPackageForUser("", fullName);
            // A package that is already gone counts as success, with both messages empty.
            if (pkg == null) return ("", "");
            // Không cho gỡ gói là hạ tầng / khung / tài nguyên / phần OS (không có cờ API,
            // tách khỏi tên khai ở BloatwarePreinstall): gỡ đi là OS vỡ (taskbar/menu
            // Start/cài đặt biến mất cho tới cài lại) dù các lớp trước đáng lẽ đã đánh dấu.
            if (!Removable(pkg) || BloatwarePreinstall.IsProtectedPackage(pkg.Id.Name))
                return ("Gói hệ thống / được bảo vệ — EVVOVO không gỡ", "System / protected package — EVVOVO does not remove it");
            // The continuation runs on a pool thread. UI updates from the caller must be
            // marshalled back.
            var res = await pm.RemovePackageAsync(fullName).AsTask().ConfigureAwait(false);
            // A null ExtendedErrorCode, or an HResult of 0, means the removal succeeded.
            if (res.ExtendedErrorCode != null && res.ExtendedErrorCode.HResult != 0)
            {
                Diag.Log("Uninstall", "Warn", "RemovePackageAsync " + fullName + ": " + res.ErrorText, res.ExtendedErrorCode);
                return ($"Windows không gỡ được gói (mã 0x{res.ExtendedErrorCode.HResult:X8})",
                        $"Windows could not remove the package (code 0x{res.ExtendedErrorCode.HResult:X8})");
            }
            return ("", "");
        }
        catch (Exception ex)
        {
            Diag.Log("Uninstall", "Warn", "RemovePackageAsync " + fullName, ex);
            int hr = ex.HResult;
            // A negative HResult prints as its unsigned form, for example -2147024891 becomes
            // 0x80070005.
            return ($"Windows không gỡ được gói (mã 0x{hr:X8})", $"Windows could not remove the package (code 0x{hr:X8})");
        }
    }
}
