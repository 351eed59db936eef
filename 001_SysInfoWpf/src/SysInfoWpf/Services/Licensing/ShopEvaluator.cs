/*
 * Turns a policy plus lease, clock, tamper and beta facts into one feature state, and maps a state
 * to the message shown for it. A null policy is replaced by the floor policy, and a policy with
 * Enforce off makes every feature Free. The feature's mode is checked first; only modes other than
 * Free and Off reach the beta, tamper, clock and lease checks, in that order.
 */
namespace SysInfoWpf.Services.Licensing;

public static class ShopEvaluator
{
    public static FeatureState StateOf(ShopPolicy policy, string featureId, bool leaseValid, bool clockRollback,
        bool betaVersion = false, bool tampered = false)
    {
        policy ??= ShopPolicy.Floor();
        if (!policy.Enforce) return FeatureState.Free;

        switch (policy.ModeOf(featureId))
        {
            case ShopFeatureMode.Free: return FeatureState.Free;
            case ShopFeatureMode.Off: return FeatureState.Off;
            default:
                // Beta — thứ hạng cao hơn khóa/offline: file bị đổi credential thì hiện "Bị khóa", không coi như thành công rồi mới lén khóa.
                if (betaVersion) return FeatureState.Free;
                // Tamper outranks a clock rollback, and both outrank a valid lease, so a tampered
                // file stays Locked even while the lease is valid.
                if (tampered) return FeatureState.Locked;
                if (clockRollback) return FeatureState.ClockRollback;
                return leaseValid ? FeatureState.Licensed : FeatureState.Locked;
        }
    }

    /// <summary>
    /// Only Free and Licensed allow use; Off, Locked and ClockRollback block the feature.
    /// </summary>
    public static bool IsUsable(FeatureState s) { return s == FeatureState.Free || s == FeatureState.Licensed; }

    public static string MessageFor(ShopPolicy policy, FeatureState s)
    {
        policy ??= ShopPolicy.Floor();
        switch (s)
        {
            case FeatureState.Off: return policy.OffMessage;
            case FeatureState.ClockRollback: return "Phát hiện đồng hồ bị lùi/chỉnh ngược. Hãy chỉnh đồng hồ hệ thống chính xác rồi bật lại tính năng.";
            case FeatureState.Locked: return policy.LockedMessage;
            // Usable states, Free and Licensed, carry no message and return "".
            default: return "";
        }
    }
}
