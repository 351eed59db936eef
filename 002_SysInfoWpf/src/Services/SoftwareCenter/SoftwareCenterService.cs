using System;
using SysInfoWpf.Services.SoftwareCenter.Install;

namespace SysInfoWpf.Services.SoftwareCenter
{
    public sealed class SoftwareInstallProgress
    {
        public SoftwareInstallStage Stage;
        /// <summary>
        /// Nullable so that an unknown size stays distinct from zero.
        /// </summary>
        public long? BytesDone, BytesTotal;
        /// <summary>Structured user-facing evidence notice (never a raw string).</summary>
        public InstallNotice Notice;
        /// <summary>
        /// Counted alongside Watch. Zero unless a stall has been observed.
        /// </summary>
        public int StalledMinutes;
        public SysInfoWpf.Services.SoftwareCenter.Install.InstallWatchdog Watch; // STALLED-2: same instance
        /// <summary>Operator-facing detail (Vietnamese / English). TechLine keeps the
        /// technical line for the log.</summary>
        public string DetailVi = "", DetailEn = "";
        public string TechLine = "";
    }

    public sealed class SoftwareInstallResult
    {
        public bool Ok => Error == SoftwareInstallError.None;
        /// <summary>
        /// Starts as Unknown, so a result that is never filled in reads as a failure rather than
        /// Ok.
        /// </summary>
        public SoftwareInstallError Error = SoftwareInstallError.Unknown;
        public string UsedUrl = "";
        public string InstalledPath = "";
        public string DownloadedPath = "";
        public int? ExitCode;
        public bool RebootRequired;
        /// <summary>
        /// Records that a fallback source was used. Ok still depends on Error alone.
        /// </summary>
        public bool UsedFallback;
        public SysInfoWpf.Services.SoftwareCenter.Trust.SignatureFailure SignatureFailure;
        public bool FromCache;              // bytes came from the UUID cache, not a fresh verified download
        /// <summary>
        /// Error stays None for this case, so Ok is true. Callers must check this flag to tell the
        /// no-op from a real install.
        /// </summary>
        public bool AlreadyNewer;           // 7.0.0: a strictly NEWER version is already installed — intentional no-op, NOT a failure
        public string MessageVi = "", MessageEn = "";
        public string TechLog = "";
    }

    public sealed class SoftwareInstallRequest
    {
        public bool PrefetchOnly;           // verify + stage only
        public SoftwarePackage Package;
        /// <summary>
        /// May differ from the catalog's default version. This is what gets installed or staged.
        /// </summary>
        public SoftwareVersion Version;         // the one the user picked
        public bool UserConsented;              // silent install never runs without this
        public bool AcceptedTermsInApp;
        public string WorkDir = "";
        public string PortableRoot = "";
    }
}
