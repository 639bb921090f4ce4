namespace SelleLix.PluginCore.Roslyn;

/// <summary>The result of <see cref="SnippetPaths.Validate"/>: the full path, or why it is refused.</summary>
public sealed record PathValidation(bool Allowed, string? Reason, string? FullPath);
