using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SysInfoWpf.Services.NewPc;

/// <summary>
/// What a run has settled, so a closed or restarted window can pick up where it stopped instead of asking
/// about everything again. Progress only: sensitive options never reach the file, and a checkpoint missing
/// or broken is ignored.
/// </summary>
public sealed class NewPcCheckpoint
{
    public int Version { get; set; } = 1;
    public DateTime SavedUtc { get; set; }
    public List<Item> Items { get; set; } = new();

    public sealed class Item
    {
        public string Id { get; set; } = "";
        public NewPcState State { get; set; }
        public string ReasonVi { get; set; } = "";
        public string ReasonEn { get; set; } = "";
        public string Approved { get; set; } = "";
        public Dictionary<string, string> Options { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Option keys that must never reach a checkpoint file.</summary>
    private static readonly System.Text.RegularExpressions.Regex Sensitive = new(
        "pass|pwd|secret|token|recovery|key",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Enums are stored as names, so renumbering NewPcState keeps saved files readable. Renaming a
    /// member makes the parse throw, and the whole checkpoint is then ignored.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static string DefaultPath => Path.Combine(AppPaths.Local, "newpc_checkpoint.json");

    /// <summary>
    /// The sensitive pattern matches substrings of the key, so "productKey" and "keyboard" are
    /// dropped too. A task cancelled but not Skipped keeps its own state.
    /// </summary>
    public static NewPcCheckpoint From(IEnumerable<NewPcTask> job, ISet<string>? cancelled = null) => new()
    {
        SavedUtc = DateTime.UtcNow,
        Items = job.Where(t => !t.IsGroup).Select(t => new Item
        {
            Id = t.Id,
            // A job cancelled mid-run leaves its waiting task Skipped; it is saved as pending so a resumed
            // session can continue it.
            State = t.State == NewPcState.Skipped && cancelled != null && cancelled.Contains(t.Id)
                ? NewPcState.Pending : t.State,
            ReasonVi = t.ReasonVi,
            ReasonEn = t.ReasonEn,
            Approved = t.Approved,
            Options = t.Options.Where(o => !Sensitive.IsMatch(o.Key))
                .ToDictionary(o => o.Key, o => o.Value, StringComparer.OrdinalIgnoreCase),
        }).ToList(),
    };

    public bool HasPending => Items.Any(i => NewPcRunLogic.IsPending(i.State));

    public Item? Find(string id) => Items.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Restore a choice the user made about the item itself; re-probed facts stand.</summary>
    public void RestoreApproved(NewPcTask t, bool keepCurrentVersion = false)
    {
        var i = Find(t.Id);
        if (i == null) return;
        // An empty stored approval never overwrites. With keepCurrentVersion, the stored one only
        // fills a task that has none.
        if (i.Approved.Length > 0 && (!keepCurrentVersion || t.Approved.Length == 0)) t.Approved = i.Approved;
        // Options are replaced wholesale, so sensitive options the task held are gone after a
        // restore.
        t.Options.Clear();
        foreach (var o in i.Options) t.Options[o.Key] = o.Value;
    }

    public void ApplyTo(IEnumerable<NewPcTask> tasks)
    {
        foreach (var t in tasks.Where(t => !t.IsGroup))
        {
            var i = Find(t.Id);
            // A task absent from the checkpoint is deselected.
            if (i == null) { t.Selected = false; continue; }
            var done = NewPcRunLogic.IsDone(i.State);
            // Only settled toggles are deselected. Settled installs stay selected and show their
            // saved state.
            t.Selected = !done || !t.Toggle;
            RestoreApproved(t, keepCurrentVersion: true);
            // Unsettled items keep their freshly probed state.
            if (done) t.Set(i.State, i.ReasonVi, i.ReasonEn);
        }
    }

    /// <summary>
    /// Re-open a settled item whose user-approved input has changed since it ran.
    /// Returns whether anything settled was actually reopened.
    /// </summary>
    public bool Invalidate(NewPcTask? t)
    {
        var i = t == null ? null : Find(t.Id);
        // Returns false for a missing task, an unsettled item, or an unchanged choice.
        if (i == null || !NewPcRunLogic.IsDone(i.State) || NewPcRunLogic.SameChoice(t!, i)) return false;
        i.State = NewPcState.Pending;
        i.ReasonVi = "";
        i.ReasonEn = "";
        // Storing the new options makes the next comparison run against this choice.
        i.Options = t!.Options.Where(o => !Sensitive.IsMatch(o.Key))
            .ToDictionary(o => o.Key, o => o.Value, StringComparer.OrdinalIgnoreCase);
        return true;
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static NewPcCheckpoint? FromJson(string json)
    {
        try
        {
            var c = JsonSerializer.Deserialize<NewPcCheckpoint>(json ?? "", Json);
            // A JSON literal null yields no checkpoint. Empty text throws and is caught below.
            if (c?.Items == null) return null;
            // A broken item is dropped; missing fields get empty defaults.
            c.Items.RemoveAll(i => i == null || string.IsNullOrWhiteSpace(i.Id));
            // An explicit JSON null overrides the property initializers, so the defaults are set
            // again here.
            foreach (var i in c.Items) { i.ReasonVi ??= ""; i.ReasonEn ??= ""; i.Approved ??= ""; i.Options ??= new(StringComparer.OrdinalIgnoreCase); }
            return c;
        }
        catch (Exception ex) { Diag.Silent("NewPc.checkpoint.parse", ex); return null; }
    }

    public static NewPcCheckpoint? Load(string path)
    {
        // A missing file gives null without logging.
        try { return File.Exists(path) ? FromJson(File.ReadAllText(path)) : null; }
        catch (Exception ex) { Diag.Silent("NewPc.checkpoint.load", ex); return null; }
    }

    public void Save(string path)
    {
        try
        {
            SavedUtc = DateTime.UtcNow;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The file is written to a temporary name and then moved over the old one, so a failed
            // write leaves the previous checkpoint whole. Errors are logged and never thrown.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, ToJson());
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) { Diag.Silent("NewPc.checkpoint.save", ex); }
    }

    public static void Clear(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { Diag.Silent("NewPc.checkpoint.clear", ex); }
    }
}
