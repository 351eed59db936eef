using System.Runtime.InteropServices;

namespace SysInfoWpf.Services.Licensing;

public sealed partial class ShopLicenseService
{
    /// <summary>
    /// Entry returned by IComLicenseLookup.Lookup (same COM interface family as IComLicenseLookup
    /// and IComIdentity). No member of it is called.
    /// </summary>
    [ComImport]
    [Guid("DCB00001-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface IComLicenseEntry
    {
    }
}
