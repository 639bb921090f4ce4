namespace SelleLix.PluginCore;

/// <summary>
/// Dev builds and the backends they can switch between. Dev mode is a build setting
/// (<c>SelleLix.DevMode</c> metadata): production builds never are, and nothing at run time turns it on.
/// </summary>
public static class DevEnvironment
{
    public static bool IsDevMode =>
        string.Equals(BuildInfo.ReadMeta("SelleLix.DevMode", "false"), "true", StringComparison.OrdinalIgnoreCase);

    public static string BackendUrlFor(AppEnvironment env) => env switch
    {
        AppEnvironment.Staging => "https://staging.vendor.example",
        AppEnvironment.Dev => "https://dev.vendor.example",
        AppEnvironment.Local => "http://localhost:8000",
        _ => "https://app.vendor.example",
    };

    /// <summary>The environment's name as the ribbon's Environment combo shows it.</summary>
    public static string LabelFor(AppEnvironment env) => env.ToString();
}
