namespace SysInfoWpf.Services;

/// <summary>Result of <see cref="ISymptomHost.Signature"/>: trust decision and signer subject.</summary>
internal sealed class SignatureInfo
{
    public bool Trusted { get; set; }
    public string Subject { get; set; } = "";
}
