using System.Linq;
using System.Text.Json.Nodes;
using SysInfoWpf.Services.Office;

namespace SysInfoWpf.Services;

public static partial class AppTelemetryService
{
    /// <summary>Kết quả một lần cài Office (kể cả khi bị từ chối vì đang bận).</summary>
    public static void TrackOfficeInstall(OfficeInstallRequest? request, OfficeRunResult? result)
    {
        if (request == null || result == null) return;
        Enqueue("office_install", new JsonObject
        {
            ["product"] = request.Product?.Key ?? "",
            ["arch"] = request.Arch.ToString(),
            ["apps"] = string.Join(",", request.Apps.Select(a => a.ToString())),
            ["languages"] = string.Join(",", request.Languages),
            ["download_only"] = request.DownloadOnly,
            ["downloaded"] = result.Downloaded,
            ["installed"] = result.Installed,
            ["apps_verified"] = result.AppsVerified,
            ["reboot"] = result.RebootRequired,
            ["exit_code"] = result.ExitCode,
            ["error"] = result.Error.ToString(),
            ["license"] = result.License.ToString(),
        });
    }
}
