namespace SysInfoWpf.Services
{
    public static partial class HelpCatalog
    {
#if false // repeat of HelpCatalog.SrcOs in HelpCatalog.cs
        public const string SrcOs = "OS";
#endif

        /// <summary>
        /// Registers one entry whose source tag is always SrcOs, then its hint under the same key.
        /// </summary>
        private static void E(string key, string icon, string titleVi, string titleEn, string abbr,
                              string techVi, string techEn, string plainVi, string plainEn,
                              string srcVi, string srcEn, string hintVi, string hintEn)
        {
            // Each pair is passed to B Vietnamese first, then English.
            Add(new HelpEntry(key, icon,
                B(titleVi, titleEn), abbr,
                B(techVi, techEn), B(plainVi, plainEn),
                SrcOs, B(srcVi, srcEn), null));
            SetHint(key, hintVi, hintEn);
        }
    }
}
