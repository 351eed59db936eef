using System;

namespace SysInfoWpf.Services.Office
{
    public sealed class OfficePreflightFacts
    {
        public bool IsAdmin;
        /// <summary>
        /// Unset fields keep their defaults: Windows 10.0, one language, network and Microsoft
        /// reachable, cache in use.
        /// </summary>
        public Version OsVersion = new(10, 0);

        /// <summary>Free bytes on the drive holding the work/cache directory; null = unknown.</summary>
        public long? FreeBytesWorkDrive;
        public long? FreeBytesSystemDrive;
        public bool SameDrive;

        /// <summary>Number of languages selected.</summary>
        public int LanguageCount = 1;

        public InstalledOffice? Existing;
        public bool DownloadOnly;
        public bool NetworkUp = true;
        public bool MicrosoftReachable = true;
        public bool UsesCache = true;
    }
}
