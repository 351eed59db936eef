/*
 * Applies a Word formatting preset through COM automation, either to Word's Normal template or to
 * a new .dotx in the user templates folder, and then checks the result. Run writes the preset in
 * one Word session and closes that session. It then opens a second session, creates a document
 * based on the written template, and compares what Read reports with the preset through
 * Mismatches. If the write fails, the Result has no path and carries an error message. If only the
 * read-back fails, the Result keeps the path and lists a single entry describing the failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using SysInfoWpf.Services.Office;

namespace SysInfoWpf.Views;

internal sealed partial class OfficeManagerWindow
{
    private static partial class WordFormatCom
    {
        /// <summary>
        /// When toNormal is true the preset goes into the Normal template in place; otherwise a
        /// separate template file is created.
        /// </summary>
        private static Result Run(WordFormatPreset p, bool toNormal)
        {
            const int wdUserTemplatesPath = 2;
            const int wdFormatTemplate = 14;

            string path;
            string? backupPath = null;
            dynamic app = Open();
            try
            {
                if (toNormal)
                {
                    path = (string)app.NormalTemplate.FullName;
                    if (File.Exists(path))
                    {
                        backupPath = WordFormatPreset.BackupName(path, DateTime.Now);
                        // Overwrite is false, so an existing backup file with the same name throws
                        // and ends in the write-error result.
                        File.Copy(path, backupPath, false);
                    }
                    dynamic doc = app.NormalTemplate.OpenAsDocument();
                    try { Apply(doc, p); doc.Save(); }
                    finally
                    {
                        // Close(0) discards changes, and its errors are swallowed so the COM
                        // reference is still released.
                        try { doc.Close(0); } catch { }
                        Marshal.FinalReleaseComObject(doc);
                    }
                }
                else
                {
                    string? templateDir = null;
                    try { templateDir = (string)app.Options.DefaultFilePath(wdUserTemplatesPath); } catch { }
                    // An empty result or a failed DefaultFilePath call both fall back to the
                    // roaming Templates folder.
                    if (string.IsNullOrWhiteSpace(templateDir))
                        templateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Templates");
                    Directory.CreateDirectory(templateDir);
                    path = Path.Combine(templateDir, "EVVOVO-A4-VN.dotx");
                    backupPath = WordFormatPreset.MoveOldToBackup(path, DateTime.Now);
                    dynamic doc2 = app.Documents.Add();
                    try
                    {
                        Apply(doc2, p); doc2.SaveAs2(FileName: path, FileFormat: wdFormatTemplate, AddToRecentFiles: false);
                    }
                    finally
                    {
                        try { doc2.Close(0); } catch { }
                        Marshal.FinalReleaseComObject(doc2);
                    }
                }
            }
            catch (Exception ex)
            {
                Close(app);
                return new Result(null, backupPath, new List<string>(), WordFormatPreset.WriteError(L($"{Err(ex)} (thư mục mẫu bị chuyển hướng, do tổ chức quản lý hoặc không ghi được?)", $"{Err(ex)} (template folder redirected, managed by your organization or read-only?)"), backupPath));
            }
            // The writing session is closed before verification, so the read-back runs in a fresh
            // session.
            Close(app);

            dynamic app2 = Open();
            try
            {
                // A plain new document is already based on Normal, so only the file case passes
                // the template path.
                dynamic doc = toNormal ? app2.Documents.Add() : app2.Documents.Add(Template: path);
                try
                {
                    return new Result(path, backupPath, p.Mismatches(Read(doc)), null);
                }
                finally
                {
                    try { doc.Close(0); } catch { }
                    Marshal.FinalReleaseComObject(doc);
                }
            }
            catch (Exception ex)
            {
                return new Result(path, backupPath, new List<string> { L($"không đọc lại được ({Err(ex)})", $"could not read back ({Err(ex)})") }, null);
            }
            finally { Close(app2); }
        }
    }
}
