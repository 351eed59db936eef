// Three files import SysInfoWpf.Helpers (LunarCalendarWindow.5, NewPcSetupPanel.Office, OfficeManagerWindow.4)
// but use no type from it: this declares the namespace so those imports resolve.
namespace SysInfoWpf.Helpers
{
}
