using System.Runtime.InteropServices;
using SysInfoWpf.Services;

namespace SysInfoWpf.Views;

/// <summary>Creates a System Restore point through srclient's SRSetRestorePointW (needs admin;
/// Windows only: elsewhere the call throws and is reported as Failed).</summary>
internal static class RestorePointNative
{
    public enum Result { Created, Disabled, Failed }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct RestorePointInfo
    {
        public int EventType;
        public int RestorePtType;
        public long SequenceNumber;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Description;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct StateMgrStatus
    {
        public int Status;
        public long SequenceNumber;
    }

    [DllImport("srclient.dll", CharSet = CharSet.Unicode)]
    static extern bool SRSetRestorePointW(ref RestorePointInfo info, out StateMgrStatus status);

    const int BeginSystemChange = 100, ApplicationUninstall = 1, ErrorServiceDisabled = 1058;

    /// <summary>Starts and ends one "application uninstall" restore point with this description.</summary>
    public static Result Create(string description)
    {
        try
        {
            var info = new RestorePointInfo { EventType = BeginSystemChange, RestorePtType = ApplicationUninstall, Description = description };
            if (!SRSetRestorePointW(ref info, out var st))
                return st.Status == ErrorServiceDisabled ? Result.Disabled : Result.Failed;
            // End the change so Windows keeps the point.
            var end = new RestorePointInfo { EventType = BeginSystemChange + 1, RestorePtType = 0, SequenceNumber = st.SequenceNumber, Description = "" };
            SRSetRestorePointW(ref end, out _);
            return Result.Created;
        }
        catch (Exception ex) { Diag.Silent("RestorePoint.Create", ex); return Result.Failed; }
    }
}
