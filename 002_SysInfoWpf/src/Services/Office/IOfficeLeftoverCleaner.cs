namespace SysInfoWpf.Services.Office;

/// <summary>Optional host part that cleans Office leftovers after a deep removal.</summary>
public interface IOfficeLeftoverCleaner
{
    /// <summary>Returns the number of items removed and the ones that failed.</summary>
    (int Xoa, IReadOnlyList<string> Loi) CleanOfficeLeftovers();
}
