using System.Collections.Generic;
using SysInfoWpf.Services.SoftwareCenter;

namespace SysInfoWpf.Services.Uninstall
{
    /// <summary>
    /// התוכנה שאת שאריותיה מחפשים.
    /// </summary>
    internal sealed class DeepTarget
    {
        public string Name = "";
        public string Publisher = "";
        public string KeyName = "";     // שם מפתח ה-Uninstall
        public string KeyRoot = "";     // שורשו של מפתח ה-Uninstall: HKLM (64/32) או HKCU
        public string MainExe = "";
        /// <summary>
        /// Order matters if these are passed to DeepMatch.Names, which keeps only the first usable
        /// folder name.
        /// </summary>
        public List<string> Dirs = new();
        public List<DeepService> Services = new();
        public List<DeepTask> Tasks = new();
        public string StoreFamily = ""; // PackageFamilyName, לתוכנות Store
        public bool Forced;     // מוד מאולץ
    }

    internal sealed record DeepService(string Name, string Image, bool Driver, string DisplayName = "");
}
