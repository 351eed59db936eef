/*
 * Holds every input for one tray icon, and either turns them into a comparison key or draws them
 * into a Bitmap through TrayIconRenderer. Draw picks the renderer from Kind. Key packs the fields
 * into one pipe‑separated string and coarsens Frac and Hist, so very small float changes leave the
 * key unchanged.
 */
using System.Drawing;
using System.Text;

namespace SysInfoWpf.Services;

/// <summary>
/// Everything that decides how one tray icon looks. <see cref="Key"/> changes only when the drawn result would,
/// so callers can skip redrawing an unchanged icon.
/// </summary>
internal sealed class TrayFace
{
    public TrayIconKind Kind;
    public string Text1 = "--";
    public string Text2;
    public Color C1;
    public Color C2;
    public Color Fill;
    /// <summary>
    /// A negative value means no fraction, and Key writes any negative value as -1.
    /// </summary>
    public float Frac = -1f;
    public float[] Hist;
    public bool Light;
    public TrayBackground Bg;
    public string Image = "";

    public string Key
    {
        get
        {
            var sb = new StringBuilder(64);
            // Frac is rounded to steps of 1/50, so 0.437 × 50 = 21.85 becomes 22. Light and Bg
            // join into one token such as "D2", with Bg written as its int value.
            sb.Append((int)Kind).Append('|')
              .Append(Text1).Append('|')
              .Append(Text2).Append('|')
              .Append(C1.ToArgb()).Append(',').Append(C2.ToArgb()).Append(',').Append(Fill.ToArgb()).Append('|')
              .Append(Frac < 0f ? -1 : (int)Math.Round(Frac * 50f)).Append('|')
              .Append(Light ? 'L' : 'D').Append((int)Bg).Append('|')
              .Append(Image).Append('|');
            if (Hist != null)
            {
                foreach (float v in Hist)
                {
                    // Each sample is clamped to 0..1, scaled to 0..40 and written as one char from
                    // 'A' to 'i'. For example, 0.5 gives 20, which is 'U'. A null Hist adds
                    // nothing to the key.
                    sb.Append((char)('A' + (int)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 40f)));
                }
            }

            return sb.ToString();
        }
    }

    public Bitmap Draw()
    {
        switch (Kind)
        {
            // Tile and Alternate draw the same way. Any Kind not listed falls to the default,
            // two‑colour text drawing.
            case TrayIconKind.Tile:
            case TrayIconKind.Alternate:
                return TrayIconRenderer.DrawTile(Text1, Fill);
            case TrayIconKind.Bar:
                return TrayIconRenderer.DrawBar(Text1, Frac, Fill);
            case TrayIconKind.Gauge:
                return TrayIconRenderer.DrawGauge(Text1, Frac, Fill);
            case TrayIconKind.Graph:
                return TrayIconRenderer.DrawGraph(Text1, Hist, Fill);
            case TrayIconKind.Custom:
                return TrayIconRenderer.DrawCustom(Image, Text1, Fill);
            default:
                return TrayIconRenderer.DrawText(Text1, C1, Text2, C2, Light, Bg);
        }
    }
}
