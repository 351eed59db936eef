/*
 * Builds and checks the winget command for installing or upgrading a Microsoft Store app, and
 * turns winget's exit codes and console output into two-language messages. A product id must pass
 * IsProductId before Args will build a command, and PageUrl returns a link only for such an id.
 * DescribeExit checks its cases in a fixed order, so policy text in the output can take precedence
 * over the exit code. Unfixable marks the codes for which retrying or repairing the source cannot
 * help, while the source errors are left out of it on purpose.
 */
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>Microsoft Store-os telepítés winget-tel (msstore forrás), a kilépési kódok érthető üzenetté fordítása.</summary>
public static class StoreInstall
{
	public const string TermsUrl = "https://www.microsoft.com/storedocs/terms-of-sale";
	public const string ServicesAgreementUrl = "https://www.microsoft.com/servicesagreement";
	public const string PrivacyUrl = "https://privacy.microsoft.com/privacystatement";

	/// <summary>
	/// Exact match with no IgnoreCase: either 12 uppercase letters or digits, or "XP" followed by
	/// 12 more (14 characters). Lowercase ids and ids of any other length fail.
	/// </summary>
	private static readonly Regex ProductIdRe =
		new("^(?:[0-9A-Z]{12}|XP[0-9A-Z]{12})$", RegexOptions.CultureInvariant);

	/// <summary>
	/// Null gives false instead of throwing.
	/// </summary>
	public static bool IsProductId(string? id) => id is not null && ProductIdRe.IsMatch(id);

	/// <summary>
	/// Null or blank gives false; " Latest " gives true because of the trim and the
	/// case-insensitive comparison.
	/// </summary>
	public static bool IsLatest(string? version)
		=> string.Equals((version ?? "").Trim(), "latest", StringComparison.OrdinalIgnoreCase);

	public static string[] Args(bool upgrade, string productId)
	{
		// Checking the id first means only a 12- or 14-character alphanumeric token can reach the
		// argument array; anything else throws ArgumentException.
		if (!IsProductId(productId))
			throw new ArgumentException("bad store product id", nameof(productId));
		// The only difference between install and upgrade is the verb. The id is matched exactly
		// within the msstore source, and both agreement prompts are pre-accepted so the silent run
		// does not stop to ask.
		return [upgrade ? "upgrade" : "install", "--id", productId, "--source", "msstore",
			"--exact", "--accept-package-agreements", "--accept-source-agreements", "--silent"];
	}

	/// <summary>
	/// Returns an empty string for an id that fails validation, so callers should check for empty
	/// before opening the page.
	/// </summary>
	public static string PageUrl(string productId)
		=> IsProductId(productId) ? "https://apps.microsoft.com/detail/" + productId : "";

	// A forrás-hibák nem végzetesek: a msstore forrás helyreállítható.
	public const int ErrSourcesInvalid = unchecked((int)0x8A15000B);
	public const int ErrSourceDataMissing = unchecked((int)0x8A15000F);
	public const int ErrSourceNameMissing = unchecked((int)0x8A150012);
	public const int ErrNoAppFound = unchecked((int)0x8A150014);
	public const int ErrNoSources = unchecked((int)0x8A150015);
	public const int ErrStoreBlocked = unchecked((int)0x8A15001B);
	public const int ErrStoreAppBlocked = unchecked((int)0x8A15001C);
	public const int ErrStoreInstallFailed = unchecked((int)0x8A15001E);
	public const int ErrDownload = unchecked((int)0x8A150008);

	/// <summary>
	/// Only the not-found, store-blocked and app-blocked codes count as unfixable; source errors,
	/// download errors and ErrStoreInstallFailed return false.
	/// </summary>
	public static bool Unfixable(int exitCode)
		=> exitCode == ErrNoAppFound || exitCode == ErrStoreBlocked || exitCode == ErrStoreAppBlocked;

	/// <summary>winget kilépési kód + kimenet → (VI, EN) üzenet. null = ismeretlen kód.</summary>
	public static (string HU, string EN)? DescribeExit(int exitCode, string output)
	{
		// A null output is treated as empty, so only the exit code decides the result.
		var o = output ?? "";
		// Policy is detected from the output text alone, using a case-insensitive substring
		// search, whatever the exit code is.
		bool policy = o.IndexOf("blocked by policy", StringComparison.OrdinalIgnoreCase) >= 0
						|| o.IndexOf("Group Policy", StringComparison.OrdinalIgnoreCase) >= 0;
		// Policy text overrides every code except ErrStoreAppBlocked. For example, ErrNoAppFound
		// together with output containing "Group Policy" gives the Store-disabled message, not the
		// not-found one.
		if (exitCode == ErrStoreBlocked || (policy && exitCode != ErrStoreAppBlocked))
			return ("Microsoft Store bị tắt bằng chính sách trên máy này (Group Policy / quản trị tổ chức). "
					+ "Nhờ quản trị viên bật lại Store, hoặc tải bản cài từ trang hãng.",
				"Microsoft Store is turned off by policy on this PC (Group Policy / organization admin). "
					+ "Ask your admin to turn the Store back on, or get the installer from the publisher's site.");
		if (exitCode == ErrStoreAppBlocked)
			return ("Chính sách trên máy này chặn cài ứng dụng này từ Microsoft Store. Liên hệ quản trị viên.",
				"Policy on this PC blocks installing this app from Microsoft Store. Contact your admin.");
		// All four source-related codes share one message, which tells the user to reset winget's
		// sources.
		if (exitCode is ErrSourcesInvalid or ErrSourceDataMissing or ErrSourceNameMissing or ErrNoSources)
			return ("Máy chưa có nguồn Microsoft Store (msstore) cho winget hoặc nguồn bị hỏng. "
					+ "Mở Terminal (Admin), chạy \"winget source reset --force\" rồi thử lại.",
				"winget has no working Microsoft Store (msstore) source on this PC. Open Terminal (Admin), "
					+ "run \"winget source reset --force\", then try again.");
		if (exitCode == ErrNoAppFound)
			return ("Không tìm thấy ứng dụng này trên Microsoft Store (có thể chưa phát hành ở khu vực của máy). "
					+ "Mở trang Store của ứng dụng để kiểm tra.",
				"This app was not found on Microsoft Store (it may not be available in this PC's region). "
					+ "Open the app's Store page to check.");
		// A network failure is recognised either by ErrDownload or by any of five listed 0x80072…
		// codes appearing in the output, so it can match under a different exit code.
		if (exitCode == ErrDownload || Regex.IsMatch(o, "0x80072(EE7|EFD|EFE|F8F|EE2)", RegexOptions.IgnoreCase))
			return ("Không kết nối được tới Microsoft Store. Kiểm tra mạng (tường lửa / proxy không chặn Store) rồi thử lại.",
				"Could not reach Microsoft Store. Check the network (firewall / proxy must not block the Store), then try again.");
		if (exitCode == ErrStoreInstallFailed)
			return ("Microsoft Store cài ứng dụng không được. Mở ứng dụng Microsoft Store, cập nhật Store (Thư viện > Nhận bản cập nhật) rồi thử lại.",
				"Microsoft Store could not install the app. Open the Microsoft Store app, update the Store (Library > Get updates), then try again.");
		// Any other code returns null, and that includes 0 when the output has no policy text; the
		// caller has to supply its own message.
		return null;
	}
}
