/*
 * Supplies software icons and installed-app facts for the software tab from four sources: the
 * Windows Uninstall registry keys, images embedded as application resources by slug, catalog icon
 * URLs, and icons found on a product's https download page. Registry rows are read once into a
 * list guarded by Gate and reused until ResetInstalled clears it. Every lookup goes through
 * FindEntry and Pick, so name and publisher matching follows one rule. Catalog and web downloads
 * share the Net semaphore, a 12-second deadline and size-capped reads, decode bytes under strict
 * format checks, and store successes on disk so later calls read files instead of the network.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;
using SysInfoWpf.Services.SoftwareCenter;

namespace SysInfoWpf.Services
{
    /// <summary>
    /// Nguồn icon cho tab Phần mềm: icon Windows đã cài (từ registry), icon đóng gói
    /// theo slug, icon catalog và icon lấy tại chỗ từ trang tải
    /// (<c>apple-touch-icon.png</c> / link icon / favicon), có cache local.
    /// </summary>
    internal static class AppIconFetcher
    {
        /// <summary>
        /// One display row from an Uninstall subkey; string fields default to empty so a missing
        /// registry value never yields null, and rows without a DisplayName are never created.
        /// </summary>
        private sealed class Entry
        {
            public string Name = "";
            public string NormalizedName = "";
            public string Version = "";
            /// <summary>
            /// Raw DisplayIcon value, handed with Location and Uninstall to
            /// AppIconResolver.FromWin32 by Installed.
            /// </summary>
            public string Icon = "";
            public string Location = "";
            public string Uninstall = "";
            public string Publisher = "";
            /// <summary>true = app cài cho user hiện tại ở thư mục per-user (HKCU hoặc LocalAppData).</summary>
            public bool PerUser;
        }

        /// <summary>
        /// Guards _entries so concurrent callers build the registry list at most once and
        /// ResetInstalled cannot clear it mid-build.
        /// </summary>
        private static readonly object Gate = new object();
        // Serializes catalog cache writes and pruning.
        private static readonly object CatalogCacheGate = new object();
        /// <summary>
        /// Null means not loaded; Entries fills it on first use and ResetInstalled sets it back to
        /// null.
        /// </summary>
        private static List<Entry> _entries;
        // Giới hạn tải đồng thời.
        private static readonly SemaphoreSlim Net = new SemaphoreSlim(4);
        /// <summary>
        /// Client for download pages and their icons; it follows redirects, so callers re-check the
        /// final request URI rather than the one they asked for.
        /// </summary>
        private static readonly HttpClient Http = MakeHttp();
        /// <summary>
        /// Catalog-only client; its requests are bounded by the per-call 12-second cancellation in
        /// FromCatalogAsync rather than by a timeout set here.
        /// </summary>
        private static readonly HttpClient CatalogHttp = new HttpClient(new HttpClientHandler
        {
            // No redirects: only the validated catalog URL itself is fetched.
            AllowAutoRedirect = false
        });

        /// <summary>
        /// Byte caps enforced through ReadLimited; MaxIcon also bounds cached catalog files and the
        /// SVG character count.
        /// </summary>
        private const long MaxHtml = 768 * 1024;    // trang HTML
        private const long MaxIcon = 512 * 1024;    // một file icon
        /// <summary>
        /// Number of newest catalog cache files SaveCatalogCache keeps; older ones are deleted
        /// after each write.
        /// </summary>
        private const int MaxCatalogIcons = 2048;
        private const string SvgNamespace = "http://www.w3.org/2000/svg";
        // Only paintable SVG elements. Scripts, CSS, animation, foreignObject and
        // XSLT grammar elements are outside this sanitizer-free allow-list.
        private static readonly HashSet<string> SvgElements = new HashSet<string>(StringComparer.Ordinal)
        {
            "svg", "g", "defs", "path", "rect", "circle", "ellipse", "line",
            "polyline", "polygon", "linearGradient", "radialGradient", "stop",
            "title", "desc"
        };
        /// <summary>
        /// Attributes DecodeCatalog accepts on allow-listed SVG elements; any attribute outside
        /// this set rejects the whole file.
        /// </summary>
        private static readonly HashSet<string> SvgAttributes = new HashSet<string>(StringComparer.Ordinal)
        {
            "id", "viewBox", "width", "height", "version", "preserveAspectRatio", "transform",
            "d", "x", "y", "x1", "y1", "x2", "y2", "cx", "cy", "r", "rx", "ry", "fx", "fy", "fr",
            "points", "fill", "fill-rule", "fill-opacity", "stroke", "stroke-width", "stroke-opacity",
            "stroke-linecap", "stroke-linejoin", "stroke-miterlimit", "stroke-dasharray",
            "stroke-dashoffset", "opacity", "color", "gradientUnits", "gradientTransform",
            "spreadMethod", "offset", "stop-color", "stop-opacity"
        };

        /// <summary>
        /// Web icons live here as web-&lt;hash&gt;.png plus .miss sentinels; catalog pruning only
        /// enumerates *.cache in the catalog subfolder, so these are never pruned.
        /// </summary>
        private static string CacheDir =>
            Path.Combine(AppPaths.Local, "icons");
        private static string CatalogCacheDir =>
            Path.Combine(CacheDir, "catalog");

        // ------- 1) Windows đã cài -------

        /// <summary>Khớp mờ registry Uninstall (xem SoftwareDetectLogic). Trả về
        /// Name+Version gốc để tab Phần mềm tự so sánh phiên bản per-item.</summary>
        public static (string DisplayName, string DisplayVersion) FindInstalled(
            string displayName, string alternateName, string publisher = "")
        {
            // The alternate name is tried only when the display name finds nothing; FindEntry
            // returns null for blank names, so an empty alternate simply yields no match.
            var entry = FindEntry(displayName, publisher) ?? FindEntry(alternateName, publisher);
            // No match returns the default tuple, whose two strings are null rather than empty.
            return entry == null ? default : (entry.Name, entry.Version);
        }

        public static bool FindInstalledPerUser(string displayName, string alternateName, string publisher = "")
        {
            var entry = FindEntry(displayName, publisher) ?? FindEntry(alternateName, publisher);
            // Same two-name lookup as FindInstalled; false both when nothing matches and when the
            // matching row is not per-user.
            return entry != null && entry.PerUser;
        }

        /// <summary>Tên dòng registry cùng dòng sản phẩm (HubListLogic.SameProductFamily)
        /// với hãng tương thích (SoftwareDetectLogic.PublishersCompatible).</summary>
        public static string FindSameProduct(
            string displayName, string alternateName, string publisher = "") =>
            Entries().FirstOrDefault(x =>
                SoftwareDetectLogic.PublishersCompatible(publisher, x.Publisher) &&
                (HubListLogic.SameProductFamily(displayName, x.Name) ||
                 HubListLogic.SameProductFamily(alternateName, x.Name)))?.Name;

        /// <summary>Lệnh gỡ cài của dòng registry khớp — cùng luật với FindInstalled
        /// (qua FindEntry/Pick).</summary>
        public static string FindUninstall(string displayName, string alternateName,
                                           string publisher = "") =>
            (FindEntry(displayName, publisher) ?? FindEntry(alternateName, publisher))
                is Entry e ? e.Uninstall ?? "" : "";

        /// <summary>Icon Windows-đã-cài của dòng khớp với displayName, lấy từ
        /// <c>DisplayIcon</c>/<c>InstallLocation</c>/<c>UninstallString</c> qua
        /// <c>AppIconResolver</c>.</summary>
        public static ImageSource Installed(string displayName, string publisher = "")
        {
            // Only the display name is used here; there is no alternate-name fallback as in
            // FindInstalled.
            var entry = FindEntry(displayName, publisher);
            return entry == null ? null
                : AppIconResolver.FromWin32(entry.Icon, entry.Location, entry.Uninstall);
        }

        /// <summary>Khớp mờ theo tên và hãng (dùng Pick — cùng logic với detect).</summary>
        private static Entry FindEntry(string displayName, string publisher)
        {
            // Blank names return before the registry list is loaded.
            if (string.IsNullOrWhiteSpace(displayName)) return null;
            return Pick(Entries(), displayName, publisher);
        }

        /// <summary>
        /// Delegates to the shared detection matcher with name and publisher selectors, so icon
        /// lookup and install detection pick the same row.
        /// </summary>
        private static Entry Pick(IReadOnlyList<Entry> all, string displayName, string publisher) =>
            SoftwareDetectLogic.PickInstalled(all, x => x.Name, x => x.Publisher, displayName, publisher);

        // ------- 2) Icon bundled của tác giả app (slug) -------

        /// <summary>Icon đóng gói kèm build tại đường dẫn cố định theo slug.
        /// Không có → null, rơi về các nguồn khác.</summary>
        public static ImageSource Bundled(string id)
        {
            // The slug must be one run of letters, digits, dot, underscore, plus or hyphen, so it
            // stays a single file-name segment inside the resource URI.
            if (string.IsNullOrEmpty(id) || !Regex.IsMatch(id, @"\A[A-Za-z0-9._+-]+\z")) return null;
            try
            {
                // A missing embedded resource surfaces as IOException, which becomes null so
                // callers fall through to the other sources.
                return LoadPng(
                    $"pack://application:,,,/EVVOVO;component/Assets/SoftwareIcons/{id}.png");
            }
            catch (IOException) { return null; }
        }

        /// <summary>Return only a catalog icon already cached for this content
        /// revision.</summary>
        public static async Task<ImageSource> FromCatalogCacheAsync(string iconUrl, long revision)
        {
            // Non-catalog URLs and non-positive revisions never touch the disk.
            if (!SoftwareCatalogParser.IsCatalogIconUrl(iconUrl) || revision <= 0) return null;
            // The file name is the hex SHA-256 of a seed derived from URL and revision, giving a
            // fixed-length name whatever the URL looks like.
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                AppIconHostLogic.CatalogCacheSeed(iconUrl, revision))));
            var file = Path.Combine(CatalogCacheDir, key + ".cache");
            try
            {
                // Files over MaxIcon are ignored rather than decoded; SVG versus PNG is chosen
                // from a case-sensitive .svg suffix on the URL, matching FromCatalogAsync. Read or
                // decode errors are logged and treated as a miss.
                if (File.Exists(file) && new FileInfo(file).Length <= MaxIcon)
                    return DecodeCatalog(await File.ReadAllBytesAsync(file).ConfigureAwait(false),
                        iconUrl.EndsWith(".svg", StringComparison.Ordinal));
            }
            catch (Exception ex) { Diag.Silent(nameof(AppIconFetcher) + ".catalog-cache", ex); }
            return null;
        }

        /// <summary>Icon catalog: chỉ URL catalog hợp lệ, tối đa 512 KB, PNG hoặc
        /// SVG an toàn. Lỗi → null.</summary>
        public static async Task<ImageSource> FromCatalogAsync(string iconUrl, long revision)
        {
            if (!SoftwareCatalogParser.IsCatalogIconUrl(iconUrl) || revision <= 0) return null;
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                AppIconHostLogic.CatalogCacheSeed(iconUrl, revision))));
            var file = Path.Combine(CatalogCacheDir, key + ".cache");
            var svg = iconUrl.EndsWith(".svg", StringComparison.Ordinal);
            // Cache first; only a miss reaches the network.
            var cached = await FromCatalogCacheAsync(iconUrl, revision).ConfigureAwait(false);
            if (cached != null) return cached;

            // Waits for one of four download slots shared with FromWebAsync; the finally releases
            // it on every path, including early returns.
            await Net.WaitAsync().ConfigureAwait(false);
            try
            {
                // The deadline covers headers and body together; expiry surfaces as an exception
                // that is logged and turned into null.
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                using var response = await CatalogHttp.GetAsync(
                    iconUrl, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
                // A declared Content-Length over the cap is rejected before any body is read; a
                // missing header passes here and is caught by the bounded read.
                if (!response.IsSuccessStatusCode
                    || response.Content.Headers.ContentLength > MaxIcon) return null;
                // Reading one byte past the cap tells an exactly-512 KB body from an oversized
                // one: a 600 KB body stops at 524,289 bytes and is rejected on the next line.
                var bytes = await ReadLimited(response, MaxIcon + 1, deadline.Token).ConfigureAwait(false);
                if (bytes.Length > MaxIcon) return null;
                // Bytes are decoded before caching, so only content that passed the PNG or SVG
                // checks is ever written.
                var image = DecodeCatalog(bytes, svg);
                if (image == null) return null;
                // A failed cache write is logged but does not discard the decoded image.
                try { SaveCatalogCache(file, bytes); }
                catch (Exception ex) { Diag.Silent(nameof(AppIconFetcher) + ".catalog-cache", ex); }
                return image;
            }
            catch (Exception ex)
            {
                Diag.Silent(nameof(AppIconFetcher) + ".catalog", ex);
                return null;
            }
            finally { Net.Release(); }
        }

        /// <summary>
        /// Writes one catalog cache file by temp-and-move and prunes the folder, all under
        /// CatalogCacheGate so concurrent saves do not race on the move or the pruning pass.
        /// </summary>
        private static void SaveCatalogCache(string file, byte[] bytes)
        {
            lock (CatalogCacheGate)
            {
                Directory.CreateDirectory(CatalogCacheDir);
                // A unique temporary name keeps two writers of the same key from sharing a partial
                // file.
                var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllBytes(temporary, bytes);
                    // Replacing via move means readers see either the old file or the complete new
                    // one, never a half-written file.
                    File.Move(temporary, file, overwrite: true);
                }
                finally
                {
                    // After a successful move the temporary no longer exists and File.Delete on a
                    // missing path does nothing; after a failed write it removes the leftover.
                    File.Delete(temporary);
                }
                // Sorts by last write time, newest first, and deletes everything past the first
                // 2048; with 2050 files the two oldest go.
                foreach (var stale in new DirectoryInfo(CatalogCacheDir)
                    .EnumerateFiles("*.cache").OrderByDescending(x => x.LastWriteTimeUtc)
                    .Skip(MaxCatalogIcons))
                    stale.Delete();
            }
        }

        /// <summary>
        /// Turns catalog bytes into a frozen image: PNG goes through a header preflight and then
        /// Decode, SVG through an allow-list pass and then SharpVectors rendering to a
        /// DrawingImage. Any failure, including exceptions, yields null.
        /// </summary>
        internal static ImageSource DecodeCatalog(byte[] bytes, bool svg)
        {
            try
            {
                if (bytes.Length > MaxIcon) return null;
                if (!svg)
                {
                    // Preflight the dimensions before Windows allocates the decoded
                    // bitmap. A highly compressible tiny file cannot bypass catalog
                    // pixel limits by expanding into a giant in-memory image.
                    if (bytes.Length < 33 || !bytes.AsSpan(0, 8).SequenceEqual(
                        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) ||
                        !bytes.AsSpan(12, 4).SequenceEqual("IHDR"u8))
                        return null;
                    // Width and height are the first two big-endian 32-bit fields of the IHDR
                    // data, at offsets 16 and 20; 33 bytes is the signature plus one complete IHDR
                    // chunk, the minimum these reads need.
                    var width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16));
                    var height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20));
                    // Both sides must be 16 to 1024 pixels: a 2048x2048 header is refused without
                    // decoding, while a 512x512 one goes to Decode, which scales it to 64 px.
                    return width is >= 16 and <= 1024 && height is >= 16 and <= 1024
                        ? Decode(bytes) : null;
                }
                // The read-only stream is validated by one reader and then rewound for a second
                // reader that does the rendering.
                using var stream = new MemoryStream(bytes, writable: false);
                // Reject processing instructions, DTDs and external resources; only
                // allow-listed SVG elements and attributes pass.
                var settings = new System.Xml.XmlReaderSettings
                {
                    DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = MaxIcon
                };
                // First pass is validation only; nothing is rendered unless every element and
                // attribute clears the checks.
                using (var reader = System.Xml.XmlReader.Create(stream, settings))
                {
                    var elements = 0;
                    while (reader.Read())
                    {
                        if (reader.NodeType == System.Xml.XmlNodeType.ProcessingInstruction)
                            return null;
                        // Only start elements are counted and checked; text, comments and end tags
                        // pass through.
                        if (reader.NodeType != System.Xml.XmlNodeType.Element) continue;
                        // Caps at 1024 elements and depth 32, requires the SVG namespace and
                        // allow-listed names. The last test parses as (Depth == 0) != (name is
                        // svg), so svg must be the root and only the root: a root g or a nested
                        // svg both fail.
                        if (++elements > 1024 || reader.Depth > 32 ||
                            reader.NamespaceURI != SvgNamespace ||
                            !SvgElements.Contains(reader.LocalName) ||
                            reader.Depth == 0 != (reader.LocalName == "svg"))
                            return null;
                        // Elements without attributes skip the attribute loop.
                        if (!reader.MoveToFirstAttribute())
                            continue;
                        do
                        {
                            // The default SVG xmlns declaration is the only namespaced
                            // attribute allowed.
                            if (reader.Name == "xmlns" && reader.Value == SvgNamespace) continue;
                            // Inside do-while, continue jumps to the MoveToNextAttribute
                            // condition, so the accepted xmlns declaration is skipped rather than
                            // ending the loop; any other namespaced attribute, such as a prefixed
                            // href or an xmlns:prefix declaration, fails here.
                            if (reader.NamespaceURI.Length != 0 ||
                                !SvgAttributes.Contains(reader.LocalName)) return null;
                            // Paint fields accept solid colors, not url(http...) or
                            // external/inline SVG references. Fill and stroke may still
                            // use internal references.
                            if (reader.LocalName is "fill" or "stroke" or "color" or "stop-color"
                                && !Regex.IsMatch(reader.Value,
                                    @"\A(?:#[A-Fa-f0-9]{3,8}|[A-Za-z]+|(?:rgba?|hsla?)\([0-9.,% +\-]+\))\z"))
                            {
                                if (reader.LocalName is not ("fill" or "stroke")
                                    || !Regex.IsMatch(reader.Value, @"\Aurl\(#[A-Za-z_][A-Za-z0-9_.-]*\)\z"))
                                    return null;
                            }
                        }
                        while (reader.MoveToNextAttribute());
                        // Returns the reader from its last attribute to the element before the
                        // next Read.
                        reader.MoveToElement();
                    }
                    // A document with no elements at all is refused.
                    if (elements == 0) return null;
                }
                // Rewind so the second reader sees the document from the start with the same
                // restrictive settings.
                stream.Position = 0;
                using var check = System.Xml.XmlReader.Create(stream, settings);
                // Vector rendering has no pixel buffer to cap; only the bounds
                // must be finite.
                var drawing = new FileSvgReader(
                    new WpfDrawingSettings { IncludeRuntime = false, TextAsGeometry = true }, false).Read(check);
                // A drawing that cannot be frozen is rejected, since only frozen images are
                // returned.
                if (drawing == null || !drawing.CanFreeze) return null;
                var bounds = drawing.Bounds;
                // Empty or non-finite bounds would give an unusable image size.
                if (bounds.IsEmpty || !double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height))
                    return null;
                var image = new System.Windows.Media.DrawingImage(drawing);
                // Freezing lets the image be used from threads other than the one that built it,
                // which matters because callers continue on pool threads after
                // ConfigureAwait(false).
                image.Freeze();
                return image;
            }
            catch (Exception ex)
            {
                Diag.Silent(nameof(AppIconFetcher) + ".catalog-image", ex);
                return null;
            }
        }

        // ------- 3) Icon lấy tại chỗ từ trang tải -------

        /// <summary>Tải icon từ trang tải https của app, bỏ qua host dùng chung
        /// (kể cả sau redirect); giới hạn HTML/icon, số candidate và bỏ qua icon SVG.
        /// Thành công lưu PNG vào cache: lần sau chỉ đọc file, không ping mạng.</summary>
        public static async Task<ImageSource> FromWebAsync(string key, string pageUrl)
        {
            // Only absolute https URLs on hosts that AppIconHostLogic does not treat as shared are
            // probed.
            if (string.IsNullOrWhiteSpace(pageUrl) || !Uri.TryCreate(pageUrl, UriKind.Absolute, out var page) ||
                page.Scheme != Uri.UriSchemeHttps ||
                AppIconHostLogic.IsSharedHost(page))
                return null;
            // The hash covers both the product key and the exact absolute URL, so one page used by
            // two products, or two URLs for one product, get separate cache files.
            var cacheKey = Convert.ToHexString(SHA256.HashData(
                Encoding.UTF8.GetBytes(key + "\n" + page.AbsoluteUri)));
            // One PNG plus one tiny negative-sentinel per (product, exact URL).
            var file = System.IO.Path.Combine(CacheDir, "web-" + cacheKey + ".png");
            // A .miss file records that every candidate failed.
            var miss = file + ".miss";
            try
            {
                // A cached PNG skips all network work.
                if (File.Exists(file)) return LoadPng(file);
                // A miss younger than seven days suppresses probing; an older one is ignored and
                // the page is probed again, after which a new miss refreshes its timestamp.
                if (File.Exists(miss) && DateTime.UtcNow - File.GetLastWriteTimeUtc(miss)
                    < TimeSpan.FromDays(7)) return null;
            }
            catch (Exception ex) { Diag.Silent(nameof(AppIconFetcher) + ".cache", ex); }

            // Shares the four download slots with catalog fetches; released in finally.
            await Net.WaitAsync().ConfigureAwait(false);
            try
            {
                // One 12-second budget spans the page request and all candidate downloads, so a
                // slow page leaves less time for icons.
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                var candidates = await CandidatesAsync(page, deadline.Token).ConfigureAwait(false);
                // Candidates are tried in order and the first that decodes wins; later ones are
                // never requested.
                foreach (var candidate in candidates)
                {
                    var img = await DownloadImageAsync(candidate, deadline.Token).ConfigureAwait(false);
                    if (img == null) continue;
                    Directory.CreateDirectory(CacheDir);
                    // The frozen, already-scaled bitmap is re-encoded as PNG so the next call can
                    // load it with LoadPng.
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(img));
                    using var stream = File.Create(file);
                    enc.Save(stream);
                    return img;
                }
                // Cache cả kết quả rỗng để không dò lại mỗi lần vẽ.
                Directory.CreateDirectory(CacheDir);
                // An empty sentinel is written only when all candidates fail without an exception;
                // a timeout or network error leaves no .miss, so the next call tries again.
                File.WriteAllText(miss, "");
            }
            catch (Exception ex) { Diag.Silent(nameof(AppIconFetcher) + ".web", ex); }
            finally { Net.Release(); }
            return null;
        }

        /// <summary>Candidate: <c>&lt;link rel=icon&gt;</c> (to nhất trước) →
        /// <c>/apple-touch-icon.png</c> → <c>/favicon.ico</c>, tối đa 6.</summary>
        private static async Task<List<Uri>> CandidatesAsync(Uri page, CancellationToken ct)
        {
            // Pairs each URI with a ranking size; only the link-tag entries are sorted, and the
            // fallbacks are appended after them.
            var candidates = new List<(Uri Uri, int Size)>();
            using var response = await Http.GetAsync(page, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // After redirects the final URI must still be https and non-shared; otherwise there
            // are no candidates at all, not even the fallbacks.
            var finalPage = response.RequestMessage?.RequestUri;
            if (finalPage == null || finalPage.Scheme != "https" ||
                AppIconHostLogic.IsSharedHost(finalPage))
                return new List<Uri>();
            // Relative hrefs and the fallback paths resolve against the final page, not the
            // original URL.
            page = finalPage;
            // A non-success page still yields the two root fallbacks.
            if (response.IsSuccessStatusCode)
            {
                // At most 768 KB of HTML is read; a truncated page simply loses later link tags.
                var body = await ReadLimited(response, MaxHtml, ct).ConfigureAwait(false);
                var html = Encoding.UTF8.GetString(body) ?? "";
                foreach (Match tag in Regex.Matches(html, @"<link\b[^>]*>",
                    RegexOptions.IgnoreCase))
                {
                    string t = tag.Value;
                    // rel is matched by substring, so icon, shortcut icon and apple-touch-icon all
                    // qualify, while mask icons and SVG hrefs are skipped.
                    var rel = Attr(t, "rel").ToLowerInvariant();
                    var href = WebUtility.HtmlDecode(Attr(t, "href"));
                    if (!rel.Contains("icon") || rel.Contains("mask") || string.IsNullOrEmpty(href)
                        || href.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)) continue;
                    // Each href is resolved and re-checked for https and host, since a page may
                    // point its icons elsewhere.
                    if (!Uri.TryCreate(page, href, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
                        AppIconHostLogic.IsSharedHost(uri)) continue;
                    // Size is the first number of sizes="WxH", else 180 for apple links and 32
                    // otherwise.
                    int size = Regex.Match(Attr(t, "sizes"), @"(\d+)x\d+") is { Success: true } m
                               && int.TryParse(m.Groups[1].Value, out var n)
                               ? n : (rel.Contains("apple") ? 180 : 32);
                    // Sizes above 256 drop to 100 and others cap at 192, so mid-sized icons rank
                    // above huge ones: 512 ranks 100, 240 ranks 192, 48 ranks 48.
                    candidates.Add((uri, size > 256 ? 100 : Math.Min(size, 192)));
                }
            }
            // OrderByDescending is stable, so equal sizes keep page order.
            candidates = candidates.OrderByDescending(x => x.Size).ToList();
            candidates.Add((new Uri(page, "/apple-touch-icon.png"), 180));
            candidates.Add((new Uri(page, "/favicon.ico"), 16));
            // Distinct drops a fallback that repeats a link href, and Take(6) caps requests: with
            // five distinct linked icons only the apple-touch fallback fits and favicon.ico is
            // dropped.
            return candidates.Select(x => x.Uri).Distinct().Take(6).ToList();
        }

        /// <summary>
        /// Fetches and decodes one candidate, re-checking the final redirected URL and the size
        /// cap; network errors are not caught here, so they reach FromWebAsync's handler and end
        /// the candidate loop.
        /// </summary>
        private static async Task<BitmapSource> DownloadImageAsync(Uri url, CancellationToken ct)
        {
            using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            var finalUrl = resp.RequestMessage?.RequestUri;
            if (!resp.IsSuccessStatusCode || finalUrl == null || finalUrl.Scheme != "https" ||
                AppIconHostLogic.IsSharedHost(finalUrl) ||
                resp.Content.Headers.ContentLength > MaxIcon) return null;
            var bytes = await ReadLimited(resp, MaxIcon + 1, ct).ConfigureAwait(false);
            // Bodies under 16 bytes are refused as too small to be an image.
            return bytes.Length >= 16 && bytes.Length <= MaxIcon ? Decode(bytes) : null;
        }

        /// <summary>ICO/PNG/JPG → BitmapSource đông cứng, lấy frame lớn nhất
        /// rồi thu về ≤ 64 px.</summary>
        private static BitmapSource Decode(byte[] bytes)
        {
            // Any decoder exception, such as corrupt or unsupported data, becomes null.
            try
            {
                // Frames over 1024 on either side are ignored and the widest remaining one wins:
                // an ICO with 16, 32 and 256 px frames yields the 256 frame.
                using var ms = new MemoryStream(bytes);
                // Read frame sizes from headers first; pixels are decoded only for the
                // chosen frame, which must fit the same bounds as catalog icons.
                var frame = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.None)
                                         .Frames.Where(f => f.PixelWidth <= 1024 && f.PixelHeight <= 1024)
                                         .OrderByDescending(f => f.PixelWidth).FirstOrDefault();
                // No usable frame, or a widest frame under 16 px, returns null.
                if (frame == null || frame.PixelWidth < 16) return null;
                BitmapSource img = frame;
                if (frame.PixelWidth > 64)
                {
                    // One factor for both axes keeps the aspect ratio: a 256-wide frame gets 0.25
                    // and becomes 64 wide; frames of 64 or less are kept as they are.
                    double s = 64d / frame.PixelWidth;
                    img = new TransformedBitmap(frame, new ScaleTransform(s, s));
                }
                // The WriteableBitmap copy materializes the pixels while the MemoryStream is still
                // open, before it is disposed.
                var wb = new WriteableBitmap(img);
                wb.Freeze();
                return wb;
            }
            catch { return null; }
        }

        /// <summary>
        /// OnLoad caching reads a file or pack URI fully at EndInit, so no file handle is kept;
        /// freezing lets other threads use the result. Exceptions are not caught here and reach the
        /// caller.
        /// </summary>
        private static ImageSource LoadPng(string file)
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.UriSource = new Uri(file);
            bi.EndInit();
            bi.Freeze();
            return bi;
        }

        /// <summary>
        /// Copies at most max bytes from the response in 16 KB chunks, stopping early at end of
        /// stream; the result never exceeds max, so callers pass cap+1 to detect oversize bodies.
        /// </summary>
        private static async Task<byte[]> ReadLimited(
            HttpResponseMessage resp, long max, CancellationToken ct = default)
        {
            await using var s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var ms = new MemoryStream();
            var buf = new byte[16 * 1024];
            while (ms.Length < max)
            {
                // The last chunk is shortened so the total lands exactly on max.
                int want = (int)Math.Min(buf.Length, max - ms.Length);
                int n = await s.ReadAsync(buf.AsMemory(0, want), ct).ConfigureAwait(false);
                if (n == 0) break;
                ms.Write(buf, 0, n);
            }
            return ms.ToArray();
        }

        // ------- Đọc registry Uninstall (đa hive) -------

        /// <summary>Xoá cache registry để lần dò sau đọc lại.</summary>
        public static void ResetInstalled()
        {
            // Clearing under Gate makes the next Entries call rebuild the list from the registry.
            lock (Gate) _entries = null;
        }

        /// <summary>Mọi dòng Uninstall trên LocalMachine/CurrentUser × Registry64/Registry32,
        /// cache tới khi <see cref="ResetInstalled"/>.</summary>
        private static List<Entry> Entries()
        {
            // The whole build runs under the lock, so concurrent first callers wait instead of
            // reading the registry twice.
            lock (Gate)
            {
                if (_entries != null) return _entries;
                var list = new List<Entry>();
                var home = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Hive and view order sets list order, which first-match lookups such as
                // FindSameProduct inherit.
                foreach (var (hive, view) in new[] {
                    (RegistryHive.LocalMachine, RegistryView.Registry64),
                    (RegistryHive.LocalMachine, RegistryView.Registry32),
                    (RegistryHive.CurrentUser, RegistryView.Registry64),
                    (RegistryHive.CurrentUser, RegistryView.Registry32) })
                {
                    // A failure in one hive or view is logged and skipped; the others still
                    // contribute, and the partial list is cached like a full one.
                    try
                    {
                        using var root = RegistryKey.OpenBaseKey(hive, view);
                        using var uninst = root.OpenSubKey(
                            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                        if (uninst == null) continue;
                        foreach (var sub in uninst.GetSubKeyNames())
                        {
                            // Subkeys that vanish or cannot be opened give a null key and are
                            // dropped by the name check.
                            using var k = uninst.OpenSubKey(sub);
                            var name = k?.GetValue("DisplayName") as string;
                            if (string.IsNullOrWhiteSpace(name)) continue;
                            list.Add(new Entry
                            {
                                Name = name,
                                NormalizedName = NormalizeName(name),
                                Version = k.GetValue("DisplayVersion") as string ?? "",
                                Icon = k.GetValue("DisplayIcon") as string ?? "",
                                Location = k.GetValue("InstallLocation") as string ?? "",
                                Uninstall = k.GetValue("UninstallString") as string ?? "",
                                Publisher = k.GetValue("Publisher") as string ?? "",
                                PerUser = HubListLogic.IsPerUserInstall(
                                    hive == RegistryHive.CurrentUser,
                                    k.GetValue("InstallLocation") as string, home)
                            });
                        }
                    }
                    catch (Exception ex) { Diag.Silent(nameof(AppIconFetcher) + ".registry", ex); }
                }
                // Cached even when empty, until ResetInstalled.
                return _entries = list;
            }
        }

        /// <summary>
        /// Trims and collapses whitespace runs to one space: "  Foo \t Bar " becomes "Foo Bar".
        /// </summary>
        private static string NormalizeName(string name) =>
            Regex.Replace(name.Trim(), @"\s+", " ");

        /// <summary>Lấy giá trị thuộc tính trong thẻ — dạng dấu ngoặc kép/đơn/
        /// không dấu ngoặc đều chấp nhận.</summary>
        private static string Attr(string tag, string name)
        {
            // Matched case-insensitively; group 2 holds a double-quoted value, 3 a single-quoted
            // one and 4 an unquoted one, so href='/a.png' returns /a.png and a missing attribute
            // returns empty.
            var m = Regex.Match(tag, name + @"\s*=\s*(""([^""]*)""|'([^']*)'|([^\s>]+))",
                RegexOptions.IgnoreCase);
            return m.Success ? (m.Groups[2].Success ? m.Groups[2].Value
                : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value) : "";
        }

        /// <summary>
        /// Builds the page client: follows up to four redirects, times out each request after 12
        /// seconds and sends a browser-style User-Agent.
        /// </summary>
        private static HttpClient MakeHttp()
        {
            var client = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = true,
                MaxAutomaticRedirections = 4
            });
            client.Timeout = TimeSpan.FromSeconds(12);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) EVVOVO-InstallApps/1");
            return client;
        }
    }
}
