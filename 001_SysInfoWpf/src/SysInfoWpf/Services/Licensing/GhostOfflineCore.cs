using System;
using System.Collections.Generic;
using System.Text.Json;

namespace SysInfoWpf.Services.Licensing;

/// <summary>Decoded offline ghost token (payload side of the envelope).</summary>
public sealed class GhostOfflineToken
{
    public string GhostId = "", Batch = "", VerMax = "";
    public long IssuedAt;
}

/// <summary>
/// Ghost-offline token logic (pure, no registry access): verification of ghost, supervisor-offline
/// and ping tokens, layering decisions, the offline window, hardware-bind checks and the merge of
/// cached ghost state records.
/// </summary>
public static class GhostOfflineCore
{
    public const string Typ = "ghost_offline";
    public const string TypSuper = "super_offline";
    public const string TypGhostPing = "ghost_ping";

    /// <summary>Offline ghost validity window from the last good confirm: 180 days.</summary>
    public const long ConfirmWindowSec = 180L * 24 * 3600;

    /// <summary>Domain prefix for the canonical per-token layer string.</summary>
    const string LayerPrefix = "b2:";

    /// <summary>Temporary token ceiling: exp &lt;= iat + 366 d.</summary>
    public const long TempMaxSec = 366L * 24 * 3600;

    /// <summary>Verify a ghost envelope against the ring: signed-envelope verify + typ + ghost claim + version ceiling. Null when reason set.</summary>
    public static GhostOfflineToken Verify(string envelope,LicenseKeyRing ring,string currentVersion,out string reason)
    {
        reason="";
        if(string.IsNullOrWhiteSpace(envelope)){reason="no ghost envelope";return null;}
        var env=SignedEnvelope.Verify(envelope,ring);
        if(!env.Ok){reason=env.Reason;return null;}
        GhostOfflineToken t;
        try
        {
            using var doc=JsonDocument.Parse(env.PayloadJson);var r=doc.RootElement;
            // Checking typ keeps a super_offline or ghost_ping token signed by the same ring from
            // passing as a ghost token.
            if(Str(r,"typ")!=Typ){reason="not a ghost_offline token";return null;}
            t=new GhostOfflineToken
            {
                GhostId=Str(r,"ghost"),Batch=Str(r,"batch"),VerMax=Str(r,"ver_max"),
                IssuedAt=Num(r,"iat")
            };
        }
        catch(Exception){reason="ghost token payload unreadable";return null;}
        if(string.IsNullOrEmpty(t.GhostId)){reason="ghost token missing ghost claim";return null;}
        if(!VersionAllowed(currentVersion,t.VerMax)){reason="ghost token version ceiling reached: "+t.VerMax;return null;}
        return t;
    }

    /// <summary>Layering decision: verified layers are counted per ghost id (case-insensitive); the id with the most layers wins if it has at least <paramref name="k"/>. Returns the winning ghost or null with reason set.</summary>
    public static GhostOfflineToken Decide(IEnumerable<string> layerEnvelopes,LicenseKeyRing ring,string currentVersion,int k,out string reason)
    {
        // Raising k to at least 1 means a null or empty list never succeeds.
        reason="";k=k<1?1:k;
        var by=new Dictionary<string,(GhostOfflineToken tok,int n)>(StringComparer.OrdinalIgnoreCase);
        int total=0;
        if(layerEnvelopes!=null)foreach(var e in layerEnvelopes)
        {
            // total counts every non-blank envelope, including ones that fail verification, so the
            // reason can tell "none provisioned" apart from "too few valid".
            if(string.IsNullOrWhiteSpace(e))continue;total++;
            var t=Verify(e,ring,currentVersion,out _);if(t==null)continue;
            // The first verified token per id is kept; later layers for that id only raise its
            // count. Example: layers A, A, B with k=2 pick A.
            if(by.TryGetValue(t.GhostId,out var cur))by[t.GhostId]=(cur.tok,cur.n+1);else by[t.GhostId]=(t,1);
        }
        GhostOfflineToken pick=null;int best=0;
        // Strict > means a tie keeps the id enumerated first.
        foreach(var kv in by)if(kv.Value.n>best){pick=kv.Value.tok;best=kv.Value.n;}
        if(pick!=null&&best>=k)return pick;
        reason=total==0?"no ghost tokens provisioned":"only "+best+" of "+k+" required verified ghost tokens — ask the verifier for the missing layer(s)";
        return null;
    }

    /// <summary>Verify a supervisor-offline token: envelope verify + typ + allowed-version range + device thumbprint bind.</summary>
    public static bool VerifySuper(string envelope,LicenseKeyRing ring,string currentVersion,string deviceThumb,out string reason)
    {
        reason="";
        if(string.IsNullOrWhiteSpace(envelope)){reason="no ghost envelope";return false;}
        // The thumbprint is checked before any signature work.
        if(string.IsNullOrEmpty(deviceThumb)){reason="supervisor-offline needs a device thumbprint";return false;}
        var env=SignedEnvelope.Verify(envelope,ring);
        if(!env.Ok){reason=env.Reason;return false;}
        try
        {
            using var doc=JsonDocument.Parse(env.PayloadJson);var r=doc.RootElement;
            if(Str(r,"typ")!=TypSuper){reason="not a supervisor_offline token";return false;}
            if(!VersionAllowed(currentVersion,Str(r,"ver_max"))){reason="supervisor token version ceiling reached";return false;}
            // Only the caller's thumbprint is trimmed; the dev claim must match it exactly apart
            // from case.
            if(!string.Equals(Str(r,"dev"),deviceThumb.Trim(),StringComparison.OrdinalIgnoreCase)){reason="supervisor token is for a different workstation";return false;}
            return true;
        }
        catch(Exception){reason="ghost token payload unreadable";return false;}
    }

    /// <summary>Layering decision for supervisor-offline tokens: at least <paramref name="k"/> valid tokens. Order-independent.</summary>
    public static bool DecideSuper(IEnumerable<string> layerEnvelopes,LicenseKeyRing ring,string currentVersion,string deviceThumb,int k,out string reason)
    {
        reason="";k=k<1?1:k;
        // Tokens are not grouped by any id, so k valid tokens for this device are enough.
        int n=0;if(layerEnvelopes!=null)foreach(var e in layerEnvelopes)
            if(!string.IsNullOrWhiteSpace(e)&&VerifySuper(e,ring,currentVersion,deviceThumb,out _))n++;
        if(n>=k)return true;
        reason="only "+n+" of "+k+" required verified ghost tokens — ask the verifier for the missing layer(s)";return false;
    }

    /// <summary>Verify one ghost_ping answer token: envelope + typ + batch/board/nonce echo + revoked claim. Returns false with the failing claim's name as reason on any gate; <paramref name="revoked"/> is valid only on success.</summary>
    public static bool VerifyPing(string envelope,LicenseKeyRing ring,string batch,string board,string nonce,out bool revoked,out string reason)
    {
        revoked=false;reason="";
        if (string.IsNullOrWhiteSpace(envelope)||string.IsNullOrEmpty(batch)||string.IsNullOrEmpty(board)
            ||string.IsNullOrEmpty(nonce)){reason="incomplete ping inputs";return false;}
        var env=SignedEnvelope.Verify(envelope,ring);if(!env.Ok){reason=env.Reason;return false;}
        try
        {
            using var doc=JsonDocument.Parse(env.PayloadJson);var r=doc.RootElement;
            if(Str(r,"typ")!=TypGhostPing){reason="typ";return false;}
            if(!string.Equals(Str(r,"batch"),batch.Trim(),StringComparison.OrdinalIgnoreCase)){reason="batch";return false;}
            if(!string.Equals(Str(r,"board"),board.Trim(),StringComparison.OrdinalIgnoreCase)){reason="board";return false;}
            if(!string.Equals(Str(r,"nonce"),nonce.Trim(),StringComparison.OrdinalIgnoreCase)){reason="nonce";return false;}
            // A missing or non-boolean revoked claim fails instead of defaulting to not revoked.
            if(!r.TryGetProperty("revoked",out var rv)||(rv.ValueKind!=JsonValueKind.True&&rv.ValueKind!=JsonValueKind.False))
            {reason="revoked";return false;}
            revoked=rv.ValueKind==JsonValueKind.True;return true;
        }
        catch(Exception){reason="ping payload unreadable";return false;}
    }

    /// <summary>Offline-gate inputs → verdict (no clock source here; callers pass their ANCHORED time). <paramref name="lastConfirm"/> may lie at most 1 d in the future; window = <see cref="ConfirmWindowSec"/>.</summary>
    public static bool ConfirmFresh(long lastConfirm,long effectiveNow)
        => lastConfirm>0 && lastConfirm<=effectiveNow+86400 && (effectiveNow-lastConfirm)<=ConfirmWindowSec;

    public static bool OfflineValid(long lastConfirm,long effectiveNow,string bind,string board)
    {
        // Example: lastConfirm exactly 180 days before effectiveNow is still fresh, and one second
        // older fails. A lastConfirm up to 86400 s ahead is tolerated, and 0 is never fresh.
        if(!ConfirmFresh(lastConfirm,effectiveNow))return false;
        // no bind recorded (offline with nothing cached) → board mismatch cannot be judged; window alone gates.
        if(bind==null||string.IsNullOrEmpty(board))return true;
        // This is a plain string compare, so a v2 bind matches only a board string equal to the
        // whole bind.
        return string.Equals(bind,board,StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Machine-set offline gate: confirm window + bind check via <see cref="BindOk"/>; no bind recorded = window alone gates.</summary>
    public static bool OfflineValid(long lastConfirm,long effectiveNow,string bind,ShopHwSet hw,string legacyBoard)
        => ConfirmFresh(lastConfirm,effectiveNow) && (bind==null||BindOk(bind,hw,legacyBoard));

    /// <summary>
    /// Returns 0 to 3, counting the non-empty fields.
    /// </summary>
    public static int FieldsRead(ShopHwSet hw)
        => hw==null?0:((string.IsNullOrEmpty(hw.Uuid)?0:1)+(string.IsNullOrEmpty(hw.Board)?0:1)+(string.IsNullOrEmpty(hw.SystemSerial)?0:1));

    /// <summary>The structured bind value: "v2:UUID,BOARD,SYS".</summary>
    public static string BindOf(ShopHwSet hw) => hw==null?"":BindPrefix+hw.Uuid+","+hw.Board+","+hw.SystemSerial;

    /// <summary>
    /// Null or empty fields give empty segments, for example "v2:,B1,", which still split into
    /// three parts.
    /// </summary>
    const string BindPrefix="v2:"; // structured "UUID,BOARD,SYS" bind; binds without it are legacy board-only

    public static bool IsBindV2(string bind) => bind!=null&&bind.StartsWith(BindPrefix,StringComparison.Ordinal);

    /// <summary>Bind matching. A v2 bind "v2:UUID,BOARD,SYS" is matched against the read set by ShopHw.Matches; legacy binds (no v2: prefix) compare to <paramref name="legacyBoard"/>. Empty bind or nothing read = cannot judge = allow.</summary>
    public static bool BindOk(string bind,ShopHwSet hw,string legacyBoard)
    {
        if(string.IsNullOrEmpty(bind)||FieldsRead(hw)==0)return true; // cannot judge
        // A legacy bind fails when legacyBoard is empty; only an empty bind or an empty read set
        // is allowed without judging.
        if(!IsBindV2(bind))return !string.IsNullOrEmpty(legacyBoard)&&string.Equals(bind,legacyBoard,StringComparison.OrdinalIgnoreCase);
        var p=bind.Substring(BindPrefix.Length).Split(',');
        // A comma inside any recorded field changes the part count and fails the bind.
        if(p.Length!=3)return false;
        var m=new ShopHwSet(){Uuid=p[0],Board=p[1],SystemSerial=p[2]};
        // A v2 bind with all three fields empty carries nothing to compare, so it is allowed.
        return FieldsRead(m)==0||ShopHw.Matches(m,hw);
    }

    /// <summary>Emergency attempt lockout as pure decision logic: seconds left until the latest committed until in <paramref name="untils"/>, each clamped to <paramref name="maxSec"/>; <paramref name="now"/> comes pre-anchored from the caller.</summary>
    public static int EmergencyLockLeft(long now,int maxSec,params long[] untils)
    {
        // Example: now=1000, maxSec=300, untils {1100, 2000} give min(300,100)=100 and
        // min(300,1000)=300, so 300. Past or no untils leave 0.
        long lockUntil=0;foreach(var u in untils)lockUntil=Math.Max(lockUntil,Math.Min(maxSec,u-now));
        return (int)lockUntil;
    }
    /// <summary>
    /// Locks on every multiple: with maxTries 3, at 3, 6 and 9 wrong tries. A maxTries of 0 never
    /// locks.
    /// </summary>
    public static bool EmergencyShouldLock(long wrongSinceOk,int maxTries) => maxTries>0&&wrongSinceOk>0&&wrongSinceOk%maxTries==0;

    /// <summary>Temp cap decision: <paramref name="exp"/> within <see cref="TempMaxSec"/>. With <paramref name="iat"/>&gt;0: exp&gt;iat and exp-iat&lt;=cap. Layers without iat are capped against <paramref name="effectiveNow"/>.</summary>
    public static bool TempWithinCap(long exp,long iat,long effectiveNow)
    {
        if(exp<=0)return false;
        // Without iat, effectiveNow must be positive; otherwise the layer is rejected.
        return iat>0?(exp>iat&&exp-iat<=TempMaxSec):(effectiveNow>0&&exp<=effectiveNow+TempMaxSec);
    }

    /// <summary>Allowed-version RANGE gate: valid while current version &lt;= verMax (numeric 4-part compare); empty verMax = no ceiling.</summary>
    public static bool VersionAllowed(string current,string verMax)
    {
        if(string.IsNullOrWhiteSpace(verMax))return true;
        var c=VerParts(current);var m=VerParts(verMax);
        for(int i=0;i<4;i++){ if(c[i]<m[i])return true; if(c[i]>m[i])return false; }
        return true; // equal to ceiling = not yet past it
    }
    static int[] VerParts(string v)
    {
        var o=new int[4];if(string.IsNullOrEmpty(v))return o;
        var parts=v.Split('.');
        // Non-digits are stripped, so "3-beta" reads as 3. Parts past the fourth are ignored, and
        // empty or overflowing parts become 0.
        for(int i=0;i<4&&i<parts.Length;i++)o[i]=int.TryParse(new string(DigitsOnly(parts[i])),out var n)?n:0;
        return o;
    }
    static char[] DigitsOnly(string s){var l=new System.Collections.Generic.List<char>();foreach(var c in s??"")if(c>='0'&&c<='9')l.Add(c);return l.ToArray();}

    static string Str(JsonElement r,string p)=>r.TryGetProperty(p,out var e)&&e.ValueKind==JsonValueKind.String?e.GetString():"";
    /// <summary>
    /// A missing, non-numeric or non-integer claim yields 0, so a token without iat has IssuedAt 0.
    /// </summary>
    static long Num(JsonElement r,string p)=>r.TryGetProperty(p,out var e)&&e.ValueKind==JsonValueKind.Number&&e.TryGetInt64(out var n)?n:0;

    /// <summary>Ghost state cache record. "GLv1|bind|lastConfirm|hwm"; "GLv2|bind|lastConfirm|hwm|mv|cell" with an HMAC-SHA256 cell over the head. <c>Bind</c> = machine-id set captured at last verified confirm.</summary>
    public sealed class Meta
    {
        const string Prefix="GLv1|",PrefixV2="GLv2|",Tag="GLv1",TagV2="GLv2";
        public long LastConfirm,Hwm;
        /// <summary>
        /// Stays true when Merge accepts no row; the fields then keep their defaults.
        /// </summary>
        public bool Empty=true;
        public string Format()=>Prefix+Bind+"|"+LastConfirm+"|"+Hwm;
        /// <summary>v2 = v1 claims + <c>Mv</c> + trailing HMAC-SHA256 cell over the head; without a key the v1 form is written.</summary>
        public string Format(byte[] key)
        {
            // With no key the v1 line is written, and it does not carry Mv.
            if (key == null || key.Length == 0) return Format();
            // A Bind containing '|' changes the field count, so Merge would skip the row.
            var head = PrefixV2 + Bind + "|" + LastConfirm + "|" + Hwm + "|" + Mv;
            return head + "|" + CellHex(key, head);
        }
        /// <summary>HMAC-SHA256 cell over the v2 head, lowercase hex.</summary>
        static string CellHex(byte[] key, string head)
        {
            using var h = new System.Security.Cryptography.HMACSHA256(key);
            return Convert.ToHexString(h.ComputeHash(System.Text.Encoding.UTF8.GetBytes(head))).ToLowerInvariant();
        }
        static bool CellOk(byte[] key, string head, string cell)
        {
            if (key == null || key.Length == 0 || string.IsNullOrEmpty(cell)) return false;
            var want = System.Text.Encoding.ASCII.GetBytes(CellHex(key, head));
            var got = System.Text.Encoding.ASCII.GetBytes(cell.ToLowerInvariant());
            // The expected value is lowercase hex and the cell is lowered before comparing.
            // FixedTimeEquals returns false for differing lengths.
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(want, got);
        }
        /// <summary>Merge ALL entries: max timestamps; bind by majority. v1 rows accepted only while <paramref name="acceptLegacy"/>; v2 rows must carry a valid HMAC cell for <paramref name="key"/>.</summary>
        public static Meta Merge(IEnumerable<string> layers) => Merge(layers, null, true);
        public static Meta Merge(IEnumerable<string> layers, byte[] key, bool acceptLegacy)
        {
            var m=new Meta();var binds=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
            if(layers!=null)foreach(var l in layers)
            {
                // Null entries become empty strings, and rows of other shapes are skipped.
                var p=(l??"").Split('|');long c,h;long v=0;
                // With a null or empty key, CellOk is false, so every v2 row is skipped; the
                // one-argument Merge therefore accepts only v1 rows.
                if(p.Length==6&&p[0]==TagV2){ if(!CellOk(key,$"{p[0]}|{p[1]}|{p[2]}|{p[3]}|{p[4]}",p[5])||!long.TryParse(p[2],out c)||!long.TryParse(p[3],out h))continue; if(!long.TryParse(p[4],out v))continue; }
                else if(p.Length==4&&p[0]==Tag&&acceptLegacy){if(!long.TryParse(p[2],out c)||!long.TryParse(p[3],out h))continue;}
                else continue;
                // Each field takes its maximum across accepted rows, for example LastConfirm 100
                // and 200 give 200. v1 rows contribute Mv 0.
                m.Empty=false;m.LastConfirm=Math.Max(m.LastConfirm,c);m.Hwm=Math.Max(m.Hwm,h);m.Mv=Math.Max(m.Mv,v);
                // Empty binds are not counted, so Bind stays "" when no accepted row has one.
                if(p[1].Length>0)binds[p[1]]=binds.TryGetValue(p[1],out var n)?n+1:1;
            }
            int bn=0;foreach(var kv in binds)if(kv.Value>bn){bn=kv.Value;m.Bind=kv.Key;} // majority; first-inserted wins ties (stable order)
            return m;
        }
        /// <summary>bind = structured "v2:UUID,BOARD,SYS" value or a legacy plain board.</summary>
        public string Bind="";
        /// <summary>Highest emergency until timestamp on record. 0 = none on record.</summary>
        public long Mv;
    }
}
