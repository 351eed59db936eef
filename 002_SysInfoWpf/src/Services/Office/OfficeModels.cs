using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services.Office
{
    // ═══════════════════════════════════════════════════════════════════════
    // Catalog
    // ═══════════════════════════════════════════════════════════════════════

    /// <summary>One installable product.</summary>
    public sealed class OfficeProduct
    {
        /// <summary>
        /// Lookup key for OfficeCatalog.Find. Validate rejects a request whose copy differs from
        /// the catalog entry in ProductId, Channel, IsVolume or Method.
        /// </summary>
        public string Key = "";
        public string NameVi = "";
        public string NameEn = "";
        public OfficeAudience Audience;
        /// <summary>
        /// Locked fails validation with the note as reason; FromAccount fails as not installable
        /// with ODT. The default is Odt.
        /// </summary>
        public OfficeInstallMethod Method;

        /// <summary>ODT Product ID: O365ProPlusRetail, ProPlus2024Retail,
        /// ProPlus2021Volume … Empty for <see cref="OfficeInstallMethod.FromAccount"/>
        /// products.</summary>
        public string ProductId = "";

        /// <summary>Default channel this edition installs on.</summary>
        public string Channel = "";

        /// <summary>Apps the edition contains.</summary>
        public IReadOnlyList<OfficeApp> Apps = Array.Empty<OfficeApp>();

        /// <summary>
        /// Only an explicit X86 request is checked against this; Auto is not.
        /// </summary>
        public bool Supports32Bit = true;

        /// <summary>Requires a Volume License; the user must confirm before installing.</summary>
        public bool IsVolume;

        /// <summary>Fixed end-of-support date; null when there is none.</summary>
        public DateTime? SupportEnds;

        /// <summary>Short caveat for the product; also the reason shown when it is locked.</summary>
        public string NoteVi = "";
        public string NoteEn = "";

        /// <summary>For <see cref="OfficeInstallMethod.FromAccount"/> products.</summary>
        public string PortalUrl = "";
    }

    /// <summary>
    /// Values can combine, e.g. 3 for both. CanPickChannel needs an exact Business match, so a
    /// combined value cannot pick a channel.
    /// </summary>
    [Flags]
    public enum OfficeAudience { Business = 1, Personal = 2, VolumeOrganization = 4 }

    public enum OfficeInstallMethod { Odt, FromAccount, Locked, ConfigurationXml = Odt, AccountPortal = FromAccount }

    /// <summary>
    /// Auto is the default and is resolved by ResolveArch.
    /// </summary>
    public enum OfficeArch { Auto, X64, X86 }

    /// <summary>Office applications that map to an ODT app id.</summary>
    public enum OfficeApp { Word, Excel, PowerPoint, Outlook, OneNote, Access, Publisher, Teams, OneDrive }

    // ═══════════════════════════════════════════════════════════════════════
    // Request / installed state
    // ═══════════════════════════════════════════════════════════════════════

    public sealed class OfficeInstallRequest
    {
        /// <summary>
        /// Left null, Validate reports an invalid product rather than throwing.
        /// </summary>
        public OfficeProduct Product = null!;
        public OfficeArch Arch = OfficeArch.Auto;
        /// <summary>
        /// Empty Apps or Languages fail validation; they do not mean "all".
        /// </summary>
        public IReadOnlyList<OfficeApp> Apps = Array.Empty<OfficeApp>();
        public IReadOnlyList<string> Languages = Array.Empty<string>();
        public string WorkDir = "";
        public bool KeepCache;
        /// <summary>The user has confirmed a Volume License agreement. Required before
        /// a Volume product installs.</summary>
        public bool VolumeLicenseConfirmed;
        /// <summary>Per-product Channel override.</summary>
        public string Channel = "";

        /// <summary>Stage files only; never runs setup.exe.</summary>
        public bool DownloadOnly;

        /// <summary>Add-on product keys to install alongside this edition.</summary>
        public IReadOnlyList<string> AddOns = Array.Empty<string>();
    }

    /// <summary>What is already on the machine.</summary>
    public sealed class InstalledOffice
    {
        /// <summary>
        /// ResolveArch reads Platform only when Kind is ClickToRun or Both.
        /// </summary>
        public OfficeInstallKind Kind = OfficeInstallKind.Unknown;
        public string Version = "";

        /// <summary>Registry <c>Platform</c> value: "x86" or "x64" for Click-to-Run.</summary>
        public string Platform = "";

        /// <summary>Installed product release ids, e.g. O365ProPlusRetail, VisioProRetail.</summary>
        public IReadOnlyList<string> ProductReleaseIds = Array.Empty<string>();

        public string Channel = "";
        public IReadOnlyList<string> Languages = Array.Empty<string>();
        public bool HasVisio;
        public bool HasProject;
        public IReadOnlyList<string> MsiProducts = Array.Empty<string>();
        public IReadOnlyList<string> RunningApps = Array.Empty<string>();

        /// <summary>Set when the registry exists but could not be read.</summary>
        public string Error = "";
    }

    // ═══════════════════════════════════════════════════════════════════════
    // Pipeline plumbing
    // ═══════════════════════════════════════════════════════════════════════

    /// <summary>Coarse stage for the single GUI status line.</summary>
    public enum OfficeStage
    {
        CheckSystem, CheckOffice, VerifyConfig, DownloadOdt, DownloadOffice, Install, Verify, Done, Failed, Cancelled,
    }

    public sealed class OfficeProgress
    {
        public OfficeStage Stage;
        public string DetailVi = "";
        public string DetailEn = "";
        public long? BytesDone;
        public long? BytesTotal;
        public double? BytesPerSecond;
        /// <summary>Diagnostic line.</summary>
        public string TechLine = "";
    }

    /// <summary>Description of an error code for display.</summary>
    public sealed class OfficeErrorInfo
    {
        public OfficeErrorCode Code;
        public bool CanRetry;
        public string Id = "";
        public string TitleVi = "";
        public string TitleEn = "";
        public string CauseVi = "";
        public string CauseEn = "";
        public string FixVi = "";
        public string FixEn = "";
    }

    public sealed class OfficeRunResult
    {
        public bool Downloaded;
        public bool Installed;
        public bool AppsVerified;
        public bool RebootRequired;
        public int? ExitCode;
        public OfficeErrorCode Error;

        /// <summary>Requested apps that were not found after the install.</summary>
        public IReadOnlyList<OfficeApp> MissingApps = Array.Empty<OfficeApp>();

        /// <summary>Post-install licensing state.</summary>
        public OfficeLicenseState License = OfficeLicenseState.Unknown;

        /// <summary>Diagnostic log.</summary>
        public string TechLog = "";

        /// <summary>For Offline: the folder holding setup.exe + office data.</summary>
        public string OfflineFolder = "";

        /// <summary>Text to show when the pipeline stopped on a timeout.</summary>
        public string TimeoutVi = "";
        public string TimeoutEn = "";
    }

    /// <summary>Failure with a bilingual message and an optional technical detail.</summary>
    public sealed class OfficeException : Exception
    {
        public OfficeErrorCode Code { get; }
        public string MessageVi { get; }
        public string MessageEn { get; }
        public string Tech { get; }

        /// <summary>
        /// The base message is the English text as passed. The bilingual properties turn null into
        /// "", but Tech may stay null.
        /// </summary>
        public OfficeException(OfficeErrorCode code, string messageVi, string messageEn, string tech = null)
            : base(messageEn)
        {
            Code = code;
            MessageVi = messageVi ?? "";
            MessageEn = messageEn ?? "";
            Tech = tech;
        }
    }
}
