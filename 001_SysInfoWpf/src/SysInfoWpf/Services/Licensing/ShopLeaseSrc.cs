namespace SysInfoWpf.Services.Licensing;

/// <summary>Values of a lease's source (ShopLease.Src).</summary>
public static class ShopLeaseSrc
{
    /// <summary>A lease that comes from an account subscription; it lapses at its expiry. The value
    /// is chosen here: the server that writes it is not part of these sources.</summary>
    public const string Account = "account";
}
