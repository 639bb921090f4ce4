namespace SelleLix.PluginCore.Roslyn;

/// <summary>
/// The sandbox's verdict on a snippet: refused (with the token the snippet used and why), or
/// allowed, and then a write (which needs the user's approval) or a read.
/// </summary>
public sealed class SafetyResult
{
    private SafetyResult(bool allowed, bool isWrite, string reason, string matchedToken)
    {
        Allowed = allowed;
        IsWrite = isWrite;
        Reason = reason;
        MatchedToken = matchedToken;
    }

    public bool Allowed { get; }
    public bool IsWrite { get; }
    public string Reason { get; }
    public string MatchedToken { get; }

    public static SafetyResult Pass { get; } = new(true, false, "", "");

    public static SafetyResult Deny(string token, string reason) => new(false, false, reason ?? "", token ?? "");

    /// <summary>
    /// Allowed; a write when <paramref name="writeToken"/> is set. The reason is the write's label
    /// with the host operations named after it; host operations alone do not make a write.
    /// </summary>
    public static SafetyResult Classified(string writeToken, string writeLabel, IReadOnlyList<string> hostOperations)
    {
        var reason = writeLabel ?? "";
        if (hostOperations.Count > 0)
            reason = (reason.Length > 0 ? reason + "; also " : "") + string.Join(", ", hostOperations);
        return new(true, !string.IsNullOrEmpty(writeToken), reason, writeToken ?? "");
    }
}
