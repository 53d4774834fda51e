using System.Xml.Linq;

namespace TactDownloader;

/// <summary>
/// The keys of a WoW client build: which build config and cdn config to read and which CDN hosts
/// serve the TACT repository.
/// </summary>
public sealed class BuildManifest
{
    /// <summary>
    /// Keys match case-insensitively, so "frfr" maps to 0x10. Each locale is a single distinct bit.
    /// </summary>
    private static readonly Dictionary<string, uint> LocaleMasks = new(StringComparer.OrdinalIgnoreCase)
    {
        ["enUS"] = 0x2, ["koKR"] = 0x4, ["frFR"] = 0x10, ["deDE"] = 0x20, ["zhCN"] = 0x40,
        ["esES"] = 0x80, ["zhTW"] = 0x100, ["enGB"] = 0x200, ["esMX"] = 0x1000, ["ruRU"] = 0x2000,
        ["ptBR"] = 0x4000, ["itIT"] = 0x8000,
    };

    /// <summary>The built in Classic Era build keys.</summary>
    public static readonly BuildManifest Default = new()
    {
        Version = "1.14.4.51829",
        Product = "wow_classic_era",
        BranchFolder = "_classic_era_",
        BuildConfig = "6554ef4e3835fd30453cfda4ac014ff0",
        CdnConfig = "1247c5959ff369305cdfd2a53144093d",
        InstallKey = "995e91ebc43ecc8bec4dc8b3ae59b6e1",
        Cdns = new[] { "https://cdn.arctium.tools/tpr/wow/", "https://tact.mirror.reliquaryhq.com/tpr/wow/" },
        Locale = "enUS",
        Portal = "logon.realm.example",
        PortalFallback = "203.0.113.10",
    };

    public string Version { get; init; } = "";
    public string Product { get; init; } = "wow_classic_era";

    /// <summary>Directory under the WoW base install that holds this branch's game files.</summary>
    public string BranchFolder { get; init; } = "_classic_era_";

    public string BuildConfig { get; init; } = "";
    public string CdnConfig { get; init; } = "";
    public string InstallKey { get; init; } = "";

    /// <summary>Base urls of the TACT repository, each ending in '/'.</summary>
    public string[] Cdns { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The locale whose client language to install. Defaults to enUS. e.g. "frFR", "deDE", "zhCN".
    /// </summary>
    public string Locale { get; init; } = "enUS";

    /// <summary>Portal (login) host.</summary>
    public string Portal { get; init; } = "";

    /// <summary>Numeric portal address to fall back to when <see cref="Portal"/> does not resolve.</summary>
    public string PortalFallback { get; init; } = "";

    /// <summary>Locale bit mask for <see cref="Locale"/>; 0x2 (enUS) when unknown.</summary>
    public uint LocaleMask => LocaleMasks.TryGetValue(Locale, out var mask) ? mask : 0x2;

    /// <summary>
    /// Builds a manifest from a gamebuild.xml document. Fields the document does not carry -- and
    /// fields with empty values -- fall back to <see cref="Default"/>; the result is validated.
    /// </summary>
    public static BuildManifest Parse(string xml)
    {
        var root = XDocument.Parse(xml).Root
            ?? throw new InvalidDataException("gamebuild.xml has no root element.");
        // Missing elements and empty or whitespace-only values take the fallback; anything else is
        // trimmed.
        string Value(string name, string fallback)
        {
            var element = root.Element(XName.Get(name));
            return string.IsNullOrWhiteSpace(element?.Value) ? fallback : element!.Value.Trim();
        }

        if (root.Name.LocalName != "gamebuild")
        {
            throw new InvalidDataException($"expected a <gamebuild> root, got <{root.Name.LocalName}>.");
        }

        // Blank entries are dropped and each url gets a trailing '/', so appending a relative path
        // gives exactly one separator. If no entry survives, Default.Cdns is used.
        string[] cdns = root.Element(XName.Get("cdns"))?.Elements(XName.Get("cdn"))
            .Select(e => e.Value.Trim())
            .Where(v => v.Length > 0)
            .Select(v => v.EndsWith('/') ? v : v + "/")   // a hand-edited file without it must still work
            .ToArray() ?? Array.Empty<string>();

        // Hash keys are lowercased for storage. IsHash accepts either case, so this does not
        // change what passes validation.
        var manifest = new BuildManifest
        {
            Version = Value("version", Default.Version),
            Product = Value("product", Default.Product),
            BranchFolder = Value("branch", Default.BranchFolder),
            BuildConfig = Value("buildConfig", Default.BuildConfig).ToLowerInvariant(),
            CdnConfig = Value("cdnConfig", Default.CdnConfig).ToLowerInvariant(),
            InstallKey = Value("installKey", Default.InstallKey).ToLowerInvariant(),
            Cdns = cdns.Length > 0 ? cdns : Default.Cdns,
            Locale = Value("locale", Default.Locale),
            Portal = Value("portal", Default.Portal),
            PortalFallback = Value("portalFallback", Default.PortalFallback),
        };
        // Validation runs on the merged result, so a malformed value in the document throws here
        // instead of falling back; FetchAsync turns that into Default.
        manifest.Validate();
        return manifest;
    }

    /// <summary>Throws when the keys or cdn urls are not sane.</summary>
    public void Validate()
    {
        static bool IsHash(string s) => s.Length == 32 && s.All(Uri.IsHexDigit);
        if (!IsHash(BuildConfig)) throw new InvalidDataException($"buildConfig is not a 32 character hash: '{BuildConfig}'");
        if (!IsHash(CdnConfig)) throw new InvalidDataException($"cdnConfig is not a 32 character hash: '{CdnConfig}'");
        if (!IsHash(InstallKey)) throw new InvalidDataException($"installKey is not a 32 character hash: '{InstallKey}'");
        // Only the number of dot-separated parts is checked, so "1.14.4" fails and "a.b.c.d"
        // passes.
        if (Version.Split('.').Length != 4) throw new InvalidDataException($"version should look like 1.14.4.51829, got '{Version}'");
        if (Cdns.Length == 0) throw new InvalidDataException("no <cdn> entries.");
        foreach (var cdn in Cdns)
        {
            // Relative urls and schemes other than http or https are rejected.
            if (!Uri.TryCreate(cdn, UriKind.Absolute, out var uri) || (uri.Scheme is not ("http" or "https")))
            {
                throw new InvalidDataException($"cdn is not an http(s) url: '{cdn}'");
            }
        }
    }

    /// <summary>
    /// Fetches gamebuild.xml with a hard timeout, falling back to the built in data on any trouble
    /// (offline, timeout, host gone, malformed document). Cancellation is passed on.
    /// </summary>
    public static async Task<BuildManifest> FetchAsync(
        string url,
        Action<string>? note = null,
        CancellationToken ct = default)
    {
        try
        {
            // The 10 s timeout covers the whole request, including reading the body.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var manifest = Parse(await http.GetStringAsync(url, ct));
            note?.Invoke($"Build manifest: {manifest.Version}");
            return manifest;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation is rethrown. HttpClient's timeout also raises
            // OperationCanceledException, but with ct not cancelled it reaches the catch-all below
            // and yields Default.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, including XML parse errors and Validate's InvalidDataException,
            // returns Default, and only the exception type name is reported.
            note?.Invoke($"Using built in build {Default.Version} ({ex.GetType().Name}).");
            return Default;
        }
    }
}
