namespace SysInfoWpf.Services;

public static partial class HelpCatalog
{
    /// <summary>Registers every entry group held by the catalog's parts (run once by the static
    /// constructor). The Tools group (HelpCatalog.Tools.cs) is the one group of entries in the tree.</summary>
    static void BuildEntries()
    {
        BuildToolsEntries();
    }
}
