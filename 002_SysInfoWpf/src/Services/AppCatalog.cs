/*
 * Turns a signed software catalog into install cards: for each package it picks one approved path
 * (a Winget, Store or direct-installer version), records why none fits when that happens, and
 * merges packages that share a winget Id. FromSignedCatalog does this in a single pass and uses
 * IsPinnedVersion, DirectRunsSilent and ArchName along the way. Apps is a fixed fallback list of
 * cards built once by the A helper with only names, Ids and sites set. IndexInstalled is separate
 * from the rest: it maps rows of installed packages by their Id so callers can look them up. No
 * mutable state is shared between calls; each method works only on its arguments and locals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SysInfoWpf.Services.SoftwareCenter;
using SysInfoWpf.Services.SoftwareCenter.Install;

namespace SysInfoWpf.Services;

/// <summary>
/// All members are static, so the class is never instantiated and holds no per-call state.
/// </summary>
internal static class AppCatalog
{
    /// <summary>
    /// Builds a fallback card with only the two category names, the display name, the winget Id and
    /// an optional site; every other property keeps its default, so these cards carry no approved
    /// version, detection rules or blocker.
    /// </summary>
    private static CatalogApp A(string vi, string en, string name, string id, string site = "")
        => new() { CategoryVi = vi, CategoryEn = en, Name = name, Id = id, Site = site };

    /// <summary>
    /// Builds the install catalog from the signed software catalog. Each package gets
    /// one approved execution path: the newest eligible Winget version, else an
    /// eligible Store version, else (when a direct installer is given) the newest
    /// direct version the installer accepts. A direct pick takes precedence; the
    /// Winget pick then becomes the card's next version. Packages that share a winget
    /// Id are merged, HubDecisionLogic.PreferDuplicate deciding which one survives.
    /// </summary>
    public static IReadOnlyList<CatalogApp> FromSignedCatalog(
        SoftwareCatalog catalog, CpuArch arch, string clientVersion, int osBuild,
        ISoftwareInstaller? directInstaller = null, bool hasWinget = true)
    {
        // Categories are keyed by slug; when two share a slug, the first in catalog order is kept
        // and the others are ignored.
        var categories = catalog.Categories.GroupBy(c => c.Slug)
            .ToDictionary(g => g.Key, g => g.First());
        // Merged cards, keyed case-insensitively by winget Id, or by ":" plus the slug when a
        // package has no Id; the colon keeps slug keys from colliding with real Ids.
        var index = new Dictionary<string, CatalogApp>(StringComparer.OrdinalIgnoreCase);
        // Slug of the package currently held per merged key, used to arbitrate duplicates.
        var priorityByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Packages are processed by their category's Order, and packages whose category is unknown
        // come last (int.MaxValue); OrderBy is stable, so ties keep catalog order. This order
        // decides which package reaches a merged key first and becomes the one later duplicates
        // are compared against.
        foreach (var p in catalog.Packages.OrderBy(p =>
            categories.GetValueOrDefault(p.Category)?.Order ?? int.MaxValue))
        {
            // Excluded and blocked packages never get a card, and neither does any package with a
            // non-empty Module.
            if (p.Action is PackageAction.Excluded or PackageAction.Blocked || p.Module.Length > 0)
                continue;
            // When the package has no WingetId, every Winget version qualifies; otherwise only
            // versions whose own Id matches it case-insensitively. The Winget pick below also
            // needs a version that IsPinnedVersion accepts (a leading digit, then up to 127 more
            // letters, digits, '.', '_', '+' or '-', so "1.2.3" passes and "v1.2" fails) or the
            // Store latest marker. It also needs a Live or Stale status, a non-negative arch rank
            // and a client version at or above the version's minimum. The newest version wins, and
            // ties go to the lower arch rank.
            var wingetVersions = p.Versions.Where(v => v.Type == InstallerType.Winget
                && (p.WingetId.Length == 0
                    || string.Equals(v.WingetId, p.WingetId, StringComparison.OrdinalIgnoreCase))).ToList();

            // Automatic actions require the signed action type and the signed minimum OS build.
            bool autoAction = SoftwareCenterPlanner.IsAutoAction(p.Action)
                && osBuild >= p.MinOsBuild;

            // 1. Winget: the newest eligible version (pinned or Store "latest").
            SoftwareVersion? approved = autoAction
                ? wingetVersions
                    .Where(v => v.Invalid.Length == 0 && v.Status is SourceStatus.Live or SourceStatus.Stale
                        && SoftwareCenterPlanner.ArchRank(v.Arch, arch) >= 0
                        && (AppCatalog.IsPinnedVersion(v.Version) || StoreInstall.IsLatest(v.Version))
                        && (v.MinClientVersion.Length == 0
                            || SoftwareCenterPlanner.CompareVersion(clientVersion, v.MinClientVersion) >= 0))
                    .OrderByDescending(v => v.Version, Comparer<string>.Create(SoftwareCenterPlanner.CompareVersion))
                    .ThenBy(v => SoftwareCenterPlanner.ArchRank(v.Arch, arch)).FirstOrDefault()
                : null;
            // 2. Store: the first eligible Store version when no Winget version qualifies.
            approved ??= autoAction
                ? p.Versions.FirstOrDefault(v => v.Type == InstallerType.MsStore
                    && v.Invalid.Length == 0 && v.Status != SourceStatus.Broken
                    && SoftwareCenterPlanner.ArchRank(v.Arch, arch) >= 0
                    && (v.MinClientVersion.Length == 0
                        || SoftwareCenterPlanner.CompareVersion(clientVersion, v.MinClientVersion) >= 0))
                : null;
            // 3. Direct: the newest direct version with a live source that the
            //    installer reports as eligible on this host.
            SoftwareVersion? direct = null;
            // At this point approved holds the Winget pick, or else the first Store version in
            // catalog order whose status is anything but Broken. Both are null when autoAction is
            // false, for example osBuild 19045 against MinOsBuild 22000. A direct version is
            // looked for only when an installer is passed and the action is automatic.
            if (directInstaller != null && autoAction)
            {
                // Any type other than Winget or MsStore counts as direct. Status is not filtered
                // here, and the newest valid version with a usable arch wins, with ties going to
                // the lower arch rank.
                var candidate = p.Versions.Where(v => v.Type is not InstallerType.Winget and not InstallerType.MsStore
                        && v.Invalid.Length == 0
                        && !(SoftwareCenterPlanner.ArchRank(v.Arch, arch) < 0))
                    .OrderByDescending(v => v.Version,
                        Comparer<string>.Create(SoftwareCenterPlanner.CompareVersion))
                    .ThenBy(v => SoftwareCenterPlanner.ArchRank(v.Arch, arch)).FirstOrDefault();
                // Only that single top candidate is checked for a live source and a sufficient
                // client version; if it fails, no older direct version is tried.
                if (candidate != null && SoftwareCenterPlanner.HasLiveSource(candidate)
                    && (candidate.MinClientVersion.Length == 0
                        || SoftwareCenterPlanner.CompareVersion(clientVersion, candidate.MinClientVersion) >= 0))
                {
                    // An exception from CanInstall is swallowed, so one failing installer check
                    // does not stop the rest of the catalog from being built.
                    try
                    {
                        // Any result other than SoftwareInstallError.None leaves direct null.
                        if (directInstaller.CanInstall(p, candidate) == SoftwareInstallError.None)
                            direct = candidate;
                    }
                    catch (Exception)
                    {
                        // A failing preflight leaves the package without a direct path.
                    }
                }
            }
            // A direct pick wins; the Winget/Store pick is then kept as the next version.
            var next = direct != null & hasWinget ? approved : null;
            // next, set just above, keeps the Winget/Store pick only when a direct version was
            // chosen and the host has Winget. Clearing approved here makes the card run the direct
            // path. In the else branch the host has no Winget, a direct installer was passed and
            // the package has some direct-type version, yet none was chosen, so the Winget/Store
            // pick is dropped as well and the card ends with no path at all.
            if (direct != null)
                approved = null;
            else if (!hasWinget && approved != null
                && directInstaller != null
                && p.Versions.Any(v => v.Type is not InstallerType.Winget and not InstallerType.MsStore))
                    approved = null;

            // Why no version can be offered on this host.
            var blocker = InstallBlocker.None;
            // Despite its name, this lists the architectures of every valid version of any type,
            // and it is filled only for the WrongArch case.
            var wingetArches = "";
            // Runs only when no path survived and the action type is automatic; the OS build is
            // checked separately inside, so a card may still end up with no path and Blocker None.
            if (approved == null && direct == null && SoftwareCenterPlanner.IsAutoAction(p.Action))
            {
                // Uses every valid version regardless of installer type.
                var pins = p.Versions.Where(v => v.Invalid.Length == 0).ToList();
                // Requires both builds to be known (above zero). With osBuild 0, autoAction was
                // already false for any MinOsBuild above zero, but this check is skipped and the
                // later ones may still apply.
                if (p.MinOsBuild > 0 && osBuild > 0 && osBuild < p.MinOsBuild)
                    blocker = InstallBlocker.OsTooOld;
                else if (pins.Count > 0 && pins.All(v => v.Arch != CpuArch.Unknown
                    && SoftwareCenterPlanner.ArchRank(v.Arch, arch) < 0))
                {
                    // Set only when every valid version has a known arch and none ranks as usable;
                    // a single Unknown arch prevents it.
                    blocker = InstallBlocker.WrongArch;
                    // For example, pins for X64 and Arm64 on an x86 host that ranks both negative
                    // give "x64, ARM64"; Distinct removes repeated names.
                    wingetArches = string.Join(", ", pins
                        .Select(v => AppCatalog.ArchName(v.Arch)).Distinct());
                }
                else if (pins.Count > 0 && pins.All(v => v.MinClientVersion.Length > 0
                    && SoftwareCenterPlanner.CompareVersion(clientVersion, v.MinClientVersion) < 0))
                    blocker = InstallBlocker.ClientTooOld;
            }

            // The winget Id stays catalog-grounded: the approved version's Id, else the
            // signed package Id, else the first valid Winget version's Id.
            string approvedWinget = approved?.WingetId
                ?? (p.WingetId.Length > 0 ? p.WingetId
                    : wingetVersions.FirstOrDefault(v => v.Invalid.Length == 0)?.WingetId ?? "");
            // An unknown category slug leaves both category names empty on the card.
            var categoryDef = categories.GetValueOrDefault(p.Category);
            // The version and architecture come from the approved pick or else the direct one, but
            // the scope comes only from the approved pick. Detection falls back to the first valid
            // version that has detection rules, so installed state can still be checked on a card
            // with no path.
            var item = new CatalogApp
            {
                Id = approvedWinget,
                Name = p.NameEn,
                NameVi = p.NameVi,
                Site = p.OfficialUrl,
                IconUrl = p.IconUrl,
                CategoryKey = p.Category,
                CategoryVi = categoryDef?.NameVi ?? "",
                CategoryEn = categoryDef?.NameEn ?? "",
                Revision = catalog.Revision,
                ExpiresAt = catalog.ExpiresAt,
                ApprovedVersion = (approved ?? direct)?.Version ?? "",
                ApprovedArchitecture = (approved ?? direct)?.ArchRaw ?? "",
                ApprovedScope = approved?.Scope ?? "",
                // A direct installer shows its UI unless it can run silently;
                // otherwise the signed action decides.
                Interactive = direct != null ? !DirectRunsSilent(direct)
                    : p.Action == PackageAction.ApprovedInteractiveInstall,
                Detection = approved ?? direct ?? p.Versions.FirstOrDefault(v => v.Invalid.Length == 0
                    && (!v.Detect.IsEmpty || v.Detection.Count > 0)),
                DirectPackage = direct != null ? p : null,
                DirectVersion = direct,
                ApprovedWinget = approved,
                ApprovedWingetPackage = approved != null ? p : null,
                Blocker = blocker,
                MinOsBuild = p.MinOsBuild,
                Arches = wingetArches,
                Featured = p.Featured,
                PostInstall = p.PostInstall,
                HwVendor = p.HwVendor,
            };

            // The Winget pick the direct path displaced is offered as the next version,
            // provided it drives the same winget Id as the card.
            if (next != null && !string.IsNullOrEmpty(next.WingetId)
                && (approvedWinget.Length == 0
                    || string.Equals(next.WingetId, approvedWinget, StringComparison.OrdinalIgnoreCase)))
            {
                // The next card is a copy of the card with its Winget fields swapped in and its
                // direct fields cleared. It is offered only when next has a winget Id and the
                // card's Id is empty or matches it case-insensitively. Because approved was
                // cleared when direct won, the card's Id then comes from the package Id or the
                // first valid Winget version.
                item = item with
                {
                    NextVersion = item with
                    {
                        Id = next.WingetId,
                        ApprovedVersion = next.Version,
                        ApprovedArchitecture = next.ArchRaw,
                        ApprovedScope = next.Scope ?? "",
                        Interactive = p.Action == PackageAction.ApprovedInteractiveInstall,
                        Detection = next,
                        DirectPackage = null,
                        DirectVersion = null,
                        ApprovedWinget = next,
                        ApprovedWingetPackage = p,
                    },
                };
            }

            // Packages without a winget Id are kept per slug.
            string key = approvedWinget.Length == 0 ? ":" + p.Slug : approvedWinget;
            // The first package to reach a key is stored together with its slug, which is what
            // later duplicates are compared against.
            if (!index.TryGetValue(key, out var existing))
            {
                index[key] = item;
                // Tracked separately because the card has no slug field; PreferDuplicate needs the
                // slug of the holder.
                priorityByKey[key] = p.Slug;
            }
            else if (HubDecisionLogic.PreferDuplicate(
                item.ApprovedVersion.Length > 0, p.Slug, existing.ApprovedVersion.Length > 0,
                priorityByKey[key]))
            {
                // PreferDuplicate receives whether each side has an approved version and each
                // side's slug; when it returns true, the new card and its slug replace the held
                // ones under the same key.
                index[key] = item;
                priorityByKey[key] = p.Slug;
            }
        }
        // Returns one card per merged key; packages skipped above produce none.
        return index.Values.ToList();
    }

    /// <summary>
    /// A direct installer runs silently when it uses silent arguments, or when it
    /// needs no user click and is an MSI / portable zip or an interactive / web
    /// installer of a known silent-capable kind.
    /// </summary>
    public static bool DirectRunsSilent(SoftwareVersion v)
        => v.UsesSilentArgs || (!v.NeedsUserClick && (v.Type is InstallerType.Msi or InstallerType.ZipPortable
            || (v.Type is InstallerType.ExeInteractive or InstallerType.WebInstaller
                && v.Kind is InstallerKind.None or InstallerKind.Inno or InstallerKind.Nsis
                    or InstallerKind.InstallShieldBasicMsi or InstallerKind.Burn
                    or InstallerKind.Squirrel or InstallerKind.Dup)));

    /// <summary>
    /// Unknown and any value not listed map to "?", which is what appears in the WrongArch arch
    /// list for such versions.
    /// </summary>
    public static string ArchName(CpuArch a) => a switch
    {
        CpuArch.X64 => "x64",
        CpuArch.X86 => "x86",
        CpuArch.Arm64 => "ARM64",
        CpuArch.Neutral => "neutral",
        _ => "?",
    };

    /// <summary>
    /// Local catalog cache (last-resort fallback). Every entry carries its winget
    /// package Id.
    /// </summary>
    public static readonly IReadOnlyList<CatalogApp> Apps = new[]
    {
        // Trình duyệt
        A("Trình duyệt", "Browsers", "Google Chrome", "Google.Chrome", "https://www.google.com/chrome/"),
        A("Trình duyệt", "Browsers", "Mozilla Firefox", "Mozilla.Firefox", "https://www.mozilla.org/firefox/"),
        A("Trình duyệt", "Browsers", "Microsoft Edge", "Microsoft.Edge","https://www.microsoft.com/edge"),
        A("Trình duyệt", "Browsers", "Cốc Cốc", "CocCoc.CocCoc", "https://coccoc.com/"),
        A("Trình duyệt", "Browsers", "Brave", "Brave.Brave", "https://brave.com/"),
        A("Trình duyệt", "Browsers", "Opera", "Opera.Opera", "https://www.opera.com/"),

        // Nén / giải nén
        A("Nén / giải nén", "Archivers", "7-Zip", "7zip.7zip", "https://www.7-zip.org/"),
        A("Nén / giải nén", "Archivers", "WinRAR", "RARLab.WinRAR", "https://www.win-rar.com/"),
        A("Nén / giải nén", "Archivers", "Bandizip", "Bandisoft.Bandizip", "https://www.bandisoft.com/bandizip/"),

        // Liên lạc
        A("Liên lạc", "Communication", "Zalo", "VNGCorp.Zalo", "https://zalo.me/"),
        A("Liên lạc", "Communication", "Telegram Desktop", "Telegram.TelegramDesktop", "https://desktop.telegram.org/"),
        A("Liên lạc", "Communication", "Zoom Workplace", "Zoom.Zoom", "https://zoom.us/"),
        A("Liên lạc", "Communication", "Discord", "Discord.Discord", "https://discord.com/"),
        A("Liên lạc", "Communication", "Microsoft Teams", "Microsoft.Teams", "https://www.microsoft.com/microsoft-teams/download-app"),
        A("Liên lạc", "Communication", "Mozilla Thunderbird", "Mozilla.Thunderbird", "https://www.thunderbird.net/"),
        A("Liên lạc", "Communication", "Slack", "SlackTechnologies.Slack", "https://slack.com/"),

        // Điều khiển từ xa
        A("Điều khiển từ xa", "Remote access", "UltraViewer", "DucFabulous.UltraViewer", "https://ultraviewer.net/"),
        A("Điều khiển từ xa", "Remote access", "TeamViewer", "TeamViewer.TeamViewer", "https://www.teamviewer.com/"),
        A("Điều khiển từ xa", "Remote access", "AnyDesk", "AnyDesk.AnyDesk", "https://anydesk.com/"),

        // Văn phòng / PDF
        A("Văn phòng / PDF", "Office / PDF", "LibreOffice", "TheDocumentFoundation.LibreOffice", "https://www.libreoffice.org/"),
        A("Văn phòng / PDF", "Office / PDF", "Adobe Acrobat Reader (64-bit)", "Adobe.Acrobat.Reader.64-bit", "https://www.adobe.com/acrobat/pdf-reader.html"),
        A("Văn phòng / PDF", "Office / PDF", "Foxit PDF Reader", "Foxit.FoxitReader", "https://www.foxit.com/pdf-reader/"),
        A("Văn phòng / PDF", "Office / PDF", "SumatraPDF", "SumatraPDF.SumatraPDF", "https://www.sumatrapdfreader.org/"),
        A("Văn phòng / PDF", "Office / PDF", "Notepad++", "Notepad++.Notepad++", "https://notepad-plus-plus.org/"),

        // Đa phương tiện
        A("Đa phương tiện", "Media", "VLC media player", "VideoLAN.VLC", "https://www.videolan.org/vlc/"),
        A("Đa phương tiện", "Media", "PotPlayer", "Daum.PotPlayer", "https://potplayer.tv/"),
        A("Đa phương tiện", "Media", "K-Lite Codec Pack Standard", "CodecGuide.K-LiteCodecPack.Standard", "https://codecguide.com/download_kl.htm"),
        A("Đa phương tiện", "Media", "HandBrake", "HandBrake.HandBrake", "https://handbrake.fr/"),
        A("Đa phương tiện", "Media", "Spotify", "Spotify.Spotify", "https://www.spotify.com/"),
        A("Đa phương tiện", "Media", "OBS Studio", "OBSProject.OBSStudio", "https://obsproject.com/"),
        A("Đa phương tiện", "Media", "Audacity", "Audacity.Audacity", "https://www.audacityteam.org/"),
        A("Đa phương tiện", "Media", "GIMP", "GIMP.GIMP.3", "https://www.gimp.org/"),
        A("Đa phương tiện", "Media", "Krita", "KDE.Krita", "https://krita.org/"),
        A("Đa phương tiện", "Media", "ShareX", "ShareX.ShareX", "https://getsharex.com/"),

        // Kiểm tra phần cứng
        A("Kiểm tra phần cứng", "Hardware tools", "CPU-Z", "CPUID.CPU-Z", "https://www.cpuid.com/softwares/cpu-z.html"),
        A("Kiểm tra phần cứng", "Hardware tools", "GPU-Z", "TechPowerUp.GPU-Z", "https://www.techpowerup.com/gpuz/"),
        A("Kiểm tra phần cứng", "Hardware tools", "CrystalDiskInfo", "CrystalDewWorld.CrystalDiskInfo", "https://crystalmark.info/en/software/crystaldiskinfo/"),
        A("Kiểm tra phần cứng", "Hardware tools", "CrystalDiskMark", "CrystalDewWorld.CrystalDiskMark", "https://crystalmark.info/en/software/crystaldiskmark/"),
        A("Kiểm tra phần cứng", "Hardware tools", "Rufus", "Rufus.Rufus", "https://rufus.ie/"),

        // Bộ gõ
        A("Bộ gõ", "Input Methods", "UniKey", "UniKey.UniKey", "https://www.unikey.org/"),
        A("Bộ gõ", "Input Methods", "EVKey", "evkeyauthor.EVKey", "https://github.com/evkeyauthor/EVKey"),
        A("Bộ gõ", "Input Methods", "Sogou Pinyin (搜狗输入法)", "Sogou.SogouInput", "https://pinyin.sogou.com/"),
        A("Bộ gõ", "Input Methods", "QQ Pinyin (QQ拼音输入法)", "Tencent.QQPinyin", "https://qq.pinyin.cn/"),
        A("Bộ gõ", "Input Methods", "Weasel – RIME (小狼毫)", "Rime.Weasel", "https://rime.im/"),
        A("Bộ gõ", "Input Methods", "Google Japanese Input (Google 日本語入力)", "Google.JapaneseIME", "https://www.google.co.jp/ime/"),
        A("Bộ gõ", "Input Methods", "OpenKey", "okauthor.OpenKey", "https://github.com/okauthor/OpenKey"),
        A("Bộ gõ", "Input Methods", "Baidu Pinyin (百度输入法)", "Baidu.BaiduPinyin", "https://shurufa.baidu.com/"),
        A("Bộ gõ", "Input Methods", "iFlytek Input (讯飞输入法)", "iFlytek.iFlyIME", "https://srf.xunfei.cn/"),
        A("Bộ gõ", "Input Methods", "Palm Input (手心输入法)", "360.PalmInput", "https://www.xinshuru.com/"),
        A("Bộ gõ", "Input Methods", "Doubao Input (豆包输入法)", "ByteDance.DoubaoInputMethod", "https://shurufa.doubao.com/pc"),
        A("Bộ gõ", "Input Methods", "Sogou Wubi (搜狗五笔输入法)", "Sogou.SogouWBInput", "https://wubi.sogou.com/"),
        A("Bộ gõ", "Input Methods", "QQ Wubi (QQ五笔输入法)", "Tencent.QQWubi", "https://qq.pinyin.cn/wubi/"),
        A("Bộ gõ", "Input Methods", "CorvusSKK", "skkauthor.corvusskk", "https://github.com/skkauthor/corvusskk"),
        A("Bộ gõ", "Input Methods", "Avro Keyboard (Bangla)", "OmicronLab.Avro", "https://www.omicronlab.com/avro-keyboard.html"),
        A("Bộ gõ", "Input Methods", "Beeftext", "Beeftext.Beeftext", "https://beeftext.org/"),

        // Tiện ích
        A("Tiện ích", "Utilities", "PowerToys", "Microsoft.PowerToys", "https://learn.microsoft.com/windows/powertoys/"),
        A("Tiện ích", "Utilities", "WinDirStat", "WinDirStat.WinDirStat", "https://windirstat.net/"),
        A("Tiện ích", "Utilities", "Process Explorer", "Microsoft.Sysinternals.ProcessExplorer", "https://learn.microsoft.com/sysinternals/downloads/process-explorer"),
        A("Tiện ích", "Utilities", "KeePassXC", "KeePassXCTeam.KeePassXC", "https://keepassxc.org/"),
        A("Tiện ích", "Utilities", "Revo Uninstaller", "RevoUninstaller.RevoUninstaller", "https://www.revouninstaller.com/"),
        A("Tiện ích", "Utilities", "Everything", "voidtools.Everything", "https://www.voidtools.com/"),
        A("Tiện ích", "Utilities", "Windows Terminal", "Microsoft.WindowsTerminal", "https://learn.microsoft.com/windows/terminal/"),

        // Trò chơi
        A("Trò chơi", "Games", "Steam", "Valve.Steam", "https://store.steampowered.com/"),
        A("Trò chơi", "Games", "Epic Games Launcher", "EpicGames.EpicGamesLauncher", "https://store.epicgames.com/"),

        // Lập trình
        A("Lập trình", "Development", "Visual Studio Code", "Microsoft.VisualStudioCode", "https://code.visualstudio.com/"),
        A("Lập trình", "Development", "Git", "Git.Git", "https://git-scm.com/"),
        A("Lập trình", "Development", "Python 3.12", "Python.Python.3.12", "https://www.python.org/"),
        A("Lập trình", "Development", "Node.js LTS", "OpenJS.NodeJS.LTS", "https://nodejs.org/"),
        A("Lập trình", "Development", "Python 3.14", "Python.Python.3.14", "https://www.python.org/"),

        // Môi trường chạy
        A("Môi trường chạy", "Runtimes", ".NET Desktop Runtime 10", "Microsoft.DotNet.DesktopRuntime.10", "https://dotnet.microsoft.com/download/dotnet/10.0"),
        A("Môi trường chạy", "Runtimes", ".NET Desktop Runtime 8", "Microsoft.DotNet.DesktopRuntime.8", "https://dotnet.microsoft.com/download/dotnet/8.0"),
        A("Môi trường chạy", "Runtimes", ".NET Runtime 10", "Microsoft.DotNet.Runtime.10", "https://dotnet.microsoft.com/download/dotnet/10.0"),
        A("Môi trường chạy", "Runtimes", "ASP.NET Core Runtime 10", "Microsoft.DotNet.AspNetCore.10", "https://dotnet.microsoft.com/download/dotnet/10.0"),
        A("Môi trường chạy", "Runtimes", "Visual C++ Redistributable (x64)", "Microsoft.VCRedist.2015+.x64", "https://learn.microsoft.com/cpp/windows/latest-supported-vc-redist"),
        A("Môi trường chạy", "Runtimes", "Visual C++ Redistributable (x86)", "Microsoft.VCRedist.2015+.x86", "https://learn.microsoft.com/cpp/windows/latest-supported-vc-redist"),
        A("Môi trường chạy", "Runtimes", "Visual C++ Redistributable (ARM64)", "Microsoft.VCRedist.2015+.arm64", "https://learn.microsoft.com/cpp/windows/latest-supported-vc-redist"),
        A("Môi trường chạy", "Runtimes", "DirectX End-User Runtime", "Microsoft.DirectX", "https://www.microsoft.com/download/details.aspx?id=35"),
        A("Môi trường chạy", "Runtimes", "Eclipse Temurin 21 JRE", "EclipseAdoptium.Temurin.21.JRE", "https://adoptium.net/temurin/releases/?version=21"),
        A("Môi trường chạy", "Runtimes", "Java Runtime Environment", "Oracle.JavaRuntimeEnvironment", "https://www.java.com/"),
    };

    /// <summary>Only pinned catalog versions may install.</summary>
    internal static bool IsPinnedVersion(string version)
        => version != null && Regex.IsMatch(version, @"\A[0-9][A-Za-z0-9._+-]{0,127}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Index installed packages by the winget id (PackageIdentifier) — NEVER by
    /// the localized display name, which is shared by several packages
    /// (for example, "Python" is 3.12 and 3.14). Unusable ids are dropped.
    /// </summary>
    public static Dictionary<string, WingetRow> IndexInstalled(IEnumerable<WingetRow> installed)
    {
        // Lookups ignore case, so "Python.Python.3.12" and "python.python.3.12" find the same row.
        var map = new Dictionary<string, WingetRow>(StringComparer.OrdinalIgnoreCase);
        // A null sequence is treated as empty. Rows with unusable Ids are skipped, and when two
        // rows share an Id the first one is kept.
        foreach (var r in installed ?? Enumerable.Empty<WingetRow>())
            if (r.IdUsable && !map.ContainsKey(r.Id))
                map[r.Id] = r;
        // Returns an empty map when there is no input or no usable row.
        return map;
    }
}
