namespace SelleLix.PluginCore.Roslyn;

/// <summary>The user (or the path rules) refused a snippet's file access.</summary>
public sealed class FileAccessDeniedException : Exception
{
    public FileAccessDeniedException(string message) : base(message) { }
}
