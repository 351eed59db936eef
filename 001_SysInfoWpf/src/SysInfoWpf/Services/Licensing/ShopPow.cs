namespace SysInfoWpf.Services.Licensing;

/// <summary>Domain label of the sealed proof (ShopGhost.SealProof), kept apart from the request
/// canonical string ("EVVOVO-USBv1|").</summary>
public static class ShopPow
{
    public const string Domain = "EVVOVO-PROOFv1|";
}
