namespace SelleLix.PluginCore.Roslyn;

/// <summary>
/// The host's own facts, read by the shared executor and diagnostics code instead of being
/// written inline. The host sets these once at executor init; everything downstream reads them.
/// Values are set before any executor thread starts and never change afterwards, so no
/// synchronisation is needed.
/// </summary>
public static class HostFacts
{
    /// <summary>The report <c>host</c> field.</summary>
    public static string Host = "revit";

    /// <summary>User-facing product name.</summary>
    public static string ProductLabel = "Revit";

    /// <summary>The host version string the report's <c>host_version</c> field carries.</summary>
    public static Func<string> HostVersion = () => "";

    /// <summary>The session id, or empty.</summary>
    public static Func<string> SessionId = () => "";

    /// <summary>The report endpoint path under the tenant origin (<c>/api/revit/diagnostics</c>).</summary>
    public static string DiagnosticsPath = "/api/revit/diagnostics";

    /// <summary>
    /// Extra directories the dependency discovery should scan for the shipped-versions diagnostics.
    /// </summary>
    public static Func<IEnumerable<string>> ExtraDependencyDirs = () => Array.Empty<string>();
}
