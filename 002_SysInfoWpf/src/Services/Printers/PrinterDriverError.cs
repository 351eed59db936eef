namespace SysInfoWpf.Services.Printers;

/// <summary>
/// Outcome of one printer-driver step (download, verify, extract, install). None is success;
/// <see cref="PrinterDriverCatalog.ErrorText"/> turns a value into the user's message.
/// </summary>
public enum PrinterDriverError
{
    None,
    HostNotAllowed,
    Network,
    NotFound,
    NotAnInstaller,
    SizeMismatch,
    HashMismatch,
    Unsigned,
    BadSignature,
    SignerMismatch,
    NoLink,
    UnsafeArchive,
    NoInf,
    InstallFailed,
    Cancelled,
    NotElevated,
    Unsupported,
    NoDriverAvailable,
    // Package / gateway failures (counted by PrinterDriverAutoPlan.IsPackageFailure).
    Download,
    Policy,
    Sha,
    Catalog,
    Protocol,
    Revision,
    Verify,
    Voided,
    Install,
    InfBlocked,
    GatewayPolicy,
}
