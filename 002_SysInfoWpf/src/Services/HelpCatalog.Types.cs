using System.Text.RegularExpressions;

namespace SysInfoWpf.Services;

/// <summary>
/// Maps each settings value shown in the UI to a "When On / When Off"
/// explanation. Coverage is by label pattern, so new settings whose name
/// matches a rule are covered without being added here one by one.
/// </summary>
public static partial class HelpCatalog
{
    private sealed class Rule
    {
        public string  Page;
        /// <summary>
        /// null! only silences the nullable warning; each rule must be given a pattern before it is
        /// matched.
        /// </summary>
        public Regex   Rx   = null!;
        public string  Key;
    }
}

/// <summary>A catalogued explanation of a setting's On state and Off state.</summary>
public sealed class StateToggleInfo
{
    /// <summary>
    /// Fields start empty rather than null, so any part left unset reads as empty text.
    /// </summary>
    public string Header       = "";
    public string CurrentState = "";
    public string WhenOnTitle  = "";
    public string WhenOnText   = "";
    public string WhenOffTitle = "";
    public string WhenOffText  = "";
}
