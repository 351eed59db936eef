namespace SysInfoWpf.Services.SoftwareCenter.Trust;

/// <summary>
/// Khoa goc catalog da pin TRONG EXE (hang so bien dich, khong doc file).
/// </summary>
public static class CatalogRootKeys
{
    /// <summary>Rong = chua cap phat khoa goc: chan CUNG.</summary>
    public static bool Provisioned => PinnedRootPems.Length > 0;

    /// <summary>
    /// Empty means Provisioned is false, and Resolve fails with "no pinned root key".
    /// </summary>
    public static readonly string[] PinnedRootPems = [];

    /// <summary>
    /// Chuoi ban ghi khoa goc da ky di kem exe. Rong = chua co chuoi nao.
    /// </summary>
    public static readonly string[] BundledRootChain = [];
}
