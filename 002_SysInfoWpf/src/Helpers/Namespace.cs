// Three files import SysInfoWpf.Helpers (LunarCalendarWindow.Side, NewPcSetupPanel.Office, OfficeManagerWindow.WordFormatCom)
// but use no type from it: this declares the namespace so those imports resolve.
namespace SysInfoWpf.Helpers
{
}
