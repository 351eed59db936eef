namespace SysInfoWpf.Services.Office;

/// <summary>How Office is installed on this PC (from the registry). Unknown when it could not be read.</summary>
public enum OfficeInstallKind
{
    Unknown,
    /// <summary>No Office found.</summary>
    None,
    ClickToRun,
    Msi,
    /// <summary>Click-to-Run and MSI side by side.</summary>
    Both,
    /// <summary>Only Microsoft Store (MSIX) packages.</summary>
    Store,
    /// <summary>Same as <see cref="None"/>; the inventory reader names it so.</summary>
    NotInstalled = None,
}
