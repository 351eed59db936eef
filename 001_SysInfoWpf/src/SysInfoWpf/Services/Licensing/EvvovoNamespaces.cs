// The app's files open the licensing part by its product namespaces (`using EVVOVO.Licensing;` in
// MainWindow, Collector, VersionPolicyStore, InstallHubWindow, StressTestWindow; `using
// EVVOVO.Core.Devices;` in PrefsSyncService). The licensing types themselves live in
// SysInfoWpf.Services.Licensing, and the device identity in DeviceSecurity; those files reach them
// by those names. These declarations give the product namespaces a home so the usings resolve.
namespace EVVOVO.Licensing
{
}

namespace EVVOVO.Core.Devices
{
}
