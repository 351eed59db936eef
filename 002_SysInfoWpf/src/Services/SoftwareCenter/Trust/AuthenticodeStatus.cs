/*
 * Sorts a signature-check HRESULT by plain integer comparison: zero passes, three codes mean no
 * signature, two mean revoked or distrusted.
 */
namespace SysInfoWpf.Services.SoftwareCenter.Trust;

/// Map HRESULT từ WinVerifyTrust → SignatureFailure. Tách riêng để test mà không động OS.
public static class AuthenticodeStatus
{
    /// <summary>
    /// The cast needs unchecked because 0x800B0100 exceeds int.MaxValue; it wraps to the negative
    /// HRESULT.
    /// </summary>
    public const int TrustENoSignature = unchecked((int)0x800B0100);
    public const int TrustESubjectFormUnknown = unchecked((int)0x800B0003);
    public const int TrustEProviderUnknown = unchecked((int)0x800B0001);
    public const int CertERevoked = unchecked((int)0x800B010C);
    public const int TrustEExplicitDistrust = unchecked((int)0x800B0111);

    public static SignatureFailure Classify(int hresult)
    {
        if (hresult == 0) return SignatureFailure.None;
        if (hresult == TrustENoSignature || hresult == TrustESubjectFormUnknown
            || hresult == TrustEProviderUnknown) return SignatureFailure.NoSignature;
        if (hresult == CertERevoked || hresult == TrustEExplicitDistrust)
            return SignatureFailure.Revoked;
        // Any other nonzero code lands here; for example 1 yields ChainError.
        return SignatureFailure.ChainError;
    }
}
