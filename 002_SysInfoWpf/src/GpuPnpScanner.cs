/*
 * Finds PCI display adapters from a fixed set of vendors by merging three sources in order:
 * Win32_VideoController rows, Win32_PnPEntity rows, then the registry Enum\PCI tree. A shared set
 * of instance ids, compared case-insensitively, lets each device enter the result once, and
 * earlier sources take precedence over later ones. Every candidate passes through TryBuild, which
 * parses vendor, device, subsystem and revision from the ids, decides whether it is a display
 * device, flags a missing driver and picks a name. Video controller names can replace generic PnP
 * captions, and the registry stage requires a live devnode only when WMI returned any rows.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SysInfoWpf.Services;

namespace SysInfoWpf;

/// <summary>
/// Mutable record for one PCI display device; in this code only TryBuild creates it, filling every
/// field from the parsed ids and the caller's caption, class, service and error code.
/// </summary>
internal sealed class PnpDisplayDevice
{
    public string InstanceId = string.Empty;

    public string Caption = string.Empty;

    public string PnpClass = string.Empty;

    public string Service = string.Empty;

    /// <summary>
    /// Holds the Config Manager error code from WMI or the devnode. For a registry entry with no
    /// devnode it holds CmProbFailedInstall when the key has no Driver value, and 0 otherwise.
    /// </summary>
    public int ErrorCode;

    public uint VendorId;

    public uint DeviceId;

    public uint SubSysId;

    public uint Revision;

    public bool IsDriverMissing;

    /// <summary>
    /// True only when ResolvedName was taken from a specific, non-generic caption rather than from
    /// the catalogue or the vendor fallback.
    /// </summary>
    public bool NameFromPnp;

    public string ResolvedName = string.Empty;
}

internal static class GpuPnpScanner
{
    private const string DisplayClassGuid = "{4d36e968-e325-11ce-bfc1-08002be10318}";
    private const string PnpEnumPciKey = @"SYSTEM\CurrentControlSet\Enum\PCI";

    private const int CmProbNotConfigured = 1;
    private const int CmProbDisabled = 22;
    private const int CmProbFailedInstall = 28;
    private const int CrSuccess = 0;
    private const int CrNoSuchDevNode = 13;
    /// <summary>
    /// Status bit that must be set before QueryDevNode passes on the problem code; without it,
    /// problem is reported as 0.
    /// </summary>
    private const uint DnHasProblem = 0x00000400u;

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNodeW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_DevNode_Status", ExactSpelling = true)]
    private static extern int CM_Get_DevNode_Status(out uint status, out uint problem, uint devInst, uint flags);

    /// <summary>
    /// Vendor ids outside this list are dropped, both while walking the registry and inside
    /// TryBuild.
    /// </summary>
    private static readonly uint[] TargetVendors = { 0x10DEu, 0x1002u, 0x8086u, 0x5143u };

    /// <summary>
    /// Each pattern captures the hex digits after its prefix in group 1 for TryHex, matching
    /// case-insensitively at the first occurrence anywhere in the text.
    /// </summary>
    private static readonly Regex VenRx = new(@"VEN_([0-9A-F]{4})", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex DevRx = new(@"DEV_([0-9A-F]{4})", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex SubRx = new(@"SUBSYS_([0-9A-F]{8})", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex RevRx = new(@"REV_([0-9A-F]{2})", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex DisplayClassCodeRx = new(@"CC_03(?:00|01|02|80)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly string[] GenericCaptionTokens =
    {
        "BASIC DISPLAY", "BASIC RENDER", "STANDARD VGA", "VIDEO CONTROLLER",
        "VGA COMPATIBLE", "PCI DEVICE", "BASE SYSTEM DEVICE"
    };

    /// <summary>
    /// Returns true for null, empty or whitespace text, or when any token appears anywhere in the
    /// upper-cased caption. For example, "Standard VGA Graphics Adapter" matches STANDARD VGA. In
    /// TryBuild a generic result triggers a name lookup and also marks the driver as missing.
    /// </summary>
    public static bool IsGenericCaption(string caption)
    {
        if (string.IsNullOrWhiteSpace(caption))
        {
            return true;
        }
        var upper = caption.ToUpperInvariant();
        foreach (var token in GenericCaptionTokens)
        {
            if (upper.Contains(token))
            {
                return true;
            }
        }
        return false;
    }

    public static List<PnpDisplayDevice> Scan()
    {
        var mPci = new List<PnpDisplayDevice>();
        // Instance ids already emitted. The set is shared with ScanRegistry so a device found in
        // one stage is skipped in the later ones.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Becomes true once either WMI query yields any row. When it stays false, the registry
        // stage also keeps devices that have no devnode.
        bool wmiOk = false;
        var wmiMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var wmiPcis = new List<WmiObj>();

        // The try wraps the whole loop, so a failure partway through keeps the rows already read
        // and moves on to the next stage.
        try
        {
            foreach (var vc in Wmi.Query("Win32_VideoController", @"root\cimv2", null,
                         "GPU", "Name,Caption,PNPDeviceID,ConfigManagerErrorCode", true, 30))
            {
                wmiOk = true;
                var id = vc.S("PNPDeviceID");
                if (!id.StartsWith(@"PCI\VEN_", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var nm = vc.S("Name");
                if (nm.Length == 0)
                {
                    nm = vc.S("Caption");
                }
                wmiMap[id] = nm;
                wmiPcis.Add(vc);
            }
        }
        catch (Exception ex)
        {
            Diag.Log("GPU", "Warn", "Quét Win32_VideoController (Tầng 1) lỗi", ex);
        }

        try
        {
            foreach (var pnp in Wmi.Query("Win32_PnPEntity", @"root\cimv2",
                         "PNPClass = 'Display' OR Service = 'nvlddmkm' OR "
                         + "DeviceID LIKE '%VEN_10DE%' OR DeviceID LIKE '%VEN_1002%' OR DeviceID LIKE 'PCI%CC_03%'",
                        "GPU", "Caption,Name,DeviceID,HardwareID,CompatibleID,PNPClass,Service,ConfigManagerErrorCode", true, 30))
            {
                wmiOk = true;
                var id = pnp.S("DeviceID");
                if (!id.StartsWith(@"PCI\VEN_", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var ids = new List<string>();
                ids.Add(id);
                ids.AddRange(pnp.Strs("HardwareID"));
                ids.AddRange(pnp.Strs("CompatibleID"));
                var capt = pnp.S("Caption");
                if (capt.Length == 0)
                {
                    capt = pnp.S("Name");
                }
                // The video controller name replaces the PnP caption only when that name is
                // non-empty and specific while the caption is generic.
                if (wmiMap.TryGetValue(id, out var wv) && wv.Length > 0 && IsGenericCaption(capt) && !IsGenericCaption(wv))
                {
                    capt = wv;
                }
                // seen.Add fails for an instance id that was already added, so a repeated row is
                // dropped.
                if (TryBuild(id, capt, pnp.S("PNPClass"), pnp.S("Service"), (int)pnp.L("ConfigManagerErrorCode"), ids,
                        out var d) && seen.Add(d.InstanceId))
                {
                    mPci.Add(d);
                }
            }
        }
        catch (Exception ex)
        {
            Diag.Log("GPU", "Warn", "Quét Win32_PnPEntity (Tầng 2) lỗi", ex);
        }

        // Video controllers whose PnP entity was not built above get another try, with the class
        // forced to Display and only the instance id to parse. Such an entity may have been
        // outside the PnP query or rejected by TryBuild.
        foreach (var vc in wmiPcis)
        {
            // Each controller has its own try, so one failing row does not stop the rest.
            try
            {
                var id = vc.S("PNPDeviceID");
                if (seen.Contains(id))
                {
                    continue;
                }
                var ids = new List<string> { id };
                var nm = vc.S("Name");
                if (nm.Length == 0)
                {
                    nm = vc.S("Caption");
                }
                if (TryBuild(id, nm, "Display", string.Empty, (int)vc.L("ConfigManagerErrorCode"), ids, out var d)
                    && seen.Add(d.InstanceId))
                {
                    mPci.Add(d);
                }
            }
            catch (Exception ex)
            {
                Diag.Log("GPU", "Warn", "Dựng GPU từ Win32_VideoController lỗi", ex);
            }
        }

        ScanRegistry(mPci, seen, wmiOk);
        return mPci;
    }

    /// <summary>
    /// Walks each VEN_ key, then each instance key under it, and appends devices not yet in seen.
    /// When requirePresent is set, instances whose devnode cannot be located are dropped. An
    /// exception ends the walk but keeps what was already appended.
    /// </summary>
    private static void ScanRegistry(List<PnpDisplayDevice> result, HashSet<string> seen, bool requirePresent)
    {
        try
        {
            using var enumPci = Registry.LocalMachine.OpenSubKey(PnpEnumPciKey, false);

            if (enumPci == null)
            {
                return;
            }
            foreach (var venKey in enumPci.GetSubKeyNames())
            {
                if (!venKey.StartsWith("VEN_", StringComparison.OrdinalIgnoreCase)
                    || !TryHex(VenRx, venKey, out uint ven)
                    || Array.IndexOf(TargetVendors, ven) < 0)
                {
                    continue;
                }
                using var venRk = enumPci.OpenSubKey(venKey, false);

                if (venRk == null)
                {
                    continue;
                }
                foreach (var devKey in venRk.GetSubKeyNames())
                {
                    using var devRk = venRk.OpenSubKey(devKey, false);
                    if (devRk == null)
                    {
                        continue;
                    }
                    // Instances without a Control subkey are skipped; the subkey is opened only to
                    // test that it exists, then closed.
                    using (var control = devRk.OpenSubKey("Control", false))
                    {
                        if (control == null)
                        {
                            continue;
                        }
                    }
                    // The instance id is rebuilt as PCI\<key>\<instance> so the case-insensitive
                    // seen check can match ids added by the WMI stages.
                    var iid = @"PCI\" + venKey + @"\" + devKey;
                    if (seen.Contains(iid))
                    {
                        continue;
                    }
                    bool present = QueryDevNode(iid, out int status, out int problem);
                    if (requirePresent && !present)
                    {
                        continue;
                    }
                    var ids = new List<string> { iid };
                    if (devRk.GetValue("HardwareID") is string[] hw)
                    {
                        ids.AddRange(hw);
                    }
                    if (devRk.GetValue("CompatibleIDs") is string[] cmp)
                    {
                        ids.AddRange(cmp);
                    }
                    // FriendlyName wins. Otherwise DeviceDesc is used, minus everything up to its
                    // last semicolon; for example, "abc;Display Adapter" becomes "Display
                    // Adapter".
                    var capt = (devRk.GetValue("FriendlyName") as string ?? string.Empty).Trim();
                    if (capt.Length == 0)
                    {
                        capt = (devRk.GetValue("DeviceDesc") as string ?? string.Empty).Trim();
                        int semi = capt.LastIndexOf(';');
                        if (semi >= 0)
                        {
                            capt = capt[(semi + 1)..].Trim();
                        }
                    }
                    var cls = devRk.GetValue("Class") as string ?? string.Empty;
                    // An empty Class is treated as Display when ClassGUID equals the display class
                    // GUID constant.
                    if (string.Equals(devRk.GetValue("ClassGUID") as string ?? string.Empty, DisplayClassGuid,
                            StringComparison.OrdinalIgnoreCase) && cls.Length == 0)
                    {
                        cls = "Display";
                    }
                    var svc = (devRk.GetValue("Service") as string ?? string.Empty).Trim();
                    // A present device uses its live problem code. An absent one with no Driver
                    // value gets CmProbFailedInstall, which TryBuild turns into a missing driver.
                    int err = present ? problem : (devRk.GetValue("Driver") == null ? CmProbFailedInstall : 0);

                    if (TryBuild(iid, capt, cls, svc, err, ids, out var dev) && seen.Add(dev.InstanceId))
                    {
                        result.Add(dev);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Diag.Log("GPU", "Info", "Quét Registry Enum\\PCI tìm GPU lỗi", ex);
        }
    }

    /// <summary>
    /// Returns false only when CM_Locate_DevNodeW reports CrNoSuchDevNode. Any other failure,
    /// including an exception from the native call, counts as present so the device is not dropped.
    /// problem stays 0 unless the status call succeeds and DnHasProblem is set.
    /// </summary>
    private static bool QueryDevNode(string instanceId, out int status, out int problem)
    {
        status = 0;
        problem = 0;
        try
        {
            int cr = CM_Locate_DevNodeW(out uint inst, instanceId, 0);
            if (cr == CrNoSuchDevNode)
            {
                return false;
            }
            if (cr != CrSuccess)
            {
                return true;
            }
            if (CM_Get_DevNode_Status(out uint s, out uint p, inst, 0) == CrSuccess)
            {
                status = (int)s;
                problem = (s & DnHasProblem) != 0 ? (int)p : 0;
            }
            return true;
        }
        catch (Exception ex)
        {
            Diag.Silent("CfgMgr32 " + instanceId, ex);
            return true;
        }
    }

    /// <summary>
    /// Parses group 1 of the first match as hex; for example, "VEN_1A2B&amp;DEV_03C4" with VenRx
    /// gives 0x1A2B. Null text is treated as empty, and a failed match leaves value at 0.
    /// </summary>
    private static bool TryHex(Regex rx, string text, out uint value)
    {
        value = 0;
        var m = rx.Match(text ?? string.Empty);
        return m.Success && uint.TryParse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Tries each string in order and stops at the first one that parses; value is 0 if none does.
    /// </summary>
    private static bool TryHexAny(Regex rx, IEnumerable<string> texts, out uint value)
    {
        foreach (var t in texts)
        {
            if (TryHex(rx, t, out value))
            {
                return true;
            }
        }
        value = 0;
        return false;
    }

    /// <summary>
    /// Vendor and device ids come from the instance id first, then from ids. The method returns
    /// false unless the vendor is a target and a device id parses.
    /// </summary>
    private static bool TryBuild(string instanceId, string caption, string pnpClass, string service, int errorCode,
        List<string> ids, out PnpDisplayDevice dev)
    {
        dev = null!;
        if (!TryHex(VenRx, instanceId, out uint ven) && !TryHexAny(VenRx, ids, out ven))
        {
            return false;
        }
        if (Array.IndexOf(TargetVendors, ven) < 0)
        {
            return false;
        }
        if (!TryHex(DevRx, instanceId, out uint d1) && !TryHexAny(DevRx, ids, out d1))
        {
            return false;
        }
        // A device counts as display if its class is Display, its caption is generic, or any id
        // carries the CC_03 class-code pattern.
        bool generic = IsGenericCaption(caption);
        bool isDisplay = string.Equals(pnpClass, "Display", StringComparison.OrdinalIgnoreCase) || generic;
        if (!isDisplay)
        {
            foreach (var semt in ids)
            {
                if (DisplayClassCodeRx.IsMatch(semt))
                {
                    isDisplay = true;
                    break;
                }
            }
        }
        if (!isDisplay)
        {
            return false;
        }
        // A generic caption alone is not enough: a class code in the ids or the Display class must
        // back it up.
        if (generic && !DisplayClassCodeRx.IsMatch(string.Join(" ", ids)) &&
            !string.Equals(pnpClass, "Display", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Subsystem and revision fall back to ids whenever the instance id yields 0, including a
        // parsed zero. Each stays 0 if nothing matches.
        TryHex(SubRx, instanceId, out uint sub);
        if (sub == 0)
        {
            TryHexAny(SubRx, ids, out sub);
        }
        TryHex(RevRx, instanceId, out uint rev);
        if (rev == 0)
        {
            TryHexAny(RevRx, ids, out rev);
        }

        // The driver counts as missing for the BasicDisplay or BasicRender service, for
        // CmProbFailedInstall or CmProbNotConfigured, for an empty service with any nonzero error
        // other than CmProbDisabled, or for a generic caption.
        bool missing = string.Equals(service, "BasicDisplay", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(service, "BasicRender", StringComparison.OrdinalIgnoreCase)
                       || errorCode == CmProbFailedInstall || errorCode == CmProbNotConfigured
                       || (service.Length == 0 && errorCode != 0 && errorCode != CmProbDisabled)
                       || generic;

        dev = new PnpDisplayDevice
        {
            InstanceId = instanceId,
            Caption = caption ?? string.Empty,
            PnpClass = pnpClass ?? string.Empty,
            Service = service ?? string.Empty,
            ErrorCode = errorCode,
            VendorId = ven,
            DeviceId = d1,
            SubSysId = sub,
            Revision = rev,
            IsDriverMissing = missing
        };

        // A specific caption becomes the name directly. Otherwise the catalogue is searched by
        // key: vendor 0x1A2B with device 0x3C4 gives "VEN_1A2B&DEV_03C4". Without a named record,
        // the name falls back to the vendor name plus " GPU [DEV_03C4]".
        if (!generic && dev.Caption.Length > 0)
        {
            dev.ResolvedName = dev.Caption.Trim();
            dev.NameFromPnp = true;
        }
        else
        {
            var rec = GpuSpecsDb.FindByPciIdString(string.Format(CultureInfo.InvariantCulture, "VEN_{0:X4}&DEV_{1:X4}", ven, d1), 0u);
            if (rec != null && !string.IsNullOrWhiteSpace(rec.CommercialName))
            {
                dev.ResolvedName = rec.CommercialName;
            }
            else
            {
                dev.ResolvedName = GpuCollector.VendorNameOf(ven) + " GPU [DEV_" + d1.ToString("X4", CultureInfo.InvariantCulture) + "]";
            }
        }
        return true;
    }
}
