namespace SelleLix.PluginCore;

/// <summary>Where the palette's web page comes from.</summary>
public static class PaneSource
{
    /// <summary>
    /// The page to load: in dev mode a non-empty <paramref name="envVarName"/> environment variable
    /// overrides; otherwise the backend's web app plus <paramref name="path"/>.
    /// </summary>
    public static string ResolveStartUrl(string envVarName, string baseUrl, string path)
    {
        if (DevEnvironment.IsDevMode)
        {
            var overridden = Environment.GetEnvironmentVariable(envVarName);
            if (!string.IsNullOrWhiteSpace(overridden))
                return overridden.Trim();
        }
        return AuthStore.FrontendUrlFor(baseUrl).TrimEnd('/') + path;
    }

    public static bool DevToolsEnabled => DevEnvironment.IsDevMode;
}
