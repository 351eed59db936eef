/*
 * Paints WinForms tool strips with one of two fixed colour sets, chosen once in the constructor by
 * the dark flag. The overrides replace the strip background, border, image margin, hover fill,
 * separator and check mark with flat drawing in those colours. For item text and arrows, only the
 * colour is swapped before the base class draws, so layout and fonts stay default. The hover fill
 * reuses TrayIconRenderer.RoundedRect for its rounded shape.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SysInfoWpf.Services;

/// <summary>
/// WinForms <see cref="ToolStripProfessionalRenderer"/> that paints the tray context menu in Windows‑11 colours:
/// dark surfaces with a light‑blue accent on dark themes, light surfaces with a blue accent on light themes.
/// </summary>
internal sealed class Win11MenuRenderer : ToolStripProfessionalRenderer
{
    private readonly Color _bg;
    private readonly Color _border;
    private readonly Color _hover;
    private readonly Color _fore;
    private readonly Color _accent;
    private readonly Color _disabled;

    /// <summary>
    /// The base gets a plain ProfessionalColorTable. Turning off RoundedEdges keeps the base from
    /// rounding the strip corners.
    /// </summary>
    public Win11MenuRenderer(bool dark) : base(new ProfessionalColorTable())
    {
        RoundedEdges = false;
        if (dark)
        {
            _bg = ColorTranslator.FromHtml("#2C2C2C");
            _border = ColorTranslator.FromHtml("#454545");
            _hover = ColorTranslator.FromHtml("#3D3D3D");
            _fore = Color.White;
            _accent = ColorTranslator.FromHtml("#60CDFF");
            _disabled = ColorTranslator.FromHtml("#8A8A8A");
        }
        else
        {
            _bg = ColorTranslator.FromHtml("#F9F9F9");
            _border = ColorTranslator.FromHtml("#D9D9D9");
            _hover = ColorTranslator.FromHtml("#E8E8E8");
            _fore = ColorTranslator.FromHtml("#1B1B1B");
            _accent = ColorTranslator.FromHtml("#0067C0");
            _disabled = ColorTranslator.FromHtml("#9A9A9A");
        }
    }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        using var brush = new SolidBrush(_bg);
        e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        using var pen = new Pen(_border);
        // Width - 1 and Height - 1 keep the outline inside the strip, because DrawRectangle's
        // right and bottom edges fall on x + width and y + height. A 200×100 strip is outlined
        // from (0,0) to (199,99).
        e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
    }

    /// <summary>
    /// Leaving this empty keeps the base class from painting its image‑margin band.
    /// </summary>
    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
    {
        // Flat: no image margin strip.
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        // Unselected or disabled items get no fill, so the strip background shows through.
        if (!e.Item.Selected || !e.Item.Enabled) return;

        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The fill is inset 4 px on each side and 1.5 px top and bottom. A 200×24 item gets a
        // 192×21 shape at (4, 1.5) with a corner radius of 4.
        var rect = new RectangleF(4f, 1.5f, e.Item.Width - 8f, e.Item.Height - 3f);
        using var path = TrayIconRenderer.RoundedRect(rect, 4f);
        using var brush = new SolidBrush(_hover);
        g.FillPath(brush, path);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        // Thin line, inset from both edges.
        int y = e.Item.Height / 2;
        using var pen = new Pen(_border);
        // For a 200‑px item, the line runs from x = 10 to x = 190.
        e.Graphics.DrawLine(pen, 10, y, e.Item.Width - 10, y);
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Only the colour is set, and the base still lays out and draws the text.
        e.TextColor = e.Item.Enabled ? _fore : _disabled;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        // Item can be null here. In that case the arrow uses the normal foreground colour.
        e.ArrowColor = e.Item != null && !e.Item.Enabled ? _disabled : _fore;
        base.OnRenderArrow(e);
    }

    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        // Accent‑coloured check mark in place of the default glyph.
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = e.ImageRectangle;
        // The tick is centred in ImageRectangle: a short stroke from (cx-4, cy) down to (cx-1.2,
        // cy+3.2), then a longer one up to (cx+4.5, cy-3.5). The base method is not called, so no
        // default glyph is drawn.
        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
        using var pen = new Pen(_accent, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        g.DrawLines(pen, new[] { new PointF(cx - 4f, cy), new PointF(cx - 1.2f, cy + 3.2f), new PointF(cx + 4.5f, cy - 3.5f) });
    }
}
