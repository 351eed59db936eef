/*
 * Two separate pieces of code live here. NativeGpuLoad starts a background thread that loads the
 * GPU with a Direct3D 11 compute shader, and Start blocks until that thread signals it is ready or
 * has failed. BlVolume, BitLockerLogic and BitLockerProtectors are pure rules for BitLocker. They
 * turn WMI-style volume fields and manage-bde text into drive states and protector kinds. From
 * those they build an ordered turn-off plan, progress figures and bilingual guard messages. The
 * guard messages refuse to act on drives that already have BitLocker or have user-set protectors.
 */
using System.Runtime.InteropServices;

namespace SysInfoWpf.Services;

/// <summary>
/// Tạo tải GPU bằng compute shader Direct3D 11 cho bài test pin.
/// <c>pct</c> được giới hạn trong khoảng 1–100.</summary>
sealed partial class NativeGpuLoad : IDisposable
{
    // ---- Hằng số DXGI / Direct3D 11 ------------------------------------------
    const int DXGI_ERROR_NOT_FOUND = unchecked((int)0x887A0002);
    const uint D3D_DRIVER_TYPE_UNKNOWN = 0;   // adapter != null → bắt buộc phải là UNKNOWN
    const uint D3D_DRIVER_TYPE_HARDWARE = 1;
    /// <summary>
    /// 0xb000 is the standard D3D_FEATURE_LEVEL_11_0 value; compute shaders with RWStructuredBuffer
    /// need at least this level.
    /// </summary>
    const uint D3D_FEATURE_LEVEL_11_0 = 0xb000;
    const uint D3D11_SDK_VERSION = 7;
    const uint ADAPTER_FLAG_SOFTWARE = 0x2;

    /// <summary>
    /// Must equal the [numthreads(256,1,1)] in Hlsl, or group counts computed from it would not
    /// match the threads the shader actually runs.
    /// </summary>
    const int ThreadsPerGroup = 256;
    const int ShaderLoops = 1024;
    /// <summary>
    /// 65535 is the Direct3D 11 limit on thread groups per dispatch dimension.
    /// </summary>
    const int MaxGroups = 65535;

    /// <summary>
    /// Static, so a single value is shared by every instance and every thread.
    /// </summary>
    static byte[]? _bytecode;
    readonly int _pct;
    readonly BatteryTestProfile? _profile;

    /// <summary>
    /// Each thread gets its own copy, starting false on every new thread.
    /// </summary>
    [ThreadStatic]
    static bool _sawVirtualGpu;

    [DllImport("dxgi.dll")]
    static extern int CreateDXGIFactory1(ref Guid riid, out nint ppFactory);

    [DllImport("d3d11.dll")]
    static unsafe extern int D3D11CreateDevice(nint pAdapter, uint driverType, nint software, uint flags,
        uint* pFeatureLevels, uint featureLevels, uint sdkVersion,
        out nint ppDevice, out uint pFeatureLevel, out nint ppImmediateContext);

    /// <summary>
    /// The LPStr marshalling passes the source name, entry point and target as ANSI strings, as
    /// D3DCompile expects. Compiled code and any error text come back as blob pointers in ppCode
    /// and ppErrorMsgs.
    /// </summary>
    [DllImport("d3dcompiler_47.dll")]
    static unsafe extern int D3DCompile(
        byte* pSrcData, nuint srcDataSize, [MarshalAs(UnmanagedType.LPStr)] string pSourceName,
        nint pDefines, nint pInclude,
        [MarshalAs(UnmanagedType.LPStr)] string pEntrypoint, [MarshalAs(UnmanagedType.LPStr)] string pTarget,
        uint flags1, uint flags2, out nint ppCode, out nint ppErrorMsgs);

    // ---- Con trỏ hàm thứ index trong vtable của một đối tượng COM ------------
    static unsafe void* VT(nint obj, int index)
    {
        // The first pointer-sized word of a COM object is its vtable pointer; indexing that table
        // gives the method slot, e.g. index 0 is QueryInterface.
        void* vtbl = *(void**)obj.ToPointer();
        return ((void**)vtbl)[index];
    }

    readonly ManualResetEventSlim _ready = new(false);
    /// <summary>
    /// pct is clamped so 0 becomes 1 and 150 becomes 100.
    /// </summary>
    NativeGpuLoad(int pct, BatteryTestProfile? profile) { _pct = Math.Max(1, Math.Min(100, pct)); _profile = profile; }

    /// <summary>
    /// Blocks the caller up to 15 seconds until the worker signals _ready. On timeout or a recorded
    /// _error the instance is disposed before throwing, so the caller never receives a half-started
    /// load.
    /// </summary>
    public static IDisposable Start(int pct, BatteryTestProfile? profile)
    {
        var load = new NativeGpuLoad(pct, profile);
        load._thread = new Thread(load.Run) { IsBackground = true, Name = "BatteryTest-GpuLoad", Priority = ThreadPriority.Normal };
        load._thread.Start();
        // The _error check runs only after the wait succeeds, so it sees whatever the worker
        // stored before signalling.
        if (!load._ready.Wait(15000))
        {
            load.Dispose();
            throw new TimeoutException("Khởi tạo thiết bị Direct3D 11 quá lâu.");
        }
        if (load._error != null)
        {
            var msg = load._error;
            load.Dispose();
            throw new InvalidOperationException(msg);
        }
        return load;
    }

    /// <summary>
    /// Repeated calls return at once because of _disposed. _stop is raised before the join, so a
    /// worker that reads it can leave within the 4-second wait. _ready is disposed only after that
    /// wait.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _stop = true;
        try { _thread?.Join(4000); }
        catch (Exception ex) { Diag.Silent("BatteryTestEngine.Catch", ex); }
        try { _ready.Dispose(); }
        catch (Exception ex) { Diag.Silent("BatteryTestEngine.Catch", ex); }
    }

    #region GPU load
    Thread? _thread;
    /// <summary>
    /// volatile so a write from Dispose on another thread is seen by the worker without caching.
    /// </summary>
    volatile bool _stop;
    string? _error;
    bool _disposed;
    #endregion

    static readonly Guid IID_IDXGIFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");

    /// <summary>
    /// Each thread runs ShaderLoops iterations of dependent mad/sin/cos math, so cost per dispatch
    /// grows with the loop count. The write index id.x &amp; 1023 wraps, so the buffer needs only
    /// 1024 float4 elements however many groups run (e.g. id 1025 writes slot 1).
    /// </summary>
    static readonly string Hlsl =
        "RWStructuredBuffer<float4> o : register(u0);\n" +
        "[numthreads(256,1,1)]\n" +
        "void main(uint3 id : SV_DispatchThreadID)\n" +
        "{\n" +
        "  float4 a = float4(frac(id.x * 0.0001f) + 0.5f, 0.9f, 1.1f, 0.7f);\n" +
        "  float4 b = float4(0.3f, 0.6f, 0.8f, 1.2f);\n" +
        "  float4 c = float4(0.11f, 0.22f, 0.33f, 0.44f);\n" +
        "  [loop] for (int i = 0; i < " + ShaderLoops.ToString() + "; i++)\n" +
        "  {\n" +
        "    a = mad(a, b, c);\n" +
        "    b = mad(b, a, c);\n" +
        "    a = sin(a);\n" +
        "    b = cos(b);\n" +
        "    c = mad(c, 0.999f, a * b * 0.001f);\n" +
        "  }\n" +
        "  o[id.x & 1023] = a + b + c;\n" +
        "}\n";

    static readonly object _bcLock = new();

    /// <summary>
    /// Field order and types mirror DXGI_ADAPTER_DESC1: 128 UTF-16 chars, then IDs, then
    /// pointer-sized memory sizes. Flags is where the ADAPTER_FLAG_SOFTWARE bit (0x2) appears.
    /// </summary>
    unsafe struct AdapterDesc1
    {
        public fixed char Description[128];
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        public nuint DedicatedVideoMemory;
        public nuint DedicatedSystemMemory;
        public nuint SharedSystemMemory;
        public long AdapterLuid;
        public uint Flags;
    }

    /// <summary>
    /// Mirrors D3D11_BUFFER_DESC field for field; the order must not change because the struct is
    /// read by native code.
    /// </summary>
    struct BufferDesc
    {
        public uint ByteWidth;
        public uint Usage;
        public uint BindFlags;
        public uint CpuAccessFlags;
        public uint MiscFlags;
        public uint StructureByteStride;
    }

    struct QueryDesc
    {
        public uint Query;
        public uint MiscFlags;
    }

    /// <summary>
    /// Mirrors the buffer form of D3D11_UNORDERED_ACCESS_VIEW_DESC, where FirstElement, NumElements
    /// and Flags follow the format and dimension.
    /// </summary>
    struct UavDesc
    {
        public uint Format;
        public uint ViewDimension;
        public uint FirstElement;
        public uint NumElements;
        public uint Flags;
    }
}

/// <summary>
/// Integer and percent fields use -1 for a value that was not read. OffProgressPercent treats a
/// negative Percent as 0% progress.
/// </summary>
public sealed class BlVolume
{
    public string Drive = "";
    public string DeviceId = "";
    public string Label = "";
    public int VolumeType = -1;
    public int Protection = -1;     // ProtectionStatus (0 = TẮT, 1 = BẬT)
    public int Conversion = -1;     // ConversionStatus
    public double Percent = -1;     // EncryptionPercentage
    public int Lock = -1;           // LockStatus (1 = khoá)
    public double SizeGb;
    public bool AutoUnlock;
    public List<string> RecoveryKeys = new();
    /// <summary>
    /// A null list reaches Classify as Unknown, which HasUserSet reports as false. PlanTurnOffAll
    /// therefore plans steps for drives whose protectors could not be read.
    /// </summary>
    public List<BitLockerProtectors.Kind>? Protectors; // null = không đọc được
}

/// <summary>
/// Luật nghiệp vụ BitLocker dưới dạng hàm thuần, không đụng tới ổ đĩa thật.</summary>
public static class BitLockerLogic
{
    public enum DriveState { Off, Encrypted, Encrypting, Decrypting, EncryptPaused, DecryptPaused, Locked, Unknown }

    public enum StepKind
    {
        NeedUnlock,             // ổ đang khoá → cần mở khoá
        ResumeDecrypt,          // đang giải mã nhưng bị tạm dừng → tiếp tục
        ClearAutoUnlock,        // bỏ AutoUnlockKey trước khi giải mã
        Decrypt,                // giải mã ổ
        AlreadyDecrypting,      // đã đang giải mã → không làm gì thêm
    }

    public sealed class Step
    {
        public StepKind Kind;
        public string? Drive;
        public override string ToString() => $"{Kind} {Drive}";
    }

    /// <summary>
    /// A lock reading of 1 wins over everything else. With conversion 0, Protection 1 gives
    /// Encrypted, but Off needs both Protection 0 and Lock 0. For example, Conversion 0, Protection
    /// 0, Lock -1 gives Unknown. Codes above 5 or negative also give Unknown.
    /// </summary>
    public static DriveState StateOf(BlVolume? v)
    {
        if (v is null) return DriveState.Unknown;
        if (v.Lock == 1) return DriveState.Locked;

        var conversion = v.Conversion;
        if (conversion == 0)
        {
            // Tin ProtectionStatus; nếu chưa rõ thì coi là chưa biết
            switch (v.Protection)
            {
                case 1:
                    return DriveState.Encrypted;
                case 0 when v.Lock == 0:
                    return DriveState.Off;
                default:
                    return DriveState.Unknown;
            }
        }
        return conversion switch
        {
            1 => DriveState.Encrypted,      // FullyEncrypted
            2 => DriveState.Encrypting,
            3 => DriveState.Decrypting,
            4 => DriveState.EncryptPaused,
            5 => DriveState.DecryptPaused,
            _ => DriveState.Unknown,
        };
    }

    public static bool IsFullyOff(BlVolume? v) => StateOf(v) == DriveState.Off;

    /// <summary>
    /// Lập kế hoạch tắt BitLocker cho các ổ cho phép can thiệp.
    /// KHÔNG đụng tới ổ nào có bộ bảo vệ do người dùng đặt — xem
    /// <see cref="BitLockerProtectors"/>.</summary>
    public static List<Step> PlanTurnOffAll(IEnumerable<BlVolume?> volumes)
    {
        // Null volumes and volumes with an empty Drive are dropped before any step is built.
        var vs = (volumes ?? Enumerable.Empty<BlVolume?>()).Where(v => v != null && !string.IsNullOrEmpty(v.Drive))
            .Select(v => v!).ToList();
        var steps = new List<Step>();

        // All NeedUnlock steps come first in the list, ahead of every per-drive step.
        foreach (var v in vs.Where(v => StateOf(v) == DriveState.Locked
                     && !BitLockerProtectors.HasUserSet(v.Protectors)))
            steps.Add(new Step { Kind = StepKind.NeedUnlock, Drive = v.Drive });

        // Non-OS volumes come first, sorted by drive letter ignoring case; VolumeType 0 sorts to
        // the end.
        foreach (var v in vs.OrderBy(v => v.VolumeType == 0 ? 1 : 0) // ổ hệ điều hành xếp cuối
                       .ThenBy(v => v.Drive, StringComparer.OrdinalIgnoreCase))
        {
            if (BitLockerProtectors.HasUserSet(v.Protectors))
            {
                // Bộ bảo vệ do người dùng đặt: không đụng tới ổ này
                continue;
            }

            var s = StateOf(v);
            // ClearAutoUnlock is added for the OS volume whatever its state; the RemoveAll below
            // keeps it only if the same drive later gets a Decrypt.
            if (v.VolumeType == 0)
                steps.Add(new Step { Kind = StepKind.ClearAutoUnlock, Drive = v.Drive });

            if (s == DriveState.Decrypting)
            {
                steps.Add(new Step { Kind = StepKind.AlreadyDecrypting, Drive = v.Drive });
                continue;
            }
            if (s == DriveState.DecryptPaused)
            {
                steps.Add(new Step { Kind = StepKind.ResumeDecrypt, Drive = v.Drive });
                continue;
            }

            // A locked drive gets both a NeedUnlock step and a Decrypt step. Off and Unknown
            // drives get no step.
            if (s is DriveState.Encrypted or DriveState.Encrypting or DriveState.EncryptPaused or DriveState.Locked)
                steps.Add(new Step { Kind = StepKind.Decrypt, Drive = v.Drive });
        }

        // ClearAutoUnlock chỉ giữ lại khi cùng ổ có bước Decrypt
        steps.RemoveAll(s => s.Kind == StepKind.ClearAutoUnlock
                              && !steps.Any(d => d.Drive == s.Drive && d.Kind == StepKind.Decrypt));
        // Example: D: encrypted and C: (type 0) encrypted give Decrypt D:, then ClearAutoUnlock
        // C:, then Decrypt C:.
        return steps;
    }

    /// <summary>
    /// Các ổ chưa tắt hẳn BitLocker và có bộ bảo vệ do người dùng đặt.</summary>
    public static List<BlVolume> UserProtected(IEnumerable<BlVolume?> volumes) =>
        (volumes ?? Enumerable.Empty<BlVolume?>())
            .Where(v => v != null && !string.IsNullOrEmpty(v.Drive) && !IsFullyOff(v)
                        && BitLockerProtectors.HasUserSet(v.Protectors))
            .Select(v => v!).ToList();

    /// <summary>
    /// Sums per-volume progress and floors the mean; an empty or all-null input counts as 100. For
    /// example, one Off volume (100) plus one at Percent 40 (100-40=60) gives 160/2 = 80.
    /// </summary>
    public static int OffProgressPercent(IEnumerable<BlVolume?> volumes)
    {
        var vs = (volumes ?? Enumerable.Empty<BlVolume?>()).Where(v => v != null).Select(v => v!).ToList();
        if (vs.Count == 0) return 100;
        var floor = vs.Sum(v => IsFullyOff(v) ? 100
                                : v.Lock == 1 || v.Percent < 0 ? 0
                                : 100 - Math.Max(0, Math.Min(100, v.Percent)));
        return (int)Math.Floor((double)floor / vs.Count);
    }

    public static int? RestoreValue(string? backedUp) =>
        string.IsNullOrEmpty(backedUp) || backedUp == "<none>" ? (int?)null
        : int.TryParse(backedUp, out var v) ? v : (int?)null;

    static readonly System.Text.RegularExpressions.Regex KeyRx =
        new(@"^\d{6}(-\d{6}){7}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Chuẩn hoá khoá khôi phục 48 số về dạng 8 nhóm 6 số; trả null nếu không hợp lệ.</summary>
    public static string? NormalizeRecoveryKey(string raw)
    {
        // Runs of whitespace, en dashes or em dashes become one '-'. Ordinary hyphens are left as
        // they are.
        var s = System.Text.RegularExpressions.Regex.Replace((raw ?? "").Trim(), @"[\s–—]+", "-");
        // A bare 48-digit run is cut into 8 groups of 6 before the pattern check.
        if (System.Text.RegularExpressions.Regex.IsMatch(s, @"^\d{48}$"))
            s = string.Join("-", Enumerable.Range(0, 8).Select(i => s.Substring(i * 6, 6)));
        if (!KeyRx.IsMatch(s)) return null;
        // Every 6-digit group must be a multiple of 11, e.g. 000011 passes and 000012 makes the
        // whole key null.
        foreach (var g in s.Split('-'))
            if (int.Parse(g) % 11 != 0) return null;
        return s;
    }

    /// <summary>
    /// Why "Bật BitLocker" stops before encrypting <paramref name="drive"/>: the drive already has
    /// BitLocker (BitLockerProtectors.TurnOnGuard), else the TPM / Windows RE precheck
    /// (BitLockerTpmPrecheck) when its diagnosis is not Unknown. Text null = go on.</summary>
    public static (string? Text, BitLockerTpmPrecheck.Diagnosis Diagnosis) TurnOnStop(string drive, BitLockerStatus? s,
        IList<BitLockerProtectors.Kind>? kinds, bool? tpmReady, string reagentcInfo, bool imagePresent)
    {
        // The already-has-BitLocker guard is checked first. When it fires, the diagnosis is
        // reported as Unknown and the TPM check is skipped.
        if (BitLockerProtectors.TurnOnGuard(drive, s, kinds) is { } g)
            return (LanguageManager.IsEnglish ? g.En : g.Vi, BitLockerTpmPrecheck.Diagnosis.Unknown);
        var d = BitLockerTpmPrecheck.Diagnose(tpmReady, BitLockerTpmPrecheck.ParseReagentcStatus(reagentcInfo), imagePresent);
        return (d == BitLockerTpmPrecheck.Diagnosis.Unknown ? null : BitLockerTpmPrecheck.Explain(d), d);
    }
}

/// <summary>
/// Phân loại bộ bảo vệ BitLocker: tự động (TPM, mã khôi phục, chứng chỉ TPM,
/// khoá tự mở khoá) hay do người dùng đặt.</summary>
public static class BitLockerProtectors
{
    public enum Kind
    {
        Unknown,
        Tpm,
        ExternalKey,
        RecoveryPassword,
        TpmPin,
        TpmStartupKey,
        TpmPinStartupKey,
        PublicKey,
        Password,
        TpmCertificate,
        Sid,
        AutoUnlockKey = 100,
    }

    public enum Protection { Unknown, None, AutoOnly, UserSet }

    /// <summary>
    /// Only WMI codes 1–10 map by number. AutoUnlockKey (100) can come only from header parsing.
    /// </summary>
    public static Kind FromWmiType(int t) => t is >= 1 and <= 10 ? (Kind)t : Kind.Unknown;

    /// <summary>
    /// Anything outside the four automatic kinds counts as user-set, Unknown included. So a single
    /// unrecognised protector makes Classify return UserSet.
    /// </summary>
    public static bool IsUserSet(Kind k) => k is not (Kind.Tpm or Kind.RecoveryPassword or Kind.TpmCertificate or Kind.AutoUnlockKey);

    /// <summary>
    /// null gives Unknown, an empty list gives None, and a list is UserSet if any member is
    /// user-set, otherwise AutoOnly.
    /// </summary>
    public static Protection Classify(IEnumerable<Kind>? kinds)
    {
        if (kinds is null) return Protection.Unknown;
        var list = kinds.ToList();
        if (list.Count == 0) return Protection.None;
        return list.Any(IsUserSet) ? Protection.UserSet : Protection.AutoOnly;
    }

    public static bool HasUserSet(IEnumerable<Kind>? kinds) => Classify(kinds) == Protection.UserSet;

    // ---- Trích từ manage-bde ------------------------------------------

    static readonly System.Text.RegularExpressions.Regex GuidRx =
        new(@"\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    /// Danh sách loại bộ bảo vệ trong output của manage-bde; null = không đọc được.
    public static List<Kind>? ParseManageBde(string output)
    {
        // null means unreadable, while an empty list means the output says there are no
        // protectors.
        if (string.IsNullOrWhiteSpace(output)) return null;
        var plain = Plain(output);

        var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        var kinds = new List<Kind>();
        // Example: a line "Numerical Password:" followed by "ID: {GUID}" adds RecoveryPassword.
        // The header itself must not contain a GUID, which skips ID lines ending in ':'.
        for (var i = 0; i + 1 < lines.Count; i++)
        {
            var name = lines[i];
            // Dòng tiêu đề kết thúc bằng ':' và dòng kế tiếp chứa GUID của bộ bảo vệ
            if (name.EndsWith(":") && !GuidRx.IsMatch(name) && GuidRx.IsMatch(lines[i + 1]))
                kinds.Add(KindOfHeader(name));
        }
        if (kinds.Count > 0) return kinds;

        // Chỉ trả danh sách rỗng khi output nói rõ là không có bộ bảo vệ
        if (plain.Contains("no key protectors") || plain.Contains("none found")
            || plain.Contains("khong tim thay") || plain.Contains("khong co bo bao ve"))
            return kinds;
        return null;
    }

    /// Loại bộ bảo vệ từ dòng tiêu đề của manage-bde (tiếng Anh hoặc tiếng Việt).
    public static Kind KindOfHeader(string header)
    {
        // Checks run in a fixed order that decides the result. Any header with "tpm" is settled in
        // the TPM branch. Recovery phrases are tested before the generic password phrases, so
        // "Numerical Password" gives RecoveryPassword, not Password.
        var h = Plain(header ?? "");
        var auto = h.Contains("automatic unlock") || h.Contains("auto-unlock")
                   || h.Contains("tu dong mo khoa") || h.Contains("tu mo khoa");
        var startup = h.Contains("startup key") || h.Contains("khoa khoi dong");
        if (h.Contains("tpm"))
        {
            if (h.Contains("certificate") || h.Contains("chung chi"))
                return Kind.TpmCertificate;
            // Word boundaries make "pin" match only as a word. "TPM And PIN And Startup Key" gives
            // TpmPinStartupKey.
            var pin = System.Text.RegularExpressions.Regex.IsMatch(h, @"\bpin\b");
            return (pin, startup) switch
            {
                (true, true) => Kind.TpmPinStartupKey,
                (true, false) => Kind.TpmPin,
                (false, true) => Kind.TpmStartupKey,
                _ => Kind.Tpm,
            };
        }

        if (h.Contains("numerical password") || h.Contains("recovery password")
            || h.Contains("mat khau so") || h.Contains("mat khau khoi phuc") || h.Contains("ma khoi phuc"))
            return Kind.RecoveryPassword;
        // A startup key outside the TPM branch also counts as an external key. Auto-unlock wording
        // turns it into AutoUnlockKey.
        if (h.Contains("external key") || h.Contains("khoa ngoai") || startup)
            return auto ? Kind.AutoUnlockKey : Kind.ExternalKey;
        if (h.Contains("public key") || h.Contains("certificate") || h.Contains("chung chi") || h.Contains("khoa cong khai"))
            return Kind.PublicKey;
        if (System.Text.RegularExpressions.Regex.IsMatch(h, @"\bsid\b") || h.Contains("active directory"))
            return Kind.Sid;
        if (h.Contains("password") || h.Contains("passphrase") || h.Contains("mat khau"))
            return Kind.Password;
        return Kind.Unknown;
    }

    /// <summary>
    /// Lowercases, maps đ to d by hand, decomposes to NFD and drops combining marks, so "Mật khẩu"
    /// becomes "mat khau".
    /// </summary>
    static string Plain(string s)
    {
        // NFD + bỏ dấu kết hợp; RIÊNG chữ đ/Đ không tách thành "d" mà phải đổi tay
        var nfd = s.ToLowerInvariant().Replace('đ', 'd').Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(nfd.Length);
        foreach (var c in nfd)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString();
    }

    public static (string Vi, string En) Name(Kind k) => k switch
    {
        Kind.Tpm => ("TPM", "TPM"),
        Kind.TpmPin => ("TPM + mã PIN", "TPM + PIN"),
        Kind.TpmStartupKey => ("TPM + khóa khởi động USB", "TPM + startup key"),
        Kind.TpmPinStartupKey => ("TPM + mã PIN + khóa khởi động USB", "TPM + PIN + startup key"),
        Kind.RecoveryPassword => ("mã khôi phục 48 số", "48-digit recovery key"),
        Kind.ExternalKey => ("khóa ngoài (USB)", "external key (USB)"),
        Kind.AutoUnlockKey => ("khóa tự mở khóa", "auto-unlock key"),
        Kind.Password => ("mật khẩu", "password"),
        Kind.PublicKey => ("chứng chỉ", "certificate"),
        Kind.TpmCertificate => ("chứng chỉ TPM", "TPM certificate"),
        Kind.Sid => ("tài khoản AD (SID)", "AD account (SID)"),
        _ => ("bộ bảo vệ không rõ", "unknown protector"),
    };

    // Mã khôi phục luôn xếp cuối.
    public static (string Vi, string En) Describe(IEnumerable<Kind>? kinds)
    {
        if (kinds is null) return ("không đọc được", "unreadable");
        // Duplicates are removed and the rest are ordered by enum value with RecoveryPassword
        // last. {RecoveryPassword, Tpm, Tpm} gives "TPM + 48-digit recovery key".
        var ks = kinds.Distinct().OrderBy(k => k == Kind.RecoveryPassword ? 1 : 0).ThenBy(k => (int)k).ToList();
        if (ks.Count == 0) return ("chưa có", "none");
        return (string.Join(" + ", ks.Select(k => Name(k).Vi)),
                string.Join(" + ", ks.Select(k => Name(k).En)));
    }

    // ---- Trạng thái + dòng nhật ký ------------------------------------

    public static (string Vi, string En) StateText(BitLockerStatus? s, IEnumerable<Kind>? kinds)
    {
        // Checks run in a fixed order: missing status, lock, the four in-progress or paused
        // states, then fully decrypted without protection on. Only after those come suspended
        // protection, fully encrypted, and protection on.
        if (s is null) return ("không rõ trạng thái", "unknown state");
        if (s.IsLocked == true) return ("đang khóa", "locked");

        switch (s.Conversion)
        {
            case BitLockerStatus.ConversionState.EncryptionInProgress:
                return ("đang mã hóa", "encryption in progress");
            case BitLockerStatus.ConversionState.DecryptionInProgress:
                return ("đang giải mã", "decryption in progress");
            case BitLockerStatus.ConversionState.EncryptionPaused:
                return ("mã hóa tạm dừng", "encryption paused");
            case BitLockerStatus.ConversionState.DecryptionPaused:
                return ("giải mã tạm dừng", "decryption paused");
            case BitLockerStatus.ConversionState.FullyDecrypted when s.ProtectionOn != true:
                return ("chưa mã hóa", "not encrypted");
        }

        // Reached for FullyDecrypted only when ProtectionOn is true, because the case above
        // already handled every other FullyDecrypted status. Protectors present means protection
        // is suspended; none means still waiting for activation.
        if (s.ProtectionOn == false)
        {
            return kinds is not null && kinds.Any()
                ? ("đã mã hóa, bảo vệ đang tạm dừng", "encrypted, protection suspended")
                : ("đã mã hóa, chờ kích hoạt (khóa rõ)", "encrypted, waiting for activation (clear key)");
        }
        if (s.Conversion == BitLockerStatus.ConversionState.FullyEncrypted)
            return ("đã mã hóa hoàn toàn", "fully encrypted");

        return s.ProtectionOn == true ? ("bảo vệ đang bật", "protection on") : ("không rõ trạng thái", "unknown state");
    }

    /// Lý do không bật BitLocker khi ổ đã có BitLocker; null = được phép bật.
    public static (string Vi, string En)? TurnOnGuard(string drive, BitLockerStatus? s, IList<Kind>? kinds)
    {
        // && binds tighter than ||: the drive counts as having BitLocker when the status shows
        // encryption, protection or a lock, or when any protector is listed, even if the status is
        // null.
        var alreadyThere = s is not null && (s.IsEncrypted || s.ProtectionOn == true || s.IsLocked == true)
                           || kinds is not null && kinds.Count > 0;
        if (!alreadyThere) return null;

        var state = StateText(s, kinds);
        var prot = Describe(kinds);
        return ($"Ổ {drive} đã có BitLocker ({state.Vi}; bảo vệ: {prot.Vi}). EVVOVO không ghi đè, không thêm hay xoá bộ bảo vệ.",
                $"Drive {drive} already has BitLocker ({state.En}; protectors: {prot.En}). EVVOVO will not overwrite, add or remove protectors.");
    }

    /// Lý do không tắt BitLocker khi ổ có bộ bảo vệ do người dùng đặt; null = được phép tắt.
    public static (string Vi, string En)? TurnOffGuard(string drive, IList<Kind>? kinds)
    {
        // null or automatic-only protectors return null, which allows the turn-off.
        if (!HasUserSet(kinds)) return null;

        var prot = Describe(kinds);
        return ($"Ổ {drive} có bộ bảo vệ BitLocker do người dùng đặt ({prot.Vi}). EVVOVO không tắt BitLocker, không thêm hay xoá bộ bảo vệ. Muốn tắt: tự tắt trong Control Panel › BitLocker Drive Encryption.",
                $"Drive {drive} has user-set BitLocker protectors ({prot.En}). EVVOVO will not turn BitLocker off, add or remove protectors. To turn it off, do it yourself in Control Panel › BitLocker Drive Encryption.");
    }

    /// Dòng giải thích vì sao giữ nguyên BitLocker trên ổ có bộ bảo vệ do người dùng đặt.
    public static (string Vi, string En)? NewPcKeepReason(string drive, IList<Kind>? kinds)
    {
        // Same test as TurnOffGuard: a message only when a user-set protector is present,
        // otherwise null.
        if (!HasUserSet(kinds)) return null;

        var prot = Describe(kinds);
        return ($"Đã có sẵn: ổ {drive} có bộ bảo vệ do người dùng đặt ({prot.Vi}) — EVVOVO không tắt BitLocker, không đổi bộ bảo vệ",
               $"Already present: drive {drive} has user-set protectors ({prot.En}) — EVVOVO leaves BitLocker on and keeps the protectors");
    }
}
