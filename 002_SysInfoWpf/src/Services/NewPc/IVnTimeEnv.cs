namespace SysInfoWpf.Services.NewPc;

/// <summary>Everything the "Vietnam time" step touches outside its logic (VnTimeEnv on the machine; a fake in tests).</summary>
public interface IVnTimeEnv
{
    bool IsAdmin { get; }
    string LiveTimeZoneId();
    string RegistryTimeZoneId();
    bool DisableAutoTimeZone();
    bool SetTimeZoneApi(string id);
    bool SetTimeZoneTzutil(string id);
    bool SetTimeZoneRegistry(string id);
    void EnsureTimeService();
    DateTime UtcNow { get; }
    bool SetSystemUtc(DateTime u);
    (DateTime now, string source)? NetworkUtc();
}
