namespace SysInfoWpf.Models;

/// <summary>Where a disk's form factor came from: None = not looked up, Unknown = looked up and not
/// reported (guess from the model database), Explicit = read from the model name.</summary>
public enum FormFactorBasis
{
    None,
    Unknown,
    Explicit,
}
