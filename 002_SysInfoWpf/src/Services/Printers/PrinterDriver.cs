/*
 * Plain data holders for one catalogue driver entry, its optional vendor-portal resolver block,
 * and one printer or scanner model; the catalogue parser fills them and the pickers and download
 * checks read them.
 */
namespace SysInfoWpf.Services.Printers;

public sealed class PrinterDriverResolve {
    public string Type = "", Page = "";
    public List<string> FileHosts = new List<string>();
    public string Want = "";
}

public sealed class PrinterDriver {
    public string Id = "", Brand = "", Title = "", Version = "";
    public List<string> Os = new List<string>();
    public string Arch = "";
    public string Kind = "";
    public string Url = "";
    public List<string> Hosts = new List<string>();
    public string Sha256 = "";
    public long Size;
    public string SignerCn = "";
    public string SilentArgs = "";
    public List<string> InfDriverNames = new List<string>();
    public PrinterDriverResolve Resolve;
    public string SourcePage = "";
    public bool Universal;
    public bool Tested;
    public bool Scanner;
    /// <summary>
    /// True for the exe and exe_sfx_inf kinds, and for any driver with a resolve block. The parser
    /// rejects such a driver when SignerCn is empty. Only a static zip_inf driver skips the signer
    /// check in CheckFile.
    /// </summary>
    public bool NeedsSigner => Kind == "exe" || Kind == "exe_sfx_inf" || Resolve != null;
    public string MirrorUrl = "";
    public List<string> MirrorHosts = new List<string>();
}

public sealed class PrinterModel {
    public string Brand = "", Model = "";
    public List<string> Names = new List<string>();
    public List<string> Hwids = new List<string>();
    public List<string> Mdl = new List<string>();
    public List<string> Drivers = new List<string>();
    /// <summary>
    /// Trim drops the joining space when one part is empty, e.g. Brand "" and Model "X" gives "X".
    /// </summary>
    public string Display => (Brand + " " + Model).Trim();
    public bool Scanner;
}
