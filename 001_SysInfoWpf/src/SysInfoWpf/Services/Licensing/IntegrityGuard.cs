/*
 * Checks the Authenticode signatures of the licensing assembly, the entry assembly and the process
 * executable once, and keeps one verdict for the process. Prime walks these paths, runs Check on
 * each and folds the results into a worst status. Tampered exposes that verdict and triggers Prime
 * on first read. Check also records the signing certificate's thumbprint, and Authenticode asks
 * WinVerifyTrust to verify the file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Localization;

namespace SysInfoWpf.Services.Licensing;

/// <summary>Checks the Authenticode signature and integrity of the running modules (WinVerifyTrust).</summary>
public static class IntegrityGuard
{
    public enum Status { NotSigned, Ok, Tampered, PublisherMismatch }

    private static readonly object _gate = new();
    /// <summary>
    /// Set in a finally, so a Prime that throws still counts as done and is never retried. In that
    /// case Tampered stays false.
    /// </summary>
    private static volatile bool _primed;
    private static volatile bool _tampered;
    private static string _signerThumbprint = StringTable.StringResource1();
    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new(StringTable.StringResource53());

    /// <summary>True when a watched module failed the signature check; primes on first access.</summary>
    public static bool Tampered
    {
        get
        {
            if (!_primed) Prime();
            return _tampered;
        }
    }

    /// <summary>
    /// Null until Prime has finished its loop.
    /// </summary>
    public static Status? LastStatus { get; private set; }

    /// <summary>Thumbprint of the certificate found on the last checked file.</summary>
    public static string SignerThumbprint { get => _signerThumbprint; private set => _signerThumbprint = value; }

    /// <summary>Checks all watched modules once and stores the result.</summary>
    public static void Prime()
    {
        // Double-checked: the unlocked read avoids the lock after the first run, and the second
        // read inside the lock stops a waiting thread from checking again.
        if (_primed) return;
        lock (_gate)
        {
            if (_primed) return;
            try
            {
                // Folding example: Ok then PublisherMismatch give Ok with pubMismatch set, and
                // PublisherMismatch alone gives PublisherMismatch. Any Tampered wins and ends the
                // loop, and with no signed file the status stays NotSigned.
                Status worst = Status.NotSigned;
                bool pubMismatch = false;
                foreach (var path in WatchedModules())
                {
                    var st = Check(path);
                    if (st == Status.PublisherMismatch) pubMismatch = true;
                    if (st == Status.Tampered) { worst = st; break; }
                    if (st == Status.Ok && worst == Status.NotSigned) worst = Status.Ok;
                    if (st == Status.PublisherMismatch && worst != Status.Ok) worst = Status.PublisherMismatch;
                }
                LastStatus = worst;
                _tampered = TamperedOf(worst, pubMismatch);
            }
            catch { }
            finally { _primed = true; }
        }
    }

    /// <summary>Only a failed integrity check counts as tampered.</summary>
    public static bool TamperedOf(Status worst, bool anyPublisherMismatch) =>
        worst == Status.Tampered;

    /// <summary>This assembly, the entry assembly and the process main module, without duplicates.</summary>
    private static IEnumerable<string> WatchedModules()
    {
        // Paths are compared ignoring case, so a file reached through two sources is checked once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var asm in new[] { typeof(IntegrityGuard).Assembly, Assembly.GetEntryAssembly() })
        {
            string? loc = null;
            // Locations that throw or are empty are skipped. The iterator is lazy, so each path is
            // produced only when Prime asks for it.
            try { loc = asm?.Location; } catch { }
            if (!string.IsNullOrEmpty(loc) && seen.Add(loc)) yield return loc;
        }
        string? exe = null;
        // MainModule can throw, and the executable is then left out.
        try { exe = Process.GetCurrentProcess().MainModule?.FileName; } catch { }
        if (!string.IsNullOrEmpty(exe) && seen.Add(exe)) yield return exe;
    }

    /// <summary>Signature and integrity status of one file; also records the signer thumbprint.</summary>
    public static Status Check(string path)
    {
        X509Certificate2 cert;
        // A file without an embedded signature makes CreateFromSignedFile throw and is reported
        // NotSigned.
        try { cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)); }
        catch { return Status.NotSigned; }

        // SignerThumbprint is shared state. Each signed file overwrites it, so after Prime it
        // holds the last signed file checked, and unsigned files leave it as it was.
        try { SignerThumbprint = cert.GetCertHashString(); } catch { }
        // Any non-zero WinVerifyTrust result counts as Tampered. This test runs before the
        // publisher test, so a file failing both is reported as Tampered.
        if (Authenticode(path) != 0) return Status.Tampered;
        // The publisher test is a case-insensitive substring search of the certificate subject for
        // StringResource52.
        if (cert.Subject.IndexOf(StringTable.StringResource52(), StringComparison.OrdinalIgnoreCase) < 0)
            return Status.PublisherMismatch;
        return Status.Ok;
    }

    private static int Authenticode(string path)
    {
        // The file-info structure is copied into unmanaged memory because WinTrustData refers to
        // it by pointer. CbStruct carries each structure's marshalled size.
        var f = new WinTrustFileInfo { CbStruct = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path, FileHandle = IntPtr.Zero, KnownSubject = IntPtr.Zero };
        var fPtr = Marshal.AllocHGlobal(f.CbStruct); try
        {
            Marshal.StructureToPtr(f, fPtr, false);
            var d = new WinTrustData { CbStruct = Marshal.SizeOf<WinTrustData>(), UiChoice = 2, RevocationChecks = 0, UnionChoice = 1, FileInfoPointer = fPtr, StateAction = 0, ProvFlags = 0x00000010 };
            // Returns the raw WinVerifyTrust result, where zero means the signature verified.
            var guid = WINTRUST_ACTION_GENERIC_VERIFY_V2; return WinVerifyTrust(IntPtr.Zero, ref guid, ref d);
        }
        finally { Marshal.FreeHGlobal(fPtr); }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)] private static extern int WinVerifyTrust(IntPtr hWnd, ref Guid pgActionID, ref WinTrustData pWVTData);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct WinTrustFileInfo { public int CbStruct; [MarshalAs(UnmanagedType.LPWStr)] public string FilePath; public IntPtr FileHandle; public IntPtr KnownSubject; }
    /// <summary>
    /// The field order must match the native layout, since the struct is passed by reference to
    /// WinVerifyTrust.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct WinTrustData { public int CbStruct; public IntPtr PolicyCallbackData; public IntPtr SipClientData; public int UiChoice; public int RevocationChecks; public int UnionChoice; public IntPtr FileInfoPointer; public int StateAction; public IntPtr StateData; public IntPtr UrlReference; public int ProvFlags; public int UiContext; public IntPtr SignatureSettings; }
}
