namespace SysInfoWpf.Services.Licensing;

/// <summary>Domain label of the sealed proof (ShopGhost.SealProof), kept apart from the request
/// canonical string ("EVVOVO-USBv1|"). The value is chosen here, after that one: the server that
/// checks the proof is not part of these sources.</summary>
public static class ShopPow
{
    public const string Domain = "EVVOVO-PROOFv1|";
}
