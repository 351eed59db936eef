using System;
using System.Collections.Generic;
using SysInfoWpf.Services.Prefs;

namespace SysInfoWpf.Services.Office;

/// <summary>
/// Small record of Office maintenance done from the Tools tab, kept in the user preferences
/// under "office.reset.&lt;name&gt;" (a list of values per name).
/// </summary>
internal static class OleRegistry
{
    /// <summary>The values recorded under <paramref name="name"/>; a new list when none.</summary>
    public static List<string> Seen(string name)
    {
        try { return UserPrefs.Current.Get<List<string>?>("office.reset." + name) ?? new List<string>(); }
        catch (Exception ex) { Diag.Silent("Office.OleRegistry", ex); return new List<string>(); }
    }

    /// <summary>Records <paramref name="value"/> under <paramref name="name"/> for the action
    /// <paramref name="verb"/>; a value recorded as removed leaves the added list.</summary>
    public static void Set(string name, string verb, string value)
    {
        try
        {
            var list = Seen(name);
            if (!list.Contains(value)) list.Add(value);
            UserPrefs.Current.Set("office.reset." + name, list);
            if (verb == "Remove")
            {
                var added = Seen("LangPackAdded");
                if (added.Remove(value)) UserPrefs.Current.Set("office.reset.LangPackAdded", added);
            }
        }
        catch (Exception ex) { Diag.Silent("Office.OleRegistry", ex); }
    }
}
