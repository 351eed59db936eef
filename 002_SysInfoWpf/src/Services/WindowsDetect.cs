/*
 * Checks whether software is installed and installs it through one shared engine. Detect merges an
 * inventory-based check with the version's declared detection rules, probed through the Windows
 * probe, and turns any exception into a result that carries only a tech line. InstallAsync
 * reconfigures the engine on every call from the technician profile, the keep-installers
 * preference, app settings and elevation, then runs it. On success it hands the installed path to
 * a post-install setup, which either replaces that path with its own directory or marks the run
 * failed.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Windows;
using Microsoft.Win32;
using SysInfoWpf.Services.Prefs;
using SysInfoWpf.Services.Profiles;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Install;
using SysInfoWpf.Services.SoftwareCenter.Inventory;
using SysInfoWpf.Services.SoftwareCenter.Trust;

namespace SysInfoWpf.Services;

/// <summary>Installed/version checks from the inventory plus declared detection rules.</summary>
public sealed class SoftwareDetectService : ISoftwareDetector
{
    private static readonly IDeclaredDetectionProbe Probe = new WindowsDeclaredDetectionProbe();

    public SoftwareDetectResult Detect(SoftwarePackage package, SoftwareVersion version)
    {
        try
        {
            // The inventory verdict comes first, and the declared-rule evaluation is passed as a
            // delegate rather than a computed result.
            return SoftwareDetectLogic.MergeDeclared(
                SoftwareDetectLogic.Evaluate(version, InventoryService.Get()), version,
                () => DeclaredDetection.Evaluate(version.Detection, version.Version, Probe));
        }
        catch (Exception ex)
        {
            // Diagnostic breadcrumb: a failed check leaves the exception's shape
            // (type + message) in the tech line.
            return new SoftwareDetectResult { TechLine = $"{ex.GetType().Name}: {ex.Message}" };
        }
    }

    /// <summary>
    /// Delegates to the same InventoryService that Detect reads through InventoryService.Get.
    /// </summary>
    public void Invalidate() => InventoryService.Invalidate();
}

/// <summary>Download + install, followed by the package's post-install setup.</summary>
public sealed class SoftwareInstallService : ISoftwareInstaller
{
    /// <summary>Shared download cache: installers persist here so a repeat install
    /// can skip the re-download.</summary>
    public static string CacheRoot
        => Path.Combine(AppPaths.Local, "software", "cache");

    public SoftwareInstallError CanInstall(
        SoftwarePackage package,
        SoftwareVersion version)
        => _engine.CanInstall(package, version);

    /// <summary>When on, downloaded installers STAY in the install cache after a successful
    /// run. Default off; an unreadable preference reads as off.</summary>
    public static bool KeepInstallers
    {
        get
        {
            try { return UserPrefs.Current.Get<bool>("hub.keep_installers", false); }
            catch (Exception) { return false; }
        }
        set
        {
            // A failed save is only logged, so the getter keeps returning whatever value was
            // stored before.
            try { UserPrefs.Current.Set<bool>("hub.keep_installers", value); }
            catch (Exception ex) { Diag.Silent("SoftwareInstall.KeepPref", ex); }
        }
    }

    public async Task<SoftwareInstallResult> InstallAsync(
        SoftwareInstallRequest request,
        IProgress<SoftwareInstallProgress>? progress,
        CancellationToken ct)
    {
        // Settings are reloaded on every install, so profile or preference changes take effect on
        // the next run without a restart.
        var profile = TechnicianSettings.Load();
        var keep = KeepInstallers;
        _engine.SharedCacheRoot = profile.SharedRootOrNull();
        // Keeping installers forces writes to the shared cache even when the profile leaves them
        // off.
        _engine.SharedCacheWrite = profile.SharedCacheWrite || keep;
        _engine.SharedCacheLimitBytes = profile.SharedCacheLimitBytes;
        // Cleanup is skipped only when keep is on and there is no shared root. Keep on with no
        // shared root gives false, and every other combination gives true.
        _engine.CleanupAfterInstall = !keep || _engine.SharedCacheRoot is not null;
        _engine.CacheLimitBytes = AppSettings.InstallCacheLimitBytes;
        // A negative KB/s setting clamps to 0. For example, 512 becomes 524288 bytes per second.
        _engine.MaxBytesPerSecond = Math.Max(0, AppSettings.InstallBandwidthKBps) * 1024L;
        // System-path work dirs are only handed to the engine when elevated.
        _engine.AdminDirs = ElevationService.IsElevated
            ? (AdminWorkDir.Ensure, AdminWorkDir.CreateFresh)
            : null;
        var result = await _engine.InstallAsync(request, progress, ct).ConfigureAwait(false);
        // Post-install step on success: EvKey gets its own setup, every other
        // package goes through the portable setup.
        if (result is not null && result.Error == SoftwareInstallError.None
            && result.InstalledPath.Length > 0)
        {
            // The slug must equal "evkey" exactly, because the comparison is case-sensitive. A
            // null Package or Slug falls through to the portable setup.
            if (!string.IsNullOrEmpty(request.Package?.Slug)
                && request.Package.Slug == "evkey")
            {
                var evkey = EvKeySetup.Install(
                    result.InstalledPath,
                    SoftwareCenterService.MachineArch,
                    request.Package.PostInstall,
                    request.Version?.Version,
                    EvKeySetup.RealEnv());
                result.MessageVi = evkey.Vi;
                result.MessageEn = evkey.En;
                // On success the setup's directory replaces the engine's installed path. On
                // failure the path stays as it was, but the setup's messages are still shown.
                if (evkey.Ok) result.InstalledPath = evkey.Dir;
                else result.Error = SoftwareInstallError.InstallerFailed;
            }
            else
            {
                var portable = PortableSetup.Install(
                    result.InstalledPath,
                    request.Package,
                    SoftwareCenterService.MachineArch,
                    PortableSetup.RealEnv(EvKeySetup.CreateShortcutReal),
                    request.Version);
                result.MessageVi = portable.Vi;
                result.MessageEn = portable.En;
                // This has the same contract as the EvKey branch: setup messages always overwrite
                // the engine's messages, and only a successful setup moves InstalledPath.
                if (portable.Ok) result.InstalledPath = portable.Dir;
                else result.Error = SoftwareInstallError.InstallerFailed;
            }
        }
        return result;
    }

    /// <summary>
    /// The static Handler is initialized before any instance exists, so every service instance
    /// shares one connection pool.
    /// </summary>
    private readonly SoftwareInstallEngine _engine = new SoftwareInstallEngine(new WindowsInstallHost(), Handler)
    {
        CacheRoot = CacheRoot,
        CacheLimitBytes = AppSettings.InstallCacheLimitBytes,
        Environment = new WindowsInstallEnvironment(),
    };

    /// <summary>
    /// Automatic decompression is off, so downloaded bytes arrive exactly as the server sent them.
    /// </summary>
    private static readonly HttpMessageHandler Handler = new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromSeconds(30),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    };
}
