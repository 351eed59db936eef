using System.IO;
using System.Management;
using SysInfoWpf.Services.Licensing;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Trust;

namespace SysInfoWpf.Services.Uninstall;

/// <summary>
/// The OS side of the antivirus clean-removal flow: the antivirus products Windows Security Center
/// knows, the vendor removal tools, and the saved session (<see cref="AvCleanState"/>) that lets
/// the flow go on after the restart(s) an antivirus removal needs.
/// </summary>
internal static class AvCleanService
{
    /// <summary>One antivirus product registered with Security Center (root\SecurityCenter2).</summary>
    public sealed record WscProduct(string Display, string Path, int State);

    /// <summary>Where the session is kept between restarts (admin-only machine folder).</summary>
    public static string StatePath => System.IO.Path.Combine(AppPaths.Common, "AvClean", "session.json");

    /// <summary>A session older than this is dropped at start.</summary>
    static readonly TimeSpan MaxAge = TimeSpan.FromDays(14);

    /// <summary>The antivirus products Security Center lists; empty when it cannot be read
    /// (Windows Server has no SecurityCenter2).</summary>
    public static List<WscProduct> WscProducts()
    {
        var list = new List<WscProduct>();
        try
        {
            using var s = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName, pathToSignedProductExe, productState FROM AntiVirusProduct");
            foreach (var o in s.Get())
                using (o)
                {
                    var name = Convert.ToString(o["displayName"]) ?? "";
                    if (name.Trim().Length == 0) continue;
                    list.Add(new WscProduct(name.Trim(), Convert.ToString(o["pathToSignedProductExe"]) ?? "",
                        o["productState"] is { } st ? Convert.ToInt32(st) : 0));
                }
        }
        catch (Exception ex) { Diag.Silent("AvClean.Wsc", ex); }
        return list;
    }

    /// <summary>The vendor removal tools the cached signed software catalog carries
    /// (<c>deep_uninstall_tools</c> / <c>packages[].deep_uninstall</c>); empty when there is no
    /// cached catalog or it fails the signature check.</summary>
    public static List<AvTool> Tools() => Tools(SoftwareCenterService.CachedEnvelope(), SoftwareCatalogKeys.Ring(), ApiSigner.UnixNow());

    internal static List<AvTool> Tools(string envelope, LicenseKeyRing ring, long nowUnix)
    {
        // The same check the hub's catalog load makes (signature, kid, schema, dates).
        if (envelope.Length == 0 || !SoftwareCatalogTrust.Verify(envelope, ring, nowUnix, 0).Ok) return new();
        SignedBlob.Verify(envelope, ring, SoftwareCatalogTrust.MaxPayloadBytes, out var payload, out _);
        return AvCatalog.Parse(System.Text.Encoding.UTF8.GetString(payload));
    }

    /// <summary>The saved session; null when there is none or it is unreadable.</summary>
    public static AvCleanState? Load()
    {
        try { return File.Exists(StatePath) ? AvCleanState.FromJson(File.ReadAllText(StatePath)) : null; }
        catch (Exception ex) { Diag.Silent("AvClean.Load", ex); return null; }
    }

    public static void Save(AvCleanState s)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(StatePath)!);
        s.SavedUtc = DateTime.UtcNow;
        File.WriteAllText(StatePath, s.ToJson());
    }

    /// <summary>When Windows last started (UTC).</summary>
    public static DateTime BootUtc => DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <summary>What start-up does with a saved session: drop it when old or finished, move a
    /// session waiting for a restart on to the rescan once the PC has restarted, else keep it.</summary>
    public static AvStage? NextStage(AvCleanState s, DateTime nowUtc, DateTime bootUtc)
    {
        if (s.Stage == AvStage.Done || s.Stage == AvStage.None || nowUtc - s.SavedUtc > MaxAge) return null;
        // Boot times read a few seconds apart differ slightly; a restart moves it by far more.
        if (s.Stage == AvStage.RebootPending && (bootUtc - s.BootUtc).Duration() > TimeSpan.FromMinutes(2)) return AvStage.Rescan;
        return s.Stage;
    }

    /// <summary>Run at start when elevated: carries a clean-removal session across the restart.</summary>
    public static void OnAppStart()
    {
        try
        {
            var s = Load();
            if (s == null) return;
            var next = NextStage(s, DateTime.UtcNow, BootUtc);
            if (next == null)
            {
                // Finished or abandoned: the session and the downloaded tool go.
                if (s.ToolPath.Length > 0 && File.Exists(s.ToolPath) && s.ToolPath.StartsWith(AppPaths.Common, StringComparison.OrdinalIgnoreCase))
                    File.Delete(s.ToolPath);
                File.Delete(StatePath);
                Diag.Log("AvClean", "Info", "Session closed: " + s.Name + " (" + s.Stage + ")");
                return;
            }
            if (next != s.Stage)
            {
                s.Stage = next.Value;
                s.BootUtc = BootUtc;
                Save(s);
                Diag.Log("AvClean", "Info", "Restarted: rescan pending for " + s.Name);
            }
        }
        catch (Exception ex) { Diag.Silent("AvClean.OnAppStart", ex); }
    }
}
