using Newtonsoft.Json.Linq;
using SelleLix.PluginCore;
using SelleLix.PluginCore.Auth;
using SelleLix.PluginCore.Security;
using Xunit;

namespace SelleLix.Tests.PluginCore;

public class AuthAndOriginsTests
{
    private const string Backend = "http://127.0.0.2:8765";
    private const string OtherBackend = "http://127.0.0.3:8765";

    [Fact]
    public void Trusted_origins_are_exact_and_loopback_only_in_dev_mode()
    {
        // The pane's own origin is the scheme, host and port of its start URL. The path and the
        // token query are dropped, so any page on that origin is trusted.
        var pane = TrustedOrigins.ForPane("http://127.0.0.4:9000/autocad/chat?token=x", Backend, devMode: false);
        Assert.Equal(new[] { "http://127.0.0.4:9000", Backend }, pane.Origins);
        Assert.True(pane.IsTrusted("http://127.0.0.4:9000/other/page"));
        Assert.True(pane.IsTrusted(Backend + "/autocad/chat"));
        // Each case differs from a trusted origin in one part (port, scheme or host), or is not an
        // absolute http URL, or is null. The localhost dev port is refused while devMode is false.
        foreach (var url in new[] { "http://127.0.0.4:9001/", "https://127.0.0.4:9000/", "http://127.0.0.5:9000/",
                     "file:///127.0.0.4/x", "not a url", "/autocad/chat", null, "http://localhost:5173/" })
            Assert.False(pane.IsTrusted(url), url);

        var dev = TrustedOrigins.ForPane("http://127.0.0.4:9000/", "http://localhost:8000", devMode: true);
        Assert.True(dev.IsTrusted("http://localhost:5173/"));
        Assert.True(dev.IsTrusted("http://127.0.0.1:1234/"));
        Assert.True(dev.IsTrusted("http://localhost:3000/")); // the Local backend's web app
        Assert.False(dev.IsTrusted("http://127.0.0.5:9000/"));
    }

    [Fact]
    public void A_rejection_is_logged_by_origin_never_with_the_whole_url()
    {
        var pane = TrustedOrigins.ForPane(Backend + "/autocad/chat", Backend, devMode: false);
        // The rejected URL carries a token in its query. The log line may keep only its origin.
        pane.LogRejected("Bridge", "web message", "http://127.0.0.9:81/cb?token=SECRET-TOKEN");
        // This takes the last line of the shared log, so nothing else may log between the
        // rejection and this read.
        var last = File.ReadAllLines(PluginLog.LogPath).Last();
        Assert.Contains("[WARN] [Bridge] web message dropped: origin http://127.0.0.9:81", last);
        Assert.DoesNotContain("SECRET-TOKEN", last);
    }

    [Fact]
    public void Credentials_round_trip_per_backend_and_sign_out_removes_the_key()
    {
        // BaseUrl is saved with a trailing slash and loads back without it, so the store
        // normalises the base URL.
        AuthStore.Save(new AuthCredentials { Email = "a@b.example", ApiKey = "key-1", BaseUrl = Backend + "/", TenantId = "t1", TenantName = "Tenant" });
        var path = AuthStore.ConfigFilePathFor(Backend);
        var loaded = AuthStore.Load(path, Backend);
        Assert.NotNull(loaded);
        Assert.Equal(("a@b.example", "key-1", Backend, "t1", "Tenant"),
            (loaded!.Email, loaded.ApiKey, loaded.BaseUrl, loaded.TenantId, loaded.TenantName));

        // One backend's sign-in is not another's: its own file, and this file refuses another base URL.
        Assert.NotEqual(path, AuthStore.ConfigFilePathFor(OtherBackend));
        Assert.Null(AuthStore.Load(AuthStore.ConfigFilePathFor(OtherBackend), OtherBackend));
        // The file records its base URL. Loading it for another backend gives null even though the
        // path is right.
        Assert.Null(AuthStore.Load(path, OtherBackend));

        AuthStore.Clear(path, Backend);
        Assert.Null(AuthStore.Load(path, Backend));

        // A corrupt file loads as null rather than throwing, and so does a file with no API key.
        File.WriteAllText(path, "{ not json");
        Assert.Null(AuthStore.Load(path, Backend));
        File.WriteAllText(path, new JObject { ["base_url"] = Backend, ["email"] = "a@b.example" }.ToString());
        Assert.Null(AuthStore.Load(path, Backend)); // no key: not signed in
    }

    [Theory]
    [InlineData("http://localhost:8000", "http://localhost:3000")]
    [InlineData("http://127.0.0.2:8765/api/", "http://127.0.0.2:8765")]
    public void The_web_app_of_a_backend(string baseUrl, string frontend)
    {
        Assert.Equal(frontend, AuthStore.FrontendUrlFor(baseUrl));
        // For localhost, port 8000 maps to the web app on 3000. Any other base keeps its origin
        // and drops a path such as /api/.
        Assert.Equal(frontend + "/autocad/chat", PaneSource.ResolveStartUrl("SELLELIX_TEST_URL", baseUrl, "/autocad/chat"));
    }

    [Fact]
    public void Sign_in_callbacks_are_classified_by_path_state_and_payload()
    {
        // Values are URL-decoded (%20 becomes a space). Keys match case-insensitively, a key
        // without '=' maps to "", and null gives an empty map.
        var query = BrowserLoginFlow.ParseQuery("?code=a%20b&state=s1&flag");
        Assert.Equal("a b", query["code"]);
        Assert.Equal("", query["FLAG"]);
        Assert.Empty(BrowserLoginFlow.ParseQuery(null));

        // Only /callback with state "s1" counts. There, error wins over code, and a bare token is
        // LegacyToken. A missing or mismatched state, or state alone, is NotOurs.
        CallbackKind Classify(string path, string q) => BrowserLoginFlow.ClassifyCallback(path, BrowserLoginFlow.ParseQuery(q), "s1");
        Assert.Equal(CallbackKind.Code, Classify("/callback", "state=s1&code=c"));
        Assert.Equal(CallbackKind.Error, Classify("/callback", "state=s1&code=c&error=denied"));
        Assert.Equal(CallbackKind.LegacyToken, Classify("/callback", "state=s1&token=t"));
        Assert.Equal(CallbackKind.NotOurs, Classify("/callback", "state=s1"));
        Assert.Equal(CallbackKind.NotOurs, Classify("/callback", "state=other&code=c"));
        Assert.Equal(CallbackKind.NotOurs, Classify("/callback", "code=c"));
        Assert.Equal(CallbackKind.NotOurs, Classify("/favicon.ico", "state=s1&code=c"));
    }

    [Fact]
    public void The_stored_key_prefers_its_sealed_form_and_falls_back_to_plain()
    {
        // Reversing twice gives back the input, so the same delegate both seals and unseals. Fail
        // throws on every call.
        byte[] Seal(byte[] d, byte[] e) => Enumerable.Reverse(d).ToArray();
        byte[] Fail(byte[] d, byte[] e) => throw new InvalidOperationException();

        var doc = new JObject();
        // On a successful seal only the protected field is written. The plain field stays absent.
        Assert.True(StoredKey.Write(doc, "secret", true, Seal));
        Assert.Null(doc[StoredKey.PlainField]);
        Assert.Equal("secret", StoredKey.Read(doc, Seal, out var unreadable));
        Assert.False(unreadable);

        // When unsealing throws, the plain field is returned and unreadable reports that the
        // sealed form could not be read.
        doc[StoredKey.PlainField] = "plain";
        Assert.Equal("plain", StoredKey.Read(doc, Fail, out unreadable));
        Assert.True(unreadable);

        var failed = new JObject();
        Assert.False(StoredKey.Write(failed, "secret", true, Fail)); // sealing failed: kept plain
        Assert.Equal("secret", (string?)failed[StoredKey.PlainField]);
        Assert.Null(failed[StoredKey.ProtectedField]);
        // Text that is not valid base64 resolves to null rather than throwing.
        Assert.Null(StoredKey.Resolve("", "not base64!", Seal));
    }
}
