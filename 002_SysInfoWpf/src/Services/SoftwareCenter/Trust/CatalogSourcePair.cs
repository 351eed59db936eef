using SysInfoWpf.Services.Licensing;

namespace SysInfoWpf.Services.SoftwareCenter.Trust;

/// <summary>Hai URL cua MOT nguon doc lap.</summary>
public sealed class CatalogSource
{
    /// <summary>Chi nguon "cpanel" duoc coi la co dong ho tin cay.</summary>
    public bool TrustedClock => Name == "cpanel";

    /// <summary>
    /// TrustedClock compares this case-sensitively against "cpanel".
    /// </summary>
    public string Name = "";
    public string CatalogUrl = "";
    public string FreshnessUrl = "";
}

/// <summary>Ket qua tai mot cap.</summary>
public sealed class PairFetch
{
    public int Status;             // 0 = khong co phan hoi
    /// <summary>
    /// Catalog and Freshness default to null, unlike the other string fields.
    /// </summary>
    public string Catalog;
    public string Freshness;
    public int RetryAfterSec;
    public string Etag = "";
    public string Error = "";
}

/// <summary>Nguon va ETag cua catalog dang cache.</summary>
public sealed class CatalogMeta
{
    public string Source = "";
    public string Etag = "";
}

/// <summary>Ket qua chon nguon catalog.</summary>
public sealed class PairOutcome
{
    public CatalogLoadResult Result;
    public CatalogMeta NewMeta;
    public string Source = "";
}
