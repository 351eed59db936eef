using System.Collections.Generic;

namespace SysInfoWpf.Services;

/// <summary>Runs a process and returns its result (captureStdout: run hidden and read its output);
/// the real one is <c>RealProcRunner</c>, tests pass their own.</summary>
internal interface IProcRunner
{
    ProcResult Run(string file, IReadOnlyList<string> args, int timeoutMs, bool captureStdout = true);
}
