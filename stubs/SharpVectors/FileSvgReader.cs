// Stand-in for SharpVectors.Wpf (SharpVectors.Converters.FileSvgReader, an SVG to WPF drawing
// converter), which no registry here serves. A plain stand-in: it renders nothing, so Read returns
// null and the caller's own fallback runs.
using System.Windows.Media;
using System.Xml;
using SharpVectors.Renderers.Wpf;

namespace SharpVectors.Converters;

public class FileSvgReader
{
    public FileSvgReader(WpfDrawingSettings settings, bool embedded)
    {
    }

    /// <summary>Converts the SVG read from <paramref name="reader"/>; null (nothing rendered) here.</summary>
    public DrawingGroup? Read(XmlReader reader) => null;
}
