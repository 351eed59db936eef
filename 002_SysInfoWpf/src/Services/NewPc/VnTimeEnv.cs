/*
 * Implements the clock operations behind IVnTimeEnv, which VnTimeLogic calls. It reads the live
 * and registry time zone and turns off the automatic time zone service. It can set a zone three
 * ways: the Win32 API, tzutil.exe, or direct registry writes; each way except tzutil first loads
 * the target zone's TZI blob from the registry zone database through ReadTzDb. It also configures
 * and resyncs w32time, fetches network UTC and sets the system clock. Network time comes from NTP
 * first, then from HTTP Date headers, and then from HTTPS unless Quick is set; header samples are
 * accepted only when VnTimeLogic.Consensus finds agreement. Most members catch exceptions and
 * return false, an empty string or null instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace SysInfoWpf.Services.NewPc;

/// <summary>
/// Hiện thực cơ chế đồng hồ cho <see cref="VnTimeLogic"/>. Không chứa logic quyết định.
/// </summary>
public sealed class VnTimeEnv : IVnTimeEnv
{
    // ── Win32 P/Invoke ───────────────────────────────────────────────────────────────
    // Các import này cần quyền Administrator để cấu hình múi giờ và đồng bộ giờ.
    // Nếu không đủ quyền hoặc API thất bại, chức năng trả false.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DYNAMIC_TIME_ZONE_INFORMATION
    {
        /// <summary>
        /// The fields are passed by ref with sequential Unicode layout, so their order and the
        /// fixed character counts 32, 32 and 128 must match the native structure exactly;
        /// reordering or resizing them corrupts the call.
        /// </summary>
        public int Bias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]  public string StandardName;
        public SYSTEMTIME StandardDate;
        public int StandardBias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]  public string DaylightName;
        public SYSTEMTIME DaylightDate;
        public int DaylightBias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string TimeZoneKeyName;
        /// <summary>
        /// U1 marshals this as a single byte, matching the one-byte BOOLEAN in the native structure
        /// rather than a four-byte BOOL.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public bool DynamicDaylightTimeDisabled;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SYSTEMTIME
    {
        /// <summary>
        /// The eight ushorts in this order take 16 bytes, the same layout that St decodes from the
        /// TZI blob at offsets 12 and 28.
        /// </summary>
        public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
    }
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetDynamicTimeZoneInformation(ref DYNAMIC_TIME_ZONE_INFORMATION tz);
    /// <summary>
    /// SetSystemTime interprets the structure as UTC, not local time.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetSystemTime(ref SYSTEMTIME st);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, int access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? system, string name, out LUID luid);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES state, int len, IntPtr prev, IntPtr retLen);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    [StructLayout(LayoutKind.Sequential)] private struct LUID { public uint Low; public int High; }
    /// <summary>
    /// This holds one inline LUID_AND_ATTRIBUTES entry, so Count must stay 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct TOKEN_PRIVILEGES { public int Count; public LUID Luid; public int Attr; }

    /// <summary>
    /// It is init-only, so it is fixed when the instance is built. When true, NetworkUtc tries only
    /// the first two NTP hosts with shorter timeouts and skips the HTTPS fallback.
    /// </summary>
    public bool Quick { get; init; }

    // Nguồn giờ qua mạng: NTP trước, HTTP/HTTPS là dự phòng khi port 123 bị chặn.
    private static readonly string[] NtpHosts =
    [
        "time.windows.com",
        "time.google.com",
        "time.cloudflare.com",
        "vn.pool.ntp.org",
        "asia.pool.ntp.org",
    ];

    /// <summary>
    /// These plain HTTP endpoints are queried only for their Date response header; the response
    /// body is ignored.
    /// </summary>
    private static readonly string[] HttpUrls =
    [
        "http://www.msftconnecttest.com/connecttest.txt",
        "http://www.google.com/generate_204",
        "http://cp.cloudflare.com/generate_204",
    ];

    /// <summary>
    /// These are used only when the HTTP samples reach no consensus and Quick is off. They go
    /// through the relaxed certificate check in HttpDate.
    /// </summary>
    private static readonly string[] HttpsUrls =
    [
        "https://www.microsoft.com",
        "https://www.google.com",
        "https://www.cloudflare.com",
    ];

    public bool IsAdmin => ElevationService.IsElevated;

    private const string TzInfoKey = @"SYSTEM\CurrentControlSet\Control\TimeZoneInformation";
    private const string TzDbKey   = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Time Zones\";
    private const string AutoTzKey = @"SYSTEM\CurrentControlSet\Services\tzautoupdate";

    // ── Đọc đồng hồ ──────────────────────────────────────────────────────────────────
    public string LiveTimeZoneId()
    {
        // Clearing the cache makes TimeZoneInfo.Local reflect a zone change made earlier in this
        // same process instead of the value cached at first use.
        try { TimeZoneInfo.ClearCachedData(); return TimeZoneInfo.Local.Id; }
        catch { return ""; }
    }

    public string RegistryTimeZoneId()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(TzInfoKey);
            // The stored string can carry trailing null characters, which would make an Id
            // comparison fail.
            return ((k?.GetValue("TimeZoneKeyName") as string) ?? "").TrimEnd('\0');
        }
        catch { return ""; }
    }

    public bool AutoTimeZoneOn()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(AutoTzKey);
            // A Start value of 4 is the Windows service start type for disabled; a missing key or
            // a non-integer value also counts as off.
            return k?.GetValue("Start") is int start && start != 4;
        }
        catch { return false; }
    }

    public bool DisableAutoTimeZone()
    {
        try
        {
            // Tắt dịch vụ tự cập nhật múi giờ.
            Run("sc.exe", "stop tzautoupdate", 8000);
            // sc.exe requires the space after "start=". Exit codes from both Run calls are
            // ignored.
            Run("sc.exe", "config tzautoupdate start= disabled", 8000);
            // Start is also written directly, and the result comes from reading the value back
            // through AutoTimeZoneOn rather than from sc.exe.
            using (var k = Registry.LocalMachine.OpenSubKey(AutoTzKey, true))
                k?.SetValue("Start", 4, RegistryValueKind.DWord);
            return !AutoTimeZoneOn();
        }
        catch (Exception e) { Diag.Silent("VnTime.AutoTz", e); return false; }
    }

    // ── Ghi đồng hồ ──────────────────────────────────────────────────────────────────
    private static bool EnablePrivilege(string name)
    {
        // Bật một đặc quyền trong access token của tiến trình. Trả false nếu không bật được.
        if (!OpenProcessToken(GetCurrentProcess(), 0x20 /*TOKEN_ADJUST_PRIVILEGES*/ | 0x8, out var token)) return false;
        try
        {
            if (!LookupPrivilegeValue(null, name, out var luid)) return false;
            var tp = new TOKEN_PRIVILEGES { Count = 1, Luid = luid, Attr = 0x2 /*SE_PRIVILEGE_ENABLED*/ };
            // AdjustTokenPrivileges can return true without assigning the privilege, so the last
            // error must also be zero. Callers ignore this result and let the following Set call
            // report failure.
            return AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero)
                   && Marshal.GetLastWin32Error() == 0;
        }
        finally { CloseHandle(token); }
    }

    /// <summary>Đọc TZI (REG_BINARY 44 byte) và tên hiển thị của múi giờ <paramref name="id"/>.</summary>
    private static bool ReadTzDb(string id, out byte[]? tzi, out string std, out string dlt)
    {
        // The TZI layout is three Int32 biases (Bias, StandardBias, DaylightBias) at 0, 4 and 8,
        // then StandardDate at 12 and DaylightDate at 28, 16 bytes each, for 44 bytes total.
        tzi = null; std = dlt = "";
        using var k = Registry.LocalMachine.OpenSubKey(TzDbKey + id);
        if (k is null) return false;
        tzi = k.GetValue("TZI") as byte[];
        // The MUI_ values are preferred, and the plain Std and Dlt names are the fallback; an
        // empty string is used when neither exists.
        std = k.GetValue("MUI_Std") as string ?? k.GetValue("Std") as string ?? "";
        dlt = k.GetValue("MUI_Dlt") as string ?? k.GetValue("Dlt") as string ?? "";
        // The method returns false when the zone key is missing or TZI is shorter than 44 bytes,
        // so callers can index up to byte 43 safely.
        return tzi is { Length: >= 44 };
    }

    /// <summary>
    /// The method decodes eight consecutive 16-bit fields starting at offset o, in machine byte
    /// order.
    /// </summary>
    private static SYSTEMTIME St(byte[] b, int o) => new()
    {
        wYear = BitConverter.ToUInt16(b, o + 0), wMonth = BitConverter.ToUInt16(b, o + 2),
        wDayOfWeek = BitConverter.ToUInt16(b, o + 4), wDay = BitConverter.ToUInt16(b, o + 6),
        wHour = BitConverter.ToUInt16(b, o + 8), wMinute = BitConverter.ToUInt16(b, o + 10),
        wSecond = BitConverter.ToUInt16(b, o + 12), wMilliseconds = BitConverter.ToUInt16(b, o + 14),
    };

    public bool SetTimeZoneApi(string id)
    {
        // Ghi giá trị TIME_ZONE_INFORMATION động cho múi giờ đích.
        try
        {
            if (!ReadTzDb(id, out var tzi, out var std, out var dlt)) return false;
            EnablePrivilege("SeTimeZonePrivilege");
            var d = new DYNAMIC_TIME_ZONE_INFORMATION
            {
                Bias = BitConverter.ToInt32(tzi!, 0),
                StandardBias = BitConverter.ToInt32(tzi!, 4),
                DaylightBias = BitConverter.ToInt32(tzi!, 8),
                StandardDate = St(tzi!, 12),
                DaylightDate = St(tzi!, 28),
                StandardName = Trunc(std, 31), DaylightName = Trunc(dlt, 31),
                TimeZoneKeyName = id, DynamicDaylightTimeDisabled = false,
            };
            // The error code is read right after the call, before any other interop can overwrite
            // it.
            var ok = SetDynamicTimeZoneInformation(ref d);
            if (!ok) Diag.Log("VnTime", "Warn", "SetDynamicTimeZoneInformation err=" + Marshal.GetLastWin32Error(), null);
            return ok;
        }
        catch (Exception e) { Diag.Silent("VnTime.Api", e); return false; }
    }

    private static string Trunc(string s, int n) => s.Length <= n ? s : s[..n];
    public bool SetTimeZoneTzutil(string id)
    {
        try
        {
            if (string.IsNullOrEmpty(id) || id.IndexOfAny(new[] { '"', '\\' }) >= 0) return false;
            // Only exit code 0 counts as success. The -1 returned when tzutil cannot start and the
            // -2 returned on timeout both fail.
            return Run(Path.Combine(Environment.SystemDirectory, "tzutil.exe"), "/s \"" + id + "\"", 10000) == 0;
        }
        catch (Exception e) { Diag.Silent("VnTime.Tzutil", e); return false; }
    }

    public bool SetTimeZoneRegistry(string id)
    {
        // Ghi thẳng múi giờ đích vào registry.
        try
        {
            if (!ReadTzDb(id, out var tzi, out var std, out var dlt)) return false;
            // CreateSubKey opens the key with write access, or creates it if it is missing.
            using var k = Registry.LocalMachine.CreateSubKey(TzInfoKey)!;
            var bias = BitConverter.ToInt32(tzi!, 0);
            k.SetValue("Bias", bias, RegistryValueKind.DWord);
            // ActiveTimeBias is set to the standard bias whether or not daylight time is currently
            // in effect.
            k.SetValue("ActiveTimeBias", bias, RegistryValueKind.DWord);
            k.SetValue("StandardBias", BitConverter.ToInt32(tzi!, 4), RegistryValueKind.DWord);
            k.SetValue("DaylightBias", BitConverter.ToInt32(tzi!, 8), RegistryValueKind.DWord);
            // The range slices copy out the two 16-byte SYSTEMTIME blobs unchanged, at 12..28 and
            // 28..44.
            k.SetValue("StandardStart", tzi![12..28], RegistryValueKind.Binary);
            k.SetValue("DaylightStart", tzi![28..44], RegistryValueKind.Binary);
            k.SetValue("StandardName", std, RegistryValueKind.String);
            k.SetValue("DaylightName", dlt, RegistryValueKind.String);
            k.SetValue("TimeZoneKeyName", id, RegistryValueKind.String);
            k.SetValue("DynamicDaylightTimeDisabled", 0, RegistryValueKind.DWord);
            return true;
        }
        catch (Exception e) { Diag.Silent("VnTime.Registry", e); return false; }
    }

    // ── Dịch vụ đồng bộ giờ ──────────────────────────────────────────────────────────
    public void EnsureTimeService()
    {
        // 1) Bật dịch vụ w32time.
        Run("sc.exe", "config w32time start= auto", 8000);
        // All results here are ignored, and each registry write is wrapped on its own, so one
        // failure does not stop the remaining steps.
        Run("net.exe", "start w32time", 15000);
        // 2) Cấu hình NTP client, danh sách máy chủ rồi đồng bộ lại.
        try { using var k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\W32Time\Parameters")!; k.SetValue("Type", "NTP", RegistryValueKind.String); } catch { }
        // The interval is 3600 seconds, and it applies because each peer below carries flag 0x1.
        try { using var k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\W32Time\TimeProviders\NtpClient")!; k.SetValue("SpecialPollInterval", 3600, RegistryValueKind.DWord); } catch { }
        // 0x9 combines the special-interval flag 0x1 with client mode 0x8 for each peer.
        Run("w32tm.exe", "/config /manualpeerlist:\"time.windows.com,0x9 time.google.com,0x9 time.cloudflare.com,0x9 vn.pool.ntp.org,0x9 asia.pool.ntp.org,0x9\" /syncfromflags:manual /update", 15000);
        Run("w32tm.exe", "/resync /force", 20000);
    }

    public (DateTime now, string source)? NetworkUtc()
    {
        // Thử NTP trước; nếu không được thì lấy đồng thuận từ header Date của HTTP (và HTTPS khi không ở chế độ Quick).
        foreach (var h in Quick ? NtpHosts[..2] : NtpHosts)
        { var u = Ntp(h, Quick ? 1500 : 2500); if (u is { } dt && VnTimeLogic.Plausible(dt)) return (dt, "NTP " + h); }
        // Each sample is stored as an offset from the local clock at the moment it was taken, so
        // samples fetched seconds apart remain comparable.
        var http = new System.Collections.Generic.List<(double Offset, string Source)>();
        foreach (var url in HttpUrls)
        { var u = HttpDate(url, false); if (u is { } dt && VnTimeLogic.Plausible(dt)) http.Add(((dt - DateTime.UtcNow).TotalSeconds, "HTTP " + new Uri(url).Host)); }
        // Chỉ nhận khi các mẫu khớp nhau trong 120s; nếu HTTP chưa đủ đồng thuận thì thử thêm HTTPS.
        if (!Quick)
        {
            double? quorum = VnTimeLogic.Consensus(http.Select(o => o.Offset), 120);
            if (quorum is null)
                foreach (var url in HttpsUrls)
                { var u = HttpDate(url, true); if (u is { } dt && VnTimeLogic.Plausible(dt)) http.Add(((dt - DateTime.UtcNow).TotalSeconds, "HTTPS " + new Uri(url).Host)); }
        }
        var http80 = VnTimeLogic.Consensus(http.Select(o => o.Offset), 120);
        // The returned time is the current clock plus the agreed offset, computed at return time.
        // For example, if Consensus gives 30 for offsets 30, 31 and 500, then best is the 30
        // sample, support is 2, and the label ends in "(+1)".
        if (http80 is { } sys)
        { var best = http.OrderBy(o => Math.Abs(o.Offset - sys)).First().Source; var support = http.Count(o => Math.Abs(o.Offset - sys) <= 120); return (DateTime.UtcNow.AddSeconds(sys), best + " (+" + (support - 1) + ")"); }
        // A null result means there was no plausible NTP reply and no agreeing header samples.
        return null;
    }

    /// <summary>NTP v3 chế độ 3 qua port 123, đọc Transmit timestamp ở byte 40–47. Null nếu lỗi/hết giờ.</summary>
    private static DateTime? Ntp(string host, int timeoutMs)
    {
        try
        {
            var msg = new byte[48];
            // This byte is 0x1B, a version-3 client request; the other 47 bytes stay zero.
            msg[0] = 0b00_011_011; // LI=0, VN=3, Mode=3 (client)
            using var udp = new UdpClient();
            udp.Client.ReceiveTimeout = timeoutMs;
            udp.Client.SendTimeout = timeoutMs;
            udp.Connect(host, 123);
            var sw = Stopwatch.StartNew(); // nửa RTT được cộng bù vào mốc thời gian
            udp.Send(msg, msg.Length);
            IPEndPoint? ep = null;
            // When ReceiveTimeout expires, Receive throws; the catch below turns that into null.
            var resp = udp.Receive(ref ep);
            if (resp.Length < 48) return null;
            // Bytes 40 to 43 are big-endian seconds since 1900-01-01 UTC, and bytes 44 to 47 are
            // the binary fraction of a second.
            ulong secs = (ulong)resp[40] << 24 | (ulong)resp[41] << 16 | (ulong)resp[42] << 8 | resp[43];
            ulong frac = (ulong)resp[44] << 24 | (ulong)resp[45] << 16 | (ulong)resp[46] << 8 | resp[47];
            // Zero seconds means the server sent no transmit timestamp.
            if (secs == 0) return null;
            var t = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(secs);
            // The fraction is scaled by 2^32, so 0x80000000 adds 500 ms. Half of the measured
            // send-to-receive time is then added, which assumes equal delay each way.
            return t.AddMilliseconds(frac * 1000d / 0x1_0000_0000L) + TimeSpan.FromTicks(sw.Elapsed.Ticks / 2);
        }
        catch { return null; }
    }

    /// <summary>Header Date của một phản hồi HTTP = giờ hiện tại, chính xác tới giây.</summary>
    private static DateTime? HttpDate(string url, bool tls)
    {
        try
        {
            // The callback accepts chain errors only when every status is limited to the time and
            // revocation flags; a name mismatch or any other chain problem still rejects the
            // server.
            using var handler = new HttpClientHandler();
            // Đồng hồ máy sai có thể làm chứng chỉ bị coi là hết hạn; chỉ bỏ qua lỗi về thời gian/thu hồi.
            if (tls) handler.ServerCertificateCustomValidationCallback = (_, _, chain, errors) =>
                errors == SslPolicyErrors.None
                || (errors == SslPolicyErrors.RemoteCertificateChainErrors && chain is not null
                    && chain.ChainStatus.All(s => (s.Status & ~(X509ChainStatusFlags.NotTimeValid | X509ChainStatusFlags.NotTimeNested
                        | X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation)) == 0));
            // A HEAD request with a five-second timeout fetches only the headers. The Date header
            // has one-second resolution, so sub-second accuracy is lost.
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
            http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "EVVOVO-Time/1");
            using var req = new HttpRequestMessage(HttpMethod.Head, url);
            // The call blocks synchronously on the async send, so it waits up to the timeout on
            // the calling thread.
            using var resp = http.SendAsync(req).GetAwaiter().GetResult();
            // A response without a Date header yields null, just like a failed request.
            return resp.Headers.Date?.UtcDateTime;
        }
        catch { return null; }
    }

    /// <summary>Giờ UTC hiện tại của máy.</summary>
    public DateTime UtcNow => DateTime.UtcNow;

    /// <summary>
    /// The fields of u are copied as they are and its Kind is not checked, so the caller must pass
    /// UTC.
    /// </summary>
    public bool SetSystemUtc(DateTime u)
    {
        try
        {
            EnablePrivilege("SeSystemtimePrivilege");
            var st = new SYSTEMTIME
            {
                wYear = (ushort)u.Year, wMonth = (ushort)u.Month, wDay = (ushort)u.Day,
                wHour = (ushort)u.Hour, wMinute = (ushort)u.Minute, wSecond = (ushort)u.Second,
                wMilliseconds = (ushort)u.Millisecond,
            };
            return SetSystemTime(ref st);
        }
        catch (Exception e) { Diag.Silent("VnTime.SetClock", e); return false; }
    }

    // ── Tiến trình ───────────────────────────────────────────────────────────────────
    private static int Run(string exe, string args, int timeoutMs)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args)
            { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi);
            if (p is null) return -1;
            // Draining both redirected streams keeps the child process from blocking on a full
            // pipe; the returned tasks are discarded.
            p.StandardOutput.ReadToEndAsync(); p.StandardError.ReadToEndAsync();
            // The method returns -2 on timeout and -1 when the process cannot start or an
            // exception occurs; otherwise it returns the real exit code.
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return -2; }
            return p.ExitCode;
        }
        catch { return -1; }
    }

    /// <summary>
    /// Đo nhanh (chế độ Quick) múi giờ hiện tại, trạng thái tự chỉnh múi giờ và độ lệch đồng hồ so với giờ mạng.
    /// </summary>
    public static (string tz, bool auto, double? drift) Probe()
    {
        var env = new VnTimeEnv { Quick = true };
        var net = env.NetworkUtc();
        // A positive drift means the local clock is ahead; for example, a local clock of 12:00:10
        // against network 12:00:00 gives +10. Drift is null when no network time was obtained.
        var drift = net is { } n ? (DateTime.UtcNow - n.now).TotalSeconds : (double?)null;
        return (env.LiveTimeZoneId(), env.AutoTimeZoneOn(), drift);
    }
}
