/*
 * Sends a signed licensing request to the shop server and folds the reply into the service's
 * shared license state. PostAsync builds a canonical string from the channel, a timestamp, a
 * random nonce, the hardware set and flags, then signs it with the device key. It posts a JSON
 * body carrying the same values plus that signature, and reads the reply's policy object under
 * StateLock to accept or reject a lease, move the clock, disable the license and recompute the
 * status snapshot. RefreshPolicyAsync polls through PostAsync while a payment watch window is
 * open, and a non-blocking gate keeps it to one refresh at a time. ReloadLicenseAsync waits for
 * the initial load, clears lease and offline state, then recomputes and saves.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DeviceSecurity;
using Localization;

namespace SysInfoWpf.Services.Licensing;

public sealed partial class ShopLicenseService
{
    /// <summary>
    /// Reports failures through the returned AccountResponse rather than by throwing: each failure
    /// path sets ErrorMessage or ErrorCode and returns, and the outer catch turns any unexpected
    /// exception into a generic message plus a backoff. Channel, Proof, Detail and Hint are
    /// optional and go into the body only when non-empty.
    /// </summary>
    private async Task<AccountResponse> PostAsync(string Channel2, string Feature, string Channel, string Proof, string Detail, string Hint)
    {
        AccountResponse Result = new AccountResponse();
        DeviceIdentity Identity = this.Device;
        // Without a device key nothing can be signed, so the request stops here before any network
        // or state work.
        if (Identity?.Key == null)
        {
            Result.ErrorMessage = StringTable.StringResource479();
            return Result;
        }
        try
        {
            // A missing hardware set is replaced by an empty one, so the canonical string and the
            // body still get values. Null hardware fields are written as StringResource1.
            ShopHwSet HwSet = this.Hardware ?? new ShopHwSet();
            long checkedAt; long revision;
            // checkedAt and revision are read together under StateLock so both come from one
            // consistent state. A snapshot check time that is not positive falls back to the
            // current Unix seconds, so 0 becomes now.
            lock (this.StateLock) { checkedAt = this.Snapshot.CheckedAt > 0 ? this.Snapshot.CheckedAt : DateTimeOffset.UtcNow.ToUnixTimeSeconds(); revision = this.Policy.Revision; }
            // Sixteen random bytes give a 32-character hex nonce, so two requests sent in the same
            // second still produce different signed payloads.
            string nonce = ShopHex.ToHex(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
            string Session = ShopLicenseService.GetOsName();
            // sys is signed as part of the canonical string and is also sent as a body flag when
            // true, so both carry the same value.
            bool sys = IntegrityGuard.Tampered || ShopLicenseService.TempCapWarned;
            // The signature covers only this canonical string, not the JSON body. Values that
            // appear in both (channel, checkedAt, nonce, feature, hardware, installation id,
            // session, sys) must come from these same variables.
            string canonical = ShopRequest.Canonical(Channel2, checkedAt, nonce, Feature, HwSet, this.InstallationId, Session, sys);
            byte[] payload = System.Text.Encoding.UTF8.GetBytes(canonical);
            string signature = DeviceKeyProvider.SignData(Identity, payload);
            // An empty signature means signing failed, and the request is not sent.
            if (string.IsNullOrEmpty(signature)) { Result.ErrorMessage = StringTable.StringResource480(); return Result; }
            string json;
            using (MemoryStream stream = new MemoryStream())
            {
                using (Utf8JsonWriter writer = new Utf8JsonWriter(stream))
                {
                    writer.WriteStartObject();
                    writer.WriteNumber(StringTable.StringResource393(), 1);
                    writer.WriteNumber(StringTable.StringResource481(), 2);
                    writer.WriteString(StringTable.StringResource482(), Channel2);
                    writer.WriteString(StringTable.StringResource483(), this.InstallationId);
                    writer.WriteString(StringTable.StringResource484(), Identity.PublicKeyB64 ?? StringTable.StringResource1());
                    writer.WriteString(StringTable.StringResource485(), Identity.KeyKind ?? StringTable.StringResource1());
                    // Hardware values go into a nested object. Tpm is left out entirely when empty
                    // rather than written as an empty string.
                    writer.WriteStartObject(StringTable.StringResource25());
                    writer.WriteString(StringTable.StringResource137(), HwSet.Uuid ?? StringTable.StringResource1());
                    writer.WriteString(StringTable.StringResource138(), HwSet.SystemSerial ?? StringTable.StringResource1());
                    writer.WriteString(StringTable.StringResource139(), HwSet.Board ?? StringTable.StringResource1());
                    if (!string.IsNullOrEmpty(HwSet.Tpm))
                        writer.WriteString(StringTable.StringResource140(), HwSet.Tpm);
                    writer.WriteEndObject();
                    writer.WriteString(StringTable.StringResource486(), Feature ?? StringTable.StringResource1());
                    if (this.ActivationBlocked) writer.WriteBoolean(StringTable.StringResource487(), true);
                    if (this.PerpetualBlocked) writer.WriteBoolean(StringTable.StringResource488(), true);
                    if (!string.IsNullOrEmpty(Channel)) writer.WriteString(StringTable.StringResource205(), Channel);
                    // The proof is not sent as given: it is sealed together with the device key
                    // thumbprint before it is written.
                    if (!string.IsNullOrEmpty(Proof))
                        writer.WriteString(StringTable.StringResource489(), ShopGhost.SealProof(Proof, Identity.Thumbprint));
                    if (!string.IsNullOrEmpty(Detail)) writer.WriteString(StringTable.StringResource490(), Detail);
                    if (!string.IsNullOrEmpty(Hint)) writer.WriteString(StringTable.StringResource491(), Hint);
                    writer.WriteNumber(StringTable.StringResource492(), revision);
                    if (sys) writer.WriteBoolean(StringTable.StringResource493(), true);
                    if (!string.IsNullOrEmpty(IntegrityGuard.SignerThumbprint))
                        writer.WriteString(StringTable.StringResource494(), IntegrityGuard.SignerThumbprint);
                    writer.WriteString(StringTable.StringResource495(), Session);
                    writer.WriteString(StringTable.StringResource496(), ShopLicenseService.GetMachineName());
                    writer.WriteString(StringTable.StringResource497(), this.HardwareLabel ?? StringTable.StringResource1());
                    writer.WriteString(StringTable.StringResource498(), this.HardwareId ?? StringTable.StringResource1());
                    writer.WriteNumber(StringTable.StringResource499(), checkedAt);
                    writer.WriteString(StringTable.StringResource26(), nonce);
                    writer.WriteString(StringTable.StringResource351(), signature);
                    writer.WriteEndObject();
                }
                // The inner using disposes the writer, which flushes it, before the stream bytes
                // are read. Reading inside that block could miss output the writer still buffers.
                json = Encoding.UTF8.GetString(stream.ToArray());
            }

            using HttpContent Body = new StringContent(json, Encoding.UTF8, StringTable.StringResource500());
            using HttpResponseMessage Response = await HttpClientInstance.PostAsync(StringTable.StringResource501(), Body).ConfigureAwait(false);
            // On 429 the wait time parsed from the response is handed to ScheduleBackoff, and the
            // method returns without reading the body.
            if (Response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            {
                this.ScheduleBackoff(ShopLicenseService.ParseRetryAfter(Response));
                Result.ErrorMessage = StringTable.StringResource502();
                return Result;
            }
            string text = await Response.Content.ReadAsStringAsync().ConfigureAwait(false);
            JsonDocument document;
            try
            {
                // A body that is not JSON schedules a default backoff and reports the numeric
                // status code, for example 502, wrapped in the message resources.
                document = JsonDocument.Parse(text);
            }
            catch (Exception)
            {
                this.ScheduleBackoff(null);
                Result.ErrorMessage = StringTable.StringResource503() + (int)Response.StatusCode + StringTable.StringResource168();
                return Result;
            }
            // Disposing the document frees its buffers. No JsonElement taken from it is used after
            // this block.
            using (document)
            {
                JsonElement root = document.RootElement;
                // A missing or false success flag counts as failure.
                if (!JsonReader.GetFlag(root, StringTable.StringResource470(), false))
                {
                    string errorCode = root.TryGetProperty(StringTable.StringResource504(), out JsonElement errorElement) ? JsonReader.GetText(errorElement, StringTable.StringResource505()) : StringTable.StringResource1();
                    // Only a 403 whose error code equals StringResource27 disables the license.
                    // That path resets the backoff, clears the lease token and recomputes under
                    // the lock, and returns the code instead of a message. Every other failure is
                    // logged, backs off and returns a message.
                    if (Response.StatusCode == System.Net.HttpStatusCode.Forbidden &&
                        string.Equals(errorCode, StringTable.StringResource27(), StringComparison.Ordinal))
                    {
                        this.ResetBackoff();
                        lock (this.StateLock)
                        {
                            this.Disabled = true;
                            this.LatestLeaseToken = StringTable.StringResource1();
                            this.Recompute(true, false);
                        }
                        this.TouchLocalStamp();
                        LicenseLog.WriteLog(StringTable.StringResource238(), StringTable.StringResource322(), StringTable.StringResource506(), null);
                        Result.ErrorCode = StringTable.StringResource27();
                        return Result;
                    }
                    LicenseLog.WriteLog(StringTable.StringResource238(), StringTable.StringResource239(), StringTable.StringResource507() + Channel2 + StringTable.StringResource508() + (int)Response.StatusCode + StringTable.StringResource125() + errorCode, null);
                    this.ScheduleBackoff(null);
                    Result.ErrorMessage = StringTable.StringResource509() + errorCode + StringTable.StringResource168();
                    return Result;
                }
                this.ResetBackoff();

                // The return value is ignored. When the property is absent, policy stays a default
                // element, so the device list below checks ValueKind before calling TryGetProperty
                // on it.
                root.TryGetProperty(StringTable.StringResource471(), out JsonElement policy);
                Result.Revoked = true;
                Result.Plan2 = JsonReader.GetText(policy, StringTable.StringResource185());
                Result.MaxDevices2 = (int)JsonReader.GetLong(policy, StringTable.StringResource510(), 0L);
                Result.DevicesUsed2 = (int)JsonReader.GetLong(policy, StringTable.StringResource511(), 0L);
                if (policy.ValueKind == JsonValueKind.Object &&
                    policy.TryGetProperty(StringTable.StringResource512(), out JsonElement devices) &&
                    devices.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement device in devices.EnumerateArray())
                    {
                        string name = JsonReader.GetText(device, StringTable.StringResource496());
                        string label = JsonReader.GetText(device, StringTable.StringResource497());
                        // Each entry is the device name, or a placeholder when the name is empty,
                        // followed by the label wrapped in StringResource514 and StringResource222
                        // when the label is non-empty.
                        Result.Devices2.Add(
                            (name.Length > 0 ? name : StringTable.StringResource513()) +
                            (label.Length > 0 ? StringTable.StringResource514() + label + StringTable.StringResource222() : StringTable.StringResource1()));
                    }
                }
                long serverClock = JsonReader.GetLong(policy, StringTable.StringResource183(), 0L);
                bool hasLease = JsonReader.GetFlag(policy, StringTable.StringResource515(), false);
                string resultCode = JsonReader.GetText(policy, StringTable.StringResource516());
                Result.ErrorCode = resultCode;
                bool leaseAccepted = false;
                bool wasActive;
                ShopStatus status;

                // Every state change from the reply happens inside one lock, so snapshot readers
                // never see a half-applied policy. wasActive is captured first so an activation
                // can be detected afterwards.
                lock (this.StateLock)
                {
                    wasActive = this.Snapshot.Status2.IsActive;

                    // The clock advances before lease validation so that GetEffectiveNow below
                    // already reflects the server time.
                    if (serverClock > 0) this.AdvanceClock(serverClock);

                    if (hasLease)
                    {
                        string token = JsonReader.GetText(policy, StringTable.StringResource472());
                        // The lease must pass against the key ring, the device thumbprint, the
                        // hardware set, the effective time and the session. When it passes, the
                        // token is stored, the disable flag and notices are cleared, and the
                        // lease's own server time syncs the clock.
                        ShopLease lease = ShopLease.Validate(
                            token, ShopLicenseKeys.Ring, Identity.Thumbprint, HwSet, this.GetEffectiveNow(), out string reason, Session);
                        if (lease != null)
                        {
                            this.LatestLeaseToken = token;
                            this.Disabled = false;
                            Result.Ok2 = true;
                            this.offlineNotice = StringTable.StringResource1();
                            this.lastFailureDetail = StringTable.StringResource1();
                            leaseAccepted = true;
                            if (lease.ServerTime > 0) this.SyncClock(lease.ServerTime);
                        }
                        else
                        {
                            // A rejected lease leaves the previously stored token in place. Only
                            // the reason is kept as the offline notice and logged.
                            this.offlineNotice = reason ?? StringTable.StringResource1();
                            LicenseLog.WriteLog(StringTable.StringResource238(), StringTable.StringResource239(), StringTable.StringResource517() + reason, null);
                        }
                    }
                    else if (JsonReader.GetFlag(policy, StringTable.StringResource27(), false))
                    {
                        this.Disabled = true;
                        this.LatestLeaseToken = StringTable.StringResource1();
                    }
                    else if (string.Equals(Channel2, StringTable.StringResource518(), StringComparison.Ordinal))
                    {
                        if (string.Equals(resultCode, StringTable.StringResource260(), StringComparison.Ordinal) ||
                            string.Equals(resultCode, StringTable.StringResource261(), StringComparison.Ordinal))
                        {
                            this.LatestLeaseToken = StringTable.StringResource1();
                        }
                    }

                    // The result code becomes the failure detail only when no lease came back. An
                    // accepted lease has already cleared it, and a rejected lease leaves it
                    // untouched.
                    if (!hasLease) this.lastFailureDetail = resultCode ?? StringTable.StringResource1();
                    this.Recompute(true, false);
                    status = this.Snapshot.Status2;
                }

                // ConfirmOffline and TouchLocalStamp run after the lock is released.
                if (leaseAccepted) this.ConfirmOffline(false);
                this.TouchLocalStamp();

                // The super-offline stamp is taken only on channel StringResource176 with a lease,
                // and only when super-offline is not already active. A failure there is logged
                // silently and does not fail the request.
                if (hasLease && string.Equals(Channel2, StringTable.StringResource176(), StringComparison.Ordinal))
                {
                    string stamp = JsonReader.GetText(policy, StringTable.StringResource18());
                    if (stamp.Length > 0 && !this.SuperOfflineActive)
                    {
                        try { this.StampSuperOffline(stamp); }
                        catch (Exception exc) { LicenseLog.WriteSilentLog(StringTable.StringResource519(), exc); }
                    }
                }

                // Fires only on a change from inactive to active caused by a lease, and not for
                // channel StringResource520. The log shows either the perpetual text or the
                // remaining days.
                if (hasLease && !wasActive && status.IsActive && Channel2 != StringTable.StringResource520())
                {
                    LicenseLog.WriteLog(StringTable.StringResource238(), StringTable.StringResource322(),
                        StringTable.StringResource521() +
                        (status.Kind == ShopStatusKind.Perpetual
                            ? StringTable.StringResource522()
                            : status.DaysLeft + StringTable.StringResource217()) + StringTable.StringResource168(), null);
                    // Handler exceptions are caught, so a subscriber cannot turn a successful
                    // activation into a failed request.
                    try { this.activatedHandlers?.Invoke(status); }
                    catch (Exception exc) { LicenseLog.WriteSilentLog(StringTable.StringResource523(), exc); }
                }
            }
        }
        catch (Exception exc)
        {
            // Any unexpected error, including network failures, logs silently, backs off and
            // returns a generic message.
            LicenseLog.WriteSilentLog(StringTable.StringResource524(), exc);
            this.ScheduleBackoff(null);
            Result.ErrorMessage = StringTable.StringResource466();
        }
        return Result;
    }

    public async Task RefreshPolicyAsync()
    {
        try
        {
            // Watching stops once the license is active or the watch window has passed on the
            // monotonic tick clock. The timer field is cleared before Dispose, so a later call
            // finds null and does not dispose it twice.
            if (this.GetSnapshot().Status2.IsActive || Environment.TickCount64 > this.paymentWatchUntilTicks)
            {
                Timer timer = this.paymentWatchTimer;
                this.paymentWatchTimer = null;
                timer?.Dispose();
                return;
            }
            // WaitAsync(0) does not wait: if another refresh holds the gate, this call is skipped
            // rather than queued.
            if (!await this.refreshGate.WaitAsync(0).ConfigureAwait(false)) return;
            // The finally block releases the gate and calls NotifyIfChanged even when PostAsync
            // throws.
            try { await this.PostAsync(StringTable.StringResource518(), StringTable.StringResource1(), StringTable.StringResource1(), StringTable.StringResource1(), StringTable.StringResource1(), StringTable.StringResource1()).ConfigureAwait(false); }
            finally { this.refreshGate.Release(); this.NotifyIfChanged(false); }
        }
        catch (Exception exc) { LicenseLog.WriteSilentLog(StringTable.StringResource525(), exc); }
    }

    private async Task<string> ReloadLicenseAsync()
    {
        try
        {
            this.EnsureLoadStarted();
            // Waiting for the load task keeps the reset below from racing with the load's own
            // state writes. Only its completion matters, so its exceptions are ignored.
            try { await this.RefreshTask.ConfigureAwait(false); }
            catch (Exception) { }
            // Clears the lease token, LastCounter, the offline flag and the notices together under
            // the lock, before recomputing and saving.
            lock (this.StateLock)
            {
                this.LatestLeaseToken = StringTable.StringResource1();
                this.LastCounter = 0L;
                this.Offline = false;
                this.offlineNotice = StringTable.StringResource1();
                this.lastFailureDetail = StringTable.StringResource1();
            }
            await this.RecomputeAndSaveAsync(true, false).ConfigureAwait(false);
        }
        catch (Exception exc)
        {
            LicenseLog.WriteSilentLog(StringTable.StringResource526(), exc);
        }
        // The reload result text is returned even when the reload itself failed and was logged.
        return this.ReloadResultText();
    }
}
