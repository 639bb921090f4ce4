using System.Reflection;

namespace SelleLix.PluginCore;

/// <summary>
/// What the build stamped into the add-in: <c>[AssemblyMetadata]</c> items such as
/// <c>SelleLix.PluginVersion</c>, <c>SelleLix.Commit</c>, <c>SelleLix.BaseUrl</c>, <c>SelleLix.DevMode</c>.
/// </summary>
public static class BuildInfo
{
    /// <summary>The host add-in's assembly, set at start; until then PluginCore's own is read.</summary>
    public static Assembly? HostAssembly { get; set; }

    public static string PluginVersion => ReadMeta("SelleLix.PluginVersion", "unknown");

    /// <summary>The commit the build came from; <c>dev</c> when the build named none.</summary>
    public static string Commit => ReadMeta("SelleLix.Commit", "dev");

    /// <summary>The value of the <c>[AssemblyMetadata(key, value)]</c> on the host assembly, or
    /// <paramref name="fallback"/> when it is missing or empty.</summary>
    public static string ReadMeta(string key, string fallback)
    {
        try
        {
            foreach (var meta in (HostAssembly ?? typeof(BuildInfo).Assembly).GetCustomAttributes<AssemblyMetadataAttribute>())
                if (meta.Key == key && !string.IsNullOrEmpty(meta.Value))
                    return meta.Value;
        }
        catch (Exception ex)
        {
            PluginLog.Warn("BuildInfo", $"metadata {key} unreadable, using '{fallback}': {ex.Message}");
        }
        return fallback;
    }
}
