using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace SysInfoWpf.Services;

/// <summary>Start-up timing of the install hub and the new-PC panel: named marks since creation and
/// timed steps, for the log line.</summary>
public sealed class HubStartTiming
{
    private readonly Stopwatch _sw = Stopwatch.StartNew();
    private readonly List<(string Name, long Ms, bool Step)> _marks = new();

    /// <summary>Milliseconds since creation.</summary>
    public long Elapsed => _sw.ElapsedMilliseconds;

    /// <summary>Records that a point was reached.</summary>
    public void Mark(string name)
    {
        lock (_marks) _marks.Add((name, _sw.ElapsedMilliseconds, false));
    }

    /// <summary>Milliseconds at the first mark of that name; -1 when it was never marked.</summary>
    public long FirstAt(string name)
    {
        lock (_marks)
            foreach (var m in _marks)
                if (!m.Step && m.Name == name) return m.Ms;
        return -1;
    }

    /// <summary>Times the code inside a using block.</summary>
    public IDisposable Step(string name) => new StepScope(this, name, _sw.ElapsedMilliseconds);

    /// <summary>"ctor@3 loaded@120 items=15ms …" in the order recorded.</summary>
    public string Summary()
    {
        lock (_marks)
            return string.Join(" ", _marks.Select(m => m.Step
                ? m.Name + "=" + m.Ms.ToString(CultureInfo.InvariantCulture) + "ms"
                : m.Name + "@" + m.Ms.ToString(CultureInfo.InvariantCulture)));
    }

    private sealed class StepScope(HubStartTiming owner, string name, long start) : IDisposable
    {
        private bool _done;
        public void Dispose()
        {
            if (_done) return;
            _done = true;
            lock (owner._marks) owner._marks.Add((name, owner._sw.ElapsedMilliseconds - start, true));
        }
    }
}
