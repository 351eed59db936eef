/*
 * Maps each install-source kind to a pair of user-facing labels, local-language text first and
 * English second; any kind not listed gets two empty strings.
 */
namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>A telepítési forrás kétnyelvű (VI, EN) címkéje.</summary>
public static class InstallSourceText
{
	public static (string HU, string EN) Label(InstallSourceKind k) => k switch
	{
		InstallSourceKind.Direct => ("Tải thẳng từ hãng · EVVOVO kiểm tệp",
			"Direct from publisher · file checked by EVVOVO"),
		InstallSourceKind.Store => ("Microsoft Store · Microsoft quản lý",
			"Microsoft Store · managed by Microsoft"),
		InstallSourceKind.Winget => ("Qua WinGet · hãng quản lý",
			"Via WinGet · managed by publisher"),
		_ => ("", ""),
	};
}
