using System;
using SysInfoWpf.Services.SoftwareCenter;

namespace SysInfoWpf.Services.Uninstall
{
    /// <summary>פריט שארית אחד. ה-UI מקבל את אותם פריטים ולא בונה "איך מוחקים" משלו.</summary>
    internal sealed class DeepItem
    {
        public DeepKind Kind;
        public string Path = "";        // תיקיה/קובץ/מפתח (לרגיסטרי: תת-מפתח מלא בלי שורש)
        /// <summary>
        /// DeepGuard compares these exact strings case-sensitively, so any other spelling is
        /// refused.
        /// </summary>
        public string Root = "";        // HKLM64 / HKLM32 / HKCU
        public string Value = "";       // שם הערך ברישום
        public string Name = "";        // שם שירות / משימה
        public string Target = "";      // קובץ היעד (להצגה ולהגנה)
        public DeepWhy Why;
        public string SharedWith = "";  // שם התוכנה האחרת שחולקת את הנתיב, אם יש
        public bool Sure;
        public bool Checked;
        public bool Personal;

        /// <summary>מזהה ייחודי, לביטול-בחירה שנשמר בין סריקות.</summary>
        public string Key => (Kind + "|" + Root + "|" + (Path ?? "").TrimEnd('\\') + "|" + Value + "|" + Name).ToLowerInvariant();

        /// <summary>איך הפריט מוצג.</summary>
        public string Display => Kind switch
        {
            DeepKind.Registry => RegDisplay(Root, Path),
            DeepKind.Startup or DeepKind.RegValue => RegDisplay(Root, Path) + " : " + Value + (Target.Length > 0 ? "  →  " + Target : ""),
            DeepKind.Service or DeepKind.Task or DeepKind.Driver => Name + "  →  " + Target,
            DeepKind.Firewall => Name + "  →  " + Target,
            _ => Path,
        };

        /// <summary>מפתח רישום מלא להצגה; ב-HKLM32 נוסף Wow6432Node מתחת ל-SOFTWARE.</summary>
        public static string RegDisplay(string root, string path)
        {
            string p = path ?? "";
            // 9 is the length of "SOFTWARE\". HKLM32 plus "SOFTWARE\Vendor" shows as
            // "HKLM\SOFTWARE\WOW6432Node\Vendor". Other HKLM32 paths are shown unchanged.
            if (root == "HKLM32" && p.StartsWith("SOFTWARE\\", StringComparison.OrdinalIgnoreCase))
                p = "SOFTWARE\\WOW6432Node\\" + p.Substring(9);
            // Both HKLM64 and HKLM32 are shown as HKLM.
            return root == "HKCU" ? "HKCU\\" + p : "HKLM\\" + p;
        }
    }
}
