/*
 * Reads the page setup of a Word-style document, together with the Normal style's font and
 * paragraph spacing, through late-bound COM, and packs the values into a
 * WordFormatPreset.ReadBack.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SysInfoWpf.Services.Office;

namespace SysInfoWpf.Views
{
    /// <summary>
    /// 办公文档管理器窗口
    /// - 目录树（左侧）
    /// - 文件列表（中上部）
    /// - 右键菜单（复制地址/编辑/打印）
    /// - 支持 WPS 和 Microsoft Office
    /// </summary>
    internal sealed partial class OfficeManagerWindow : Window
    {
        /* ============================================================
         * Word 格式 COM 读写辅助类
         * ============================================================ */
        private static partial class WordFormatCom
        {
            /// <summary>读取 Word 文档正文样式与页面设置参数</summary>
            private static WordFormatPreset.ReadBack Read(dynamic doc)
            {
                // 取正文样式（wdStyleNormal = -1）作为参考
                var normal = doc.Styles[-1];
                // Convert turns each late-bound property value into the int or double that
                // ReadBack expects, whatever boxed numeric type the call returns. The arguments
                // are positional, so their order must stay: paper size, font name, font size, line
                // spacing rule, line spacing, then the top, bottom, left and right margins.
                return new WordFormatPreset.ReadBack(
                    Convert.ToInt32(doc.PageSetup.PaperSize),
                    (string)normal.Font.Name,
                    Convert.ToDouble(normal.Font.Size),
                    Convert.ToInt32(normal.ParagraphFormat.LineSpacingRule),
                    Convert.ToDouble(normal.ParagraphFormat.LineSpacing),
                    Convert.ToDouble(doc.PageSetup.TopMargin),
                    Convert.ToDouble(doc.PageSetup.BottomMargin),
                    Convert.ToDouble(doc.PageSetup.LeftMargin),
                    Convert.ToDouble(doc.PageSetup.RightMargin));
            }
        }
    }
}
