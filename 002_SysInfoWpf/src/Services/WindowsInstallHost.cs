/*
 * Implements the Windows side of software installation: it reports the machine architecture,
 * locates winget (attempting one registration when it is absent), measures free disk space,
 * verifies Authenticode signatures, and runs installers. Signature checking calls WinVerifyTrust
 * with revocation off, classifies the code, and then checks revocation online separately only when
 * everything else passed. RunAsync starts only msiexec from the system directory or a fully
 * qualified existing file, and kills the process tree on cancellation. Failures come back as
 * result objects rather than exceptions.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Install;
using SysInfoWpf.Services.SoftwareCenter.Trust;

namespace SysInfoWpf.Services;

internal sealed class WindowsInstallHost : ISoftwareInstallHost
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    /// <summary>
    /// RunAsync matches this native error code to detect a declined elevation prompt.
    /// </summary>
    private const int ErrorCancelled = 1223;

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WINTRUST_DATA data);

    public CpuArch MachineArch => RuntimeInformation.OSArchitecture switch
    {
        Architecture.X64 => CpuArch.X64,
        Architecture.X86 => CpuArch.X86,
        Architecture.Arm64 => CpuArch.Arm64,
        _ => CpuArch.Unknown,
    };

    /// <summary>
    /// Static, so within a process the registration is attempted once at most, after the first
    /// failed lookup.
    /// </summary>
    private static volatile bool _triedRegister;

    public string FindWinget()
    {
        var p = WingetLocator.Find();
        // Returns straight away when winget is found or registration was already tried; otherwise
        // it registers and searches once more.
        if (p.Length > 0 || _triedRegister) return p;
        _triedRegister = true;
        try { AppCenterService.TryRegister(); }
        catch (Exception ex) { Diag.Silent("SoftwareInstall.wgReg", ex); }
        return WingetLocator.Find();
    }

    public long? FreeBytes(string dir)
    {
        // Measures the drive containing the path; any failure, such as an invalid path or missing
        // drive, gives null for unknown.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))!).AvailableFreeSpace; }
        catch { return null; }
    }

    public SignatureCheck CheckSignature(string path)
    {
        try
        {
            var trust = WinVerifyTrustCode(path);
            var failure = AuthenticodeStatus.Classify(trust);
            // An unsigned file returns early without any attempt to read a certificate.
            if (failure == SignatureFailure.NoSignature)
                return new SignatureCheck { Trusted = false, Failure = failure };

            using var cert = X509Certificate.CreateFromSignedFile(path);
            using var c2 = new X509Certificate2(cert);
            // Revocation is checked only when trust otherwise passed, because WinVerifyTrust is
            // called with revocation checks off.
            if (failure == SignatureFailure.None && IsRevokedOnline(c2)) failure = SignatureFailure.Revoked;
            if (failure != SignatureFailure.None)
                Diag.Log("SoftwareInstall", "Warn", $"chu ky {Path.GetFileName(path)}: {failure} 0x{trust:X8}");
            return new SignatureCheck
            {
                Trusted = failure == SignatureFailure.None,
                Failure = failure,
                Subject = c2.Subject,
                Thumbprint = c2.Thumbprint ?? "",
            };
        }
        catch (Exception ex)
        {
            Diag.Silent("SoftwareInstall.CheckSignature", ex);
            // Any exception, including a certificate that cannot be read, yields untrusted with
            // ChainError.
            return new SignatureCheck { Trusted = false, Failure = SignatureFailure.ChainError };
        }
    }

    private static bool IsRevokedOnline(X509Certificate2 cert)
    {
        try
        {
            using var chain = new X509Chain();
            // Online check excluding the root with a 5-second URL timeout. The Build result is
            // ignored and only a Revoked status counts, so offline or other chain errors return
            // false.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(5);
            chain.Build(cert);
            foreach (var st in chain.ChainStatus)
                if ((st.Status & X509ChainStatusFlags.Revoked) != 0) return true;
            return false;
        }
        catch (Exception ex)
        {
            Diag.Silent("SoftwareInstall.Revocation", ex);
            return false;
        }
    }

    /// <summary>
    /// Unicode layout so the path marshals as a wide string through the LPWStr field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;            // WTD_UI_NONE
        public uint fdwRevocationChecks;   // WTD_REVOKE_NONE — thu hồi xử lý riêng bên trên
        public uint dwUnionChoice;         // WTD_CHOICE_FILE
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    internal static int WinVerifyTrustCode(string path)
    {
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path,
        };
        // The file info goes into unmanaged memory because WINTRUST_DATA refers to it only through
        // the pFile pointer.
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,                  // WTD_UI_NONE
                fdwRevocationChecks = 0,
                dwUnionChoice = 1,               // WTD_CHOICE_FILE
                pFile = fileInfoPtr,
                dwProvFlags = 0x80,
            };
            // Returns the raw result code; CheckSignature leaves its interpretation to
            // AuthenticodeStatus.Classify.
            return WinVerifyTrust(nint.Zero, GenericVerifyV2, ref data);
        }
        finally
        {
            // DestroyStructure frees the marshalled path string, so it must run before the block
            // itself is freed.
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPtr);
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    public async Task<InstallRunOutcome> RunAsync(InstallCommand cmd, CancellationToken ct = default)
    {
        // Only three tools are allowed; msiexec always comes from the system directory and ignores
        // cmd.FilePath.
        var exe = cmd.Tool switch
        {
            InstallTool.Msiexec => Path.Combine(Environment.SystemDirectory, "msiexec.exe"),
            InstallTool.Exe or InstallTool.Inno => cmd.FilePath,
            _ => null,
        };
        if (exe is null) return new InstallRunOutcome { Error = "tool not allowed" };
        // Requiring a fully qualified, existing path rules out any search-path lookup of a
        // relative name.
        if (!Path.IsPathFullyQualified(exe) || !File.Exists(exe))
            return new InstallRunOutcome { Error = "missing " + exe };

        // Shell execute lets an installer raise an elevation prompt; declining it surfaces as the
        // Win32Exception caught below.
        var psi = new ProcessStartInfo(exe) { UseShellExecute = true };
        foreach (var a in cmd.Args) psi.ArgumentList.Add(a);
        // Falls back to the system directory when the requested working folder does not exist.
        psi.WorkingDirectory = Directory.Exists(cmd.WorkingDir) ? cmd.WorkingDir : Environment.SystemDirectory;

        try
        {
            using var p = Process.Start(psi);
            if (p is null) return new InstallRunOutcome { Error = "process not started" };
            // A failing Started callback is only logged and does not stop the install.
            try { cmd.Started?.Invoke(p.Id); } catch (Exception ex) { Diag.Silent("SoftwareInstall.Started", ex); }

            try { await p.WaitForExitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                // FAIL-CLOSED: never leave a half-updated install running past a cancel.
                try
                {
                    p.Kill(entireProcessTree: true);
                    // After the kill, waits up to 15 s for the process to exit before reporting
                    // cancellation.
                    p.WaitForExit(15000);
                    Diag.Log("SoftwareInstall", "Warn", "da diet cay tien trinh trinh cai " + Path.GetFileName(exe));
                }
                catch (Exception ex) { Diag.Log("SoftwareInstall", "Warn", "khong diet duoc trinh cai " + Path.GetFileName(exe), ex); }
                return new InstallRunOutcome { Cancelled = true, Error = "killed" };
            }
            // The exit code is passed back uninterpreted; callers decide what counts as success.
            return new InstallRunOutcome { ExitCode = p.ExitCode };
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return new InstallRunOutcome { UacDeclined = true, Error = "uac declined" };
        }
        catch (Exception ex)
        {
            Diag.Silent("SoftwareInstall.Run", ex);
            return new InstallRunOutcome { Error = ex.Message };
        }
    }
}
