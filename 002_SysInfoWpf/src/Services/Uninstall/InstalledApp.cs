/*
 * Holds one row of the installed-apps list as plain mutable fields: registry or Store data,
 * classification flags, and UI state such as Selected. Key gives an identity that keeps desktop
 * and Store entries apart.
 */
using System;

namespace SysInfoWpf.Services.Uninstall
{
    internal sealed class InstalledApp
    {
        public string Name = "";
        public string Publisher = "";
        public string Version = "";
        public string InstallDir = "";
        public string Exe = "";
        public string UninstallCmd = "";
        public string QuietCmd = "";
        public string KeyName = "";
        public string RunState = "";

        public long SizeBytes;
        public DateTime? InstallDate;
        public DateTime? LastUsed;
        public bool Store;
        public bool SystemComp;
        public bool Runtime;
        public bool Bloat;
        public bool BloatRecommended;
        public bool Silent;
        public bool Broken;
        public bool NoRemove;
        public bool SharedUninstaller;
        public bool Av;
        public object? Entry;
        public object? Bloatware;
        public object? Icon;
        public bool Selected;
        public bool RunOk;

        /// <summary>
        /// Prefixes s: for Store apps and w: otherwise, using KeyName when set and Name otherwise;
        /// a desktop app named Foo with empty KeyName gets w:Foo.
        /// </summary>
        public string Key => (Store ? "s:" : "w:") + (KeyName.Length > 0 ? KeyName : Name);
    }
}
