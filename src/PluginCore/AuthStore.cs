using System.IO;
using Newtonsoft.Json.Linq;
using SelleLix.PluginCore.Auth;

namespace SelleLix.PluginCore;

/// <summary>
/// The sign-in kept between sessions: one JSON file per backend under <c>%APPDATA%\SelleLix\</c>,
/// so signing in to one backend never hands its key to another.
/// </summary>
public static class AuthStore
{
    /// <summary>The backend this build talks to: its <c>SelleLix.BaseUrl</c>, else Production.</summary>
    public static string DefaultBaseUrl =>
        BuildInfo.ReadMeta("SelleLix.BaseUrl", DevEnvironment.BackendUrlFor(AppEnvironment.Production)).TrimEnd('/');

    /// <summary>The credentials file of a backend, named from its host and port.</summary>
    public static string ConfigFilePathFor(string baseUrl)
    {
        var name = Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) ? uri.Host + "_" + uri.Port : baseUrl ?? "";
        name = new string(name.Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' ? c : '_').ToArray());
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SelleLix", "auth-" + name + ".json");
    }

    /// <summary>The web app's origin for a backend: the same origin, except the Local backend,
    /// whose web app runs on its own port.</summary>
    public static string FrontendUrlFor(string baseUrl)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
            return (baseUrl ?? "").TrimEnd('/');
        var origin = uri.GetLeftPart(UriPartial.Authority);
        return string.Equals(origin, DevEnvironment.BackendUrlFor(AppEnvironment.Local), StringComparison.OrdinalIgnoreCase)
            ? "http://localhost:3000"
            : origin;
    }

    public static AuthCredentials? Load() => Load(ConfigFilePathFor(DefaultBaseUrl), DefaultBaseUrl);

    /// <summary>The credentials in <paramref name="configPath"/>, or null when the file is missing,
    /// unreadable, holds no key, or belongs to another backend than <paramref name="baseUrl"/>.</summary>
    public static AuthCredentials? Load(string configPath, string baseUrl)
    {
        try
        {
            if (!File.Exists(configPath)) return null;
            var doc = JObject.Parse(File.ReadAllText(configPath));
            var stored = (string?)doc["base_url"];
            if (!SameBackend(stored, baseUrl))
            {
                PluginLog.Warn("Auth", $"{Path.GetFileName(configPath)} belongs to {stored}, not {baseUrl}: not signed in there");
                return null;
            }
            var key = StoredKey.Read(doc, Dpapi.Unprotect, out var unreadable);
            if (unreadable)
                PluginLog.Warn("Auth", "the protected key could not be unsealed on this machine; sign in again");
            if (string.IsNullOrEmpty(key)) return null;
            return new AuthCredentials
            {
                Email = (string?)doc["email"],
                ApiKey = key,
                BaseUrl = stored!.TrimEnd('/'),
                TenantId = (string?)doc["tenant_id"],
                TenantName = (string?)doc["tenant_name"],
            };
        }
        catch (Exception ex)
        {
            PluginLog.Warn("Auth", $"credentials file {configPath} unreadable: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>Writes the credentials file of <c>credentials.BaseUrl</c>.</summary>
    public static void Save(AuthCredentials credentials)
    {
        var baseUrl = (credentials.BaseUrl ?? DefaultBaseUrl).TrimEnd('/');
        var doc = new JObject { ["email"] = credentials.Email };
        StoredKey.Write(doc, credentials.ApiKey, StoredKey.WriteProtected, Dpapi.Protect);
        doc["base_url"] = baseUrl;
        doc["tenant_id"] = credentials.TenantId;
        doc["tenant_name"] = credentials.TenantName;

        var path = ConfigFilePathFor(baseUrl);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, doc.ToString());
        PluginLog.Info("Auth", $"signed in to {baseUrl} as {credentials.Email}");
    }

    /// <summary>Signs out of <paramref name="baseUrl"/>: its credentials file, and so its key, is gone.</summary>
    public static void Clear(string configPath, string baseUrl)
    {
        try
        {
            File.Delete(configPath);
            PluginLog.Info("Auth", "signed out of " + baseUrl);
        }
        catch (Exception ex)
        {
            PluginLog.Warn("Auth", $"sign-out of {baseUrl} could not remove {configPath}: {ex.Message}");
        }
    }

    private static bool SameBackend(string? a, string? b) =>
        !string.IsNullOrEmpty(a) && string.Equals(a.TrimEnd('/'), (b ?? "").TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
}
