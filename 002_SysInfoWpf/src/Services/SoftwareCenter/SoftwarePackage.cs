namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>
/// The trailing comments name the detection type that reads each field.
/// </summary>
public sealed class DetectionSignal
{
    public DetectionType Type;                 // Unknown for unrecognized
    public string DisplayName = "";
    public string Publisher = "";
    public string Key = "";
    public string UpgradeCode = "";
    public string Root = "";
    public string Path = "";                   // file_exists/dir_exists
    public string AppId = "";                  // msix
    public string Folder = "";                 // portable
    public string PackageName = "";            // chocolatey (rollout stage)
    public string MinVersion = "";             // uninstall_key
}

public sealed class SoftwareCategory
{
    public int Order;
    public string Slug = "";
    public string NameVi = "";
    public string NameEn = "";
}

/// <summary>Inventory detect rule: DisplayName + Publisher substring, MSI product code or winget id.
/// Contract: code may ADD matched systems; NEVER auto-uninstall (server is an untrusted peer).</summary>
public sealed class DetectRule
{
    public string DisplayName = "";
    public string Publisher = "";
    public string MsiProductCode = "";
    public string WingetId = "";

    /// <summary>
    /// Publisher alone never makes a rule non-empty. It only narrows a DisplayName match.
    /// </summary>
    public bool IsEmpty
        => DisplayName.Length == 0 && MsiProductCode.Length == 0 && WingetId.Length == 0;
}

/// <summary>Exe/zip fallback tier — download + URL allow-list ONLY, hash/signer mandatory, never silent-installed.</summary>
public sealed class FallbackSource
{
    public string Url = "";
    public SourceStatus Status;
    public List<string> AllowedHosts = new();
}

/// <summary>One (arch, type) option. It can be cloned into an alternate installer type with
/// Type flipped and Kind cleared (same hash, same silent policy).</summary>
public sealed class SoftwareVersion
{
    public SoftwareVersion AsInstaller(InstallerType type)
    {
        // MemberwiseClone is shallow. The lists, Detect and Fallbacks are shared with the
        // original, so mutating them on the clone changes the source version too. _needsUserClick
        // is copied as well.
        var c = (SoftwareVersion)MemberwiseClone();
        // Changing Type can change UsesSilentArgs, and with it NeedsUserClick, because silent
        // switches apply only to ExeInteractive.
        c.Type = type;
        // The alternate installer file has its own URL/SHA, so it must NOT inherit the Kind of the
        // package's default file. SignerSubject, SignerThumbprint and the vendor AllowedHosts survive:
        // they are per-publisher, shared across formats.
        c.Kind = InstallerKind.None;
        return c;
    }

    public string Version = "";
    public string MinClientVersion = "";
    public CpuArch Arch;
    public string ArchRaw = "";
    public InstallerType Type;
    public string TypeRaw = "";
    public string Url = "";
    public string Sha256 = "";
    public long Size;
    public string SignerSubject = "";
    public string SignerThumbprint = "";
    public List<string> AllowedHosts = new();
    public string WingetId = "";
    public List<string> WingetSilent = new();             // "--silent"; MANDATORY — winget must never be interactive
    public List<string> WingetSilentWithProgress = new();
    public List<string> WingetCustom = new();
    public string Scope = "";
    public DetectRule Detect = new();
    public List<FallbackSource> Fallbacks = new();
    public SourceStatus Status;
    public string Invalid = "";
    public string KindRaw = "";

    public bool NoReboot = true;  // default is to WITHHOLD reboot codes; only manifest no_reboot:false passes them through
    public List<DetectionSignal> Detection = new();
    public List<string> ChunkSha256 = new();

    /// <summary>Installer kind of the downloaded file; cleared whenever that file is not the one downloaded.</summary>
    public InstallerKind Kind;
    public List<string> SilentArgs = new();             // manifest silent_args only
    public SilentLevel Silent;

    /// <summary>The user must start the installer by hand; always false when the package's silent switches are used.</summary>
    public bool NeedsUserClick
    {
        // Set true on an ExeInteractive version with SilentArgs ["/S"], this reads false. On any
        // other Type it reads true.
        get => _needsUserClick && !UsesSilentArgs;
        set => _needsUserClick = value;
    }

    /// <summary>True when the installer runs with the package's silent switches (ExeInteractive +
    /// non-empty SilentArgs).</summary>
    public bool UsesSilentArgs => Type == InstallerType.ExeInteractive && SilentArgs is { Count: > 0 };
    /// <summary>
    /// Keeps the stored value while masked, so it reappears if Type or SilentArgs change.
    /// </summary>
    private bool _needsUserClick;

    /// <summary>Manual download.</summary>
    public bool? DownloadOnly;

    /// <summary>null = not declared → keep the cross-session value (absence must NOT read as "scope unknown").</summary>
    public bool? PerMachine;

    // ── Hardware pin (version tier; used only when the package has none and every version carries one) ──
    public List<string> HwVendor = new();
}

/// <summary>
/// HwVendor here and each Versions[].HwVendor are combined by HwVendorLogic.Effective.
/// </summary>
public sealed class SoftwarePackage
{
    /// <summary>Optional buy link; null when absent.</summary>
    public BuyLink Buy;

    // Sản Phẩm Bán Chạy + Sản phẩm nổi bật (server bool; visible only when at least one row has it).
    public bool Popular;
    public bool Featured;

    public string Slug = "";
    public string NameVi = "";
    public string NameEn = "";
    public string Publisher = "";
    public string Category = "";
    public string DescriptionVi = "";
    public string DescriptionEn = "";
    public string OfficialUrl = "";
    public string LicenseUrl = "";
    public int MinOsBuild;
    public string WingetId = "";
    public string IconUrl = "";
    public LicenseLabel License;
    public string ActionRaw = "";
    public PackageAction Action;
    public string Module = "";
    public List<SoftwareVersion> Versions = new();

    /// <summary>Post-run popup content; absent `post_install` → the generic exit-code line ALWAYS shows (popup does not disable).</summary>
    public PostInstallSpec PostInstall;

    /// <summary>Server annotation (deprecated/recalled/placeholder); does NOT unfreeze existing installs.</summary>
    public PackageLifecycle Lifecycle;
    public string LifecycleNote = "";

    /// <summary>Server deny-new latch: blocks new installs of this package.</summary>
    public bool InstallFrozen;

    // ── Hardware pin (package tier; takes precedence over versions[].hw_vendor) ──
    public List<string> HwVendor = new();
}
