namespace SelleLix.PluginCore.Auth;

/// <summary>How a browser sign-in ended: the key and account on success, otherwise the error to show.</summary>
public sealed class BrowserLoginResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? ApiKey { get; set; }
    public string? Email { get; set; }
    public string? TenantId { get; set; }
    public string? TenantName { get; set; }
}
