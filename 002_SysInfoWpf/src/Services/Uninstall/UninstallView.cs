using SysInfoWpf.Services.Prefs;

namespace SysInfoWpf.Services.Uninstall
{
    /// <summary>Loadout hiện tại — chỉ phản ánh state UI, không tự tính từ <see cref="UninstallLogic"/>.</summary>
    internal readonly record struct UninstallView(
        UninstallFilter Filter,
        UninstallSort Sort,
        bool ShowSystem)
    {
        /// <summary>Đọc từ <see cref="UserPrefs"/>; mọi giá trị đều đi qua IsDefined trước ép kiểu.</summary>
        public static UninstallView Load(UserPrefs p)
        {
            if (p == null) return default;
            // TryParse also accepts numeric text such as "7", so IsDefined is what rejects values
            // outside the enum; anything else falls back to default.
            UninstallFilter f = System.Enum.TryParse(p.Get("uninstall.chip", ""),
                                                    out UninstallFilter fp) && System.Enum.IsDefined(fp)
                                ? fp : default(UninstallFilter);
            // The stored int is cast unchecked, so a stale or hand-edited number must pass
            // IsDefined before use.
            UninstallSort s = (UninstallSort)p.Get("uninstall.sort", 0);
            if (!System.Enum.IsDefined(s)) s = default(UninstallSort);
            bool show = p.Get("uninstall.show_system", false);
            return new UninstallView(f, s, show);
        }

        public void Save(UserPrefs p)
        {
            if (p == null) return;
            p.Set("uninstall.chip", Filter.ToString());
            p.Set("uninstall.sort", (int)Sort);
            p.Set("uninstall.show_system", ShowSystem);
        }
    }
}
