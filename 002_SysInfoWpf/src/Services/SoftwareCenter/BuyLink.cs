namespace SysInfoWpf.Services.SoftwareCenter;

/// <summary>Optional purchase link of a catalog package (catalog object <c>buy</c>).</summary>
public sealed class BuyLink
{
    public string Url = "";
    public string LabelVi = "";
    public string LabelEn = "";

    /// <summary>Button text in the current language; a default text when the catalog gives none.</summary>
    public string Label(bool english) => english
        ? (LabelEn.Length > 0 ? LabelEn : "Buy a licence")
        : (LabelVi.Length > 0 ? LabelVi : "Mua bản quyền");
}
