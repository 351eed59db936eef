/*
 * Carries one app's Vietnamese and English names with its install and update flags as a
 * value-equality record.
 */
namespace SysInfoWpf.Services.Profiles;

#region Facets
public sealed record ProfileAppFacts(
    string NameVi, string NameEn,
    bool CanInstall, bool HasWinget, bool Direct,
    bool Present, bool HasUpdate, bool Interactive,
    string Approved, string Installed);
#endregion
