/*
 * Applies a formatting preset to a Word document through late-bound COM calls, and shuts the COM
 * object down afterwards; Close swallows every failure so cleanup cannot throw.
 */
using SysInfoWpf.Services.Office;
using System.Runtime.InteropServices;
using System.Windows;
using SysInfoWpf.Views;
using System.Windows.Controls;

namespace SysInfoWpf.Views;

internal sealed partial class OfficeManagerWindow : Window
{
    private static partial class WordFormatCom
    {
        private static void Close(dynamic? d)
        {
            // Quit runs before the release because the release drops the reference Quit needs;
            // separate try blocks let the release still run if Quit fails.
            try { d.Quit(0); } catch { }
            try { Marshal.FinalReleaseComObject(d); } catch { }
        }

        private static void Apply(dynamic d, WordFormatPreset p)
        {
            d.PageSetup.PaperSize = 7;
            // The preset keeps margins in centimetres, so each is converted to points for
            // PageSetup.
            d.PageSetup.TopMargin = (float)WordFormatPreset.CmToPoints(p.TopCm);
            d.PageSetup.BottomMargin = (float)WordFormatPreset.CmToPoints(p.BottomCm);
            d.PageSetup.LeftMargin = (float)WordFormatPreset.CmToPoints(p.LeftCm);
            d.PageSetup.RightMargin = (float)WordFormatPreset.CmToPoints(p.RightCm);
            var st = d.Styles[-1];
            st.Font.Name = p.Font;
            st.Font.Size = (float)p.SizePt;
            st.ParagraphFormat.LineSpacingRule = 5;
            st.ParagraphFormat.LineSpacing = (float)WordFormatPreset.LineSpacingPoints(p.LineSpacing);
        }
    }
}
