using System;
using System.IO;

namespace SysInfoWpf.Services.Office
{
    /// <summary>Format planning and output naming for converting Office documents.</summary>
    public static class OfficeConvertLogic
    {
        // Word.WdSaveFormat / Excel.XlFileFormat / PowerPoint.PpSaveAsFileType constants.
        public const int WdDocx = 16, WdDocm = 13, WdPdf = 17;
        public const int XlXlsx = 51, XlXlsm = 52;
        public const int PpPptx = 24, PpPptm = 25, PpPdf = 32;
        /// <summary>msoAutomationSecurityForceDisable.</summary>
        public const int MsoAutomationSecurityForceDisable = 3;

        // Abort reasons.
        public const string ErrAppOpen = "app-open";
        public const string ErrMacroPolicy = "macro-policy";

        /// <summary>
        /// Lower-case list of the extensions AppFor maps; keep the two in step.
        /// </summary>
        public static readonly string[] InputExts =
            { ".doc", ".docx", ".docm", ".rtf", ".xls", ".xlsx", ".xlsm", ".ppt", ".pptx", ".pptm" };

        /// <summary>Office application that handles the file's extension.</summary>
        public static OfficeConvApp AppFor(string path) =>
            (Path.GetExtension(path ?? "") ?? "").ToLowerInvariant() switch
            {
                ".doc" or ".rtf" or ".docx" or ".docm" => OfficeConvApp.Word,
                ".xls" or ".xlsx" or ".xlsm" => OfficeConvApp.Excel,
                ".ppt" or ".pptx" or ".pptm" => OfficeConvApp.PowerPoint,
                _ => OfficeConvApp.None,
            };

        /// <summary>Target format for the file; null when there is nothing to convert.</summary>
        /// <param name="hasMacros">Picks the macro-enabled format for legacy files.</param>
        public static OfficeConvPlan Plan(string path, bool toPdf, bool hasMacros = false)
        {
            // Lowercased so ".DOC" counts as legacy.
            var ext = (Path.GetExtension(path ?? "") ?? "").ToLowerInvariant();
            var app = AppFor(path);
            if (app == OfficeConvApp.None) return null;
            if (toPdf)
            {
                // None was returned earlier, so the discard arm is PowerPoint.
                return app switch
                {
                    OfficeConvApp.Word => new OfficeConvPlan(app, WdPdf, ".pdf", true),
                    OfficeConvApp.Excel => new OfficeConvPlan(app, 0, ".pdf", true), // PDF: no Format argument
                    _ => new OfficeConvPlan(app, PpPdf, ".pdf", true),
                };
            }
            bool legacy = ext is ".doc" or ".rtf" or ".xls" or ".ppt";
            // Modern inputs already have the target format, so only PDF export applies to them.
            // hasMacros has no effect there.
            if (!legacy) return null;
            return app switch
            {
                OfficeConvApp.Word => hasMacros
                    ? new OfficeConvPlan(app, WdDocm, ".docm", false)
                    : new OfficeConvPlan(app, WdDocx, ".docx", false),
                OfficeConvApp.Excel => hasMacros
                    ? new OfficeConvPlan(app, XlXlsm, ".xlsm", false)
                    : new OfficeConvPlan(app, XlXlsx, ".xlsx", false),
                _ => hasMacros
                    ? new OfficeConvPlan(app, PpPptm, ".pptm", false)
                    : new OfficeConvPlan(app, PpPptx, ".pptx", false),
            };
        }

        /// <summary>Output path beside the input, with a collision suffix (" (n)").</summary>
        public static string OutputPath(string input, string outExt, Func<string, bool> exists)
        {
            // GetDirectoryName gives null for a root path; "" then makes the result a bare file
            // name.
            string dir = Path.GetDirectoryName(input) ?? "";
            string baseName = Path.GetFileNameWithoutExtension(input);
            string cand = Path.Combine(dir, baseName + outExt);
            // Tries "name.ext", then "name (1).ext" up to "name (999).ext". After that the last
            // candidate is returned even if exists reports it taken. exists is called once per
            // candidate.
            for (int i = 1; exists(cand) && i < 1000; i++)
                cand = Path.Combine(dir, $"{baseName} ({i}){outExt}");
            return cand;
        }
    }

    /// <summary>One conversion's target.</summary>
    /// <param name="App">Application that handles the input extension.</param>
    /// <param name="Format">Numeric save/export argument. 0 is used for Excel PDF export.</param>
    /// <param name="OutExt">Output file extension.</param>
    /// <param name="Pdf">True for PDF export.</param>
    public sealed record OfficeConvPlan(
        OfficeConvApp App, int Format, string OutExt, bool Pdf);
}
