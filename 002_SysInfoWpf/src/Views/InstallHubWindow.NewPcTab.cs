using System.Collections.Generic;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

partial class InstallHubWindow
{
#if false // repeat: NewPcAppInfo's properties are the positional members in InstallHubWindow.Handlers.cs (kept there)
    /// <summary>Một dòng app compact: tick, tên, trạng thái (@ver / chưa cài / cập nhật có / hold).</summary>
    internal sealed partial record NewPcAppInfo
    {
        /// <summary>
        /// Every property here is init-only, so a changed row is a new record made with a with
        /// expression, never an edit in place.
        /// </summary>
        public bool HasUpdate { get => jyn; init => jyn = value; }
        public bool CanInstall { get => jyo; init => jyo = value; }
        public bool HasWinget { get => jyp; init => jyp = value; }
        public bool Direct { get => jyq; init => jyq = value; }
        public bool Interactive { get => jyr; init => jyr = value; }
        public bool Busy { get => jys; init => jys = value; }
        public string Publisher { get => jyt; init => jyt = value; }
        public HubListLogic.UpdateHold? Hold { get => jyu; init => jyu = value; }
        /// <summary>
        /// Null and an empty list are different values, so a caller checking for a mismatch has to
        /// handle both.
        /// </summary>
        public IReadOnlyList<string>? HwVendorMismatch { get => jyv; init => jyv = value; }
        public bool Paused { get => jyw; init => jyw = value; }
        /// <summary>
        /// The Vi and En fields come in pairs, one text per language.
        /// </summary>
        public string BlockVi { get => jyx; init => jyx = value; }
        public string BlockEn { get => jyy; init => jyy = value; }
        public bool HasNext { get => jyz; init => jyz = value; }
        public string DescVi { get => jza; init => jza = value; }
        public string DescEn { get => jzb; init => jzb = value; }
    }
#endif

    /// <summary>Thông tin chi tiết của một app.</summary>
    internal sealed record NewPcAppDetail(string Publisher, string Category, string Description,
        string SourceVi, string SourceEn, string License, string Approved, string Arch,
        string PackageId, bool HasSite);
}
