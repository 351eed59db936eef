/*
 * Sends license requests to a shop server and refreshes the signed policy held by the service.
 * SubmitAccountRequestAsync holds refreshGate for the server exchange, first calling
 * CheckLicenseAsync when the current policy is the floor, then posts a SHA-256 hash of the token
 * alongside the token and turns the response into an AccountResult. CheckLicenseAsync does a
 * conditional GET keyed on the policy revision, schedules or resets retry back-off depending on
 * the outcome, and swaps the policy under StateLock only when ShopPolicy.Accept returns one.
 * FetchPolicyAsync reads a policy text and a base64 payload, returning a failure pair on any
 * error.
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
    public async Task<AccountResult> SubmitAccountRequestAsync(string tokenText, bool updateShopNumber = true)
    {
        var r = new AccountResult();
        try
        {
            // The SHA-256 hash is hex-encoded and posted together with the raw token.
            var keyHash = ShopHex.ToHex(SHA256.HashData(Encoding.UTF8.GetBytes(tokenText)));
            // Waits at most 30000 ms for refreshGate; on timeout no request is made and the result
            // carries the same Reason as an exception.
            if (!await refreshGate.WaitAsync(30000).ConfigureAwait(false))
            {
                r.Reason = StringTable.StringResource450();
                r.Message = StringTable.StringResource451();
                return r;
            }
            AccountResponse body;
            try
            {
                // CheckLicenseAsync does not take refreshGate, so calling it here while holding
                // the gate does not block itself; its result is ignored and the post goes ahead
                // either way.
                if (GetSnapshot().Policy.IsFloor) await CheckLicenseAsync().ConfigureAwait(false);
                body = await PostAsync(
                    StringTable.StringResource176(), keyHash, StringTable.StringResource1(), tokenText,
                    StringTable.StringResource1(), StringTable.StringResource1()).ConfigureAwait(false);
            }
            finally { refreshGate.Release(); NotifyIfChanged(false); }

            // Reason starts as the server error code and is overwritten only by the non-revoked
            // failure branch or the catch.
            r.Reason = body.ErrorCode;
            r.MaxDevices = body.MaxDevices2;
            r.Devices = body.Devices2;
            r.Plan = body.Plan2;
            r.DevicesUsed = body.DevicesUsed2;

            if (body.Ok2)
            {
                r.Activated = true;
                // The device part is appended only when MaxDevices2 > 0, for example 3 used of 5
                // allowed; StatusText is read after NotifyIfChanged has run.
                r.Message = string.Concat(
                    StringTable.StringResource452(),
                    body.Plan2.Length > 0 ? string.Concat(StringTable.StringResource453(), body.Plan2) : StringTable.StringResource1(),
                    StringTable.StringResource454(), StatusText,
                    body.MaxDevices2 > 0
                        ? string.Concat(StringTable.StringResource455(), body.DevicesUsed2.ToString(), StringTable.StringResource14(), body.MaxDevices2.ToString(), StringTable.StringResource456())
                        : StringTable.StringResource1());
            }
            else if (!body.Revoked)
            {
                // A failure without the revoked flag reuses the generic reason, and the server's
                // ErrorMessage is preferred when it is non-empty.
                r.Reason = StringTable.StringResource450();
                r.Message = body.ErrorMessage.Length > 0 ? body.ErrorMessage : StringTable.StringResource457();
            }
            else
            {
                // Known codes map to fixed messages; one code chooses its text by
                // updateShopNumber, and any other code is embedded in a generic message.
                r.Message = body.ErrorCode switch
                {
                    var c when c == StringTable.StringResource265() => updateShopNumber
                        ? StringTable.StringResource459()
                        : StringTable.StringResource458(),
                    var c when c == StringTable.StringResource263() => string.Concat(StringTable.StringResource460(), body.MaxDevices2.ToString(), StringTable.StringResource461()),
                    var c when c == StringTable.StringResource262() => StringTable.StringResource462(),
                    var c when c == StringTable.StringResource267() => StringTable.StringResource275(),
                    var c when c == StringTable.StringResource266() => StringTable.StringResource276(),
                    var c when c == StringTable.StringResource264() => StringTable.StringResource463(),
                    _ => string.Concat(StringTable.StringResource464(), body.ErrorCode, StringTable.StringResource168())
                };
            }
        }
        catch (Exception ex)
        {
            // Failures in hashing, the policy check or the post all end here and are logged
            // silently rather than thrown.
            LicenseLog.WriteSilentLog(StringTable.StringResource465(), ex);
            r.Reason = StringTable.StringResource450();
            r.Message = StringTable.StringResource466();
        }
        return r;
    }

    // Checks the server for a newer policy. Returns false when the server could not be used.
    public async Task<bool> CheckLicenseAsync()
    {
        try
        {
            long floorNow; bool isFloor; bool wantStateCheck;
            // The state check is due when offline metadata exists and GetEffectiveNow is more than
            // 86400 past LastConfirm, e.g. 87401 - 1000 = 86401; all three values are read
            // together under StateLock.
            lock (StateLock) { floorNow = Policy.Revision; isFloor = Policy.IsFloor; wantStateCheck = OfflineMeta != null && (GetEffectiveNow() - OfflineMeta.LastConfirm) > 86400L; }
            using var req = new HttpRequestMessage(HttpMethod.Get, StringTable.StringResource467());
            if (!isFloor && !wantStateCheck)
            {
                // Send the current policy revision as an ETag unless the floor is active or a state check is due.
                req.Headers.TryAddWithoutValidation(
                    StringTable.StringResource468(), string.Concat(StringTable.StringResource469(), floorNow.ToString(), StringTable.StringResource347()));
            }
            using var resp = await HttpClientInstance.SendAsync(req).ConfigureAwait(false);
            // 304 means the server's revision matches the one sent, so the state counts as
            // confirmed without a new policy.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotModified)
            {
                ResetBackoff();
                TouchLocalStamp();
                return true;
            }
            if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            {
                // The Retry-After value of the 429 response is passed to the back-off.
                ScheduleBackoff(ParseRetryAfter(resp));
                return false; // server rate-limited — keep current state, retry later
            }
            string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Any other non-success status gets the default back-off.
            if (!resp.IsSuccessStatusCode) { ScheduleBackoff(null); return false; }

            string polB64 = StringTable.StringResource1();
            using (var json = JsonDocument.Parse(body))
            {
                var root = json.RootElement;
                // The response must carry a true flag and a data object, otherwise it is treated
                // like a failed request.
                if (!JsonReader.GetFlag(root, StringTable.StringResource470(), false) || !root.TryGetProperty(StringTable.StringResource471(), out var data))
                { ScheduleBackoff(null); return false; }
                polB64 = JsonReader.GetText(data, StringTable.StringResource472());
            }
            // A successful (even unchanged) response resets the retry back-off.
            ResetBackoff();

            bool polApplied = false;
            lock (StateLock)
            {
                // Accept is given the key ring, the highest revision accepted so far and the build
                // floor; on rejection it returns null and sets polErr.
                var pol = ShopPolicy.Accept(polB64, ShopLicenseKeys.Ring, MaxVersion, out string polErr, BuildStamp.FloorUnix);
                polApplied = pol != null;
                // MaxVersion only grows, via Math.Max.
                if (polApplied) { Policy = pol; LatestPolicyToken = polB64; MaxVersion = Math.Max(MaxVersion, pol.Revision); Recompute(true, false); }
                else
                {
                    // Keep the previous policy and surface the failure.
                    LicenseLog.WriteLog(StringTable.StringResource238(), StringTable.StringResource239(), string.Concat(StringTable.StringResource473(), polErr), null);
                }
            }
            // ConfirmOffline runs outside StateLock and only after a new policy was applied.
            if (polApplied) ConfirmOffline(false);
            // The stamp is updated and true returned even when the policy was rejected, because
            // the server itself answered.
            TouchLocalStamp();
            return true;
        }
        catch (Exception ex)
        {
            // Network, parsing and policy errors all end here with the default back-off.
            LicenseLog.WriteSilentLog(StringTable.StringResource474(), ex);
            ScheduleBackoff(null);
            return false;
        }
    }

    private static async Task<(string, byte[])> FetchPolicyAsync()
    {
        try
        {
            using var resp = await HttpClientInstance.GetAsync(StringTable.StringResource475()).ConfigureAwait(false);
            string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            using var json = JsonDocument.Parse(body);
            var root = json.RootElement;
            // Both the flag and the data object are required; the HTTP status itself is not
            // checked.
            if (!JsonReader.GetFlag(root, StringTable.StringResource470(), false) || !root.TryGetProperty(StringTable.StringResource471(), out var d))
                return (StringTable.StringResource1(), null);
            string polB64 = JsonReader.GetText(d, StringTable.StringResource476());
            string ccB64 = JsonReader.GetText(d, StringTable.StringResource477());
            // Both fields must be non-empty; a malformed base64 payload throws and is caught
            // below, giving the same failure pair.
            return polB64.Length > 0 && ccB64.Length > 0 ? (polB64, Convert.FromBase64String(ccB64)) : (StringTable.StringResource1(), null);
        }
        catch (Exception ex)
        {
            LicenseLog.WriteSilentLog(StringTable.StringResource478(), ex);
            return (StringTable.StringResource1(), null);
        }
    }
}
