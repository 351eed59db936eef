/*
 * Handles the offline side of the shop license service. It tracks a steered clock that resists
 * rollback, checks the emergency password and keeps a persisted lockout for wrong attempts, and
 * issues device-signed temporary licenses. It also handles offline ghost and super-offline
 * envelopes and persists offline metadata. Time values are Unix seconds: EvaluateClock feeds
 * HighWaterMark, LastSeen, ClockFloor and ClockSkew into ShopClock, so license checks use an
 * effective time instead of the raw local clock. Most state-changing paths end by calling
 * Recompute under StateLock to rebuild Snapshot, then NotifyIfChanged to raise OnChanged. Failures
 * are mostly caught and sent to the silent log instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using DeviceSecurity;
using Localization;

namespace SysInfoWpf.Services.Licensing
{
    public sealed partial class ShopLicenseService
    {
        /// <summary>
        /// P/Invoke declarations for the CNG key storage functions in ncrypt.dll: open a storage
        /// provider, read a named property into a caller-sized buffer, and free a handle; each
        /// returns an integer status code.
        /// </summary>
        [DllImport("ncrypt.dll", EntryPoint = "NCryptOpenStorageProvider", CharSet = CharSet.Unicode)]
        private static extern int NCryptOpenStorageProvider(out nint provider, string providerName, int flags);

        [DllImport("ncrypt.dll", EntryPoint = "NCryptGetProperty", CharSet = CharSet.Unicode)]
        private static extern int NCryptGetProperty(nint handle, string property, byte[] output, int outputSize, out int resultSize, int flags);

        [DllImport("ncrypt.dll", EntryPoint = "NCryptFreeObject")]
        private static extern int NCryptFreeObject(nint handle);

        #region Time / rollback steering

        /// <summary>
        /// Adopts a server time as the reference. ClockSkew is how far the server runs ahead of
        /// local UTC: server 1,000,100 against local 1,000,000 gives a skew of 100. LastSeen and
        /// HighWaterMark are assigned the server time directly, so they can move backwards here.
        /// LastConfirmTime keeps the local time.
        /// </summary>
        private void SyncClock(long serverTime)
        {
            long utcNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            this.ClockSkew = serverTime - utcNow;
            this.LastSeen = serverTime;
            this.HighWaterMark = serverTime;
            this.LastConfirmTime = utcNow;
        }

        /// <summary>
        /// Only ever ratchets forward: a value at or below HighWaterMark changes nothing. LastSeen
        /// takes the maximum, so it cannot drop here either.
        /// </summary>
        private void AdvanceClock(long seen)
        {
            if (seen <= this.HighWaterMark) return;
            this.HighWaterMark = seen;
            this.LastSeen = Math.Max(this.LastSeen, seen);
            this.LastConfirmTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// All clock decisions in this file go through this call; the result supplies EffectiveNow
        /// and the Rollback flag, and the build timestamp is passed along with the tracked marks.
        /// </summary>
        private ShopClock.Result EvaluateClock(long now)
        {
            return ShopClock.Evaluate(now, this.HighWaterMark, this.LastSeen, this.ClockFloor, this.ClockSkew, BuildStamp.BuildUnix);
        }

        /// <summary>
        /// Callers in this file invoke this while holding StateLock, so the marks it reads are
        /// consistent with concurrent updates.
        /// </summary>
        private long GetEffectiveNow()
        {
            return this.EvaluateClock(DateTimeOffset.UtcNow.ToUnixTimeSeconds()).EffectiveNow;
        }

        // Ride the local clock forward, persisting the credit at most every 10 min.
        private void QueueClockSave()
        {
            // While a rollback is reported nothing is credited, so a set-back clock cannot advance
            // the marks.
            long utcNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            ShopClock.Result clock = this.EvaluateClock(utcNow);
            if (clock.Rollback) return;
            // near is the local time corrected by the server skew when one has been recorded,
            // otherwise the plain local time.
            long near = this.ClockSkew.HasValue ? utcNow + this.ClockSkew.Value : utcNow;
            // Credits time only when near passes HighWaterMark and at least 600 seconds have
            // elapsed since LastConfirmTime, or when nothing was ever confirmed. Example:
            // HighWaterMark 5000, LastConfirmTime 4500, near 5200 gives 700 >= 600, so both marks
            // become 5200 and OnPersistTick is queued on the thread pool.
            if (near > this.HighWaterMark && (near - this.LastConfirmTime >= 600 || this.LastConfirmTime == 0))
            {
                this.HighWaterMark = near; this.LastConfirmTime = near;
                ThreadPool.QueueUserWorkItem(new WaitCallback(this.OnPersistTick));
            }
        }

        #endregion

        /// <summary>
        /// Returns the current LicenseState and starts the background load if no RefreshTask exists
        /// yet. Any exception is logged and yields a fresh initial state, so callers always get a
        /// value.
        /// </summary>
        private ShopLicenseService.LicenseState GetSnapshot()
        {
            try
            {
                var fetch = this.RefreshTask;
                if (fetch == null)
                {
                    EnsureLoadStarted();
                    fetch = this.RefreshTask;
                }
                // Blocks on an unfinished refresh only once NextWaitTick has passed. This keeps UI
                // callers from waiting on every call while the fetch is slow.
                if (fetch != null && !fetch.IsCompleted && Environment.TickCount64 >= Volatile.Read(in this.NextWaitTick))
                {
                    bool done;
                    // A faulted or cancelled task throws from Wait; that is treated as finished so
                    // no back-off is set.
                    try { done = fetch.Wait(2500); }
                    catch (Exception) { done = true; }
                    // After a 2.5 s timeout, further waits are suppressed for 5 s of monotonic
                    // ticks.
                    if (!done) { Volatile.Write(ref this.NextWaitTick, Environment.TickCount64 + 5000); }
                }
                lock (StateLock)
                {
                    // A snapshot older than 30 s by the tick count is rebuilt before it is
                    // returned.
                    if (Environment.TickCount64 - this.LastRefreshTick > 30000L) { Recompute(true, false); }
                    return this.Snapshot;
                }
            }
            catch (Exception ex)
            {
                LicenseLog.WriteSilentLog(StringTable.StringResource318(), ex);
                return ShopLicenseService.LicenseState.CreateInitial();
            }
        }

        /// <summary>
        /// True whenever a ghost token is held, even if Recompute judges it revoked or expired.
        /// </summary>
        public bool OfflineGhostActive
        {
            get { return this.OfflineToken != null; }
        }

        public string OfflineGhostInfo
        {
            get
            {
                // Appends the token's batch, then the first eight characters of GhostId only when
                // it has at least eight, then VerMax only when it is non-empty.
                if (this.OfflineToken != null)
                    return StringTable.StringResource319() + this.OfflineToken.Batch
                        + (this.OfflineToken.GhostId.Length >= 8 ? StringTable.StringResource250() + this.OfflineToken.GhostId.Substring(0, 8) : StringTable.StringResource1())
                        + (string.IsNullOrEmpty(this.OfflineToken.VerMax) ? StringTable.StringResource321() : StringTable.StringResource320() + this.OfflineToken.VerMax);
                return StringTable.StringResource1();
            }
        }

        /// <summary>
        /// Re-decides the ghost token from kind 0 sources, the OS name and the key ring, passing 2
        /// to Decide. A log entry is written only on the transition from no token to a token.
        /// </summary>
        private void RefreshOfflineGhost()
        {
            try
            {
                List<string> envs = LicenseStore.CollectSources(0);
                string hw = GetOsName();
                GhostOfflineToken previous = this.OfflineToken;
                string why;
                this.OfflineToken = GhostOfflineCore.Decide(
                    envs,
                    ShopLicenseKeys.Ring,
                    hw,
                    2,
                    out why);
                if (this.OfflineToken != null && previous == null)
                {
                    LicenseLog.WriteLog(StringTable.StringResource238(), StringTable.StringResource322(),
                        StringTable.StringResource323() + OfflineGhostInfo + StringTable.StringResource168(), null);
                }
                if (this.OfflineToken != null)
                {
                    foreach (string env in envs)
                    {
                        if (string.IsNullOrEmpty(env)) continue;
                        // Only the first source that verifies on its own is handed to
                        // CountChangedSources; failures there are ignored so the token decision
                        // stands.
                        if (GhostOfflineCore.Verify(env, ShopLicenseKeys.Ring, hw, out string _) != null)
                        {
                            try { LicenseStore.CountChangedSources(env, 0); } catch (Exception) { }
                            break;
                        }
                    }
                }
            }
            catch (Exception ex) { LicenseLog.WriteSilentLog(StringTable.StringResource324(), ex); }
        }

        public int EmergencyDays
        {
            get
            {
                ShopPolicy p = this.Policy;
                // Falls back to 15 days when there is no policy or the policy value is zero or
                // negative.
                if (p == null || p.EmergencyDays <= 0) return 15;
                return p.EmergencyDays;
            }
        }

        public string EmergencyHelp
        {
            get { return this.Policy?.EmergencyHelp ?? StringTable.StringResource1(); }
        }

        public char EmergencyLetter
        {
            get
            {
                char c = this.Policy != null ? this.Policy.EmergencyLetter : 'A';
                // Any letter outside A to Z, including lowercase, becomes 'A'; for example 'b'
                // yields 'A'.
                return (c >= 'A' && c <= 'Z') ? c : 'A';
            }
        }

        public bool EmergencyConfigured
        {
            get
            {
                ShopPolicy p = this.Policy;
                // Both the stored hash and the salt must be non-empty for the emergency path to
                // count as configured.
                return p != null
                    && p.EmergencyPassHashB64.Length > 0
                    && p.EmergencySalt.Length > 0;
            }
        }

        /// <summary>
        /// Derives PBKDF2-SHA256 from the UTF-8 password, the hex-decoded salt and the policy
        /// iteration count. The output length equals the stored hash length, so the two arrays are
        /// compared at equal size. Null input, missing policy data, bad base64 or hex, or an
        /// invalid iteration count all return false.
        /// </summary>
        public bool VerifyEmergencyPassword(string pw)
        {
            try
            {
                if (pw == null) return false;
                ShopPolicy p = this.Policy;
                string hash = (p != null) ? p.EmergencyPassHashB64 : null;
                string saltHex = (p != null) ? p.EmergencySalt : null;
                if (string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(saltHex)) return false;
                byte[] salt = ShopHex.FromHex(saltHex);
                byte[] expect = Convert.FromBase64String(hash);
                byte[] got = Rfc2898DeriveBytes.Pbkdf2(
                    System.Text.Encoding.UTF8.GetBytes(pw), salt, p.EmergencyIter,
                    HashAlgorithmName.SHA256, expect.Length);
                // FixedTimeEquals takes the same time however many leading bytes match.
                return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(got, expect);
            }
            catch (Exception) { return false; }
        }

        // MAC over (wrong count, lock until) under the machine-derived key.
        private static byte[] ComputeEmergencyMac(int wrong, long until)
        {
            // The message is 12 bytes: the 4-byte count at offset 0 and the 8-byte deadline at
            // offset 4, in BitConverter's machine byte order. The same layout must be used when
            // writing and checking.
            byte[] msg = new byte[12];
            BitConverter.GetBytes(wrong).CopyTo(msg, 0);
            BitConverter.GetBytes(until).CopyTo(msg, 4);
            using (System.Security.Cryptography.HMACSHA256 h = new System.Security.Cryptography.HMACSHA256(GetMachineKey()))
                return h.ComputeHash(msg);
        }

        /// <summary>
        /// A missing key or value, a length mismatch, or any differing byte returns false. The loop
        /// ORs every XOR difference, so it always scans all bytes.
        /// </summary>
        private static bool CheckEmergencyMac(Microsoft.Win32.RegistryKey k, int wrong, long until)
        {
            byte[] got = k?.GetValue(StringTable.StringResource325()) as byte[];
            if (got == null) return false;
            byte[] expect = ComputeEmergencyMac(wrong, until);
            if (got.Length != expect.Length) return false;
            int diff = 0;
            for (int i = 0; i < expect.Length; i++) diff |= got[i] ^ expect[i];
            return diff == 0;
        }

        // Remaining lockout seconds (0 = not locked).
        public int EmergencyLockSeconds()
        {
            // Called first so that a pending load or a stale recompute runs before the lock
            // deadlines are read.
            GetSnapshot();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long softUntil;
            lock (this.StateLock) { softUntil = this.EmergencyLockUntil; }
            long hardUntil = 0;
            try
            {
                using (Microsoft.Win32.RegistryKey k2 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(StringTable.StringResource326()))
                {
                    // Registry values count only when their MAC matches. Edited or copied values
                    // leave hardUntil at 0 instead of extending or clearing the lock.
                    if (k2?.GetValue(StringTable.StringResource327()) != null || k2?.GetValue(StringTable.StringResource328()) != null)
                    {
                        int wc = Convert.ToInt32(k2.GetValue(StringTable.StringResource328()) ?? 0);
                        long un = Convert.ToInt64(k2.GetValue(StringTable.StringResource327()) ?? 0L);
                        if (CheckEmergencyMac(k2, wc, un)) { hardUntil = un; }
                    }
                }
            }
            catch (Exception ex) { LicenseLog.WriteSilentLog(StringTable.StringResource329(), ex); }
            // Three wall-clock deadlines are combined with the 300 second window: the persisted
            // stamp, the in-memory lock and the registry lock.
            int left = GhostOfflineCore.EmergencyLockLeft(now, 300, new long[] { EmergencyLockStamp, softUntil, hardUntil });
            // EmergencyLockTick is a monotonic millisecond deadline, so changing the wall clock
            // does not shorten it. Remaining milliseconds are rounded up to seconds, for example
            // 1500 ms gives (1500+999)/1000 = 2.
            long left2 = Interlocked.Read(in EmergencyLockTick) - Environment.TickCount64;
            if (left2 <= 0) return left;
            return Math.Max(left, (int)((left2 + 999) / 1000));
        }

        // Persist failed attempts locally so a restart cannot reset the counter.
        private void SaveEmergencyState(int wrong, long until)
        {
            // Fields are updated before the registry write, so the in-memory count holds even if
            // the write fails. EmergencyLockStamp is replaced only by a positive deadline.
            EmergencyWrongAttempts = wrong;
            if (until > 0) EmergencyLockStamp = until;
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .CreateSubKey(StringTable.StringResource326()))
                {
                    // Count, deadline and MAC are written together, and the MAC covers exactly
                    // this pair so that later reads accept it.
                    k.SetValue(StringTable.StringResource328(), wrong, Microsoft.Win32.RegistryValueKind.DWord);
                    k.SetValue(StringTable.StringResource327(), until, Microsoft.Win32.RegistryValueKind.QWord);
                    k.SetValue(StringTable.StringResource325(), ComputeEmergencyMac(wrong, until), Microsoft.Win32.RegistryValueKind.Binary);
                }
            }
            catch (Exception ex) { LicenseLog.WriteSilentLog(StringTable.StringResource330(), ex); }
        }

        /// <summary>
        /// Counts a wrong emergency password. The current count is the larger of the in-memory
        /// value and a MAC-valid registry value, so a restart does not lose attempts. Example:
        /// memory 2 and registry 4 give 4, incremented to 5, which triggers the lockout.
        /// </summary>
        public void EmergencyNoteWrong()
        {
            int cur = EmergencyWrongAttempts;
            long until;
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(StringTable.StringResource326()))
                {
                    bool present = k?.GetValue(StringTable.StringResource328()) != null || k?.GetValue(StringTable.StringResource327()) != null;
                    int hwc = Convert.ToInt32(k?.GetValue(StringTable.StringResource328()) ?? 0);
                    long hun = Convert.ToInt64(k?.GetValue(StringTable.StringResource327()) ?? 0L);
                    if (present && CheckEmergencyMac(k, hwc, hun)) cur = Math.Max(cur, hwc);
                }
            }
            catch (Exception ex) { LicenseLog.WriteSilentLog(StringTable.StringResource331(), ex); }
            cur++;
            until = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 300L;
            // On the fifth wrong attempt the persisted count resets to 0 with a deadline 300 s
            // ahead, and the monotonic tick deadline is set 300,000 ms ahead. Below five, only the
            // count is saved and the deadline is 0.
            if (cur >= 5)
            {
                SaveEmergencyState(0, until);
                Interlocked.Exchange(ref EmergencyLockTick, Environment.TickCount64 + 300000L);
            }
            else
            {
                SaveEmergencyState(cur, 0);
            }
            lock (StateLock)
            {
                // EarliestExpiry acts as a separate attempt counter under StateLock.
                // EmergencyShouldLock with limit 5 decides whether the in-memory lock deadline is
                // set.
                EarliestExpiry++;
                if (GhostOfflineCore.EmergencyShouldLock(EarliestExpiry, 5))
                {
                    this.EmergencyLockUntil = until;
                }
            }
            // SaveState runs after the lock is released.
            SaveState();
        }

        /// <summary>
        /// Clears every lockout record: counters, stamp, tick deadline, registry values, and the
        /// in-memory lock under StateLock. Then it saves.
        /// </summary>
        public void EmergencyNoteOk()
        {
            EmergencyWrongAttempts = 0;
            EmergencyLockStamp = 0; Interlocked.Exchange(ref EmergencyLockTick, 0);
            SaveEmergencyState(0, 0);
            lock (StateLock) { EarliestExpiry = 0; this.EmergencyLockUntil = 0L; }
            SaveState();
        }

        // Grant a temporary N-day license.
        public void GrantEmergencyDays(int days)
        {
            try
            {
                // A non-positive day count becomes 15. The expiry is anchored at the later of
                // local now and the snapshot's effective CheckedAt, so a clock set backwards
                // cannot move the start earlier. Example: 15 days from anchor 1,700,000,000
                // expires at 1,701,296,000.
                if (days <= 0) days = 15;
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                long steered = GetSnapshot().CheckedAt;
                long anchor = now > steered ? now : steered;
                long exp = anchor + (long)days * 86400L;
                string env = SignEnvelope(this.Device, StringTable.StringResource332(), exp, anchor);
                // An empty envelope means signing failed; the failure is logged and nothing is
                // stored.
                if (env.Length == 0) { LicenseLog.WriteLog(StringTable.StringResource238(), StringTable.StringResource239(), StringTable.StringResource333(), null); return; }
                // The envelope is stored as a kind 2 source, and SelectBestTemp then picks the
                // best stored temporary license, which may be an older one with a later expiry.
                LicenseStore.CountSources(env, 2);
                SelectBestTemp();
                LicenseLog.WriteLog(StringTable.StringResource238(), StringTable.StringResource322(), StringTable.StringResource334() + days.ToString() + StringTable.StringResource335(), null);
                lock (StateLock) { Recompute(true, false); }
                NotifyIfChanged(true);
            }
            catch (Exception ex) { LicenseLog.WriteSilentLog(StringTable.StringResource336(), ex); }
        }

        private static string Sha256Hex(string value)
        {
            // A null value is replaced by a fixed resource string before hashing, and the digest
            // is returned as hex.
            return ShopHex.ToHex(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? StringTable.StringResource1())));
        }

        private static string LabelFor(string code)
        {
            // Four known codes map to their own labels; any other code, including null, gets the
            // default label.
            return code == StringTable.StringResource337() ? StringTable.StringResource340()
                : code == StringTable.StringResource338() ? StringTable.StringResource341()
                : code == StringTable.StringResource339() ? StringTable.StringResource342()
                : code == StringTable.StringResource263() ? StringTable.StringResource343()
                : StringTable.StringResource344();
        }

        private string ComputeHardwareHash()
        {
            try
            {
                ShopHwSet h = this.Hardware ?? new ShopHwSet();
                // Joins Uuid, Board and SystemSerial with a separator. A missing Hardware value is
                // treated as an empty set.
                string raw = h.Uuid + StringTable.StringResource127() + h.Board + StringTable.StringResource127() + h.SystemSerial;
                // If trimming '|' characters leaves nothing, no field was read and the fallback
                // string is returned instead of a hash.
                if (raw.Trim('|').Length == 0) return StringTable.StringResource1();
                using (SHA256 sha = SHA256.Create())
                {
                    // A fixed prefix is hashed in front of the raw text. Any exception also yields
                    // the fallback.
                    return ShopHex.ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(StringTable.StringResource345() + raw)));
                }
            }
            catch (Exception) { return StringTable.StringResource1(); }
        }

        private static string QuoteJson(string value)
        {
            // A null value becomes a fixed resource string. Otherwise the value is quoted, quotes
            // and backslashes are escaped, and characters below 0x20 are dropped. For example a"b
            // becomes a\"b inside the quotes.
            if (value == null) return StringTable.StringResource346();
            StringBuilder formatted = new StringBuilder(StringTable.StringResource347());
            foreach (char ch in value)
            {
                if (ch == '"' || ch == '\\') formatted.Append('\\').Append(ch);
                else if (ch >= 0x20) formatted.Append(ch);
            }
            return formatted.Append('"').ToString();
        }

        private static string BuildPayloadText(string kind, long exp, long issued, string thumbprint)
        {
            // The issued part is appended only when it is positive. Signing and verifying both
            // rebuild this text, so envelopes without an issue time still match.
            return StringTable.StringResource348() + kind + StringTable.StringResource127() + exp.ToString()
                + StringTable.StringResource127() + thumbprint
                + (issued > 0 ? StringTable.StringResource349() + issued.ToString() : StringTable.StringResource1());
        }

        /// <summary>
        /// Returns the fallback string when the device is missing, exp is not positive, or the
        /// signature is empty. Otherwise it writes JSON with the kind, expiry, optional issue time
        /// and signature. The signature covers the payload text, not the JSON bytes.
        /// </summary>
        private static string SignEnvelope(DeviceIdentity device, string kind, long exp, long issued)
        {
            if (device == null || exp <= 0) return StringTable.StringResource1();
            string sig = DeviceKeyProvider.SignData(device,
                Encoding.UTF8.GetBytes(BuildPayloadText(kind, exp, issued, device.Thumbprint)));
            if (sig.Length == 0) return StringTable.StringResource1();
            using (var ms = new MemoryStream())
            {
                using (var w = new Utf8JsonWriter(ms))
                {
                    w.WriteStartObject();
                    w.WriteString(StringTable.StringResource3(), kind);
                    w.WriteNumber(StringTable.StringResource350(), exp);
                    if (issued > 0) w.WriteNumber(StringTable.StringResource9(), issued);
                    w.WriteString(StringTable.StringResource351(), sig);
                    w.WriteEndObject();
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Returns the expiry, or 0 on any failure. The kind must match exactly. The payload is
        /// rebuilt with this device's thumbprint, so an envelope signed on another device fails.
        /// issued is set only on success.
        /// </summary>
        private static long VerifyEnvelope(DeviceIdentity device, string text, string kind, out long issued)
        {
            issued = 0;
            if (device == null || string.IsNullOrEmpty(text)) return 0;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(text))
                {
                    JsonElement root = doc.RootElement;
                    if (JsonReader.GetText(root, StringTable.StringResource3()) != kind) return 0;
                    long exp = JsonReader.GetLong(root, StringTable.StringResource350(), 0L);
                    long iss = JsonReader.GetLong(root, StringTable.StringResource9(), 0L);
                    string sig = JsonReader.GetText(root, StringTable.StringResource351());
                    // An issue time of 0 means the envelope has none; negative values, a
                    // non-positive expiry or an empty signature are rejected.
                    if (exp <= 0 || sig.Length == 0 || iss < 0) return 0;
                    if (!DeviceKeyProvider.VerifySignature(device, Encoding.UTF8.GetBytes(BuildPayloadText(kind, exp, iss, device.Thumbprint)), sig))
                        return 0;
                    issued = iss;
                    return exp;
                }
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Scans kind 2 sources for the verified temporary license with the latest expiry that
        /// passes TempWithinCap at effective time. ActivatedExpiry is always reassigned, becoming 0
        /// when nothing qualifies.
        /// </summary>
        private void SelectBestTemp()
        {
            try
            {
                long best = 0;
                string bestEnv = null;
                DeviceIdentity device = this.Device;
                long now;
                lock (StateLock) { now = GetEffectiveNow(); }
                foreach (string env in LicenseStore.CollectSources(2))
                {
                    if (string.IsNullOrEmpty(env)) continue;
                    long issued;
                    long exp = VerifyEnvelope(device, env, StringTable.StringResource332(), out issued);
                    if (exp <= 0) continue;
                    if (!GhostOfflineCore.TempWithinCap(exp, issued, now))
                    {
                        // Envelopes over the cap are skipped. A warning is logged once per
                        // instance, and only for envelopes that carry an issue time.
                        if (issued > 0 && !TempCapWarned)
                        {
                            TempCapWarned = true;
                            LicenseLog.WriteLog(StringTable.StringResource238(), StringTable.StringResource239(), StringTable.StringResource352(), null);
                        }
                    }
                    else if (exp > best)
                    {
                        best = exp;
                        bestEnv = env;
                    }
                }
                this.ActivatedExpiry = best;
                if (bestEnv != null)
                {
                    // Only the chosen envelope is re-counted, and failures there are ignored.
                    try { LicenseStore.CountChangedSources(bestEnv, 2); } catch (Exception) { }
                }
            }
            catch (Exception ex) { LicenseLog.WriteSilentLog(StringTable.StringResource353(), ex); }
        }

        private void ApplySuperEnvelope()
        {
            try
            {
                string thumb = this.Device?.Thumbprint;
                // Super offline requires the device thumbprint; without one the flag is cleared.
                if (thumb == null || thumb.Length == 0)
                {
                    this.SuperOfflineActive = false;
                    return;
                }
                string hw = GetOsName();
                List<string> envs = LicenseStore.CollectSources(1);
                bool previous = this.SuperOfflineActive;
                string why;
                // The decision uses kind 1 sources, the key ring, the OS name and the thumbprint.
                // A log entry is written only when the flag turns on.
                this.SuperOfflineActive = GhostOfflineCore.DecideSuper(envs, ShopLicenseKeys.Ring, hw, thumb, 2, out why);
                if (this.SuperOfflineActive && !previous)
                {
                    LicenseLog.WriteLog(StringTable.StringResource238(), StringTable.StringResource322(), StringTable.StringResource354(), null);
                }
                if (this.SuperOfflineActive)
                {
                    foreach (string env in envs)
                    {
                        if (string.IsNullOrEmpty(env)) continue;
                        // As with ghost tokens, only the first envelope that verifies on its own
                        // is re-counted.
                        if (GhostOfflineCore.VerifySuper(env, ShopLicenseKeys.Ring, hw, thumb, out why))
                        {
                            try { LicenseStore.CountChangedSources(env, 1); } catch (Exception) { }
                            break;
                        }
                    }
                }
            }
            catch (Exception ex) { LicenseLog.WriteSilentLog(StringTable.StringResource355(), ex); }
        }

        /// <summary>
        /// Returns -1 when there is no thumbprint or the envelope fails verification, with the
        /// reason logged. Otherwise it stores the envelope and returns the count from CountSources.
        /// It then reapplies the super envelopes, recomputes and forces a notification.
        /// </summary>
        public int StampSuperOffline(string envelope)
        {
            string thumb = this.Device?.Thumbprint;
            if (thumb == null || thumb.Length == 0) return -1;
            string why;
            if (!GhostOfflineCore.VerifySuper(envelope, ShopLicenseKeys.Ring, GetOsName(), thumb, out why))
            {
                LicenseLog.WriteLog(StringTable.StringResource238(), StringTable.StringResource239(), StringTable.StringResource356() + why, null);
                return -1;
            }
            int count = LicenseStore.CountSources(envelope, 1);
            ApplySuperEnvelope();
            lock (StateLock) { Recompute(true, false); }
            NotifyIfChanged(true);
            return count;
        }

        public int StampOfflineGhost(string envelope)
        {
            string hw = GetOsName();
            string why;
            // Ghost verification takes no device thumbprint, only the OS name and the key ring; a
            // null result means rejection.
            if (GhostOfflineCore.Verify(envelope, ShopLicenseKeys.Ring, hw, out why) == null)
            {
                LicenseLog.WriteLog(StringTable.StringResource238(), StringTable.StringResource239(), StringTable.StringResource357() + why, null);
                return -1;
            }
            int count = LicenseStore.CountSources(envelope, 0);
            RefreshOfflineGhost();
            lock (StateLock) { Recompute(true, false); }
            NotifyIfChanged(true);
            return count;
        }

        /// <summary>
        /// The token is cleared and the change is notified even when RemoveArtifacts reports false;
        /// the return value only reports that result.
        /// </summary>
        public bool RemoveOfflineGhost()
        {
            bool removed = LicenseStore.RemoveArtifacts(0);
            this.OfflineToken = null;
            lock (StateLock) { Recompute(true, false); }
            NotifyIfChanged(true);
            return removed;
        }

        /// <summary>
        /// Offline validity is measured from the later of the last confirmation and issuedAt. The
        /// stored hardware bind is checked only when checkBind is set. Missing metadata means
        /// invalid.
        /// </summary>
        private bool IsOfflineValid(long issuedAt, bool checkBind, long now)
        {
            GhostOfflineCore.Meta meta = this.OfflineMeta;
            if (meta == null) return false;
            return GhostOfflineCore.OfflineValid(Math.Max(meta.LastConfirm, issuedAt), now,
                checkBind ? meta.Bind : null, this.Hardware, ComputeHardwareHash());
        }

        private void LoadOfflineState()
        {
            try
            {
                GhostOfflineCore.Meta meta = ReadOfflineMeta(true);
                long now;
                lock (StateLock)
                {
                    // Stored marks can only raise the in-memory HighWaterMark and MaxVersion,
                    // never lower them.
                    this.HighWaterMark = Math.Max(this.HighWaterMark, meta.Hwm);
                    this.MaxVersion = Math.Max(this.MaxVersion, meta.Mv);
                    now = GetEffectiveNow();
                }
                // With no stored metadata, a machine that had a license outside grace mode starts
                // its offline period at the current effective time.
                if (meta.Empty && this.HadLicense && !this.GraceMode)
                {
                    meta.LastConfirm = now;
                }
                ShopHwSet hw = this.Hardware;
                // The bind is rewritten only when all three hardware fields were read, and either
                // no bind exists or an older non-V2 bind still matches this hardware. A V2 bind or
                // a mismatching bind is kept.
                if (GhostOfflineCore.FieldsRead(hw) == 3)
                {
                    if (meta.Bind.Length == 0 || (!GhostOfflineCore.IsBindV2(meta.Bind) && GhostOfflineCore.BindOk(meta.Bind, hw, ComputeHardwareHash())))
                    {
                        meta.Bind = GhostOfflineCore.BindOf(hw);
                    }
                }
                this.OfflineMeta = meta;
                // The merged and updated metadata is written back immediately.
                PersistOfflineMeta();
            }
            catch (Exception ex) { LicenseLog.WriteSilentLog(StringTable.StringResource358(), ex); }
        }

        private GhostOfflineCore.Meta ReadOfflineMeta(bool create)
        {
            // The signing key is fetched once per instance. OfflineStateLoaded is set when the key
            // was newly created.
            if (this.LastSignature == null)
            {
                bool created;
                this.LastSignature = LicenseStore.GetOrCreateKey(create, out created);
                if (created) this.OfflineStateLoaded = true;
            }
            // Metadata counts as fresh only without a key mark and when either no key exists or it
            // was just created.
            bool fresh = !this.HasKeyMark && (this.LastSignature == null || this.OfflineStateLoaded);
            List<string> sources = LicenseStore.CollectSources(4);
            GhostOfflineCore.Meta merged = GhostOfflineCore.Meta.Merge(sources, this.LastSignature, fresh);
            // The second merge blanks the source at index 2 in the same list. Hwm and Mv therefore
            // come only from the remaining sources, while the other fields come from the full
            // merge.
            if (sources.Count > 2) sources[2] = null;
            GhostOfflineCore.Meta marks = GhostOfflineCore.Meta.Merge(sources, this.LastSignature, fresh);
            merged.Hwm = marks.Hwm;
            merged.Mv = marks.Mv;
            return merged;
        }

        private void PersistOfflineMeta()
        {
            GhostOfflineCore.Meta meta = this.OfflineMeta;
            if (meta == null) return;
            lock (StateLock)
            {
                // The stored marks are raised to the in-memory values under StateLock, so
                // persisting never lowers them.
                meta.Hwm = Math.Max(meta.Hwm, this.HighWaterMark);
                meta.Mv = Math.Max(meta.Mv, this.MaxVersion);
            }
            // The metadata is formatted with LastSignature and stored as kind 4; failures are
            // logged only.
            try { LicenseStore.CountSources(meta.Format(this.LastSignature), 4); }
            catch (Exception ex) { LicenseLog.WriteSilentLog(StringTable.StringResource359(), ex); }
        }

        /// <summary>
        /// Records a successful confirmation at the effective time. It rebinds to the current
        /// hardware when asked and at least two fields were read. It recomputes under the lock,
        /// persists outside it, and notifies only if the state key changed.
        /// </summary>
        private void ConfirmOffline(bool rebind)
        {
            GhostOfflineCore.Meta meta = this.OfflineMeta;
            if (meta == null) return;
            lock (StateLock)
            {
                meta.LastConfirm = GetEffectiveNow();
                if (rebind && GhostOfflineCore.FieldsRead(this.Hardware) >= 2)
                {
                    meta.Bind = GhostOfflineCore.BindOf(this.Hardware);
                }
                Recompute(true, false);
            }
            PersistOfflineMeta();
            NotifyIfChanged(false);
        }

        /// <summary>
        /// Rebuilds Snapshot from policy, lease, offline tokens and the temporary license. Callers
        /// in this file hold StateLock. Status precedence: a valid ghost token unless
        /// PerpetualBlocked, then super offline, then a valid license file under enforcement, then
        /// an unexpired temporary license.
        /// </summary>
        private void Recompute(bool force, bool useLeaseHardware = false)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            ShopClock.Result clock = this.EvaluateClock(now);
            ShopLease lease = null;
            if (!this.Disabled && !string.IsNullOrEmpty(this.LatestLeaseToken) && this.Device != null)
            {
                ShopHwSet hw = this.Hardware;
                string error;
                // When useLeaseHardware is set and no hardware fields were read, the hardware set
                // is taken from the signed lease payload itself.
                if (useLeaseHardware && GhostOfflineCore.FieldsRead(hw) == 0)
                {
                    EnvelopeResult envelope = SignedEnvelope.Verify(this.LatestLeaseToken, ShopLicenseKeys.Ring);
                    ShopLease parsed = envelope.Ok ? ShopLease.Parse(envelope.PayloadJson, out error) : null;
                    if (parsed != null) hw = parsed.Hardware;
                }
                // The lease is validated only when the service is not disabled, a lease token
                // exists and a device identity is present. Otherwise lease stays null.
                lease = ShopLease.Validate(this.LatestLeaseToken, ShopLicenseKeys.Ring, this.Device.Thumbprint, hw, clock.EffectiveNow, out error, GetOsName());
            }
            ShopPolicy policy = this.Policy ?? ShopPolicy.Floor();
            bool fileValid = IsLicenseFileValid(policy);
            // A ghost token is ignored when its batch appears in the policy's revoked list.
            bool ghostAllowed = this.OfflineToken != null && !policy.GhostRevoked.Contains(this.OfflineToken.Batch);
            bool ghostValid = ghostAllowed && IsOfflineValid(this.OfflineToken.IssuedAt, true, clock.EffectiveNow);
            bool superValid = this.SuperOfflineActive && IsOfflineValid(0L, false, clock.EffectiveNow);
            ShopStatus status = ShopStatus.From(policy, lease, clock.Rollback, clock.EffectiveNow);
            if (ghostValid && !this.PerpetualBlocked)
            {
                status = new ShopStatus { Kind = ShopStatusKind.Perpetual, Source = StringTable.StringResource205() };
            }
            else if (superValid)
            {
                status = new ShopStatus { Kind = ShopStatusKind.Perpetual, Source = StringTable.StringResource176() };
            }
            else if (fileValid && policy.Enforce && !status.IsActive)
            {
                status = new ShopStatus { Kind = ShopStatusKind.Perpetual };
            }
            // The temporary license applies only when no other status is active, the policy
            // enforces, no rollback is reported, activation is not blocked and the expiry lies
            // after effective now.
            if (!status.IsActive && policy.Enforce && !clock.Rollback && !this.ActivationBlocked
                && this.ActivatedExpiry > 0 && this.ActivatedExpiry > clock.EffectiveNow)
            {
                // Days are rounded up: 90,000 seconds left is 1.04 days, which gives 2.
                long left = this.ActivatedExpiry - clock.EffectiveNow;
                status = new ShopStatus
                {
                    Kind = ShopStatusKind.Activated,
                    ExpiresAt = this.ActivatedExpiry,
                    SecondsLeft = left,
                    DaysLeft = (int)Math.Max(0d, Math.Ceiling(left / 86400d)),
                    PlanName = StringTable.StringResource360(),
                    Source = StringTable.StringResource332()
                };
            }
            // Expired flags a ghost token that is allowed but no longer valid (unless
            // PerpetualBlocked), or an active super envelope that failed its offline check.
            this.Snapshot = new ShopLicenseService.LicenseState
            {
                Policy = policy,
                Lease = lease,
                HasLease = fileValid || ghostValid,
                Verified = clock.Rollback,
                Expired = (ghostAllowed && !ghostValid && !this.PerpetualBlocked) || (this.SuperOfflineActive && !superValid),
                CheckedAt = clock.EffectiveNow,
                Status2 = status
            };
            // GetSnapshot uses this tick for its 30 second staleness rule.
            this.LastRefreshTick = Environment.TickCount64;
        }

        /// <summary>
        /// Builds a text key from the policy revision, floor and enforce flags, the rollback flag,
        /// status kind, days left, lease expiry, features, beta versions and free rules. OnChanged
        /// runs outside the lock, and its exceptions are logged.
        /// </summary>
        private void NotifyIfChanged(bool force)
        {
            lock (StateLock)
            {
                ShopLicenseService.LicenseState state = this.Snapshot;
                StringBuilder key = new StringBuilder();
                key.Append(state.Policy.Revision).Append('|').Append(state.Policy.IsFloor).Append('|').Append(state.Policy.Enforce)
                    .Append('|').Append(state.Verified).Append('|').Append(state.Status2.Kind).Append('|').Append(state.Status2.DaysLeft)
                    .Append('|').Append(state.Lease?.ExpiresAt ?? -1L);
                foreach (KeyValuePair<string, ShopFeatureMode> feature in state.Policy.Features)
                {
                    key.Append('|').Append(feature.Key).Append('=').Append((int)feature.Value);
                }
                key.Append(StringTable.StringResource361()).Append(string.Join(StringTable.StringResource30(), state.Policy.BetaVersions))
                    .Append(StringTable.StringResource362()).Append(string.Join(StringTable.StringResource30(), state.Policy.FreeRules));
                string text = key.ToString();
                // Without force, an unchanged key suppresses the event; force always raises it.
                if (!force && text == this.LastStateKey) return;
                this.LastStateKey = text;
            }
            try { this.OnChanged?.Invoke(); }
            catch (Exception ex) { LicenseLog.WriteSilentLog(StringTable.StringResource363(), ex); }
        }

        private void ReloadPolicy()
        {
            // Without a policy token, the floor policy applies.
            if (string.IsNullOrEmpty(this.LatestPolicyToken))
            {
                this.Policy = ShopPolicy.Floor();
                return;
            }
            string error;
            // Acceptance is checked against the highest revision seen and a grace cutoff from the
            // build floor. A rejected token is logged, and the floor policy replaces it; the token
            // is cleared so it is not retried.
            ShopPolicy accepted = ShopPolicy.Accept(this.LatestPolicyToken, ShopLicenseKeys.Ring, this.MaxVersion, out error, GetGraceCutoff(BuildStamp.FloorUnix));
            if (accepted == null)
            {
                LicenseLog.WriteLog(StringTable.StringResource238(), StringTable.StringResource239(), StringTable.StringResource364() + error, null);
                this.Policy = ShopPolicy.Floor();
                this.LatestPolicyToken = StringTable.StringResource1();
                return;
            }
            this.Policy = accepted;
            // MaxVersion only ratchets upward, so older policy revisions are rejected afterwards.
            this.MaxVersion = Math.Max(this.MaxVersion, accepted.Revision);
        }

        internal static long GetGraceCutoff(long floor)
        {
            // 2,592,000 seconds is 30 days. A floor of 1,700,000,000 gives 1,697,408,000; floors
            // of 30 days or less give 0.
            if (floor <= 2592000L) return 0L;
            return floor - 2592000L;
        }

        private static string GetCommonDataPath()
        {
            try
            {
                // Any exception while resolving the folder yields null, so callers must handle a
                // missing path.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    StringTable.StringResource234(), StringTable.StringResource365(), StringTable.StringResource366());
            }
            catch (Exception) { return null; }
        }

        private static string GetLocalDataPath()
        {
            try
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    StringTable.StringResource62(), StringTable.StringResource367());
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Hashes a registry string between a fixed prefix and suffix and caches the result in a
        /// static. The value is computed once per process, even when the registry read failed and
        /// the fallback string was used.
        /// </summary>
        private static byte[] GetMachineKey()
        {
            if (MachineKeyCache != null) return MachineKeyCache;
            string source = StringTable.StringResource1();
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(StringTable.StringResource368()))
                {
                    source = k?.GetValue(StringTable.StringResource369()) as string ?? StringTable.StringResource1();
                }
            }
            catch (Exception ex) { LicenseLog.WriteSilentLog(StringTable.StringResource370(), ex); }
            using (SHA256 sha = SHA256.Create())
            {
                MachineKeyCache = sha.ComputeHash(Encoding.UTF8.GetBytes(StringTable.StringResource371() + source + StringTable.StringResource372()));
            }
            return MachineKeyCache;
        }

        private static string ReadStoredValue()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(StringTable.StringResource326()))
                {
                    // Reads from the same subkey that holds the emergency lockout values; a
                    // missing key, a non-string value or an error gives null.
                    return k?.GetValue(StringTable.StringResource373()) as string;
                }
            }
            catch (Exception ex)
            {
                LicenseLog.WriteSilentLog(StringTable.StringResource374(), ex);
                return null;
            }
        }

        private static void WriteStoredValue(string value)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .CreateSubKey(StringTable.StringResource326()))
                {
                    // A null value is stored as a fixed resource string; write failures are logged
                    // only.
                    k.SetValue(StringTable.StringResource373(), value ?? StringTable.StringResource1(), Microsoft.Win32.RegistryValueKind.String);
                }
            }
            catch (Exception ex) { LicenseLog.WriteSilentLog(StringTable.StringResource375(), ex); }
        }

        private static ShopLicenseService.Rec ReadRecordFile(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                // The file is read as ASCII and trimmed before parsing. A missing or empty path, a
                // missing file or a parse exception yields null.
                return ParseLicenseToken(File.ReadAllText(path, Encoding.ASCII).Trim());
            }
            catch (Exception ex)
            {
                LicenseLog.WriteSilentLog(StringTable.StringResource376(), ex);
                return null;
            }
        }
    }
}
