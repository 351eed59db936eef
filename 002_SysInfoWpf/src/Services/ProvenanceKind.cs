namespace SysInfoWpf.Services;

/// <summary>Grade of how a fact was obtained (Provenance.KindOf): measured on the hardware, from a database, or guessed.</summary>
public enum ProvenanceKind
{
    None,
    Hw,
    Db,
    Guess,
}
