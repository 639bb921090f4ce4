// Stand-in for the SelleLix service (the product's web backend), written for running the add-in off
// AutoCAD. It answers only the paths the add-in calls, doing their work: the web app's sign-in page
// (a stand-in user signs in; a one-time code bound to the login's state is handed to the add-in's
// loopback callback), the code exchange (a key it issues and remembers), the plugin version and
// download for keys it issued, and the diagnostics reports it is sent (kept, one line printed each).
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelleLix.Backend.Stub;

public sealed class BackendStub
{
    // The account the stand-in user signs in with.
    public const string Email = "user@sellelix.test";
    public const string TenantId = "tenant-1";
    public const string TenantName = "Stand-in Tenant";

    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, string> _codes = new();   // one-time code -> the login's state
    private readonly ConcurrentDictionary<string, bool> _keys = new();      // keys issued
    private readonly ConcurrentQueue<string> _requests = new();
    private readonly ConcurrentQueue<string> _reports = new();

    /// <param name="url">Loopback URL to listen on, e.g. http://127.0.0.2:8765/</param>
    public BackendStub(string url, string? releaseDll = null, string? releaseVersion = null)
    {
        Url = url.TrimEnd('/');
        _listener.Prefixes.Add(Url + "/");
        ReleaseDll = releaseDll;
        ReleaseVersion = releaseVersion;
    }

    /// <summary>Base URL of the service, without the trailing slash.</summary>
    public string Url { get; }
    /// <summary>The release offered: its DLL and version (none when either is empty).</summary>
    public string? ReleaseDll { get; set; }
    public string? ReleaseVersion { get; set; }
    /// <summary>When set, the stand-in user cancels on the sign-in page.</summary>
    public bool UserCancels { get; set; }

    /// <summary>Every request received, as "METHOD /path?query".</summary>
    public string[] Requests => _requests.ToArray();
    /// <summary>The JSON bodies of the diagnostics reports received.</summary>
    public string[] Reports => _reports.ToArray();

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                try { await HandleAsync(ctx); }
                catch (Exception ex) { Console.Error.WriteLine($"stand-in service: {ctx.Request.Url}: {ex.Message}"); }
                finally { ctx.Response.Close(); }
            }
        });
    }

    public void Stop() => _listener.Close();

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        string path = req.Url!.AbsolutePath;
        _requests.Enqueue(req.HttpMethod + " " + req.Url.PathAndQuery);
        string body = req.HasEntityBody ? await new StreamReader(req.InputStream, Encoding.UTF8).ReadToEndAsync() : "";

        switch (req.HttpMethod, path)
        {
            case ("GET", "/auth/revit"): SignInPage(ctx); break;
            case ("POST", "/api/revit/plugin-key/exchange"): await ExchangeAsync(ctx, body); break;
            case ("GET", "/api/autocad/plugin-version"): await PluginVersionAsync(ctx); break;
            case ("POST", "/api/revit/diagnostics"): await DiagnosticsAsync(ctx, body); break;
            case ("GET", _) when path.StartsWith("/downloads/") && ReleaseFile() is { } dll
                                 && path == "/downloads/" + Path.GetFileName(dll):
                ctx.Response.ContentType = "application/octet-stream";
                await ctx.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(dll));
                break;
            default: ctx.Response.StatusCode = 404; break;
        }
    }

    // The web app's sign-in page: the stand-in user signs in (or cancels) and the browser is sent
    // back to the add-in's callback with a one-time code bound to the login's state.
    private void SignInPage(HttpListenerContext ctx)
    {
        string? callback = ctx.Request.QueryString["callback"], state = ctx.Request.QueryString["state"];
        if (string.IsNullOrEmpty(callback) || string.IsNullOrEmpty(state) || ctx.Request.QueryString["handoff"] != "code")
        {
            ctx.Response.StatusCode = 400;
            return;
        }
        string query;
        if (UserCancels)
            query = "error=access_denied";
        else
        {
            string code = NewToken();
            _codes[code] = state;
            query = "code=" + code;
        }
        ctx.Response.Redirect(callback + "?" + query + "&state=" + Uri.EscapeDataString(state));
    }

    // A code it issued, once, with the state it was issued for, gets a new key and the account.
    private async Task ExchangeAsync(HttpListenerContext ctx, string body)
    {
        string? code = null, state = null;
        try { var json = JsonNode.Parse(body); code = (string?)json?["code"]; state = (string?)json?["state"]; }
        catch (JsonException) { }
        if (code == null || !_codes.TryRemove(code, out var issuedFor) || issuedFor != state)
        {
            await JsonAsync(ctx, 400, new JsonObject { ["error"] = "invalid_grant" });
            return;
        }
        string key = "slx_" + NewToken();
        _keys[key] = true;
        await JsonAsync(ctx, 200, new JsonObject
        {
            ["api_key"] = key, ["email"] = Email, ["tenant_id"] = TenantId, ["tenant_name"] = TenantName,
        });
    }

    private async Task PluginVersionAsync(HttpListenerContext ctx)
    {
        if (!_keys.ContainsKey(ctx.Request.Headers["X-API-Key"] ?? ""))
        {
            await JsonAsync(ctx, 401, new JsonObject { ["error"] = "unknown key" });
            return;
        }
        if (ReleaseFile() is not { } dll)
        {
            await JsonAsync(ctx, 404, new JsonObject { ["error"] = "no release" });
            return;
        }
        await JsonAsync(ctx, 200, new JsonObject
        {
            ["version"] = ReleaseVersion,
            ["download_url"] = Url + "/downloads/" + Uri.EscapeDataString(Path.GetFileName(dll)),
            ["timestamp"] = File.GetLastWriteTimeUtc(dll).ToString("o"),
        });
    }

    private async Task DiagnosticsAsync(HttpListenerContext ctx, string body)
    {
        JsonNode? json;
        try { json = JsonNode.Parse(body); } catch (JsonException) { json = null; }
        if (json is not JsonObject o)
        {
            await JsonAsync(ctx, 400, new JsonObject { ["error"] = "body is not a JSON object" });
            return;
        }
        _reports.Enqueue(body);
        // Startup pings carry id/outcome/platform; engine-failure reports report_id/status/host.
        Console.WriteLine($"diagnostics: {o["status"] ?? o["outcome"]} from {o["host"] ?? o["platform"]} " +
                          $"{o["plugin_version"]} ({o["report_id"] ?? o["id"]}, {body.Length} bytes)");
        await JsonAsync(ctx, 200, new JsonObject { ["ok"] = true });
    }

    private string? ReleaseFile() =>
        !string.IsNullOrEmpty(ReleaseVersion) && File.Exists(ReleaseDll) ? ReleaseDll : null;

    private static async Task JsonAsync(HttpListenerContext ctx, int status, JsonObject json)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json.ToJsonString()));
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
}
