/*
 * Holds the plain data shapes passed between Office inventory and uninstall: one detected product,
 * the inventory snapshot, a planned uninstall step, a progress report, the uninstall request and
 * its result. They expose public fields only, and every string or list field starts as an empty
 * string or empty array, so readers can use them without null checks unless some code assigns
 * null.
 */
using System;
using System.Collections.Generic;

namespace SysInfoWpf.Services.Office
{
    public sealed class OfficeInstalledProduct
    {
        public string Id = "";
        public string DisplayName = "";
        public string Version = "";

        /// <summary>One line for the Inspect list: name, version and platform.</summary>
        public override string ToString()
            => string.Join("  ·  ", new[] { DisplayName, Version, Platform }.Where(x => x.Length > 0));
        public OfficeProductSource Source = OfficeProductSource.Unknown;
        public string Platform = "";
        public IReadOnlyList<string> Languages = Array.Empty<string>();
        /// <summary>Visio / Project.</summary>
        public bool IsVisio;
        public bool IsProject;
        /// <summary>Language-pack-only entry (no host app present).</summary>
        public bool IsLanguagePack;
        /// <summary>Registry entry looks half-installed.</summary>
        public bool LooksBroken;
        /// <summary>Human-readable reason when <see cref="LooksBroken"/> is set.</summary>
        public string BrokenReason = "";
        /// <summary>Original uninstall string.</summary>
        public string UninstallString = "";
    }

    public sealed class OfficeInventory
    {
        /// <summary>
        /// Defaults to the shared empty array from Array.Empty, so an inventory that never assigned
        /// products reports zero entries rather than null.
        /// </summary>
        public IReadOnlyList<OfficeInstalledProduct> Products = Array.Empty<OfficeInstalledProduct>();
        /// <summary>True when PST-like data files exist.</summary>
        public bool PstFilesFound;
        /// <summary>Which Office apps are running right now (close before uninstall).</summary>
        public IReadOnlyList<string> RunningApps = Array.Empty<string>();
        /// <summary>
        /// Starts at Unknown rather than the enum's default value, so an inventory built without a
        /// license check reports Unknown.
        /// </summary>
        public OfficeLicenseState License = OfficeLicenseState.Unknown;
        public string LicenseDetailVi = "";
        public string LicenseDetailEn = "";
        /// <summary>User-facing enumeration failure (never a raw exception).</summary>
        public string Error = "";
    }

    public sealed class OfficeUninstallPlanItem
    {
        /// <summary>
        /// Unlike the string fields, Product has no initializer and stays null until assigned;
        /// Method starts at the enum's default value.
        /// </summary>
        public OfficeInstalledProduct Product;
        public OfficeUninstallMethod Method;
        public string ExplainVi = "";
        public string ExplainEn = "";
        public string OfficialUrl = "";
    }

    public sealed class OfficeUninstallProgress
    {
        public OfficeUninstallStage Stage;
        public string DetailVi = "";
        public string DetailEn = "";
        public string TechLine = "";
    }

    public sealed class OfficeUninstallRequest
    {
        public OfficeUninstallMode Mode;
        public bool UserConfirmed;
        public bool DeepConfirmed;
        public IReadOnlyList<OfficeInstalledProduct> Products = Array.Empty<OfficeInstalledProduct>();
        public string WorkDir = "";
    }

    public sealed class OfficeUninstallResult
    {
        public bool ToolFinished;
        public bool RebootRequired;
        /// <summary>
        /// Nullable, so null means no exit code was set, which is distinct from an exit code of 0.
        /// </summary>
        public int? ExitCode;
        public OfficeErrorCode Error;
        public bool HandedToOfficialGuide;
        public int LeftoversRemoved;
        public IReadOnlyList<OfficeInstalledProduct> Remaining = Array.Empty<OfficeInstalledProduct>();
        public string TechLog = "";
        public IReadOnlyList<string> LeftoversFailed = Array.Empty<string>();
    }
}
