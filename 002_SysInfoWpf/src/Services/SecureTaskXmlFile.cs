using System.IO;
using System.Text;

namespace SysInfoWpf.Services;

/// <summary>
/// Hands a scheduled-task XML to a command (schtasks /XML) through a short-lived file in the app's
/// own local folder: a fresh random name, written as UTF-16 (as the XML declares), kept open without
/// write or delete sharing while the command runs so nobody can swap it, and deleted afterwards.
/// </summary>
internal static class SecureTaskXmlFile
{
    public static ProcResult Use(string prefix, string xml, Func<string, ProcResult> run)
    {
        string dir = AppPaths.Local;
        string path = Path.Combine(dir, prefix + Guid.NewGuid().ToString("N") + ".xml");
        try
        {
            Directory.CreateDirectory(dir);
            using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read))
            {
                var bytes = Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(xml ?? "")).ToArray();
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(true);
                return run(path);
            }
        }
        catch (Exception ex)
        {
            Diag.Log("TaskXml", "Warn", "Không ghi được tệp XML tác vụ: " + ex.Message, ex);
            return new ProcResult { Started = false, ExitCode = -1, Err = ex.Message };
        }
        finally
        {
            try { if (File.Exists(path)) File.Delete(path); } catch (Exception ex) { Diag.Silent("TaskXml.Delete", ex); }
        }
    }
}
