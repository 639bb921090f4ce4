namespace SelleLix.PluginCore.Security;

/// <summary>
/// The web origins the palette's bridge answers: a message or reply is exchanged only with a page
/// whose origin (scheme, host and port) is in the list.
/// </summary>
public sealed class TrustedOrigins
{
    private readonly bool _anyLoopbackPort;

    private TrustedOrigins(IReadOnlyList<string> origins, bool anyLoopbackPort)
    {
        Origins = origins;
        _anyLoopbackPort = anyLoopbackPort;
    }

    /// <summary>Each <c>scheme://host[:port]</c>.</summary>
    public IReadOnlyList<string> Origins { get; }

    /// <summary>
    /// Trusts the origin of the palette's start page and of the backend's web app; in dev mode,
    /// loopback (<c>localhost</c>, <c>127.0.0.1</c>) on any port as well, for local web app servers.
    /// </summary>
    public static TrustedOrigins ForPane(string paletteStartUrl, string baseUrl, bool devMode)
    {
        var origins = new[] { OriginOf(paletteStartUrl), OriginOf(AuthStore.FrontendUrlFor(baseUrl)) }
            .Where(o => o != null).Select(o => o!).Distinct(StringComparer.Ordinal).ToList();
        if (devMode)
            origins.AddRange(new[] { "http(s)://localhost:*", "http(s)://127.0.0.1:*" });
        return new TrustedOrigins(origins, devMode);
    }

    /// <summary>True only for an absolute http(s) URL whose origin is trusted.</summary>
    public bool IsTrusted(string? url)
    {
        if (!TryParse(url, out var uri)) return false;
        if (_anyLoopbackPort && (uri.Host == "localhost" || uri.Host == "127.0.0.1")) return true;
        return Origins.Contains(uri.GetLeftPart(UriPartial.Authority), StringComparer.Ordinal);
    }

    /// <summary>Logs what was dropped and the origin it came from; never the whole URL, which can
    /// carry sign-in tokens.</summary>
    public void LogRejected(string category, string what, string? source)
    {
        PluginLog.Warn(category, $"{what} dropped: origin {OriginOf(source) ?? "(none or not http/https)"} is not trusted");
    }

    private static string? OriginOf(string? url) =>
        TryParse(url, out var uri) ? uri.GetLeftPart(UriPartial.Authority) : null;

    private static bool TryParse(string? url, out Uri uri)
    {
        uri = null!;
        return !string.IsNullOrEmpty(url)
            && Uri.TryCreate(url, UriKind.Absolute, out uri!)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }
}
