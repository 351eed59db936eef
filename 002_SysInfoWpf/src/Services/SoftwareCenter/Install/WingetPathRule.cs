namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>A winget helyének ellenőrzése: a WindowsApps mappán belüli csomagmappában van-e.</summary>
public static class WingetPathRule
{
	/// <summary>Igaz, ha a hely a Program Files\WindowsApps (vagy a meghajtó gyökerében lévő WindowsApps) alatt van,
	/// és a mappa neve <c>__8wekyb3d8bbwe</c> végű.</summary>
	public static bool IsInsideWindowsApps(string? loc, string? programFiles)
	{
		if (string.IsNullOrEmpty(loc) || string.IsNullOrEmpty(programFiles)) return false;
		try
		{
			// Both paths are normalised and the prefix ends in a backslash, so a sibling such as
			// "WindowsAppsX" never matches.
			string regularPrefix = System.IO.Path.GetFullPath(System.IO.Path.Combine(programFiles, "WindowsApps")).TrimEnd('\\') + "\\";
			string full = System.IO.Path.GetFullPath(loc).TrimEnd('\\');
			// The root folder itself is not "under" it. Only deeper paths qualify.
			bool Under(string root) => full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
			// A meghajtó gyökerében lévő WindowsApps is elfogadott.
			string alt = System.IO.Path.Combine(System.IO.Path.GetPathRoot(full) ?? "", "WindowsApps") + "\\";
			// Only the last path component's name is checked. Any path exception gives false.
			return (Under(regularPrefix) || Under(alt))
				&& System.IO.Path.GetFileName(full).EndsWith("__8wekyb3d8bbwe", StringComparison.OrdinalIgnoreCase);
		}
		catch (Exception) { return false; }
	}
}
