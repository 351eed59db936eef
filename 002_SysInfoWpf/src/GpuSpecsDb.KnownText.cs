using System.Text.RegularExpressions;

namespace SysInfoWpf;

public static partial class GpuSpecsDb
{
    /// <summary>A fixed text shown for GPU names that match a pattern (first match wins).</summary>
    private sealed class KnownText
    {
        public KnownText(string pattern, string text)
        {
            Pattern = new Regex(pattern, Rx);
            Text = text;
        }

        public Regex Pattern { get; }
        public string Text { get; }
    }
}
