using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.SoftwareCenter;

/// Mapping + payload cho phản hồi cài phần mềm. Class này nhận primitive nên test chạy được
/// mà không cần dựng QueueState/SoftwareInstallResult.
public static class SoftwareFeedbackLogic
{
    public const string Success = "SUCCESS";
    public const string Unverified = "NOT_DETECTED";
    public const string Cancelled = "CANCELLED";
    public const string DownloadFailed = "DOWNLOAD_FAILED";
    public const string HashMismatch = "HASH_MISMATCH";
    public const string SignatureInvalid = "SIGNATURE_INVALID";
    public const string InstallFailed = "FAILED";
    public const string AlreadyInstalled = "ALREADY_INSTALLED"; // nâng/cài trùng, máy đã có
    /// Khớp backend.
    public static readonly IReadOnlyList<string> AllowedResults = new[] {
        Success, Unverified, Cancelled, DownloadFailed, HashMismatch, SignatureInvalid, InstallFailed };
    // Độ dài khớp backend: slug 100, ver 64, code 48.
    public const int MaxSlug = 100;
    public const int MaxVersion = 64;
    public const int MaxErrorCode = 64;
    private static readonly Regex ErrorCodeRe = new(@"^[A-Za-z0-9_.:\-]{1,48}$", RegexOptions.CultureInvariant);
    private static readonly Regex ClientVersionRe = new(@"^\d{1,4}(\.\d{1,5}){0,3}$", RegexOptions.CultureInvariant);

    /// Một lượt cài xong thì báo gì. null = không gửi (chưa xong cũng chưa lỗi).
    /// Mã nhận lên backend = tên SoftwareInstallError; exe chạy ra thì là số.
    public static string? MapResult(bool done, bool failed, bool resultOk, int? exitCode, SoftwareInstallError? directError)
    {
        // Done is checked before failed, so a run flagged both done and failed is reported as a
        // success or unverified outcome, never as a failure code.
        if (done)
        {
            if (!resultOk) return Unverified; // chạy được nhưng máy không xác nhận — không báo Success
            // Cố tình: ALREADY_INSTALLED chỉ khi máy đã xác nhận có app.
            return HubWorkLogic.AlreadyPresentExit(exitCode) ? AlreadyInstalled : Success;
        }
        // Neither done nor failed means the item is still pending or running; null makes TryReport
        // send nothing.
        if (!failed) return null;
        // Hoãn (cancel) xét trước lỗi chung.
        if (HubListLogic.IsCancelExit(exitCode) ||
            (directError is SoftwareInstallError.UserCancelled or SoftwareInstallError.Deferred)) return Cancelled;
        // Errors not listed below, including None, fall through to the generic FAILED result.
        if (directError is { } de)
        {
            switch (de)
            {
                case SoftwareInstallError.SizeMismatch:
                case SoftwareInstallError.HashMismatch:
                    return HashMismatch;
                case SoftwareInstallError.BadSignature:
                case SoftwareInstallError.SignerMismatch:
                case SoftwareInstallError.Unsigned:
                case SoftwareInstallError.CertRevoked:
                    return SignatureInvalid;
                case SoftwareInstallError.NoInternet:
                case SoftwareInstallError.SourceUnavailable:
                case SoftwareInstallError.HostNotAllowed:
                case SoftwareInstallError.NotAnInstaller:
                case SoftwareInstallError.DownloadTimedOut:
                    return DownloadFailed;
            }
        }
        return InstallFailed;
    }

    /// Exit code (số) ưu tiên; không thì tên SoftwareInstallError. Cả hai đều ASCII-safe.
    public static string ErrorCode(int? exitCode, SoftwareInstallError? directError)
    {
        // A numeric exit code wins even when a direct error is also set: exit 5 with HashMismatch
        // gives "5".
        if (exitCode is int ex) return ex.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (directError is { } de && de != SoftwareInstallError.None) return de.ToString();
        // An empty code fails ErrorCodeRe's length of 1 to 48, so BuildPayload sends error_code as
        // null.
        return "";
    }

    /// Payload phản hồi: cắt/kiểm slug, version, error_code, client_version, os_build.
    public static Dictionary<string, object?> BuildPayload(
        string packageSlug, string? version, string result, string? errorCode,
        string? clientVersion, string? osBuild)
    {
        // Codes that fail the pattern, such as one longer than 48 characters, are dropped rather
        // than cut. Success never carries an error code.
        var ec = (errorCode ?? "").Trim();
        var cv = (clientVersion ?? "").Trim();
        return new Dictionary<string, object?>
        {
            ["package_slug"] = Cut(packageSlug, MaxSlug),
            ["version"] = Cut(version, MaxVersion),
            ["result"] = result ?? "",
            ["error_code"] = result == Success || !ErrorCodeRe.IsMatch(ec) ? null : ec,
            ["client_version"] = ClientVersionRe.IsMatch(cv) ? cv : null,
            ["os_build"] = int.TryParse((osBuild ?? "").Trim(), System.Globalization.NumberStyles.None,
                               System.Globalization.CultureInfo.InvariantCulture, out var ob) ? ob : null,
        };
    }

    /// Gom cổng + mapping kết quả + payload cho MỘT lượt cài xong.
    /// true = đã trao dữ liệu cho send; false = không gửi gì cả.
    public static bool TryReport(string? telemetryConsent, bool isUninstall,
        string packageSlug, string? version, bool done, bool failed, bool resultOk,
        int? exitCode, SoftwareInstallError? directError, string? clientVersion, string? osBuild,
        System.Action<IReadOnlyDictionary<string, object?>> send)
    {
        // Cổng: consent, không phải gỡ cài, slug có thật, result trong danh sách.
        if (telemetryConsent != "1" || isUninstall || send == null) return false;
        // The slug is trimmed before sending, so a whitespace-only slug is refused here instead of
        // being sent empty.
        if (string.IsNullOrWhiteSpace(packageSlug)) return false;
        var r = MapResult(done, failed, resultOk, exitCode, directError);
        // Only results listed in AllowedResults are sent; any other mapped value is dropped
        // without error.
        if (r == null || !AllowedResults.Contains(r)) return false;
        send(BuildPayload(packageSlug.Trim(), version, r, ErrorCode(exitCode, directError), clientVersion, osBuild));
        return true;
    }

    private static string Cut(string? s, int max)
    {
        s = (s ?? "").Trim();
        // Trims first, then keeps the first max characters: a 120-character slug sends its first
        // 100.
        return s.Length <= max ? s : s[..max];
    }
}
