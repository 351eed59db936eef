namespace SysInfoWpf.Services;

/// <summary>Where a shown fact came from; Provenance.KindOf grades it.</summary>
public enum ProvenanceSource
{
    None,
    Measured,
    Windows,
    VendorDb,
    QA98Db,
    QA98Web,
    Guess,
}
