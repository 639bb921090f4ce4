namespace SelleLix.PluginCore.Roslyn;

/// <summary>
/// How a host isolates snippet execution: whether isolation is on by default, and the
/// payload-side executor and analyzer entry points, named by type and method. Values are
/// supplied once at host bootstrap.
/// </summary>
/// <param name="DefaultEnabled">Whether a run isolates by default.</param>
/// <param name="ExecutorTypeName">The executor type, by its namespace-qualified name.</param>
/// <param name="ExecutorRunMethod">The executor's run method.</param>
/// <param name="AnalyzerTypeName">The static-analysis type, or null when there is none.</param>
/// <param name="AnalyzerCheckMethod">The analyzer's check method.</param>
public sealed record IsolationConfig(
    bool DefaultEnabled,
    string ExecutorTypeName,
    string ExecutorRunMethod,
    string? AnalyzerTypeName,
    string AnalyzerCheckMethod);
