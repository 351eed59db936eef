/*
 * Turns Software Center states, queue progress, install errors and catalog trust results into
 * short user-facing sentences in Vietnamese or English. Every string goes through L, which checks
 * LanguageManager.IsEnglish on each call, so text follows the current language without caching.
 * IsElevationFailure inspects an installer's exit code and output to decide whether a failure
 * should be explained as missing administrator rights. The other methods map an enum value,
 * package view or queue item to one sentence, with a fallback for unlisted values.
 */
using System.Text.RegularExpressions;
using SysInfoWpf.Services.SoftwareCenter.Trust;

namespace SysInfoWpf.Services.SoftwareCenter
{
    // Plain-language text, no raw codes in the UI. Vietnamese and English.
    public static class SoftwareCenterText
    {
        // Vietnamese wording for an unavailable official download source.
        public const string SourceUnavailableVi = "Nguồn tải chính thức tạm không khả dụng";

        /// <summary>
        /// Picks one string for the current language; callers whose English text may be empty pass
        /// the Vietnamese text in its place.
        /// </summary>
        static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

        /// <summary>
        /// Both wordings are kept as a pair for callers that store each language separately;
        /// NeedsAdmin returns only the one for the current language.
        /// </summary>
        public static (string vi, string en) NeedsAdminText =>
            ("Cần quyền quản trị: mở EVVOVO bằng quyền quản trị rồi thử lại.",
             "Administrator rights needed: open EVVOVO as administrator, then try again.");
        public static string NeedsAdmin => L(NeedsAdminText.vi, NeedsAdminText.en);

        /// <summary>
        /// This is never true when the process is already elevated, because missing rights cannot
        /// be the cause then. Otherwise it is true for a listed exit code, for exit code 1 only
        /// when the output carries the NSIS marker, or when the output matches ElevationOutput. For
        /// example, a non-elevated run with exit 1 and plain output without marker or phrase gives
        /// false.
        /// </summary>
        public static bool IsElevationFailure(bool elevated, int? exitCode, string output = null)
            => !elevated
                && ((exitCode is 1603 or 1625 or 740 or unchecked((int)0x800702E4) or unchecked((int)0x8A150006) or unchecked((int)0x8A150108))
                    || (exitCode == 1 && IsNullsoft(output))
                    // A targeted "elevation required" phrase in the output, on any installer family.
                    || (!string.IsNullOrEmpty(output) && ElevationOutput.IsMatch(output)));

        /// <summary>
        /// Searches the output for NsisLogMark, ignoring case; null or empty output counts as not
        /// NSIS.
        /// </summary>
        static bool IsNullsoft(string output)
            => !string.IsNullOrEmpty(output)
                && output.IndexOf(NsisLogMark, System.StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Marker text that, when found in installer output, lets exit code 1 count as an elevation
        /// failure.
        /// </summary>
        public const string NsisLogMark = "installer-family=nsis";

        /// <summary>
        /// Unknown and any unlisted label both read as license unknown.
        /// </summary>
        public static string License(LicenseLabel l) => l switch
        {
            LicenseLabel.Free => L("Miễn phí", "Free"),
            LicenseLabel.OpenSource => L("Mã nguồn mở", "Open Source"),
            LicenseLabel.Trial => L("Dùng thử", "Trial"),
            LicenseLabel.Paid => L("Trả phí", "Paid"),
            _ => L("Chưa rõ giấy phép", "License unknown"),
        };

        /// <summary>
        /// Free and open-source licenses need no notice and return an empty string, as does any
        /// unlisted label.
        /// </summary>
        public static string LicenseNotice(LicenseLabel l) => l switch
        {
            LicenseLabel.Trial => L("Bản dùng thử: hết hạn dùng thử phải mua giấy phép của nhà phát hành.", "Trial: once the trial ends you must buy a license from the publisher."),
            LicenseLabel.Paid => L("Có thể cần mua giấy phép. EVVOVO không cung cấp và không nhận key / mật khẩu.", "A license may be required. EVVOVO does not provide or collect keys / passwords."),
            LicenseLabel.Unknown => L("Chưa rõ loại giấy phép: hãy đọc điều khoản trên trang chính thức.", "License type unknown: read the terms on the official page."),
            _ => "",
        };

        /// <summary>
        /// Order matters: module packages are handled first, then installed ones. Next comes an
        /// update Evaluate will install, whose text reads v.Chosen.Version. That branch is safe
        /// only because it also requires Installable, the only case in which Evaluate sets Chosen.
        /// </summary>
        public static string Status(PackageView v)
        {
            if (v.Availability == Availability.Module) return L("Mô-đun riêng", "Separate module");
            // A missing installed version becomes empty, so the texts below drop the parenthesised
            // version instead of showing null.
            var inst = v.Detect.InstalledVersion ?? "";
            // IsInstalled is checked before any update wording, so an installed package shows only
            // its version here.
            if (v.IsInstalled) return inst.Length > 0 ? L("Đã cài (" + inst + ")", "Installed (" + inst + ")") : L("Đã cài", "Installed");
            if (v.Detect.State == SoftwareInstallState.UpdateAvailable && v.Availability == Availability.Installable)
                return inst.Length > 0 ? L($"Cần nâng cấp ({inst} → {v.Chosen.Version})", $"Update available ({inst} → {v.Chosen.Version})") : L("Cần nâng cấp", "Update available");
            // An update that cannot be installed keeps an installed prefix before the availability
            // text; for example, installed 1.2 with OfficialPageOnly gives "Installed (1.2) ·
            // Official page only".
            var pre = v.Detect.State == SoftwareInstallState.UpdateAvailable ? (inst.Length > 0 ? L("Đã cài (" + inst + ") · ", "Installed (" + inst + ") · ") : L("Đã cài · ", "Installed · ")) : "";
            // Hidden, NoValidVersion and any other value fall to "No valid version".
            var s = v.Availability switch
            {
                Availability.Installable => L("Có thể cài", "Available"),
                Availability.OfficialPageOnly => L("Chỉ trang chính thức", "Official page only"),
                Availability.SourceUnavailable => L(SourceUnavailableVi, "Official download source temporarily unavailable"),
                Availability.NeedsClientUpdate => L("Cần cập nhật EVVOVO để cài gói này", "Update EVVOVO to install this package"),
                Availability.WrongArch => L("Không có bản cho kiến trúc máy này", "No build for this PC's architecture"),
                _ => L("Không có phiên bản hợp lệ", "No valid version"),
            };
            return pre + s;
        }

        // Queue rows: the running step shows its stage.
        public static string Queue(SoftwareQueueItem it)
            => it.State == QueueState.Running ? Stage(it.Stage) : it.State switch
            {
                QueueState.Pending => L("Đang chờ", "Waiting"),
                QueueState.Done => L("Xong", "Done"),
                QueueState.Warning => L("Cần kiểm tra", "Check needed"),
                QueueState.Cancelled => L("Đã hủy", "Cancelled"),
                _ => L("Lỗi", "Failed"),
            };

        /// <summary>
        /// Wording for a running queue row's stage; unlisted stages read as failed.
        /// </summary>
        public static string Stage(SoftwareInstallStage s) => s switch
        {
            SoftwareInstallStage.Queued => L("Đang chờ", "Waiting"),
            SoftwareInstallStage.Resolving => L("Đang chọn nguồn tải", "Choosing download source"),
            SoftwareInstallStage.Downloading => L("Đang tải", "Downloading"),
            SoftwareInstallStage.Verifying => L("Đang kiểm tra tệp", "Verifying file"),
            SoftwareInstallStage.WaitingForUser => L("Chờ bạn thao tác trong trình cài", "Waiting for you in the installer"),
            SoftwareInstallStage.Installing => L("Đang cài (xem cửa sổ trình cài)", "Installing (see installer window)"),
            SoftwareInstallStage.VerifyingInstall => L("Đang xác minh sau khi cài", "Verifying after install"),
            SoftwareInstallStage.Done => L("Xong", "Done"),
            SoftwareInstallStage.Cancelled => L("Đã hủy", "Cancelled"),
            _ => L("Lỗi", "Failed"),
        };

        /// <summary>
        /// Returns empty while the item is pending, and a running item shows its live detail. Once
        /// finished, a message carried by the result is used before anything derived from the error
        /// code, so a specific message overrides the generic error text.
        /// </summary>
        public static string Result(SoftwareQueueItem it)
        {
            if (it.State == QueueState.Pending) return "";
            // English falls back to the Vietnamese detail when no English detail was set.
            if (it.State == QueueState.Running) return L(it.DetailVi, it.DetailEn.Length > 0 ? it.DetailEn : it.DetailVi);
            var r = it.Result; var err = it.Error;
            if (!string.IsNullOrEmpty(r?.MessageVi)) return L(r!.MessageVi, r.MessageEn);
            if (err == SoftwareInstallError.None)
            {
                // A success with an installed path is reported as an extraction. Otherwise the
                // text depends on whether a reboot is needed, with a note added when a fallback
                // source was used.
                if (!string.IsNullOrEmpty(r?.InstalledPath)) return L("Đã giải nén vào " + r!.InstalledPath, "Extracted to " + r.InstalledPath);
                var ok = r != null && r.RebootRequired ? L("Đã cài; cần khởi động lại Windows để hoàn tất.", "Installed; restart Windows to finish.") : L("Đã cài và xác minh lại.", "Installed and re-verified.");
                return r != null && r.UsedFallback ? ok + L(" Đã dùng nguồn dự phòng đã duyệt.", " Used an approved fallback source.") : ok;
            }
            // The exit code appears only for InstallerFailed with a recorded code, and Unknown
            // errors show the stored detail. Every other error, including these two without such
            // data, uses the generic Error wording.
            if (err == SoftwareInstallError.InstallerFailed && r?.ExitCode.HasValue == true) return L($"Trình cài báo lỗi, mã thoát {r!.ExitCode}.", $"The installer failed with exit code {r.ExitCode}.");
            if (err == SoftwareInstallError.Unknown && it.DetailVi.Length > 0) return L("Lỗi không xác định: " + it.DetailVi, "Unexpected error: " + (it.DetailEn.Length > 0 ? it.DetailEn : it.DetailVi));
            return Error(err);
        }

        /// <summary>
        /// One sentence per error, saying what was refused and, where useful, what the user can do;
        /// None gives an empty string and unlisted values a generic message.
        /// </summary>
        public static string Error(SoftwareInstallError e) => e switch
        {
            SoftwareInstallError.None => "",
            SoftwareInstallError.NotAllowedByAction => L("Gói này không được phép tải/cài tự động; chỉ mở trang chính thức.", "This package may not be downloaded/installed automatically; open the official page."),
            SoftwareInstallError.NeedsClientUpdate => L("Bản EVVOVO này chưa hỗ trợ kiểu cài của gói (NEEDS_CLIENT_UPDATE).", "This EVVOVO build does not support this package's installer type (NEEDS_CLIENT_UPDATE)."),
            SoftwareInstallError.WrongArchitecture => L("Không có bản cho kiến trúc máy này.", "No build for this PC's architecture."),
            SoftwareInstallError.NoInternet => L("Không có kết nối mạng.", "No internet connection."),
            SoftwareInstallError.SourceUnavailable => L("Nguồn tải chính thức tạm không khả dụng. Hãy mở trang chủ của nhà phát hành.", "Official download source temporarily unavailable. Open the publisher's home page."),
            SoftwareInstallError.HostNotAllowed => L("Liên kết tải dẫn tới địa chỉ không được duyệt hoặc không phải HTTPS; không chạy.", "The download led to an unapproved or non-HTTPS address; not run."),
            SoftwareInstallError.NotAnInstaller => L("Tệp tải về là trang web, không phải trình cài; không chạy.", "The download is a web page, not an installer; not run."),
            SoftwareInstallError.SizeMismatch => L("Dung lượng tệp không khớp danh mục; không chạy.", "File size does not match the catalog; not run."),
            SoftwareInstallError.HashMismatch => L("Mã băm SHA-256 của tệp không khớp danh mục; không chạy.", "The file's SHA-256 hash does not match the catalog; not run."),
            SoftwareInstallError.BadSignature => L("Tệp không có chữ ký số hợp lệ; không chạy.", "The file has no valid digital signature; not run."),
            SoftwareInstallError.SignerMismatch => L("Tệp được ký bởi nhà phát hành khác với danh mục; không chạy.", "The file is signed by a different publisher than the catalog; not run."),
            SoftwareInstallError.UnsafeArchive => L("Tệp ZIP chứa đường dẫn không an toàn; không giải nén.", "The ZIP contains unsafe paths; not extracted."),
            SoftwareInstallError.LowDiskSpace => L("Ổ đĩa không đủ dung lượng trống.", "Not enough free disk space."),
            SoftwareInstallError.UacDeclined => L("Bạn đã từ chối quyền quản trị (UAC); chưa cài gì.", "Administrator permission (UAC) was declined; nothing installed."),
            SoftwareInstallError.UserCancelled => L("Đã hủy.", "Cancelled."),
            SoftwareInstallError.DownloadTimedOut => L("Tải quá lâu (mạng quá chậm) nên đã dừng. Bấm Thử lại để tải tiếp phần còn lại.", "The download took too long (network too slow) and was stopped. Press Retry to continue the download."),
            SoftwareInstallError.InstallerTimedOut => L("Trình cài chạy quá lâu nên đã bị dừng. Khởi động lại máy rồi thử lại.", "The installer ran too long and was stopped. Restart the PC and try again."),
            SoftwareInstallError.InstallerFailed => L("Trình cài báo lỗi.", "The installer failed."),
            SoftwareInstallError.RebootRequired => L("Đã cài; cần khởi động lại Windows để hoàn tất.", "Installed; restart Windows to finish."),
            SoftwareInstallError.NotDetectedAfterInstall => L("Trình cài đã đóng nhưng chưa thấy phần mềm trên máy (có thể trình cài bị đóng giữa chừng, bị từ chối quyền quản trị, hoặc cần mở EVVOVO bằng quyền quản trị). Bấm \"Thử kiểm tra lại\" hoặc thử cài lại.", "The installer closed, but the app was not found on this PC (the installer may have been closed early, administrator rights were refused, or EVVOVO needs to run as administrator). Press \"Check again\" or try reinstalling."),
            SoftwareInstallError.WingetMissing => L("Máy chưa có winget (App Installer).", "winget (App Installer) is not on this PC."),
            SoftwareInstallError.Unsigned => L("Tệp tải về không có chữ ký số của nhà phát hành; không chạy.", "The downloaded file has no publisher digital signature; not run."),
            SoftwareInstallError.CertRevoked => L("CẢNH BÁO: chứng chỉ ký của tệp đã bị THU HỒI (có thể bị lợi dụng để ký mã độc); không chạy. Đừng tự tải và mở tệp này.", "WARNING: the file's signing certificate has been REVOKED (it may have been abused to sign malware); not run. Do not download and open this file yourself."),
            SoftwareInstallError.KillSwitchBlocked => L("Phiên bản này đang bị EVVOVO tạm chặn khẩn cấp (sự cố từ nhà phát hành); không cài.", "This version is temporarily blocked by EVVOVO (publisher incident); not installed."),
            SoftwareInstallError.CatalogNotFresh => L("Danh mục phần mềm đã quá hạn xác nhận độ mới; tạm dừng cài mới cho tới khi tải được danh mục mới.", "The software catalog's freshness check has expired; new installs are paused until a newer catalog is downloaded."),
            _ => L("Lỗi không xác định.", "Unexpected error."),
        };

        /// <summary>
        /// Only the three blocking states produce text; any other state returns empty, so an empty
        /// result means no freshness notice.
        /// </summary>
        public static string Freshness(FreshnessState s) => s switch
        {
            FreshnessState.Expired => L("Danh mục phần mềm đã quá hạn xác nhận độ mới: đã DỪNG cài mới. Bạn vẫn xem được danh sách và phần mềm đã cài; kết nối mạng để tải danh mục mới.", "The software catalog's freshness has expired: new installs are STOPPED. You can still browse the list and installed apps; connect to the internet to get a newer catalog."),
            FreshnessState.Missing => L("Chưa tải được tệp xác nhận độ mới của danh mục: tạm dừng cài mới, vẫn xem được.", "Could not download the catalog freshness file: new installs are paused; browsing still works."),
            FreshnessState.Invalid => L("Tệp xác nhận độ mới của danh mục không hợp lệ hoặc không khớp danh mục: tạm dừng cài mới, vẫn xem được.", "The catalog freshness file is invalid or does not match the catalog: new installs are paused; browsing still works."),
            _ => "",
        };

        /// <summary>
        /// Builds an emergency-block headline from the app name and installed version; the reason
        /// follows after a colon only when it is non-empty, with English falling back to
        /// Vietnamese.
        /// </summary>
        public static string Blocked(FreshnessBlock b, string appName, string installedVersion)
        {
            var day = L(b.ReasonVi, b.ReasonEn.Length > 0 ? b.ReasonEn : b.ReasonVi);
            var head = L(appName + " " + installedVersion + " đang bị chặn khẩn cấp", appName + " " + installedVersion + " is under an emergency block");
            return day.Length > 0 ? head + ": " + day : head;
        }

        /// <summary>
        /// Fixed notice for packages whose setup needs one user action in the installer window.
        /// </summary>
        public static string NeedsUserClick() => L("Gói này cần bạn bấm 1 lần trong lúc cài.", "This package needs one click from you during setup.");

        /// <summary>
        /// Only deprecated, vendor-changed and signer-changed packages get a note; other lifecycle
        /// states return empty.
        /// </summary>
        public static string Lifecycle(PackageLifecycle l) => l switch
        {
            PackageLifecycle.Deprecated => L("Gói đã ngừng khuyến nghị: vẫn cài tay được, không nằm trong bộ cài tự động.", "Package deprecated: can still be installed manually, not part of automatic bundles."),
            PackageLifecycle.VendorChanged => L("Nhà phát hành của gói đã thay đổi.", "This package's publisher has changed."),
            PackageLifecycle.SignerChanged => L("Chữ ký số của gói đã đổi sang nhà ký mới (EVVOVO đã duyệt lại).", "The package's code signer has changed (re-approved by EVVOVO)."),
            _ => "",
        };

        /// <summary>
        /// None maps to an empty string, so no trust message appears; unlisted errors read as
        /// having no valid catalog.
        /// </summary>
        public static string Trust(CatalogTrustError e) => e switch
        {
            CatalogTrustError.None => "",
            CatalogTrustError.NoKey => L("Bản EVVOVO này chưa có khóa xác minh danh mục phần mềm.", "This EVVOVO build has no software catalog verification key."),
            CatalogTrustError.BadSignature => L("Chữ ký danh mục không hợp lệ (danh mục có thể bị sửa).", "Invalid catalog signature (the catalog may have been altered)."),
            CatalogTrustError.CryptoFailed => L("Không kiểm tra được chữ ký danh mục (lỗi bộ mã hóa Windows).", "Could not check the catalog signature (Windows crypto error)."),
            CatalogTrustError.Expired => L("Danh mục đã hết hạn; cần kết nối mạng để tải bản mới.", "The catalog has expired; connect to the internet to get a new one."),
            CatalogTrustError.NotYetValid => L("Danh mục có thời điểm phát hành ở tương lai: kiểm tra đồng hồ máy.", "The catalog is dated in the future: check the PC clock."),
            CatalogTrustError.Rollback => L("Máy chủ trả danh mục cũ hơn bản đã có; đã từ chối.", "The server returned an older catalog than the one on file; rejected."),
            CatalogTrustError.UnsupportedSchema => L("Danh mục dùng định dạng mới hơn; cần cập nhật EVVOVO.", "The catalog uses a newer format; update EVVOVO."),
            CatalogTrustError.ValidityTooLong => L("Danh mục ghi thời hạn dài bất thường; đã từ chối.", "The catalog claims an unusually long validity; rejected."),
            _ => L("Không có danh mục phần mềm hợp lệ.", "No valid software catalog."),
        };

        /// <summary>
        /// Case-insensitive, culture-invariant match for elevation wording. It accepts an "exit
        /// code" line ending in one of three whole codes, common admin-required phrases, or the hex
        /// code as text.
        /// </summary>
        static readonly Regex ElevationOutput = new(
            @"exit code:?\s*(1603|1625|740)\b|requires? elevation|elevation (is )?required|administrator privileges (are )?required|requires? administrator|run as administrator|0x800702E4",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }
}
