using Microsoft.Win32;

namespace SysInfoWpf.Services.SoftwareCenter
{
    /// <summary>
    /// QA98.md s.5.3: the Registry is evidence, never an action trigger. An
    /// entry nobody can trace back to a catalog package and a machine fact is
    /// ignored, and a hint never produces a command.
    /// </summary>
    public sealed class SoftwareDetectResult
    {
        public SoftwareInstallState State;
        public string InstalledVersion = "";
        public string MatchedBy = "";
        public string TechLine = "";
        public string MatchedName = "";
        public bool PerUser;
    }

    public sealed class PackageView
    {
        public SoftwarePackage Package;
        public SoftwareVersion Chosen;
        public string CatalogVersion = "";
        public SoftwareDetectResult Detect = new SoftwareDetectResult();
        public Availability Availability;
        public SoftwareInstallError InstallerSays;
        /// <summary>
        /// NewerThanCatalog counts as installed, so it blocks queueing just as an exact match does.
        /// </summary>
        public bool IsInstalled
        {
            get
            {
                var s = Detect.State;
                return s == SoftwareInstallState.Installed ||
                       s == SoftwareInstallState.NewerThanCatalog;
            }
        }

        /// <summary>
        /// Queueable only with a chosen version, Availability.Ok, and no installed copy detected.
        /// Every other detect state leaves it open.
        /// </summary>
        public bool CanQueue => Chosen != null && Availability == Availability.Ok && !IsInstalled;
    }
}
