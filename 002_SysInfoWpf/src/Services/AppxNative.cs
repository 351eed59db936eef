using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Management.Deployment;

namespace SysInfoWpf.Services;

/// <summary>Packaged-app deployment through the WinRT PackageManager: register an installed package
/// family for this user, or add a package file with its dependencies. Each call waits at most
/// timeoutMs; failures return false with Windows' error text.</summary>
public static class AppxNative
{
    public static bool RegisterByFamilyName(string family, int timeoutMs, out string error)
    {
        error = "";
        try
        {
            var op = new PackageManager().RegisterPackageByFamilyNameAsync(family, null, DeploymentOptions.None, null, null).AsTask();
            if (!op.Wait(timeoutMs)) { error = "timeout"; return false; }
            var r = op.Result;
            error = r.ErrorText ?? "";
            return r.IsRegistered || (r.ExtendedErrorCode == null && error.Length == 0);
        }
        catch (Exception ex) { error = (ex.InnerException ?? ex).Message; return false; }
    }

    public static bool AddPackage(string packagePath, IEnumerable<string> dependencyPaths, int timeoutMs, out string error)
    {
        error = "";
        try
        {
            var deps = (dependencyPaths ?? Enumerable.Empty<string>()).Select(p => new Uri(p)).ToList();
            var op = new PackageManager().AddPackageAsync(new Uri(packagePath), deps, DeploymentOptions.ForceApplicationShutdown).AsTask();
            if (!op.Wait(timeoutMs)) { error = "timeout"; return false; }
            var r = op.Result;
            error = r.ErrorText ?? "";
            return r.IsRegistered || (r.ExtendedErrorCode == null && error.Length == 0);
        }
        catch (Exception ex) { error = (ex.InnerException ?? ex).Message; return false; }
    }
}
