using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using SysInfoWpf.Services.Licensing;
using Xunit;

namespace SysInfoWpf.Tests;

// Licensing: the feature gates, key activation, sign-in and emergency activation all stay shut
// without a licence (the licence server cannot be reached here), and the rules they rest on
// (policy evaluation, signed envelopes, clock rollback, lease status, version rules).
public class LicensingTests
{
    /// <summary>
    /// One shared instance serves every test here, so no test may rely on another having run first.
    /// </summary>
    private static readonly ShopLicenseService Svc = ShopLicenseService.Instance;

    [Fact]
    public void GatedTools_AreRefusedWithoutLicence()
    {
        Assert.False(ShopEvaluator.IsUsable(Svc.StateOf("stress.gpu")));
        Assert.False(Svc.IsAllowed("ram.deep", out _));
        // The CLI gate of the scheduled modes (--guard-update, --fix-printers).
        Assert.False(Svc.IsAllowedCli("tools.page.update", 0));
        Assert.False(Svc.Status.IsActive);
    }

    [Fact]
    public async Task KeyActivation_IsRefusedWhenTheServerCannotBeReached()
    {
        var r = await Svc.ActivateKeyAsync("not-a-key");
        Assert.False(r.Ok);
        Assert.False(await Svc.TryActivateNowAsync());
    }

    [Fact]
    public async Task AccountSignIn_ValidatesInputBeforeAnyRequest()
    {
        // A malformed address or a short password is refused with "validation" before any network
        // request.
        Assert.Equal("validation", (await Svc.SignInForSubscriptionAsync("a@b", "longenough", false)).Reason);
        Assert.Equal("validation", (await Svc.SignInForSubscriptionAsync("user@example.com", "short", false)).Reason);
    }

    [Fact]
    public void EmergencyActivation_IsNotOfferedWithoutAServerPolicy()
    {
        Assert.False(Svc.EmergencyConfigured);
        Assert.False(Svc.VerifyEmergencyPassword("any password"));
    }

    [Fact]
    public void SignedEnvelope_AcceptsOnlyUntamperedSignedPayloadsOfItsKeyRing()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var ring = LicenseKeyRing.FromPem("k1", key.ExportSubjectPublicKeyInfoPem());
        string env = SignedEnvelope.SignForTest("{\"kid\":\"k1\",\"alg\":\"ES256\",\"plan\":\"x\"}", key);
        Assert.True(SignedEnvelope.Verify(env, ring).Ok);

        // The signature part keeps its leading '.', so appending it to a new payload rebuilds a
        // full envelope.
        string sig = env.Substring(env.LastIndexOf('.'));
        string tampered = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"kid\":\"k1\",\"alg\":\"ES256\",\"plan\":\"y\"}")) + sig;
        Assert.Equal("signature-invalid", SignedEnvelope.Verify(tampered, ring).Reason);
        // alg "none" is refused even though the payload carries a valid signature.
        Assert.Equal("alg-mismatch", SignedEnvelope.Verify(SignedEnvelope.SignForTest("{\"kid\":\"k1\",\"alg\":\"none\"}", key), ring).Reason);
        // A kid the ring does not hold is refused even with a valid signature.
        Assert.Equal("kid-mismatch", SignedEnvelope.Verify(SignedEnvelope.SignForTest("{\"kid\":\"k2\",\"alg\":\"ES256\"}", key), ring).Reason);
        // The product's own ring accepts nothing signed elsewhere.
        Assert.False(SignedEnvelope.Verify(env, ShopLicenseKeys.Ring).Ok);
    }

    [Fact]
    public void Evaluator_PolicyModesBeatLeaseAndTamperingLocks()
    {
        var p = new ShopPolicy();
        p.Features["f.off"] = ShopFeatureMode.Off;
        p.Features["f.free"] = ShopFeatureMode.Free;
        // A policy mode beats the lease: Off shuts a feature even with a valid lease, and Free
        // opens it even when tampered.
        Assert.Equal(FeatureState.Off, ShopEvaluator.StateOf(p, "f.off", leaseValid: true, clockRollback: false));
        Assert.Equal(FeatureState.Free, ShopEvaluator.StateOf(p, "f.free", leaseValid: false, clockRollback: true, tampered: true));
        Assert.Equal(FeatureState.Licensed, ShopEvaluator.StateOf(p, "stress.gpu", leaseValid: true, clockRollback: false));
        // Tampering outranks clock rollback and gives Locked; rollback alone gives ClockRollback.
        Assert.Equal(FeatureState.Locked, ShopEvaluator.StateOf(p, "stress.gpu", leaseValid: true, clockRollback: true, tampered: true));
        Assert.Equal(FeatureState.ClockRollback, ShopEvaluator.StateOf(p, "stress.gpu", leaseValid: true, clockRollback: true));
        Assert.Equal(FeatureState.Locked, ShopEvaluator.StateOf(p, "stress.gpu", leaseValid: false, clockRollback: false));
        // With Enforce off every feature is Free, whatever the lease says.
        Assert.Equal(FeatureState.Free, ShopEvaluator.StateOf(new ShopPolicy { Enforce = false }, "stress.gpu", false, false));
    }

    [Fact]
    public void Clock_DetectsRollbackAndNeverRunsBehindItsMarks()
    {
        // A clock 601 s behind the mark is a rollback; exactly 600 s behind is tolerated.
        Assert.True(ShopClock.Evaluate(1_000_000 - 601, 1_000_000, 0, 0, null).Rollback);
        Assert.False(ShopClock.Evaluate(1_000_000 - 600, 1_000_000, 0, 0, null).Rollback);
        // Event-log evidence counts only without a server skew.
        Assert.True(ShopClock.Evaluate(1_000_000, 0, 0, 1_000_000 + 3601, null).Rollback);
        // Passing a skew of 0L rather than null turns the event-log evidence off.
        Assert.False(ShopClock.Evaluate(1_000_000, 0, 0, 1_000_000 + 3601, 0L).Rollback);
        // The effective time never runs behind a mark: it is the largest value given, 2,000,000.
        Assert.Equal(2_000_000, ShopClock.Evaluate(1_000_000, 0, 1_500_000, 0, null, 2_000_000).EffectiveNow);
    }

    [Fact]
    public void Status_RollbackBeatsLeaseAndPastExpiryIsNotActivated()
    {
        // Expiry is 86,401 s away, one day and one second, and a started day counts as a whole
        // one, so DaysLeft is 2.
        var lease = new ShopLease { ExpiresAt = 1_000_000 + 86_401, PlanExpiresAt = -1 };
        Assert.Equal(ShopStatusKind.ClockRollback, ShopStatus.From(new ShopPolicy(), lease, true, 1_000_000).Kind);
        var st = ShopStatus.From(new ShopPolicy(), lease, false, 1_000_000);
        Assert.Equal(ShopStatusKind.Activated, st.Kind);
        Assert.Equal(2, st.DaysLeft);
        // At the moment of expiry the lease no longer counts.
        Assert.Equal(ShopStatusKind.NotActivated, ShopStatus.From(new ShopPolicy(), lease, false, 1_000_000 + 86_401).Kind);
    }

    [Fact]
    public void VersionRule_MatchesBoundsAndRanges()
    {
        // A leading "v" is ignored and "<=" includes the bound.
        Assert.True(ShopVersionRule.Match("<=1.2", "v1.2"));
        // Range ends are inclusive; 1.5.0 compares equal to 1.5.
        Assert.True(ShopVersionRule.Match("1.0-1.5", "1.5.0"));
        // A non-numeric word cleans to "".
        Assert.Equal("", ShopVersionRule.Clean("latest"));
    }

    [Fact]
    public void Logout_MarksSignedOut_SoSettingsSyncStops()
    {
        Svc.Logout();
        Assert.True(Svc.IsSignedOut);
        Assert.False(Svc.Status.IsActive);
    }
}
