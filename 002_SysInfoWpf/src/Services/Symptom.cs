namespace SysInfoWpf.Services;

/// <summary>A problem the symptom repair window can diagnose and fix.</summary>
internal enum Symptom
{
    WindowsUpdate,
    WindowsSearch,
    MicrosoftStore,
    Runtimes,
}
