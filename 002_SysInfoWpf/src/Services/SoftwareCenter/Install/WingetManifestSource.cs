/*
 * Downloads a winget-pkgs installer manifest for a validated id and version, and reads its
 * installer entries with a small line-based YAML reader. FetchAsync builds the URL with
 * InstallerUrl, reads at most MaxBytes within Timeout, and maps every failure to a
 * WingetManifestState; it retries once only when the result is Unavailable. Parse keeps only
 * whitelisted keys and fills any field an entry lacks from the root-level value. SafeSwitchTokens
 * checks the manifest's installer switches token by token, and Map translates winget installer
 * types into the application's own types.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace SysInfoWpf.Services.SoftwareCenter.Install;

/// <summary>Egy installer-bejegyzés a winget manifestből.</summary>
public sealed class WingetInstaller
{
	/// <summary>
	/// Parse lowercases Architecture, InstallerType, NestedInstallerType, Sha256 and Scope; Url,
	/// Locale and the three switch strings are kept exactly as written.
	/// </summary>
	public string Architecture = "";
	public string InstallerType = "";
	public string NestedInstallerType = "";
	public string Url = "";
	public string Sha256 = "";
	public string Scope = "";
	public string Locale = "";
	public string Silent = "";
	public string SilentWithProgress = "";
	public string Custom = "";
}

public sealed class WingetManifest
{
	public WingetManifestState State;
	public List<WingetInstaller> Installers = new();
	/// <summary>
	/// Gives a manifest with the chosen state and an empty installer list.
	/// </summary>
	public static WingetManifest Of(WingetManifestState s) => new() { State = s };
}

/// <summary>winget-pkgs nyers manifest letöltése és soronkénti YAML-feldolgozása.</summary>
public static class WingetManifestSource
{
	public const string Host = "raw.githubusercontent.com";
	private const string Base = "https://raw.githubusercontent.com/microsoft/winget-pkgs/master/manifests/";
	/// <summary>
	/// This limit applies to each attempt, so FetchAsync can take about twice this long plus its
	/// 1.5 s pause.
	/// </summary>
	public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
	/// <summary>
	/// 1 MiB. It is checked against the declared Content-Length and again while the body is
	/// streamed.
	/// </summary>
	public const int MaxBytes = 1_048_576;

	/// <summary>manifests/{az Id első betűje kisbetűvel}/{az Id, pontok helyett perjellel}/{verzió}/{Id}.installer.yaml;
	/// null, ha az Id vagy a verzió nem biztonságos.</summary>
	public static string? InstallerUrl(string id, string version)
	{
		// Returns null when either check fails; FetchOnceAsync treats that as Unavailable.
		if (!SoftwareCatalogParser.IsSafeWingetId(id) || !AppCatalog.IsPinnedVersion(version))
			return null;
		// For example, id "Foo.Bar" with version "1.2" gives
		// …/f/Foo/Bar/1.2/Foo.Bar.installer.yaml.
		return Base + char.ToLowerInvariant(id[0]) + "/" + id.Replace('.', '/') + "/" + version + "/" + id + ".installer.yaml";
	}

	/// <summary>
	/// Group 1 is the key and group 2 the optional value. "Key:" matches with an empty value, but
	/// "Key:value" with no space after the colon does not match.
	/// </summary>
	private static readonly Regex KeyRe = new(@"^([A-Za-z][A-Za-z0-9]*):(?:\s+(.*))?$", RegexOptions.CultureInvariant);
	private static readonly string[] Keys =
		["Architecture", "InstallerType", "NestedInstallerType", "InstallerUrl", "InstallerSha256", "Scope", "InstallerLocale"];
	private static readonly string[] SwitchKeys = ["Silent", "SilentWithProgress", "Custom"];

	/// <summary>Soronkénti parser: a gyökér-kulcsok, az Installers lista elemei és az InstallerSwitches almezői;
	/// a gyökér-értékek az elemek hiányzó mezőit töltik ki.</summary>
	public static List<WingetInstaller> Parse(string? yaml)
	{
		Dictionary<string, string> root = new(StringComparer.Ordinal);
		var list = new List<Dictionary<string, string>>();
		Dictionary<string, string>? cur = null;
		bool inInstallers = false;
		int seqIndent = -1;
		Dictionary<string, string>? switcher = null;
		int switchIndent = -1;

		// A null input yields an empty list.
		foreach (var raw in (yaml ?? "").Split('\n'))
		{
			var line = raw.TrimEnd('\r');
			// Indentation counts spaces only, so a tab-indented line looks like column 0.
			var content = line.TrimStart(' ');
			if (content.Length == 0 || content[0] == '#')
				continue;
			int ind = line.Length - content.Length;

			// While a switch block is open, lines indented deeper than its key are read as
			// switches and list items are skipped. The first shallower line closes the block and
			// is then handled as a normal line.
			if (switcher is not null)
			{
				if (ind > switchIndent)
				{
					if (content[0] == '-') continue;
					var mm = KeyRe.Match(content);
					if (mm.Success) PutSwitch(switcher, mm);
					continue;
				}
				switcher = null;
			}

			// A root key closes the current entry and the Installers sequence, so a root key that
			// comes after the list applies only through the fallback in Get.
			if (ind == 0 && content[0] != '-')
			{
				cur = null;
				inInstallers = false;
				var m = KeyRe.Match(content);
				if (m.Success)
				{
					if (m.Groups[1].Value == "Installers")
					{
						inInstallers = true;
						seqIndent = -1;
					}
					else if (m.Groups[1].Value == "InstallerSwitches")
					{
						// Root-level switches are stored in root under the prefixed names, so they
						// fill in for entries that have none.
						switcher = root; switchIndent = 0;
					}
					else Put(root, m);
				}
				continue;
			}

			if (!inInstallers || content[0] != '-')
			{
				// An entry's fields are accepted only at seqIndent + 2. For example, "  -
				// Architecture: x64" has indent 2, so "    Scope: user" at indent 4 is taken, and
				// lines at any other depth are skipped.
				if (!inInstallers || cur is null || ind != seqIndent + 2 || content[0] == '-') continue;
				var m = KeyRe.Match(content);
				if (m.Success)
				{
					if (m.Groups[1].Value == "InstallerSwitches")
					{
						switcher = cur; switchIndent = ind;
					}
					else Put(cur, m);
				}
				continue;
			}

			// The first dash fixes the indent of the sequence; a dash at any other indent belongs
			// to nested content and is ignored.
			if (seqIndent >= 0 && ind != seqIndent) continue;
			seqIndent = ind;
			cur = new(StringComparer.Ordinal);
			list.Add(cur);
			content = content.Substring(1).TrimStart(' ');
			var m2 = KeyRe.Match(content);
			// A bare "-" line still adds an entry, which then gets only root values.
			if (!m2.Success) continue;
			if (m2.Groups[1].Value == "InstallerSwitches")
			{
				// Sibling fields after the first line sit at seqIndent + 2, which is not deeper
				// than switchIndent, so they close the switch block.
				switcher = cur; switchIndent = seqIndent + 2;
			}
			else Put(cur, m2);
		}

		return list.Select(d => new WingetInstaller {
			Architecture = Get(d, "Architecture").ToLowerInvariant(),
			InstallerType = Get(d, "InstallerType").ToLowerInvariant(),
			NestedInstallerType = Get(d, "NestedInstallerType").ToLowerInvariant(),
			Url = Get(d, "InstallerUrl"),
			Sha256 = Get(d, "InstallerSha256").ToLowerInvariant(),
			Scope = Get(d, "Scope").ToLowerInvariant(),
			Locale = Get(d, "InstallerLocale"),
			Silent = Get(d, "InstallerSwitches.Silent"),
			SilentWithProgress = Get(d, "InstallerSwitches.SilentWithProgress"),
			Custom = Get(d, "InstallerSwitches.Custom"),
		}).ToList();

		// Looks up the entry first, then root, and otherwise returns an empty string.
		string Get(Dictionary<string, string> d, string k) =>
			d.TryGetValue(k, out var v) ? v : root.TryGetValue(k, out v) ? v : "";
	}

	private static void Put(Dictionary<string, string> d, Match m)
	{
		string k = m.Groups[1].Value;
		if (Array.IndexOf(Keys, k) < 0) return;
		// If a key repeats, the later value overwrites the earlier one.
		d[k] = Unquote(m.Groups[2].Value);
	}

	private const string SwPrefix = "InstallerSwitches.";
	private static void PutSwitch(Dictionary<string, string> d, Match m)
	{
		string k = m.Groups[1].Value;
		if (Array.IndexOf(SwitchKeys, k) < 0) return;
		d[SwPrefix + k] = Unquote(m.Groups[2].Value);
	}

	/// <summary>Az egyező `'`/`"` idézőjelek levágása; egyébként csak a sorvégi ` #…` megjegyzés levágása.</summary>
	private static string Unquote(string raw)
	{
		// "'x'" becomes x, and "abc # note" becomes abc. A quoted value keeps any " #" inside it,
		// and no escapes are processed.
		var v = (raw ?? "").Trim();
		if (v.Length >= 2 && (v[0] == '\'' || v[0] == '"') && v[^1] == v[0])
			v = v.Substring(1, v.Length - 2);
		else
		{
			int h = v.IndexOf(" #", StringComparison.Ordinal);
			if (h >= 0) v = v.Substring(0, h).TrimEnd();
		}
		return v;
	}

	/// <summary>
	/// A token may start with "/", "-" or "--", followed by a letter or digit, then letters,
	/// digits, "_", "." or "-", an optional "!", and an optional "=value". Spaces, quotes, slashes
	/// after the start, and other symbols cause a rejection.
	/// </summary>
	private static readonly Regex SafeToken =
		new(@"^(?:/|--?)?[A-Za-z0-9][A-Za-z0-9_.\-]*!?(?:=[A-Za-z0-9_.\-+,!]*)?$", RegexOptions.CultureInvariant);
	private static readonly Regex MsiProperty =
		new(@"^[A-Za-z_][A-Za-z0-9_.]*=[A-Za-z0-9_.\-+,!]*$", RegexOptions.CultureInvariant);
	private static readonly HashSet<string> MsiOptions = new(StringComparer.OrdinalIgnoreCase)
		{ "/qn", "/qb", "/qb!", "/qb-", "/qb-!", "/qn!", "/qr", "/quiet", "/passive", "/norestart" };
	private static readonly HashSet<string> MsiDenied = new(StringComparer.OrdinalIgnoreCase)
		{ "TRANSFORMS", "PATCH", "MSIPATCHREMOVE", "ACTION", "ALLUSERS", "MSIINSTALLPERUSER", "REBOOT", "REINSTALL", "REINSTALLMODE" };
	/// <summary>
	/// Matching is by prefix and ignores case, so "/LOGFILE" and "/log=x" are both rejected.
	/// </summary>
	private static readonly string[] ExeDeniedPrefixes =
		["/uninstall", "--uninstall", "/layout", "/repair", "/modify", "/D=", "/DIR=", "/LOADINF", "/SAVEINF", "/LOG"];

	/// <summary>A manifest switch-szövegéből ellenőrzött tokenek. Üres lista = nincs switch; null = elutasítva.</summary>
	public static List<string>? SafeSwitchTokens(string? raw, bool msi)
	{
		// An empty list means there are no switches; null means the whole string is rejected, and
		// a single bad token rejects all of it.
		var tokens = new List<string>();
		var s = (raw ?? "").Trim();
		if (s.Length == 0) return tokens;
		// The 512-character limit is applied after trimming.
		if (s.Length > 512) return null;
		foreach (var tok in s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
		{
			if (!SafeToken.IsMatch(tok)) return null;
			if (msi)
			{
				// For MSI, a token starting with "/" or "-" must be one of the listed options
				// exactly. Any other token must be NAME=value with NAME not denied, so
				// "ALLUSERS=1" is rejected.
				if (tok[0] == '/' || tok[0] == '-')
				{
					if (!MsiOptions.Contains(tok)) return null;
				}
				else if (!MsiProperty.IsMatch(tok) || MsiDenied.Contains(tok.Substring(0, tok.IndexOf('='))))
					return null;
			}
			else if (ExeDeniedPrefixes.Any(p => tok.StartsWith(p, StringComparison.OrdinalIgnoreCase))
				|| string.Equals(tok, "/x", StringComparison.OrdinalIgnoreCase)
				|| tok.StartsWith("/x=", StringComparison.OrdinalIgnoreCase))
				return null;
			tokens.Add(tok);
		}
		return tokens;
	}

	/// <summary>winget InstallerType → saját telepítő-típus és -fajta; null = nem támogatott.</summary>
	public static (InstallerType, InstallerKind)? Map(string? wingetType) => (wingetType ?? "").ToLowerInvariant() switch
	{
		"msi" or "wix" => (InstallerType.Msi, InstallerKind.Msi),
		"inno" => (InstallerType.ExeInteractive, InstallerKind.Inno),
		"nullsoft" => (InstallerType.ExeInteractive, InstallerKind.Nsis),
		"burn" => (InstallerType.ExeInteractive, InstallerKind.Burn),
		_ => null,
	};

	/// <summary>Letöltés; Unavailable esetén egyszer, rövid várakozás után újrapróbálja.</summary>
	public static async Task<WingetManifest> FetchAsync(HttpClient? http, string id, string version, CancellationToken ct)
	{
		var first = await FetchOnceAsync(http, id, version, ct).ConfigureAwait(false);
		// A retry happens only when the result is Unavailable and the input was usable. NotFound
		// and Ok are returned at once, and a missing client or bad id is not retried.
		if (first.State != WingetManifestState.Unavailable || http is null || InstallerUrl(id, version) is null)
			return first;
		try
		{
			await Task.Delay(1500, ct).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			// Cancelling during the pause returns the first result instead of throwing.
			return first;
		}
		return await FetchOnceAsync(http, id, version, ct).ConfigureAwait(false);
	}

	private static async Task<WingetManifest> FetchOnceAsync(HttpClient? http, string id, string version, CancellationToken ct)
	{
		var url = InstallerUrl(id, version);
		if (url is null || http is null)
			return WingetManifest.Of(WingetManifestState.Unavailable);
		try
		{
			// The linked source enforces Timeout while still following the caller's token.
			using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
			cts.CancelAfter(Timeout);
			using var req = new HttpRequestMessage(HttpMethod.Get, url);
			// The fallback User-Agent is added only when the client has none of its own.
			if (!http.DefaultRequestHeaders.UserAgent.Any())
				req.Headers.TryAddWithoutValidation("User-Agent", "EVVOVO-Installer/1");
			// Reading headers only lets the body be streamed and cut off at MaxBytes.
			using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
			if (resp.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
				return WingetManifest.Of(WingetManifestState.NotFound);
			// When Content-Length is missing the comparison is false, so the streaming check below
			// is the only size limit.
			if (resp.StatusCode != HttpStatusCode.OK || resp.Content.Headers.ContentLength > MaxBytes)
				return WingetManifest.Of(WingetManifestState.Unavailable);

			using var stream = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
			using var ms = new MemoryStream();
			var buf = new byte[16384];
			int n;
			while ((n = await stream.ReadAsync(buf, cts.Token).ConfigureAwait(false)) > 0)
			{
				ms.Write(buf, 0, n);
				// The size is checked after each 16 KiB chunk, so at most one chunk beyond the
				// limit is buffered before the download is abandoned.
				if (ms.Length > MaxBytes)
					return WingetManifest.Of(WingetManifestState.Unavailable);
			}
			var installers = Parse(Encoding.UTF8.GetString(ms.ToArray()));
			// A manifest that parses to no entries counts as Unavailable, so FetchAsync retries it
			// once.
			return installers.Count != 0
				? new WingetManifest { State = WingetManifestState.Ok, Installers = installers }
				: WingetManifest.Of(WingetManifestState.Unavailable);
		}
		catch (OperationCanceledException) when (!ct.IsCancellationRequested)
		{
			return WingetManifest.Of(WingetManifestState.Unavailable);
		}
		catch (HttpRequestException)
		{
			return WingetManifest.Of(WingetManifestState.Unavailable);
		}
		catch (IOException)
		{
			return WingetManifest.Of(WingetManifestState.Unavailable);
		}
	}
}
