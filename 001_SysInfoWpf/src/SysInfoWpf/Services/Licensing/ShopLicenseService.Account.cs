/*
 * Signs a user in for a subscription through a remote licensing service, either with email and
 * password or by polling for a device approval. Either way, the returned session token is turned
 * into a license result through RecomputeAsync. Both paths first start the shared background load
 * and await it, ignoring any failure, so the refresh has settled before any sign-in request is
 * sent. Failures come back as an AccountResult rather than as exceptions: Reason is set to
 * "validation", "account" or "network", with a user-facing Message.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DeviceSecurity;

namespace SysInfoWpf.Services.Licensing;

public sealed partial class ShopLicenseService
{
    /// <summary>
    /// Dual COM interface bound by its GUID; Lookup takes an index and may return null.
    /// </summary>
    [ComImport]
    [Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface IComLicenseLookup
    {
        [DispId(1)]
        IComLicenseEntry? Lookup(int databaseIndex);
    }

    [ComImport]
    [Guid("DCB00002-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface IComIdentity
    {
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetText();
    }

    /// <summary>
    /// Input is checked locally before any network call. For example, "a@b" fails because its
    /// length of 3 is below 5, and an otherwise valid email with a 7-character password fails the
    /// length rule. Register and sign-in post to different endpoints. On success, the display name
    /// comes from the caller's input when registering and from the server otherwise.
    /// </summary>
    public async Task<AccountResult> SignInForSubscriptionAsync(string? email, string? password, bool register, string? displayName = null, string? twoFactorCode = null)
    {
        var result = new AccountResult();
        try
        {
            email = (email ?? string.Empty).Trim();
            password = password ?? string.Empty;
            // IndexOf('@') < 1 rejects addresses with no '@' and those that start with it, such as
            // "@host.io".
            if (email.Length < 5 || email.IndexOf('@') < 1)
            {
                result.Reason = "validation";
                result.Message = "Enter a valid email address.";
                return result;
            }
            if (password.Length < 8)
            {
                result.Reason = "validation";
                result.Message = "Password must be at least 8 characters.";
                return result;
            }

            // The refresh failure is swallowed so that a failed background load does not block
            // signing in.
            EnsureLoadStarted();
            try
            {
                await RefreshTask.ConfigureAwait(false);
            }
            catch (Exception)
            {
            }

            string json;
            // The inner writer's using closes first so its output is flushed into the stream
            // before ToArray reads it. Utf8JsonWriter escapes the email and password.
            using (var payload = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(payload))
                {
                    writer.WriteStartObject();
                    writer.WriteString("email", email);
                    writer.WriteString("password", password);
                    if (register && !string.IsNullOrWhiteSpace(displayName))
                        writer.WriteString("display_name", displayName.Trim());
                    // When registering, two_factor_code is always sent, as an empty string if the
                    // caller gave none.
                    if (register) writer.WriteString("two_factor_code", (twoFactorCode ?? string.Empty).Trim());
                    writer.WriteEndObject();
                }
                json = Encoding.UTF8.GetString(payload.ToArray());
            }

            string token;
            string displayNameResult;
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            using (var response = await HttpClientInstance.PostAsync("https://licensing.example/api/v1/auth/" + (register ? "register" : "account"), content).ConfigureAwait(false))
            {
                var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                // A missing "ok" counts as false, so any response without ok:true is handled as an
                // error.
                if (!JsonReader.GetFlag(root, "ok", false))
                {
                    var err = root.TryGetProperty("error", out var ee) ? JsonReader.GetText(ee, "kind") : string.Empty;
                    var msg = root.TryGetProperty("error", out var em) ? JsonReader.GetText(em, "message") : string.Empty;
                    result.Reason = "account";
                    // Maps known server error kinds to fixed messages and otherwise relays the
                    // server's message. An unknown kind with no message falls back to the status
                    // code, so a 502 gives "...(HTTP 502)."
                    static string relayMessage(string kind, string message, int statusCode) => kind switch
                    {
                        "invalid_credentials" => "Email or password is not correct.",
                        "email_in_use" => "That email is already registered. Sign in instead.",
                        "email_not_verified" => "Verify your email first. We sent a code to your inbox.",
                        "http_409" => "The sign-in service is unavailable. Please try again later.",
                        _ when message.Length > 0 => message,
                        _ => "Unable to verify your account right now (HTTP " + statusCode.ToString() + ")."
                    };
                    result.Message = relayMessage(err, msg, (int)response.StatusCode);
                    return result;
                }

                // The TryGetProperty result is ignored. A missing "data" object or token ends up
                // as an empty token, which the check below handles.
                root.TryGetProperty("data", out var wallet);
                token = JsonReader.GetText(wallet, "session_token");
                displayNameResult = register ? (displayName ?? string.Empty).Trim() : JsonReader.GetText(wallet, "display_name");
            }

            if (string.IsNullOrEmpty(token))
            {
                result.Reason = "account";
                result.Message = "We could not sign in right now. Please try again.";
                return result;
            }
            // RecomputeAsync builds the returned result; only DisplayName is set on it afterwards.
            var signInResult = await RecomputeAsync(token, register).ConfigureAwait(false);
            signInResult.DisplayName = displayNameResult;
            return signInResult;
        }
        catch (Exception ex)
        {
            // Any exception, including a non-JSON response body that makes JsonDocument.Parse
            // throw, is reported as "network".
            LicenseLog.WriteSilentLog("RelayLogin", ex);
            result.Reason = "network";
            result.Message = "We could not sign in right now. Please check your connection and try again.";
        }
        return result;
    }

    public async Task<AccountResult> SignInWithOsAccountAsync(Action<string> showSecurityCode, CancellationToken cancellation = default)
    {
        var result = new AccountResult();
        // The code shown to the user is the hex form of 32 random bytes, sent as device_public_key
        // so the server can match the approval to this request.
        var devicePublicKey = ShopHex.ToHex(RandomNumberGenerator.GetBytes(32));
        try
        {
            EnsureLoadStarted();
            try
            {
                await RefreshTask.ConfigureAwait(false);
            }
            catch (Exception)
            {
            }

            showSecurityCode($"Security code: {devicePublicKey}");
            // 300000 ms is five minutes. TickCount64 is unaffected by wall-clock changes. With a
            // 2-second delay per attempt, this allows at most about 150 polls, fewer when requests
            // are slow.
            var deadline = Environment.TickCount64 + 300000;
            var start = "{\"purpose\":\"account-subscription\",\"device_public_key\":" + JsonSerializer.Serialize(devicePublicKey) + "}";
            do
            {
                // The delay comes before each request, so the first poll goes out 2 seconds after
                // the code is shown. Cancelling here throws OperationCanceledException.
                await Task.Delay(2000, cancellation).ConfigureAwait(false);
                try
                {
                    using var content = new StringContent(start, Encoding.UTF8, "application/json");
                    using var response = await HttpClientInstance.PostAsync("https://licensing.example/api/v1/challenges", content, cancellation).ConfigureAwait(false);
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    using var doc = JsonDocument.Parse(text);
                    var root = doc.RootElement;
                    if (!JsonReader.GetFlag(root, "ok", false))
                    {
                        var kind = root.TryGetProperty("error", out var ee) ? JsonReader.GetText(ee, "kind") : string.Empty;
                        // In a do-while loop, continue jumps to the deadline check, so a pending
                        // approval keeps the polling going until time runs out.
                        if (kind == "login_pending" || kind == "http_409")
                            continue;
                        result.Reason = "account";
                        result.Message = root.TryGetProperty("error", out var bad) && JsonReader.GetText(bad, "message").Length > 0 ? JsonReader.GetText(bad, "message") : "Windows sign-in could not be started. Please try again.";
                        return result;
                    }
                    root.TryGetProperty("data", out var data);
                    var sessionToken = JsonReader.GetText(data, "session_token");
                    // A success response without a token is treated as still pending.
                    if (sessionToken.Length == 0)
                        continue;
                    result = await RecomputeAsync(sessionToken, false).ConfigureAwait(false);
                    result.Email = JsonReader.GetText(data, "email");
                    result.DisplayName = JsonReader.GetText(data, "display_name");
                    return result;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the outer handler reports "Sign-in was
                    // cancelled." instead of logging it as a poll error.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other per-attempt error is logged and polling continues.
                    LicenseLog.WriteSilentLog("RelayOsLoginPoll", ex);
                }
            } while (Environment.TickCount64 < deadline);
            // Reached only when the deadline passes without a token or a terminal error.
            result.Reason = "account";
            result.Message = "No Windows sign-in request was accepted. Choose Use Windows sign-in again and approve the request in Contoso Hub login.";
        }
        catch (OperationCanceledException)
        {
            result.Reason = "validation";
            result.Message = "Sign-in was cancelled.";
        }
        catch (Exception ex)
        {
            LicenseLog.WriteSilentLog("RelayOsLogin", ex);
            result.Reason = "network";
            result.Message = "We could not sign in right now. Please check your connection and try again.";
        }
        return result;
    }
}
