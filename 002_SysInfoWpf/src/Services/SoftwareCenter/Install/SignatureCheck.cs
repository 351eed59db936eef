/*
 * Holds a signature check's verdict, its failure reason, and the signer's subject and thumbprint.
 */
#nullable enable
using SysInfoWpf.Services.SoftwareCenter.Trust;

namespace SysInfoWpf.Services.SoftwareCenter.Install;

public sealed class SignatureCheck
{
    public bool Trusted;
    public SignatureFailure Failure;
    public string Subject = "";
    public string Thumbprint = "";
}
