using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DeviceSecurity;

namespace SysInfoWpf.Services.Licensing;

/// <summary>
/// The service's plumbing that its other parts call: the shared instance and HTTP client, the
/// load and background cycle, timers, saved state, hardware and clock evidence, and the public
/// names the app's callers use for members that the parts hold under other names.
/// </summary>
public sealed partial class ShopLicenseService
{
    private static readonly Lazy<ShopLicenseService> SharedInstance =
        new(() => new ShopLicenseService(), LazyThreadSafetyMode.ExecutionAndPublication);

    private static readonly HttpClient HttpClientInstance = CreateHttpClient();

    /// <summary>Licence file content, its batch and the machine value (LoadLicenseFiles), read once.</summary>
    private static readonly Lazy<(string, string, string)> BuildInfoLazy =
        new(LoadLicenseFiles, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Prefix every challenge handed to SignDeviceProofAsync must carry (the settings-sync signing
    /// string, PrefsSyncWire.SigningString); anything else is never signed with the device key.
    /// </summary>
    private static readonly byte[] AsciiSeedBytes = Encoding.ASCII.GetBytes("QA98PREFS1|");

    // ---------------------------------------------------------------- public names used by the app

    /// <summary>Signs a settings-sync challenge with the device key: (public key, signature), or
    /// two empty strings when the challenge or the key is refused.</summary>
    public Task<(string publicKey, string signature)> SignDeviceProofAsync(byte[] challenge) => SignChallengeAsync(challenge);

    /// <summary>Refreshes the licence from the server now; true when it is active afterwards.</summary>
    public Task<bool> TryActivateNowAsync() => CheckActiveAsync();

    /// <summary>Activates a licence key (account request with the key as its token).</summary>
    public Task<AccountResult> ActivateKeyAsync(string key) => SubmitAccountRequestAsync(key ?? "");

    // ---------------------------------------------------------------- identity of this copy

    /// <summary>The running app's version (Major.Minor.Build); compared with the policy's version
    /// rules and sent with every request.</summary>
    private static string GetOsName() => LicenseLog.GetVersionString();

    private static string GetMachineName()
    {
        try { return Environment.MachineName ?? ""; }
        catch (Exception) { return ""; }
    }

    // ---------------------------------------------------------------- load and background cycle

    /// <summary>The initial load: saved state first, then keys, hardware, offline sources and policy.</summary>
    private void RunRefreshCycle()
    {
        LoadState();
        InitializeState();
    }

    private void HandleTaskDone(Task load)
    {
        if (load.IsFaulted) LicenseLog.WriteSilentLog("ShopLicense.Load", load.Exception?.GetBaseException());
    }

    /// <summary>After the initial load, the background loop (timers, network hook, first online check) starts.</summary>
    private void OnBackgroundCompleted(Task done)
    {
        try { _ = RunBackgroundLoopAsync(); }
        catch (Exception ex) { LicenseLog.WriteSilentLog("ShopLicense.Background", ex); }
    }

    /// <summary>5-minute timer (RunBackgroundLoopAsync).</summary>
    private void OnSaveTick(object? state) => OnPollTick();

    /// <summary>One-shot retry timer after a network change (OnRetryRequested).</summary>
    private void OnRefreshTick(object? state) => _ = RefreshOnlineAsync(false);

    /// <summary>15-second payment watch timer (WatchForPayment).</summary>
    private void HandleRefreshTick(object? state) => _ = RefreshPolicyAsync();

    /// <summary>Queued by QueueClockSave.</summary>
    private void OnPersistTick(object? state) => SaveState();

    private Task RunCheckAsync() => RecomputeAndSaveAsync(true, false);

    /// <summary>Six-hourly pass for an offline ghost token: its ping to the licence server.</summary>
    private Task SaveAsync() => GhostOfflinePingAsync();

    /// <summary>Applies a session token from an account or Windows sign-in as an account request.</summary>
    private Task<AccountResult> RecomputeAsync(string sessionToken, bool register) => SubmitAccountRequestAsync(sessionToken);

    // ---------------------------------------------------------------- evidence from the machine

    /// <summary>Hashed SMBIOS UUID, system serial and board serial, plus a readable label.</summary>
    private void RefreshHardwareSet()
    {
        string uuid = "", serial = "", board = "", label = "";
        try
        {
            foreach (ManagementObject o in new ManagementObjectSearcher("SELECT UUID, Vendor, Name FROM Win32_ComputerSystemProduct").Get())
            {
                uuid = o["UUID"]?.ToString() ?? "";
                label = ((o["Vendor"]?.ToString() ?? "") + " " + (o["Name"]?.ToString() ?? "")).Trim();
            }
            foreach (ManagementObject o in new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS").Get())
                serial = o["SerialNumber"]?.ToString() ?? "";
            foreach (ManagementObject o in new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard").Get())
                board = o["SerialNumber"]?.ToString() ?? "";
        }
        catch (Exception ex) { LicenseLog.WriteSilentLog("ShopLicense.Hardware", ex); }
        // Each value is hashed under its own label (labels chosen here; the server is not in these sources).
        var set = new ShopHwSet
        {
            Uuid = ShopHw.HashValue("uuid", uuid),
            SystemSerial = ShopHw.HashValue("sys", serial),
            Board = ShopHw.HashValue("board", board)
        };
        lock (StateLock)
        {
            Hardware = set;
            HardwareLabel = label;
            HardwareId = ComputeHardwareHash();
        }
    }

    /// <summary>Newest System event log entry (Unix seconds), the clock-rollback evidence; 0 when unreadable.</summary>
    private static long GetLastEventTime()
    {
        try
        {
            var query = new EventLogQuery("System", PathType.LogName) { ReverseDirection = true };
            using var reader = new EventLogReader(query);
            using EventRecord? rec = reader.ReadEvent();
            if (rec?.TimeCreated is DateTime t) return new DateTimeOffset(t.ToUniversalTime(), TimeSpan.Zero).ToUnixTimeSeconds();
        }
        catch (Exception ex) { LicenseLog.WriteSilentLog("ShopLicense.EventLog", ex); }
        return 0;
    }

    /// <summary>SSID of the connected Wi-Fi network, matched against the policy's shop SSIDs.</summary>
    private static IEnumerable<string> CollectDeviceIds()
    {
        var (ssid, _) = DeviceKeyProvider.ReadConnectedWlanNetwork();
        return string.IsNullOrEmpty(ssid) ? Array.Empty<string>() : new[] { ssid };
    }

    private static string FormatUnixTime(long unix)
    {
        if (unix <= 0) return "—";
        try { return DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"); }
        catch (Exception) { return unix.ToString(); }
    }

    // ---------------------------------------------------------------- saved state

    /// <summary>
    /// Writes the service state as a record (JSON plus an HMAC under the machine key) to the
    /// registry value and the local data file. Failures are logged and ignored.
    /// </summary>
    private void SaveState()
    {
        string text;
        lock (PersistLock)
        {
            Rec rec;
            lock (StateLock)
            {
                rec = new Rec
                {
                    PolicyToken = LatestPolicyToken, LeaseToken = LatestLeaseToken, LicenseKey = LicenseKey,
                    MaxVersion = MaxVersion, HighWaterMark = HighWaterMark, LastSeen = LastSeen,
                    InstallationId = InstallationId, LastCounter = LastCounter, Offline = Offline,
                    ClockSkew = ClockSkew, Disabled = Disabled, WrongSinceOk = EarliestExpiry,
                    EmergencyLockUntil = EmergencyLockUntil
                };
            }
            try { text = FormatRecord(rec); }
            catch (Exception ex) { LicenseLog.WriteSilentLog("ShopLicense.SaveState", ex); return; }
            WriteStoredValue(text);
            try
            {
                string? path = GetLocalDataPath();
                if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllText(path, text, Encoding.ASCII);
                }
            }
            catch (Exception ex) { LicenseLog.WriteSilentLog("ShopLicense.SaveFile", ex); }
        }
    }

    /// <summary>Reads the first saved record that verifies (registry, then local, then common file).</summary>
    private void LoadState()
    {
        try
        {
            string? stored = ReadStoredValue();
            Rec? rec = string.IsNullOrEmpty(stored) ? null : ParseLicenseToken(stored);
            rec ??= ReadRecordFile(GetLocalDataPath());
            rec ??= ReadRecordFile(GetCommonDataPath());
            if (rec == null) return;
            lock (StateLock)
            {
                LatestPolicyToken = rec.PolicyToken; LatestLeaseToken = rec.LeaseToken; LicenseKey = rec.LicenseKey;
                MaxVersion = Math.Max(MaxVersion, rec.MaxVersion);
                HighWaterMark = Math.Max(HighWaterMark, rec.HighWaterMark);
                LastSeen = Math.Max(LastSeen, rec.LastSeen);
                InstallationId = rec.InstallationId; LastCounter = rec.LastCounter; Offline = rec.Offline;
                ClockSkew = rec.ClockSkew; Disabled = rec.Disabled;
                EarliestExpiry = rec.WrongSinceOk; EmergencyLockUntil = rec.EmergencyLockUntil;
            }
        }
        catch (Exception ex) { LicenseLog.WriteSilentLog("ShopLicense.LoadState", ex); }
    }

    private static string FormatRecord(Rec rec)
    {
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(rec, RecJson);
        byte[] mac = HMACSHA256.HashData(GetMachineKey(), body);
        return Convert.ToBase64String(body) + "." + Convert.ToBase64String(mac);
    }

    /// <summary>Parses a saved record; null when it is malformed or its MAC does not match this machine.</summary>
    private static Rec? ParseLicenseToken(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        int dot = text.IndexOf('.');
        if (dot <= 0 || dot == text.Length - 1) return null;
        try
        {
            byte[] body = Convert.FromBase64String(text.Substring(0, dot));
            byte[] mac = Convert.FromBase64String(text.Substring(dot + 1));
            if (!CryptographicOperations.FixedTimeEquals(mac, HMACSHA256.HashData(GetMachineKey(), body))) return null;
            return JsonSerializer.Deserialize<Rec>(body, RecJson);
        }
        catch (Exception) { return null; }
    }

    private static readonly JsonSerializerOptions RecJson = new() { IncludeFields = true };
}
