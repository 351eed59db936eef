namespace SysInfoWpf.Services.Office;

/// <summary>How one installed product is removed.</summary>
public enum OfficeUninstallMethod
{
    /// <summary>Not removed automatically; the user is sent to the official guide.</summary>
    NotSupported,
    /// <summary>Office Deployment Tool: setup.exe /configure with a Remove configuration.</summary>
    OdtRemove,
    /// <summary>The product's own registered uninstall command.</summary>
    RegisteredUninstaller,
    /// <summary>Remove-AppxPackage for a Microsoft Store package.</summary>
    StoreUninstall,
}
