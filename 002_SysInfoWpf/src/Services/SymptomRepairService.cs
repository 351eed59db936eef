/*
 * Connects the symptom repair engine to the live Windows machine. SymptomRepairService passes one
 * static RealSymptomHost into both SymptomEngine.Diagnose and Execute, so both calls share that
 * host and its process runner. RealSymptomHost reads services from the registry and WMI and reads
 * Windows Update lock state. It also renames and deletes paths, reads HKLM DWORDs, downloads
 * installers with manual redirect checks and a size cap, and reads file signatures. RealProcRunner
 * starts external processes, hidden or visible. Most host methods report failure through return
 * values instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using DiagnosticsProcess = System.Diagnostics.Process;
using Microsoft.Win32;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Chữa triệu chứng: chẩn đoán và thực thi qua <see cref="SymptomEngine"/> với host thật.
    /// </summary>
    internal static class SymptomRepairService
    {
        /// <summary>
        /// One host instance is shared by every Diagnose and Execute call.
        /// </summary>
        private static readonly RealSymptomHost Host = new RealSymptomHost();

        public static RepairPlan Diagnose(Symptom kind)
        {
            return SymptomEngine.Diagnose(kind, Host);
        }

        public static RepairReport Execute(RepairPlan plan, Action<string> progress)
        {
            return SymptomEngine.Execute(plan, Host, progress);
        }
    }

    /// <summary>Triển khai thật <see cref="ISymptomHost"/>. TẦNG MỎNG: chỉ chạm Windows, toàn bộ
    /// diễn giải đã nằm trong <see cref="SymptomEngine"/>.</summary>
    internal sealed class RealSymptomHost : ISymptomHost
    {
        /// <summary>
        /// A 400 MiB cap (419,430,400 bytes), checked both against the declared length and against
        /// the bytes actually read.
        /// </summary>
        const long MaxDownload = 400L * 1024 * 1024;

        public bool IsAdmin => Native.IsAdmin();
        public bool Is64BitOs => Environment.Is64BitOperatingSystem;
        public string WindowsDir => Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        public DateTime Now => DateTime.Now;

        /// <summary>
        /// The folder may be created on each read. When elevated, a null result from
        /// SecureDirs.Ensure throws rather than falling back to the temp path.
        /// </summary>
        public string TempDir
        {
            get
            {
                // Elevated host's profile belongs to the admin account; stage in the secure folder instead.
                if (ElevationService.IsElevated)
                {
                    // Fail closed: no fallback outside the secure folder.
                    string dir = SecureDirs.Ensure("redist");
                    if (dir == null)
                        throw new UnauthorizedAccessException(LanguageManager.IsEnglish
                            ? "Could not prepare a protected folder for the installer."
                            : "Không chuẩn bị được thư mục an toàn cho trình cài.");
                    return dir;
                }

                // For a non-elevated process this is a redist folder under the user temp
                // directory; CreateDirectory does nothing if it already exists.
                string d = Path.Combine(Path.GetTempPath(), "EVVOVO", "redist");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        /// <summary>
        /// The start type comes from the 64-bit registry view. A missing key returns
        /// SvcInfo.Missing, and a Start value that is not an integer becomes -1.
        /// </summary>
        public SvcInfo Service(string name)
        {
            int start;
            using (RegistryKey sys = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey k = sys.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + name))
            {
                if (k == null) return SvcInfo.Missing;
                object s = k.GetValue("Start");
                start = s is int i ? i : -1;
            }
            // Trạng thái Running/Stopped là WMI, không suy từ Start.
            string state = "";
            try
            {
                using ManagementObjectSearcher s = Wmi.Searcher(
                    "SELECT State FROM Win32_Service WHERE Name='" + name.Replace("'", "") + "'", 30);
                foreach (ManagementObject o in s.Get())
                    using (o) state = Convert.ToString(o["State"]) ?? "";
            }
            catch (Exception ex) { Diag.Silent("SymptomRepair.Service", ex); }
            return new SvcInfo { Exists = true, StartType = start, State = state };
        }

        /// <summary>Đọc trạng thái khoá Windows Update từ <c>WindowsUpdateControlService</c>;
        /// engine chỉ diễn giải.</summary>
        public WuLockInfo ReadWuLock()
        {
            try
            {
                var s = WindowsUpdateControlService.Read();
                return new WuLockInfo
                {
                    ReadOk = true,
                    Blocked = s.Blocked,
                    HardPartial = s.HardPartial,
                    SoftPaused = s.SoftPaused,
                    HardBackup = s.HardBackup,
                    SoftBackup = s.SoftBackup,
                    GuardEnabled = s.GuardEnabled,
                    WuauservDisabled = s.ServiceDisabled,
                    BitsDisabled = s.BitsDisabled,
                    StoreAllowed = s.StoreAllowed
                };
            }
            catch (Exception ex)
            {
                // ReadOk=false: không đọc được trạng thái
                Diag.Silent("SymptomRepair.ReadWuLock", ex);
                return new WuLockInfo { ReadOk = false };
            }
        }

        public bool DirectoryExists(string path) => Directory.Exists(path);
        public bool FileExists(string path) => File.Exists(path);

        public bool Rename(string path, string newName, out string error)
        {
            try
            {
                // Moves the path within its own parent directory. A failure is reported through
                // error instead of as an exception.
                Directory.Move(path, Path.Combine(Path.GetDirectoryName(path)!, newName));
                error = "";
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        public void TryDelete(string path)
        {
            // Exceptions are logged through Diag.Silent and swallowed.
            try { File.Delete(path); }
            catch (Exception ex) { Diag.Silent("SymptomRepair.TryDelete", ex); }
        }

        public int? ReadHklmDword(string key, string value, bool view32)
        {
            try
            {
                using RegistryKey b = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                    view32 ? RegistryView.Registry32 : RegistryView.Registry64);
                using RegistryKey? k = b.OpenSubKey(key);
                // A missing key, a value that is not a DWORD, or any exception yields null. view32
                // selects the 32-bit registry view.
                return k?.GetValue(value) is int d ? d : null;
            }
            catch { return null; }
        }

        // Chỉ URL được phép, kiểm tra lại từng redirect, giới hạn dung lượng.
        public DownloadResult Download(string url, string destPath)
        {
            try
            {
                using HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false });
                http.Timeout = TimeSpan.FromMinutes(10);
                string cur = url;
                // Allows at most six requests; six redirects in a row end with "too many
                // redirects".
                for (int hop = 0; hop < 6; hop++)
                {
                    if (!SymptomEngine.IsAllowedInstallerUrl(cur))
                        return new DownloadResult { Error = "redirect: " + cur, FinalUrl = cur };
                    using HttpResponseMessage resp = http.GetAsync(cur, HttpCompletionOption.ResponseHeadersRead)
                        .GetAwaiter().GetResult();
                    int code = (int)resp.StatusCode;
                    // A 3xx response without Location falls through to the status check and fails
                    // as "HTTP 3xx".
                    if (code is >= 300 and < 400 && resp.Headers.Location != null)
                    {
                        // Relative Location values are resolved against the current URL.
                        cur = new Uri(new Uri(cur), resp.Headers.Location).AbsoluteUri;
                        continue;
                    }
                    if (!resp.IsSuccessStatusCode)
                        return new DownloadResult { Error = "HTTP " + code, FinalUrl = cur };
                    // A response that declares no length passes this check and is limited by the
                    // running total below.
                    if (resp.Content.Headers.ContentLength is > MaxDownload)
                        return new DownloadResult { Error = "too large", FinalUrl = cur };
                    // An existing file is removed first because CreateNew fails when the file
                    // already exists.
                    if (File.Exists(destPath)) File.Delete(destPath);
                    using Stream ins = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
                    using FileStream outs = new(destPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    byte[] buf = new byte[81920];
                    long total = 0;
                    int r;
                    while ((r = ins.Read(buf, 0, buf.Length)) > 0)
                    {
                        total += r;
                        if (total > MaxDownload) throw new IOException("too large");
                        outs.Write(buf, 0, r);
                    }
                    return new DownloadResult { Ok = true, FinalUrl = cur };
                }
                return new DownloadResult { Error = "too many redirects", FinalUrl = cur };
            }
            catch (Exception ex)
            {
                // Any exception, including the size IOException, removes the partial file; this
                // result carries no FinalUrl.
                TryDelete(destPath);
                return new DownloadResult { Error = ex.Message };
            }
        }

        public SignatureInfo Signature(string path)
        {
            try
            {
                // For an unsigned file, CreateFromSignedFile throws. The catch then returns
                // Trusted false with the exception message in Subject, discarding this earlier
                // result.
                bool trusted = UpdateSignature.IsTrustedFile(path);
                using X509Certificate raw = X509Certificate.CreateFromSignedFile(path);
                using X509Certificate2 cert = new(raw);
                return new SignatureInfo { Trusted = trusted, Subject = cert.Subject };
            }
            catch (Exception ex)
            {
                return new SignatureInfo { Trusted = false, Subject = ex.Message };
            }
        }

        public IProcRunner Runner { get; } = new RealProcRunner();
    }

    /// <summary>Chạy tiến trình thật; khi chạy ẩn thì đọc output qua <see cref="ProcUtil"/>.</summary>
    internal sealed class RealProcRunner : IProcRunner
    {
        /// <summary>
        /// Each argument is added to ArgumentList as its own entry, so .NET quotes them
        /// individually.
        /// </summary>
        public ProcResult Run(string file, IReadOnlyList<string> args, int timeoutMs, bool hidden = true)
        {
            try
            {
                ProcessStartInfo si = new()
                {
                    FileName = file,
                    UseShellExecute = false,
                    CreateNoWindow = hidden,
                    RedirectStandardOutput = hidden,
                    RedirectStandardError = hidden,
                };
                if (hidden)
                {
                    si.StandardOutputEncoding = System.Text.Encoding.UTF8;
                    si.StandardErrorEncoding = System.Text.Encoding.UTF8;
                }
                foreach (string a in args) si.ArgumentList.Add(a);

                using DiagnosticsProcess? p = DiagnosticsProcess.Start(si);
                if (p == null) return ProcResult.NotStarted("Process.Start = null");

                // Chạy hiện: chỉ CHỜ, không redirect/đụng output.
                string output = "";
                string err = "";
                // Hidden runs read output through ProcUtil.Read with the timeout; visible runs
                // only wait.
                if (hidden) output = ProcUtil.Read(p, timeoutMs, out err);
                else p.WaitForExit(timeoutMs);

                // A process that has not exited after the wait reports TimedOut with ExitCode -1.
                bool exited = p.HasExited;
                return new ProcResult
                {
                    Started = true,
                    TimedOut = !exited,
                    ExitCode = exited ? p.ExitCode : -1,
                    Out = output ?? "",
                    Err = err ?? ""
                };
            }
            catch (Exception ex)
            {
                // Any exception while starting or reading becomes NotStarted carrying the
                // exception message.
                return ProcResult.NotStarted(ex.Message);
            }
        }
    }
}
