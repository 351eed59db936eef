/*
 * Decides whether a Store package may be removed and derives package family names from full names.
 * CanRemove combines the package's flags with Protected, which checks a built-in name list before
 * deferring to BloatwarePreinstall.
 */
using System;
using System.Linq;

namespace SysInfoWpf.Services.Uninstall
{
    internal static class StoreAppRules
    {
        static readonly string[] Extra =
        {
            "microsoft.windowsstore","microsoft.desktopappinstaller","microsoft.sechealthui","microsoft.windows.",
            "windows.","microsoft.ui.xaml","microsoft.vclibs","microsoft.net.","microsoft.services.store.engagement",
            "microsoft.windowsappruntime","microsoftwindows.","microsoft.lockapp","microsoft.aad.brokerplugin",
            "microsoft.accountscontrol","microsoft.bioenrollment","microsoft.credentialdialoghost",
            "microsoft.asynctextservice","microsoft.ecapp","microsoft.win32webviewhost","ncsiuwpapp",
            "microsoft.xboxgamecallableui","microsoft.winappruntime","microsoftcorporationii.winappruntime"
        };

        public static bool Protected(string? packageName)
        {
            // Only the part before the first underscore is compared, lowercased, so version and
            // publisher parts of a full name don't matter; an empty name counts as protected.
            var n = (packageName ?? "").Split('_')[0].Trim().ToLowerInvariant();
            if (n.Length == 0) return true;
            // Entries ending in a dot match any name that starts with them. Other entries match
            // exactly or as a dotted prefix, so microsoft.vclibs covers microsoft.vclibs.140.00
            // but not microsoft.vclibsx.
            if (Extra.Any(x => x.EndsWith(".") ? n.StartsWith(x, System.StringComparison.Ordinal)
                               : n == x || n.StartsWith(x + ".", System.StringComparison.Ordinal))) return true;
            return BloatwarePreinstall.IsProtectedPackage(n);
        }

        public static string FamilyOf(string? fullName)
        {
            // A full name must split into exactly five underscore parts. The family is the first
            // part plus the last, e.g. A_1.0_x64__pub gives A_pub; any other shape gives "".
            var p = (fullName ?? "").Trim().Split('_');
            if (p.Length != 5 || p[0].Length == 0 || p[4].Length == 0) return "";
            return p[0] + "_" + p[4];
        }

        /// <summary>
        /// Removable only when none of the blocking flags is set and the name is not protected.
        /// </summary>
        public static bool CanRemove(string? packageName, bool isFramework, bool isResource, bool nonRemovable, bool signatureSystem, bool isBundle = false)
            => !isFramework && !isResource && !nonRemovable && !signatureSystem && !Protected(packageName);
    }
}
