using System.Collections.Generic;
using SysInfoWpf.Services.BrowserExt;

namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>The parsed software catalog (catalog.json): header fields, categories, packages and the
/// browser-extension sections. Built by <see cref="SoftwareCatalogParser.Parse"/>.</summary>
public sealed class SoftwareCatalog
{
    public int Schema;
    public long Revision;
    public long IssuedAt;
    public long ExpiresAt;
    public bool RequiresFreshness;

    /// <summary>Availability kill-switch off (absent field reads false: fail-open).</summary>
    public bool AvailabilityDisabled;
    public List<string> AvailabilityRevokedKids = new();

    public List<SoftwareCategory> Categories = new();
    public List<SoftwarePackage> Packages = new();

    public List<BrowserExtensionGroup> BrowserExtensionGroups = new();
    public List<BrowserExtension> BrowserExtensions = new();
    public BrowserExtSearchConfig BrowserExtensionSearch = new();
}
