/*
 * Runs a browser sign-in. It binds an HttpListener on a free loopback port, opens the system
 * browser at the frontend auth page with a callback URL and a random state, then waits for the
 * browser to request /callback. Each incoming request is classified against that state. Stray
 * requests get a 404 and the wait goes on. A matching one ends the flow with one of three results:
 * a reported error, a one-time code exchanged with the backend for an API key, or a key carried
 * directly in the query. After the listener starts, every return path stops it, and the wait is
 * bounded by Timeout and the caller's token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SelleLix.PluginCore.Auth
{
    public static class BrowserLoginFlow
    {
        /// <summary>
        /// Upper bound on the wait for the callback, applied per call through a linked token
        /// source; being a settable static, a change affects every later sign-in.
        /// </summary>
        public static TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Bind, browser-launch, timeout, cancellation and listener errors all come back as a
        /// failed result rather than an exception. An empty hostParam is left off the auth URL and
        /// sent as "revit" to the code exchange.
        /// </summary>
        public static async Task<BrowserLoginResult> SignInAsync(
            string baseUrl,
            string hostLabel = "Revit",
            string authPath = "/auth/revit",
            string? hostParam = null,
            CancellationToken cancellationToken = default)
        {
            string frontendUrl = AuthStore.FrontendUrlFor(baseUrl);
            var listener = new HttpListener();
            // The port comes from briefly binding a TcpListener to port 0 and releasing it, and is
            // then used for the HttpListener prefix.
            int port = GetFreePort();
            string prefix = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(prefix);

            try { listener.Start(); }
            catch (Exception ex)
            {
                return new BrowserLoginResult { Success = false, Error = "Could not bind loopback port: " + ex.Message };
            }

            // A fresh 32-hex-digit value per sign-in; ClassifyCallback ignores any callback whose
            // state differs, and the same value is sent again with the code exchange.
            string state = Guid.NewGuid().ToString("N");
            string callbackUrl = prefix + "callback";
            string deviceName = "";
            // The machine name is optional: on failure it stays empty, which drops the device
            // parameter from the URL and sends device_name as JSON null.
            try { deviceName = Environment.MachineName ?? ""; } catch (Exception ex) { PluginLog.Write("[Auth] MachineName read failed (non-fatal): " + ex.Message); }

            string loginUrl = BuildAuthUrl(frontendUrl, authPath, callbackUrl, state, deviceName, hostParam);
            PluginLog.Write($"[Auth] Listening on {prefix}callback, device={deviceName}, opening {loginUrl}");

            try
            {
                // UseShellExecute lets the OS open the URL with the default browser instead of
                // trying to run it as an executable.
                var psi = new ProcessStartInfo(loginUrl) { UseShellExecute = true };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                listener.Stop();
                return new BrowserLoginResult { Success = false, Error = "Could not open browser: " + ex.Message };
            }

            // The linked source fires on whichever comes first, the caller's cancellation or
            // Timeout.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(Timeout);

            try
            {
                while (true)
                {
                    Task<HttpListenerContext> ctxTask = listener.GetContextAsync();
                    // The delay only completes when the token is cancelled, and WhenAny does not
                    // throw for a cancelled task, so the identity check below is what detects a
                    // timeout or cancellation.
                    var completed = await Task.WhenAny(ctxTask, Task.Delay(System.Threading.Timeout.Infinite, cts.Token));
                    if (completed != ctxTask)
                        return new BrowserLoginResult { Success = false, Error = "Login cancelled or timed out." };

                    // The task has already completed, so this await only unwraps the context or
                    // rethrows a listener failure into the catch below.
                    HttpListenerContext ctx = await ctxTask;
                    // ParseQuery matches keys case-insensitively; a missing URL yields an empty
                    // dictionary, which classifies as NotOurs.
                    var query = ParseQuery(ctx.Request.Url?.Query ?? "");
                    string? path = ctx.Request.Url?.AbsolutePath;
                    CallbackKind kind = ClassifyCallback(path, query, state);
                    query.TryGetValue("error", out var loginError);
                    PluginLog.Write($"[Auth] listener got {ctx.Request.HttpMethod} {ctx.Request.Url?.AbsolutePath} " +
                        $"kind={kind} error={loginError ?? "-"}");

                    // Only act on our own callback (right path + matching state). Anything else — a
                    // stale tab, a browser pre-connect, a stray request — is answered and ignored, so this
                    // can't break out of the wait while the real callback is still outstanding.
                    if (kind == CallbackKind.NotOurs)
                    {
                        // The loop continues after the 404, so any number of stray requests keep
                        // the wait going until the real callback arrives or the deadline passes.
                        await RespondAsync(ctx, 404, MakeHtml("Not found", $"This sign-in link doesn't match the pending {hostLabel} login. Return to {hostLabel} and try again.", false));
                        continue;
                    }

                    // A matching callback ends the flow even when its result is a failure, such as
                    // a refused code; there is no retry inside the loop.
                    BrowserLoginResult result;
                    if (kind == CallbackKind.Error)
                        result = new BrowserLoginResult { Success = false, Error = "Authorization cancelled or failed: " + loginError };
                    else if (kind == CallbackKind.Code)
                        result = await ExchangeCodeAsync(Http, baseUrl, query["code"]!, state, deviceName,
                            string.IsNullOrEmpty(hostParam) ? "revit" : hostParam, cts.Token).ConfigureAwait(false);
                    else
                        result = LegacyTokenResult(query);

                    // The success page links back to the frontend URL; failures pick their wording
                    // by whether the browser reported an error or the code exchange failed.
                    string html = result.Success
                        ? MakeHtml($"Connected to {hostLabel}", $"Navigate back to {hostLabel} to continue.", true, frontendUrl)
                        : kind == CallbackKind.Error
                            ? MakeHtml("Authorization cancelled", $"You can return to {hostLabel} and try again.", false)
                            : MakeHtml("Sign-in didn't complete", $"Return to {hostLabel} and try again.", false);
                    // The page is written before returning so the user sees the outcome;
                    // RespondAsync only logs write failures, so they never change the result.
                    await RespondAsync(ctx, 200, html);
                    return result;
                }
            }
            catch (OperationCanceledException) { return new BrowserLoginResult { Success = false, Error = "Login cancelled." }; }
            catch (Exception ex) { return new BrowserLoginResult { Success = false, Error = "Listener error: " + ex.Message }; }
            finally
            {
                // Any exception from Stop is swallowed so that cleanup cannot replace the result
                // being returned.
                try { listener.Stop(); } catch { }
            }
        }

        /// <summary>
        /// Order matters. Path and state are checked first, so an error, code or token on a request
        /// with a wrong or missing state is ignored; after that, error beats code and code beats
        /// token. Example with expected state S: "/callback?state=S&amp;error=x&amp;code=y" gives
        /// Error, the same query with state=T gives NotOurs, and state=S with none of the three
        /// keys non-empty also gives NotOurs.
        /// </summary>
        internal static CallbackKind ClassifyCallback(string? path, IReadOnlyDictionary<string, string> query, string expectedState)
        {
            query.TryGetValue("state", out var gotState);
            if (path != "/callback" || string.IsNullOrEmpty(gotState) || gotState != expectedState)
                return CallbackKind.NotOurs;

            if (query.TryGetValue("error", out var error) && !string.IsNullOrEmpty(error))
                return CallbackKind.Error;
            if (query.TryGetValue("code", out var code) && !string.IsNullOrEmpty(code))
                return CallbackKind.Code;
            if (query.TryGetValue("token", out var token) && !string.IsNullOrEmpty(token))
                return CallbackKind.LegacyToken;

            return CallbackKind.NotOurs;
        }

        /// <summary>
        /// Any non-2xx status, missing api_key, malformed JSON, network error or cancellation ends
        /// as a failed result rather than an exception. A timeout during the exchange therefore
        /// reports "Could not complete sign-in" rather than "Login cancelled".
        /// </summary>
        internal static async Task<BrowserLoginResult> ExchangeCodeAsync(HttpClient http, string baseUrl, string code, string state,
            string deviceName, string host, CancellationToken cancellationToken)
        {
            // The trim stops a doubled slash when baseUrl ends with "/", since ExchangePath starts
            // with one.
            string url = baseUrl.TrimEnd('/') + ExchangePath;
            string body = new JObject
            {
                ["code"] = code,
                ["state"] = state,
                ["device_name"] = string.IsNullOrEmpty(deviceName) ? null : deviceName,
                ["host"] = host,
            }.ToString(Newtonsoft.Json.Formatting.None);

            try
            {
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var resp = await http.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
                // The body is read before the status check; on a refusal only the numeric status
                // is logged and shown, not the body.
                string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    PluginLog.Write($"[Auth] code exchange refused: HTTP {(int)resp.StatusCode}");
                    return new BrowserLoginResult { Success = false, Error = $"The sign-in code was not accepted (HTTP {(int)resp.StatusCode}). Please sign in again." };
                }

                // Parse throws on malformed or non-object JSON, and that lands in the catch; email
                // and tenant fields are optional and stay null when absent.
                var json = JObject.Parse(text);
                string? apiKey = (string?)json["api_key"];
                if (string.IsNullOrEmpty(apiKey))
                    return new BrowserLoginResult { Success = false, Error = "The sign-in response carried no key." };

                return new BrowserLoginResult
                {
                    Success = true,
                    ApiKey = apiKey,
                    Email = (string?)json["email"],
                    TenantId = (string?)json["tenant_id"],
                    TenantName = (string?)json["tenant_name"],
                };
            }
            catch (Exception ex)
            {
                PluginLog.Write("[Auth] code exchange failed: " + ex.GetType().Name + ": " + ex.Message);
                return new BrowserLoginResult { Success = false, Error = "Could not complete sign-in: " + ex.Message };
            }
        }

        /// <summary>
        /// Reads the key and profile straight from the callback query with no server round-trip;
        /// ClassifyCallback has already ensured token is non-empty, while the other fields stay
        /// null when absent.
        /// </summary>
        private static BrowserLoginResult LegacyTokenResult(IReadOnlyDictionary<string, string> query)
        {
            query.TryGetValue("token", out var token);
            query.TryGetValue("email", out var email);
            query.TryGetValue("tenant_id", out var tenantId);
            query.TryGetValue("tenant_name", out var tenantName);
            return new BrowserLoginResult { Success = true, ApiKey = token, Email = email, TenantId = tenantId, TenantName = tenantName };
        }

        /// <summary>
        /// Length, type and status are set before the first write because the headers go out with
        /// it; closing the output stream completes the response.
        /// </summary>
        private static async Task RespondAsync(HttpListenerContext ctx, int status, string html)
        {
            try
            {
                byte[] buf = System.Text.Encoding.UTF8.GetBytes(html);
                ctx.Response.ContentType = "text/html; charset=utf-8";
                ctx.Response.ContentLength64 = buf.Length;
                ctx.Response.StatusCode = status;
                await ctx.Response.OutputStream.WriteAsync(buf, 0, buf.Length);
                ctx.Response.OutputStream.Close();
            }
            catch (Exception ex)
            {
                PluginLog.Write("[Auth] Failed to write callback response (non-fatal): " + ex.Message);
            }
        }

        /// <summary>
        /// The trailing slash on frontendUrl is trimmed so the result does not double it before
        /// authPath. Each value is percent-encoded, device and host are added only when non-empty,
        /// and handoff=code is always last.
        /// </summary>
        internal static string BuildAuthUrl(string frontendUrl, string authPath, string callbackUrl, string state, string deviceName, string? hostParam)
        {
            return frontendUrl.TrimEnd('/') + authPath +
                   "?callback=" + Uri.EscapeDataString(callbackUrl) +
                   "&state=" + Uri.EscapeDataString(state) +
                   (string.IsNullOrEmpty(deviceName) ? "" : "&device=" + Uri.EscapeDataString(deviceName)) +
                   (string.IsNullOrEmpty(hostParam) ? "" : "&host=" + Uri.EscapeDataString(hostParam)) +
                   "&handoff=code";
        }

        internal const string ExchangePath = "/api/revit/plugin-key/exchange";
        /// <summary>
        /// One shared client serves every exchange, with a 30-second per-request limit on top of
        /// the sign-in token.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Splits on "&amp;", splits each pair at its first "=", and unescapes both sides; "+" is
        /// not turned into a space. Example: "?a=1&amp;A=2&amp;b&amp;x=p=q" gives a="2" (keys
        /// ignore case, last one wins), b="" and x="p=q".
        /// </summary>
        internal static Dictionary<string, string> ParseQuery(string? query)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(query)) return dict;
            if (query.StartsWith("?")) query = query.Substring(1);
            foreach (var pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int idx = pair.IndexOf('=');
                if (idx < 0) { dict[Uri.UnescapeDataString(pair)] = ""; continue; }
                var k = Uri.UnescapeDataString(pair.Substring(0, idx));
                var v = Uri.UnescapeDataString(pair.Substring(idx + 1));
                dict[k] = v;
            }
            return dict;
        }

        /// <summary>
        /// Title and subtitle are HTML-encoded before insertion; doubled braces in the interpolated
        /// template are literal CSS braces.
        /// </summary>
        private static string MakeHtml(string title, string subtitle, bool success, string? webappUrl = null)
        {
            string accent = success ? "#0d9488" : "#dc2626";
            string iconChar = success ? "&#10003;" : "&#9888;";

            // Only show the CTA when a webapp URL is supplied and it's an http(s) URL
            // we'd actually be willing to navigate to. Any unexpected scheme falls back
            // to plain text rather than rendering an anchor.
            string safeUrl = "";
            bool showCta = false;
            if (success && !string.IsNullOrEmpty(webappUrl))
            {
                if (webappUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || webappUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    // HtmlEncode also escapes quote characters, so the URL cannot end the
                    // single-quoted href attribute early.
                    safeUrl = System.Net.WebUtility.HtmlEncode(webappUrl);
                    showCta = true;
                }
            }

            string ctaBlock = showCta
                ? $"<a class='cta' href='{safeUrl}' target='_blank' rel='noopener noreferrer'>Open SelleLix in browser</a>"
                : "";

            return $@"<!doctype html>
<html><head><meta charset='utf-8'><title>SelleLix</title>
<style>
  body {{ font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
         background: #fafafa; display: flex; align-items: center; justify-content: center;
         height: 100vh; margin: 0; }}
  .card {{ background: white; padding: 40px 56px; border-radius: 12px; box-shadow: 0 1px 3px rgba(0,0,0,0.08);
          text-align: center; max-width: 440px; }}
  .icon {{ font-size: 48px; color: {accent}; line-height: 1; margin-bottom: 16px; }}
  h1 {{ color: #111; font-size: 20px; margin: 0 0 8px; font-weight: 600; }}
  p {{ color: #666; font-size: 14px; margin: 0; line-height: 1.5; }}
  .cta {{ display: inline-block; margin-top: 24px; padding: 8px 16px;
          font-size: 13px; font-weight: 500; color: #0f766e;
          background: #fff; border: 1px solid #ccfbf1; border-radius: 6px;
          text-decoration: none; transition: background-color 0.15s; }}
  .cta:hover {{ background: #f0fdfa; }}
</style></head>
<body><div class='card'>
  <div class='icon'>{iconChar}</div>
  <h1>{System.Net.WebUtility.HtmlEncode(title)}</h1>
  <p>{System.Net.WebUtility.HtmlEncode(subtitle)}</p>
  {ctaBlock}
</div></body></html>";
        }

        /// <summary>
        /// Port 0 makes the OS choose a free port, which is read from the bound endpoint before the
        /// socket is released.
        /// </summary>
        private static int GetFreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }
    }
}
