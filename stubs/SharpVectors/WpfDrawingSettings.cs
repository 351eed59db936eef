// Stand-in for SharpVectors.Wpf (SharpVectors.Renderers.Wpf.WpfDrawingSettings, the options of its
// SVG renderer), which no registry here serves. The stand-in renders nothing; the options are kept
// as set.
namespace SharpVectors.Renderers.Wpf;

public class WpfDrawingSettings
{
    public bool IncludeRuntime { get; set; }
    public bool TextAsGeometry { get; set; }
}
