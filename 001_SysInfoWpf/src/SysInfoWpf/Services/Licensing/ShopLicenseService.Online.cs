/*
 * Refreshes the licence state online and runs the related network calls: registering an email,
 * signing a server challenge with the device key, and pinging to confirm an offline token.
 * RecomputeAndSaveAsync is the core: behind a single-entry gate and tick-based back-off windows,
 * it copies shared state under StateLock, may run CheckLicenseAsync, then sends at most one
 * PostAsync request chosen by a fixed priority. RefreshOnlineAsync wraps it for unforced
 * background use and logs failures. The other methods build JSON bodies by concatenation, log
 * exceptions silently and return empty or false results.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using DeviceSecurity;
using Localization;

namespace SysInfoWpf.Services.Licensing;

public sealed partial class ShopLicenseService
{
    private async Task RecomputeAndSaveAsync(bool forced, bool silent)
    {
        // An unforced call tries the gate without waiting and gives up if a refresh is already
        // running, while a forced call waits up to 30 seconds. On timeout it returns before the
        // try, so the gate is never released for an entry it did not get.
        bool entered = await refreshGate.WaitAsync((forced ? 30000 : 0)).ConfigureAwait(continueOnCapturedContext: false);
        if (!entered)
        {
            return;
        }
        try
        {
            long now = Environment.TickCount64;
            // A retry-after window blocks every call, forced or not; the back-off window only
            // blocks unforced calls.
            if (now < retryAfterUntilTicks || (!forced && now < backoffUntilTicks))
            {
                return;
            }
            DateTimeOffset utcNow = DateTimeOffset.UtcNow;
            long unixNow = utcNow.ToUnixTimeSeconds();
            // Stale means at least 21600 seconds (six hours) since LastCounter, or a clock now
            // earlier than LastCounter. With LastCounter 1000 and now 22600 the difference is
            // 21600, so the state is stale.
            bool stale = unixNow - LastCounter >= 21600 || unixNow < LastCounter;
            ShopPolicy policy;
            bool verified;
            bool hasLease;
            bool lapsed;
            // Copies the shared values under the lock so the awaits below never run while holding
            // it.
            lock (StateLock)
            {
                policy = Policy;
                verified = Snapshot.Verified;
                hasLease = Snapshot.Lease != null;
                lapsed = Snapshot.Lease != null && Snapshot.Lease.AccountLapsed(unixNow);
            }
            long ticks = Environment.TickCount64;
            // With an offline token present, saves again when more than 21600000 ms (six hours)
            // have passed on the tick clock, or on the first pass while the start tick is still 0.
            // A failed save is logged and the refresh continues.
            if (OfflineToken != null && (ticks - paymentWatchStartTicks > 21600000 || paymentWatchStartTicks == 0L))
            {
                paymentWatchStartTicks = ticks;
                try
                {
                    await SaveAsync().ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    LicenseLog.WriteSilentLog(StringTable.StringResource527(), ex);
                }
            }
            if (forced || stale || policy.IsFloor)
            {
                // A failed check ends the refresh with no request sent.
                if (!(await CheckLicenseAsync().ConfigureAwait(continueOnCapturedContext: false)))
                {
                    return;
                }
                lock (StateLock)
                {
                    // Re-reads Policy so the branches below use its current value, not the copy
                    // taken before the check.
                    policy = Policy;
                }
            }
            // Floor or non-enforcing policies send nothing further and only refresh the local
            // stamp when stale.
            if (policy.IsFloor || !policy.Enforce)
            {
                if (stale)
                {
                    TouchLocalStamp();
                }
                return;
            }
            bool offline;
            lock (StateLock)
            {
                offline = Offline;
            }
            if (offline)
            {
                if (stale)
                {
                    TouchLocalStamp();
                }
                return;
            }
            // If matching throws, matchedSsid keeps its initial value and the failure is only
            // logged.
            string matchedSsid = StringTable.StringResource1();
            try
            {
                matchedSsid = policy.MatchSsid(CollectDeviceIds());
            }
            catch (Exception ex2)
            {
                LicenseLog.WriteSilentLog(StringTable.StringResource528(), ex2);
            }
            string licenseKey;
            bool perpetual;
            lock (StateLock)
            {
                licenseKey = LicenseKey;
                perpetual = Snapshot.Lease != null && Snapshot.Lease.PlanPerpetual;
            }
            bool activate;
            lock (StateLock)
            {
                // Reads Policy directly instead of the local copy and combines it with the blocked
                // and perpetual flags in one locked read.
                activate = IsLicenseFileValid(Policy) && !PerpetualBlocked && (Snapshot.Lease == null || !Snapshot.Lease.PlanPerpetual);
            }
            // Only the first branch that matches sends a request: activation first, then the
            // hashed licence key, then a matched SSID, then the final request, which is never sent
            // when silent is true.
            if (activate)
            {
                await PostAsync(StringTable.StringResource520(), StringTable.StringResource1(), BuildInfoLazy.Value.Item1, StringTable.StringResource1(), BuildInfoLazy.Value.Item3, StringTable.StringResource1()).ConfigureAwait(continueOnCapturedContext: false);
            }
            else if (!string.IsNullOrEmpty(licenseKey) && !perpetual && (forced || stale || verified || (!hasLease && tickCount == 0)))
            {
                await PostAsync(StringTable.StringResource448(), Sha256Hex(licenseKey), StringTable.StringResource1(), StringTable.StringResource1(), StringTable.StringResource1(), licenseKey).ConfigureAwait(continueOnCapturedContext: false);
            }
            else if (matchedSsid.Length > 0 && !ActivationBlocked)
            {
                await PostAsync(StringTable.StringResource520(), matchedSsid, StringTable.StringResource1(), StringTable.StringResource1(), StringTable.StringResource1(), StringTable.StringResource1()).ConfigureAwait(continueOnCapturedContext: false);
            }
            else if (!silent && (forced || stale || verified || lapsed || (!hasLease && tickCount == 0)))
            {
                await PostAsync(StringTable.StringResource518(), StringTable.StringResource1(), StringTable.StringResource1(), StringTable.StringResource1(), StringTable.StringResource1(), StringTable.StringResource1()).ConfigureAwait(continueOnCapturedContext: false);
            }
        }
        finally
        {
            // Releases the gate before notifying, so a handler that starts another refresh can
            // enter it.
            refreshGate.Release();
            NotifyIfChanged(false);
        }
    }

    private async Task RefreshOnlineAsync(bool forceFlag)
    {
        try
        {
            // Always unforced; the caller's flag is passed as the silent argument.
            await RecomputeAndSaveAsync(false, forceFlag).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception ex)
        {
            LicenseLog.WriteSilentLog(StringTable.StringResource529(), ex);
        }
    }

    private static async Task<(bool ok, string message)> RegisterEmailAsync(string email, string planCode, string? deviceName = null)
    {
        try
        {
            email = (email ?? StringTable.StringResource1()).Trim();
            if (email.Length < 5 || email.IndexOf('@') < 1)
            {
                return (false, StringTable.StringResource530());
            }
            // Each value goes through JsonSerializer.Serialize, which quotes and escapes it; null
            // plan and device names become the empty resource string.
            string content = StringTable.StringResource531() + JsonSerializer.Serialize(email) + StringTable.StringResource532() + JsonSerializer.Serialize(planCode ?? StringTable.StringResource1()) + StringTable.StringResource533() + JsonSerializer.Serialize(deviceName ?? StringTable.StringResource1()) + StringTable.StringResource534();
            using StringContent requestContent = new StringContent(content, Encoding.UTF8, StringTable.StringResource500());
            using HttpResponseMessage response = await HttpClientInstance.PostAsync(StringTable.StringResource535(), requestContent).ConfigureAwait(continueOnCapturedContext: false);
            using JsonDocument doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false));
            JsonElement root = doc.RootElement;
            if (JsonReader.GetFlag(root, StringTable.StringResource470(), false))
            {
                // The result of TryGetProperty is ignored; a missing property leaves a default
                // element whose ValueKind is Undefined, so the object test fails.
                root.TryGetProperty(StringTable.StringResource471(), out var error);
                if (error.ValueKind == JsonValueKind.Object && !JsonReader.GetFlag(error, StringTable.StringResource536(), true))
                {
                    return (true, StringTable.StringResource537());
                }
                return (true, string.Concat(StringTable.StringResource538(), email, StringTable.StringResource539()));
            }
            string message = (root.TryGetProperty(StringTable.StringResource504(), out var messageElement) ? JsonReader.GetText(messageElement, StringTable.StringResource540()) : StringTable.StringResource1());
            // Uses the server's message when it is non-empty, otherwise a message built around the
            // numeric HTTP status.
            return (false, (message.Length > 0) ? message : (StringTable.StringResource541() + ((int)response.StatusCode).ToString() + StringTable.StringResource168()));
        }
        catch (Exception ex)
        {
            LicenseLog.WriteSilentLog(StringTable.StringResource542(), ex);
            return (false, StringTable.StringResource543());
        }
    }

    private async Task<(string publicKey, string signature)> SignChallengeAsync(byte[] challenge)
    {
        // A null challenge or one without the key prefix gets an empty key and signature pair,
        // without loading the device.
        if (challenge == null || !HasKeyPrefix(challenge))
        {
            return (StringTable.StringResource1(), StringTable.StringResource1());
        }
        EnsureLoadStarted();
        try
        {
            // Waits for the load to finish but ignores its failure, so signing uses whatever
            // Device holds afterwards.
            await RefreshTask.ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception)
        {
        }
        DeviceIdentity device = Device;
        // Without a device or its key, returns the same empty pair as a rejected challenge.
        if (device?.Key == null)
        {
            return (StringTable.StringResource1(), StringTable.StringResource1());
        }
        return (device.PublicKeyB64 ?? StringTable.StringResource1(), DeviceKeyProvider.SignData(device, challenge));
    }

    private async Task GhostOfflinePingAsync()
    {
        try
        {
            GhostOfflineToken offlineToken = OfflineToken;
            // Needs both a token and a non-empty batch; otherwise nothing is sent.
            if (offlineToken == null || string.IsNullOrEmpty(offlineToken.Batch))
            {
                return;
            }
            string machineId = ComputeHardwareHash();
            if (machineId.Length == 0)
            {
                return;
            }
            // 16 random bytes as hex give a 32-character nonce for this single request.
            string nonce = ShopHex.ToHex(RandomNumberGenerator.GetBytes(16));
            string content = string.Concat(new string[] { StringTable.StringResource544(), QuoteJson(offlineToken.Batch), StringTable.StringResource545(), machineId, StringTable.StringResource546(), nonce, StringTable.StringResource547(), QuoteJson(GetMachineName()), StringTable.StringResource548(), QuoteJson(GetOsName()), StringTable.StringResource534() });
            using StringContent requestContent = new StringContent(content, Encoding.UTF8, StringTable.StringResource500());
            using HttpResponseMessage response = await HttpClientInstance.PostAsync(StringTable.StringResource549(), requestContent).ConfigureAwait(continueOnCapturedContext: false);
            // Non-success responses and replies without the success flag leave the token unchanged
            // and are not logged.
            if (!response.IsSuccessStatusCode)
            {
                return;
            }
            JsonElement jsonElement = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false)).RootElement;
            if (!JsonReader.GetFlag(jsonElement, StringTable.StringResource470(), false))
            {
                return;
            }
            // Verification is given the same batch, hardware hash and nonce that were sent, so the
            // reply is checked against this request's values.
            if (!GhostOfflineCore.VerifyPing(JsonReader.GetText(jsonElement, StringTable.StringResource351()), ShopLicenseKeys.Ring, offlineToken.Batch, machineId, nonce, out var ok, out var error))
            {
                LicenseLog.WriteLog(StringTable.StringResource238(), StringTable.StringResource239(), string.Concat(StringTable.StringResource550(), error), null);
            }
            else if (ok)
            {
                LicenseLog.WriteLog(StringTable.StringResource238(), StringTable.StringResource322(), StringTable.StringResource551(), null);
                // A positive result removes the offline ghost; a verified negative result confirms
                // offline mode instead.
                RemoveOfflineGhost();
            }
            else
            {
                ConfirmOffline(true);
            }
        }
        catch (Exception ex)
        {
            LicenseLog.WriteSilentLog(StringTable.StringResource552(), ex);
        }
    }
}
