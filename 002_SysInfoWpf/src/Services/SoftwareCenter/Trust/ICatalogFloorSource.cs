namespace SysInfoWpf.Services.SoftwareCenter.Trust;

/// <summary>One stored copy of the catalog floor (file, registry) for <see cref="DurableCatalogFloor"/>.</summary>
public interface ICatalogFloorSource
{
    /// <summary>Where the copy lives, for the log.</summary>
    string Name { get; }
    /// <summary>The stored floor, or null when absent or not authentic.</summary>
    CatalogFloor? Read();
    void Write(CatalogFloor floor);
}
