/*
 * Holds the result of deciding whether to hand an install to winget: a kind, a code, two-language
 * texts, an optional pinned version and package, and a permission flag.
 */
namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>A winget-delegálás döntése.</summary>
public sealed class WingetRouteDecision
{
	public WingetRouteKind Kind;
	public string Code = "";
	public string Vi = "";
	public string En = "";
	public SoftwareVersion? Pinned;
	public SoftwarePackage? Package;
	public bool WingetAllowed;
}
