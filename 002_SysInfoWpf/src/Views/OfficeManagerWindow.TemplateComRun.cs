/*
 * Builds an Excel or PowerPoint template from a preset and then checks it by reading it back. The
 * template folder is prepared and any older file of the same name is moved aside first. One Office
 * instance then writes the file and is closed. A second, separate instance opens the saved file
 * and passes its settings to the preset's mismatch check. Each exit returns a Result that carries
 * the backup notice. The path stays null when nothing was saved, and read-back trouble is reported
 * as a mismatch entry.
 */
using SysInfoWpf.Services.Office;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace SysInfoWpf.Views
{
    internal sealed partial class OfficeManagerWindow : Window
    {
        /// <summary>Creates Office templates through COM automation.</summary>
        private static partial class OfficeTemplateCom
        {
            /// <summary>Builds the A4/VN Excel or PowerPoint template with the preset's page setup
            /// and fonts, saves and closes it, then loads it in a fresh instance and compares the
            /// settings read back with the preset. An older file of the same name is moved to a
            /// backup first.</summary>
            private static Result Run(OfficeConvApp app, WordFormatPreset p)
            {
                // Only Excel is tested for; every other app value takes the PowerPoint branches.
                var isXls = app == OfficeConvApp.Excel;
                // Declared before the try so both early-failure Results can carry whatever notice
                // was produced.
                string notice = null;
                string path;
                try
                {
                    var folder = Dir(app);
                    Directory.CreateDirectory(folder);
                    path = Path.Combine(folder, isXls ? "EVVOVO-A4-VN.xltx" : "EVVOVO-A4-VN.potx");
                    // The old file is moved before any COM work, so a later write failure leaves
                    // it already moved; the notice says so.
                    notice = WordFormatPreset.MoveOldToBackup(path, DateTime.Now);
                }
                catch (Exception ex)
                {
                    // A null path in the Result means no template was written.
                    return new Result(null, notice, new(),
                        L("Không tạo được thư mục mẫu: " + Err(ex), "Could not prepare the template folder: " + Err(ex)));
                }
                // Open is outside the try, so an exception from it is not turned into a Result
                // here and reaches the caller.
                dynamic write = Open(app);
                try
                {
                    if (isXls)
                    {
                        dynamic workbooks = write.Workbooks;
                        dynamic wb = workbooks.Add();
                        try
                        {
                            dynamic ps = wb.Worksheets[1].PageSetup;
                            ps.PaperSize = 9;                         // xlPaperA4
                            // Preset margins are in centimetres, while Excel page margins are set
                            // in points.
                            ps.TopMargin = WordFormatPreset.CmToPoints(p.TopCm);
                            ps.BottomMargin = WordFormatPreset.CmToPoints(p.BottomCm);
                            ps.LeftMargin = WordFormatPreset.CmToPoints(p.LeftCm);
                            ps.RightMargin = WordFormatPreset.CmToPoints(p.RightCm);
                            dynamic normal = wb.Styles["Normal"];     // every workbook has it, never localised
                            normal.Font.Name = p.Font;
                            normal.Font.Size = p.SizePt;
                            // Named arguments work here because the call is bound at run time
                            // through dynamic.
                            wb.SaveAs(Filename: path, FileFormat: 54);   // xlOpenXMLTemplate
                        }
                        finally { try { wb.Close(false); } catch { } Marshal.FinalReleaseComObject(wb); }
                    }
                    else
                    {
                        dynamic presentations = write.Presentations;
                        dynamic pres = presentations.Add(0);  // msoFalse — no window
                        try
                        {
                            pres.PageSetup.SlideSize = 3;             // ppSlideSizeA4Paper
                            dynamic scheme = pres.SlideMaster.Theme.ThemeFontScheme;
                            // Index 1 addresses the Latin font of each scheme, and the other
                            // script slots are not changed.
                            scheme.MajorFont.Item(1).Name = p.Font;   // headings
                            scheme.MinorFont.Item(1).Name = p.Font;   // body
                            pres.SaveAs(path, 26);    // ppSaveAsOpenXMLTemplate
                        }
                        finally { try { pres.Close(); } catch { } Marshal.FinalReleaseComObject(pres); }
                    }
                }
                catch (Exception ex)
                {
                    // The writer is closed on this failure path as well, since the shared Close at
                    // the end of the block is skipped by the return.
                    Close(write);
                    return new Result(null, notice, new(),
                        WordFormatPreset.WriteError(L(Err(ex) + " (máy chưa có máy in mặc định, thư mục bị tổ chức quản lý hoặc chỉ đọc?)",
                                                      Err(ex) + " (no default printer, folder managed by your organization or read-only?)"), notice));
                }
                // The writer is closed before reading, so the check runs in a fresh instance and
                // proves the saved file, not memory, holds the settings.
                Close(write);

                dynamic read = Open(app);
                try
                {
                    if (isXls)
                    {
                        // Workbooks.Add with a template path creates a new workbook based on it,
                        // so the template file itself is not opened for editing.
                        dynamic wb = read.Workbooks.Add(path);
                        try
                        {
                            dynamic ps = wb.Worksheets[1].PageSetup;
                            dynamic normal = wb.Styles["Normal"];
                            // Convert is used because values come back from COM as boxed objects
                            // whose numeric type may differ from the target.
                            var rb = new OfficeTemplatePreset.ExcelReadBack(
                                Convert.ToInt32(ps.PaperSize), (string)normal.Font.Name,
                                Convert.ToDouble(normal.Font.Size), Convert.ToDouble(ps.TopMargin),
                                Convert.ToDouble(ps.BottomMargin), Convert.ToDouble(ps.LeftMargin),
                                Convert.ToDouble(ps.RightMargin));
                            // Returning inside the try still runs the inner finally, which closes
                            // the workbook, and then the outer one, which closes the instance.
                            return new Result(path, notice, OfficeTemplatePreset.ExcelMismatches(p, rb), null);
                        }
                        finally { try { wb.Close(false); } catch { } Marshal.FinalReleaseComObject(wb); }
                    }
                    else
                    {
                        // In Office automation -1 means true, so the file opens read-only and
                        // untitled; 0 keeps it windowless.
                        dynamic pres = read.Presentations.Open(FileName: path, ReadOnly: -1, Untitled: -1, WithWindow: 0);
                        try
                        {
                            dynamic scheme = pres.SlideMaster.Theme.ThemeFontScheme;
                            var rb = new OfficeTemplatePreset.PowerPointReadBack(
                                Convert.ToInt32(pres.PageSetup.SlideSize),
                                (string)scheme.MajorFont.Item(1).Name,
                                (string)scheme.MinorFont.Item(1).Name);
                            return new Result(path, notice, OfficeTemplatePreset.PowerPointMismatches(p, rb), null);
                        }
                        finally { try { pres.Close(); } catch { } Marshal.FinalReleaseComObject(pres); }
                    }
                }
                catch (Exception ex)
                {
                    // The file was saved, so the path is still returned; the failed read becomes a
                    // single mismatch entry instead of an error.
                    return new Result(path, notice, new() { L("không đọc lại được (" + Err(ex) + ")", "could not read back (" + Err(ex) + ")") }, null);
                }
                finally
                {
                    // Runs on every exit from the read-back, including both successful returns.
                    Close(read);
                }
            }
        }
    }
}
