namespace SelleLix.PluginCore;

/// <summary>One signed-in user on one backend, as <see cref="AuthStore"/> keeps it.</summary>
public sealed class AuthCredentials
{
    public string? Email { get; set; }
    public string? ApiKey { get; set; }
    public string? BaseUrl { get; set; }
    public string? TenantId { get; set; }
    public string? TenantName { get; set; }
}
