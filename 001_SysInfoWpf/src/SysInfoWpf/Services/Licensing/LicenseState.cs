namespace SysInfoWpf.Services.Licensing;

public sealed partial class ShopLicenseService
{
    /// <summary>
    /// One computed licence snapshot (built by Recompute, read under StateLock). The initial
    /// state holds the floor policy, no lease and a not-activated status.
    /// </summary>
    private sealed class LicenseState
    {
        public ShopPolicy Policy = ShopPolicy.Floor();
        public ShopLease? Lease;
        /// <summary>A licence file or an offline ghost token grants the licence.</summary>
        public bool HasLease;
        /// <summary>Set from the clock check: true while a clock rollback is detected.</summary>
        public bool Verified;
        /// <summary>An offline grant exists but its offline window has run out.</summary>
        public bool Expired;
        /// <summary>Effective (rollback-steered) Unix time of the computation.</summary>
        public long CheckedAt;
        public ShopStatus Status2 = new ShopStatus { Kind = ShopStatusKind.NotActivated };

        public static LicenseState CreateInitial() => new LicenseState();
    }
}
