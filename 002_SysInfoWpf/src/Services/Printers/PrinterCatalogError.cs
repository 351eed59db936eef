namespace SysInfoWpf.Services.Printers;

/// <summary>Why a signed printer-driver catalogue was refused (<see cref="PrinterDriverCatalog.Verify"/>).</summary>
public enum PrinterCatalogError
{
    None,
    NoCatalog,
    NoKey,
    BadEnvelope,
    BadSignature,
    BadPayload,
    UnsupportedSchema,
    NotYetValid,
    ValidityTooLong,
    Expired,
    Rollback,
}
