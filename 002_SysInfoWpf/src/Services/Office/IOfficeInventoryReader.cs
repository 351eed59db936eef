namespace SysInfoWpf.Services.Office;

/// <summary>Lists installed Office products for the uninstall page (OfficeDetectService).</summary>
public interface IOfficeInventoryReader
{
    OfficeInventory ReadInventory();
}
