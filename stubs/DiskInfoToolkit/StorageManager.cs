// Stand-in for DiskInfoToolkit (the disk library that LibreHardwareMonitorLib brings along): the
// program reads these two private static fields by reflection to stop the library's hot-plug
// listener. The stand-in starts no listener, so both stay empty and the program finds nothing to stop.
namespace DiskInfoToolkit;

public static class StorageManager
{
    private static nint _HiddenWindowHwnd;
    private static Thread? _MessageLoopThread;
}
