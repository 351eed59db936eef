using System.Text.Json.Nodes;

namespace SysInfoWpf.Services.Prefs;

/// <summary>Result of putting this device onto an account that already has preferences.</summary>
public sealed class FirstLoginResult
{
    /// <summary>True when the server had something for this account and took precedence.</summary>
    public bool ServerWon;
    /// <summary>The document as it was before the server copy was taken.</summary>
    public PrefsDoc? Backup;
    /// <summary>Keys whose value changed as a result, for the app to apply into its legacy stores.</summary>
    public List<string> Changed = new();
}

/// <summary>
/// Pure HTTP-free merge and synchronisation logic.
///
/// Everything here edits a <see cref="PrefsDoc"/> in memory.
/// Nothing touches the disk and nothing touches the network.
/// </summary>
public static class PrefsMerge
{
    // ── server→local convergence ────────────────────────────────────────────

    private static bool SameValue(JsonNode? a, JsonNode? b) => JsonNode.DeepEquals(a, b);

    /// <summary>
    /// A tombstone keeps the edit time but has no value and revision 0, and is not dirty.
    /// </summary>
    private static PrefItem Tombstone(PrefItem it) => new() { V = null, T = it.T };

    /// <returns>True when the caller should treat the key as changed.</returns>
    private static bool TakeServer(PrefsDoc doc, ServerItem s)
    {
        // A server deletion is stored as a null value with the server revision. The entry is not
        // removed.
        var v = s.Del ? null : s.V?.DeepClone();
        doc.Items.TryGetValue(s.K, out var old);
        // For a key not held locally, only a server value, not a deletion, counts as a change.
        var changed = old == null ? v != null : !SameValue(old.V, v);
        doc.Items[s.K] = new PrefItem { V = v, T = s.T, Rev = s.Rev };   // Dirty = false
        return changed;
    }

    /// <summary>
    /// True when the device may take this row. A row with an invalid key or no
    /// revision, a key the catalogue knows but not as Server scope, or a value the
    /// catalogue does not accept is never merged. An unknown key is admitted and
    /// reported through <paramref name="unknown"/>.
    /// </summary>
    private static bool Admissible(ServerItem s, out bool unknown)
    {
        unknown = false;
        // Rows with revision 0 or below are refused, so every admitted row carries a real
        // revision.
        if (!PrefCatalog.IsValidKey(s.K) || s.Rev <= 0) return false;
        var d = PrefCatalog.Find(s.K);
        if (d == null) { unknown = true; return true; }     // forward-compatible: keep it
        if (d.Scope != PrefScope.Server) return false;
        return s.Del || d.Accepts(s.V);
    }

    /// <summary>
    /// Merge a pull response into a document.
    /// Returns the known keys whose value changed, so the app can reflect them.
    /// </summary>
    public static List<string> ApplyPull(PrefsDoc doc, PullResult pull)
    {
        var changed = new List<string>();
        foreach (var inc in pull.Items)
        {
            if (!Admissible(inc, out var unknown)) continue;
            doc.Items.TryGetValue(inc.K, out var local);
            // The local copy is already at or past this revision.
            if (local != null && local.Rev >= inc.Rev && inc.Rev > 0) continue;

            // A local edit newer than the pulled row keeps its value and adopts
            // the server's revision, so its next push is accepted.
            if (!unknown && local != null && local.Dirty && local.T > inc.T)
            {
                local.Rev = inc.Rev;
                continue;
            }

            // Unknown keys are stored but never reported, because the app has nowhere to apply
            // them.
            if (TakeServer(doc, inc) && !unknown) changed.Add(inc.K);
        }
        // The pull cursor never moves backwards.
        doc.ServerRev = Math.Max(doc.ServerRev, pull.Rev);
        return changed;
    }

    // ── local→server push ───────────────────────────────────────────────────

    /// <summary>Oldest-first dirty set, capped per batch, for upload.</summary>
    public static List<PushItem> BuildPush(PrefsDoc doc, int max = 100, Func<string, PrefItem, bool>? skip = null) =>
        doc.Items
           .Where(kv => kv.Value is { Dirty: true, Blocked: false } && skip?.Invoke(kv.Key, kv.Value) != true)
           // Never offer the server a value the catalogue does not share or accept.
           .Where(kv => PrefCatalog.Find(kv.Key) is { Scope: PrefScope.Server } pd && pd.Accepts(kv.Value.V))
           .OrderBy(kv => kv.Value.T).ThenBy(kv => kv.Key, StringComparer.Ordinal)
           .Take(max)
           .Select(kv => new PushItem { K = kv.Key, V = kv.Value.V?.DeepClone(), T = kv.Value.T, Base = kv.Value.Rev })
           .ToList();

    /// <summary>Apply a push outcome. Returns the keys that changed because the server won.</summary>
    public static List<string> ApplyPushResult(PrefsDoc doc, IReadOnlyList<PushItem> sent, PushResult res)
    {
        var changed = new List<string>();
        // BuildPush yields unique keys. A sent list with a repeated key would make ToDictionary
        // throw.
        var byKey = sent.ToDictionary(i => i.K, i => i.T, StringComparer.Ordinal);

        foreach (var (k, rev) in res.Accepted)
        {
            if (!doc.Items.TryGetValue(k, out var it)) continue;
            // The revision never decreases, even if the server acknowledges an older one.
            it.Rev = Math.Max(it.Rev, rev);
            // Only clear dirty if the value did not move again since the request went out.
            if (byKey.TryGetValue(k, out var t) && it.T == t) it.Dirty = false;
        }

        foreach (var inc in res.Rejected)
        {
            // A rejected row this device cannot hold, or whose key it does not know, is not taken.
            if (!Admissible(inc, out var unknown) || unknown) continue;

            doc.Items.TryGetValue(inc.K, out var local);
            // A changed edit time means the value was edited again while the push was in flight.
            if (byKey.TryGetValue(inc.K, out var at) && local != null && local.T != at)
            {
                // Newest edit wins across the race: a newer local edit outranks an
                // older server copy, but both adopt the server's revision so the
                // next push is accepted.
                if (local.T > inc.T) { local.Rev = inc.Rev; continue; }
                if (TakeServer(doc, inc)) changed.Add(inc.K);
                continue;
            }
            // Otherwise the server copy replaces the unchanged local value and clears dirty.
            if (TakeServer(doc, inc)) changed.Add(inc.K);
        }

        foreach (var (k, code) in res.Errors)
        {
            if (!doc.Items.TryGetValue(k, out var it)) continue;
            // Same newer-edit guard as the rejected path above: a value
            // edited while this push was in flight keeps its fresh dirty.
            if (byKey.TryGetValue(k, out var t) && it.T != t) continue;
            // Some failures cannot be retried into success without the value changing; any
            // other error leaves the key dirty so a later push retries it.
            if (code is "too_large" or "too_many" or "bad_key" or "bad_value") { it.Dirty = false; it.Blocked = true; }
        }
        return changed;
    }

    // ── account lifecycle ───────────────────────────────────────────────────

    public static FirstLoginResult FirstLogin(PrefsDoc doc, string account, PullResult pull)
    {
        var r = new FirstLoginResult();
        // An account holding only deletions counts as empty, and this device's values are kept.
        if (pull.Items.Any(s => !s.Del))
        {
            // The server account wins. Keep a copy of the local document.
            r.ServerWon = true;
            r.Backup = doc.Clone();
            var incoming = new HashSet<string>(StringComparer.Ordinal);
            foreach (var inc in pull.Items)
            {
                // Refused rows stay out of incoming, so a local key they name is tombstoned below.
                if (!Admissible(inc, out var unknown)) continue;
                incoming.Add(inc.K);
                if (TakeServer(doc, inc) && !unknown) r.Changed.Add(inc.K);
            }
            // A Server-scope key the account does not hold becomes a tombstone,
            // so it does not carry over into this account.
            foreach (var k in doc.Items.Keys.ToList())
            {
                if (incoming.Contains(k)) continue;
                var d = PrefCatalog.Find(k);
                if (d is not { Scope: PrefScope.Server }) continue;
                var cur = doc.Items[k];
                // Only a key that actually held a value is reported.
                if (cur.V != null) r.Changed.Add(k);
                doc.Items[k] = Tombstone(cur);
            }
        }
        else
        {
            // Empty account: keep the device's own preferences and arm the
            // first push. Revisions reset because the server has none yet.
            foreach (var kv in doc.Items)
            {
                kv.Value.Rev = 0;
                var d = PrefCatalog.Find(kv.Key);
                // Only Server-scope keys with a value are armed. Tombstones and device-only keys
                // are not pushed.
                kv.Value.Dirty = d is { Scope: PrefScope.Server } && kv.Value.V != null;
            }
        }
        doc.Account = account ?? "";
        // Taken as is rather than maxed, since the cursor belongs to the new account.
        doc.ServerRev = pull.Rev;
        return r;
    }

    /// <summary>
    /// Change account. Dirty Server-scope edits cannot reach the new account and
    /// become tombstones; everything else is detached from the old account before
    /// the new account's pull is taken as a first login.
    /// </summary>
    public static FirstLoginResult SwitchAccount(PrefsDoc doc, string account, PullResult pull)
    {
        var keep = new List<string>();
        foreach (var k in doc.Items.Keys.ToList())
        {
            var it = doc.Items[k];
            if (it.Dirty)
            {
                var d = PrefCatalog.Find(k);
                // Dirty and never acknowledged: it cannot reach the new account, so
                // convert it to a tombstone instead.
                if (d is { Scope: PrefScope.Server })
                {
                    // The value is lost to the tombstone, so the key is reported and the app
                    // reapplies whatever ends up there.
                    if (it.V != null) keep.Add(k);
                    doc.Items[k] = Tombstone(it);
                    continue;
                }
            }
            // Detaching resets revisions so nothing derives a push base from the old account, and
            // it clears any block.
            it.Rev = 0;
            it.Dirty = false;
            it.Blocked = false;
        }
        doc.Account = "";
        doc.ServerRev = 0;
        var r = FirstLogin(doc, account, pull);
        // Merges without duplicates, since FirstLogin may already report the key.
        foreach (var k in keep) if (!r.Changed.Contains(k)) r.Changed.Add(k);
        return r;
    }

    /// <summary>
    /// Sign out, keeping the preferences this device already holds but making none of
    /// them "mine" any more: a later sign-in to a *different* account must not be able
    /// to push this device's preferences across by deriving a base from the old cursor.
    /// </summary>
    public static void Unlink(PrefsDoc doc)
    {
        doc.Account = "";
        doc.ServerRev = 0;
        foreach (var it in doc.Items.Values)
        {
            it.Rev = 0;
            it.Dirty = false;
            it.Blocked = false;
        }
    }

    /// <summary>
    /// Drop every catalogued preference that is not portable, then unlink the document.
    /// </summary>
    public static void Rehome(PrefsDoc doc)
    {
        // Unknown keys survive a rehome, because only catalogued non-portable keys are removed.
        foreach (var k in doc.Items.Keys.ToList())
            if (PrefCatalog.Find(k) != null && !PrefCatalog.IsPortable(k))
                doc.Items.Remove(k);
        Unlink(doc);
    }

    // ── startup reconciliation ──────────────────────────────────────────────

    /// <summary>
    /// Take a document that another process rewrote while this one was running.
    /// </summary>
    /// <returns>The keys whose value changed.</returns>
    public static List<string> MergeDisk(PrefsDoc mem, PrefsDoc disk, bool takeHeader = true)
    {
        var changed = new List<string>();
        // On an account change with takeHeader, every disk item replaces the memory copy. Without
        // takeHeader, only keys memory lacks are added. Keys found only in memory are always kept.
        var accountChanged = (mem.Account ?? "") != (disk.Account ?? "");

        foreach (var kv in disk.Items)
        {
            var key = kv.Key;
            var d = kv.Value;
            mem.Items.TryGetValue(key, out var mine);

            var take = mine == null || (accountChanged ? takeHeader : ShouldTake(mine, d));
            if (!take) continue;

            var changedKey = mine == null ? d.V != null : !SameValue(mine.V, d.V);
            // Cloned so memory never shares item objects with the disk document.
            mem.Items[key] = d.Clone();
            if (changedKey) changed.Add(key);
        }

        // The schema number only rises.
        mem.Schema = Math.Max(mem.Schema, disk.Schema);
        if (takeHeader)
        {
            mem.Account = disk.Account ?? "";
            mem.ServerRev = disk.ServerRev;
        }
        return changed;

        bool ShouldTake(PrefItem mine, PrefItem d)
        {
            // Same edit time: take the disk copy only when it differs from an unsent
            // local edit; otherwise merge the revision and dirty state.
            if (mine.T == d.T)
            {
                // Example: at T=5, an unsent local "dark" against a synced disk "light" takes
                // "light". When the values are equal, or memory is clean, memory is kept.
                var takeDisk = (mine.Dirty && !d.Dirty) && !SameValue(mine.V, d.V);
                if (!takeDisk)
                {
                    mine.Rev = Math.Max(mine.Rev, d.Rev);
                    // Stays dirty only when both copies are dirty.
                    mine.Dirty &= d.Dirty;
                }
                return takeDisk;
            }
            // When both copies are synced, the higher revision wins regardless of edit time.
            if (!mine.Dirty && !d.Dirty && mine.Rev != d.Rev) return d.Rev > mine.Rev;
            return d.T > mine.T;
        }
    }
}
