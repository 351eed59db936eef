/*
 * Reads, parses, serializes and writes the preferences JSON document kept under roaming AppData.
 * Read turns a missing file into an empty document, and turns a file that fails to parse into an
 * empty document after moving the file aside with a ".bad" suffix. An IOException from reading
 * still reaches the caller. Parse skips malformed items one by one, Serialize writes keys in
 * ordinal order, and Write replaces the target through a ".tmp" sibling.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SysInfoWpf.Services.Prefs;

/// <summary>
/// Durable file shape only. No rules, no networking, no orchestration.
/// </summary>
public static class PrefsFile
{
    // Roaming AppData, falling back to the special folder when the variable is unset.
    public static string Dir
    {
        get
        {
            var appData = Environment.GetEnvironmentVariable("APPDATA");
            // A blank or whitespace-only variable falls back too, not just an unset one.
            if (string.IsNullOrWhiteSpace(appData))
                appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "SysInfo");
        }
    }

    public static string DefaultPath => Path.Combine(Dir, "prefs.json");

    /// <summary>
    /// The backup name is always "prefs.bak.json" in the same folder, whatever the source file is
    /// called.
    /// </summary>
    public static string BackupPathFor(string path) =>
        Path.Combine(Path.GetDirectoryName(path) ?? "", "prefs.bak.json");

    public static PrefsDoc Read(string path)
    {
        if (!File.Exists(path)) return new PrefsDoc();
        var s = File.ReadAllText(path, Encoding.UTF8);
        try { return Parse(s); }
        catch (Exception ex) when (ex is not IOException)
        {
            // Set the bad copy aside, do not delete it.
            Diag.Silent("Prefs.read", ex);
            // Overwrite is true, so an earlier ".bad" copy is replaced; if the move fails, it is
            // only logged and an empty document is still returned.
            try { File.Move(path, path + ".bad", true); } catch (Exception e2) { Diag.Silent("Prefs.bad", e2); }
            return new PrefsDoc();
        }
    }

    public static PrefsDoc Parse(string json)
    {
        // A JSON "null" root or a non-object root such as an array throws FormatException, which
        // Read treats as a corrupt file.
        var root = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("root");
        var doc = new PrefsDoc
        {
            Schema = (int?)(root["schema"]?.GetValue<long>()) ?? 0,
            Account = root["account"]?.GetValue<string>() ?? "",
            ServerRev = root["server_rev"]?.GetValue<long>() ?? 0,
            Device = root["device"]?.GetValue<string>() ?? "",
        };
        if (root["items"] is JsonObject items)
            foreach (var kv in items)
            {
                try
                {
                    // An item whose value is not an object throws InvalidCastException here, so
                    // only that key is dropped.
                    var o = (JsonObject)kv.Value!;
                    doc.Items[kv.Key] = new PrefItem
                    {
                        V = o["v"]?.DeepClone(),
                        T = o["t"]?.GetValue<long>() ?? 0,
                        Rev = o["rev"]?.GetValue<long>() ?? 0,
                        Dirty = o["dirty"]?.GetValue<bool>() ?? false,
                        Blocked = o["blocked"]?.GetValue<bool>() ?? false,
                    };
                }
                catch (Exception ex) when (ex is InvalidCastException or InvalidOperationException or FormatException)
                {
                    // One malformed item must not discard the whole document.
                    Diag.Silent("Prefs.item " + kv.Key, ex);
                }
            }
        return doc;
    }

    public static string Serialize(PrefsDoc d)
    {
        var items = new JsonObject();
        // Ordinal key order makes equal documents serialize to identical text.
        foreach (var kv in d.Items.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            var o = new JsonObject { ["v"] = kv.Value.V?.DeepClone(), ["t"] = kv.Value.T, ["rev"] = kv.Value.Rev, ["dirty"] = kv.Value.Dirty };
            // The blocked flag is written only when true, and Parse reads a missing flag as false,
            // so it round-trips.
            if (kv.Value.Blocked) o["blocked"] = true;
            items[kv.Key] = o;
        }
        var root = new JsonObject
        {
            ["schema"] = d.Schema, ["account"] = d.Account ?? "", ["server_rev"] = d.ServerRev, ["device"] = d.Device ?? "",
            ["items"] = items,
        };
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Atomic replace.</summary>
    public static void Write(string path, PrefsDoc d)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        // This writes UTF-8 without a byte-order mark.
        File.WriteAllText(tmp, Serialize(d), new UTF8Encoding(false));
        // The overwriting move swaps in the complete file, so a failure before this point leaves
        // the old prefs.json unchanged.
        File.Move(tmp, path, true);
    }
}
