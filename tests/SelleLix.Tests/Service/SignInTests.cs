/*
 * Tests the browser sign-in against the stub service. The success path goes from sign-in through
 * saving and loading credentials to sign-out. The cancelled sign-in and the refused code each must
 * end with their exact error messages.
 */
using SelleLix.AutoCADPlugin;
using SelleLix.Backend.Stub;
using SelleLix.PluginCore;
using SelleLix.PluginCore.Auth;
using Xunit;

namespace SelleLix.Tests.Service;

[Collection("service")]
public sealed class SignInTests(ServiceFixture f)
{
    [Fact]
    public async Task SignIn_ThroughTheBrowser_IsWhatTheAddinSeesForItsBaseUrl_UntilSignOut()
    {
        // AcadEnvironment.BaseUrl is the address the fixture checked to be the stub's, so this
        // signs in exactly where the add-in would.
        var r = await BrowserLoginFlow.SignInAsync(AcadEnvironment.BaseUrl, "AutoCAD", "/auth/revit", "autocad");

        Assert.True(r.Success, r.Error);
        Assert.StartsWith("slx_", r.ApiKey);
        Assert.Equal((BackendStub.Email, BackendStub.TenantId, BackendStub.TenantName), (r.Email, r.TenantId, r.TenantName));
        // The recorded request shows the query the flow sends: callback, host=autocad and
        // handoff=code.
        Assert.Contains(f.Service.Requests, q => q.StartsWith("GET /auth/revit?callback=") && q.Contains("&host=autocad&handoff=code"));

        // The credentials are saved under the add-in's own base URL, which is what LoadCredentials
        // reads back.
        AuthStore.Save(new AuthCredentials { ApiKey = r.ApiKey, Email = r.Email, TenantId = r.TenantId, TenantName = r.TenantName, BaseUrl = AcadEnvironment.BaseUrl });
        var seen = AcadEnvironment.LoadCredentials();
        Assert.Equal((r.ApiKey, r.Email, r.TenantName), (seen?.ApiKey, seen?.Email, seen?.TenantName));
        Assert.True(AcadEnvironment.IsSignedIn());

        AcadEnvironment.ClearCredentials();
        Assert.False(AcadEnvironment.IsSignedIn());
    }

    [Fact]
    public async Task CancelledSignIn_AndRefusedCode_EndWithTheirMessages()
    {
        // The cancel applies only to this one sign-in; the finally resets it so other tests on the
        // shared stub sign in normally.
        f.Service.UserCancels = true;
        BrowserLoginResult cancelled;
        try { cancelled = await BrowserLoginFlow.SignInAsync(f.Service.Url, "AutoCAD", "/auth/revit", "autocad"); }
        finally { f.Service.UserCancels = false; }
        Assert.False(cancelled.Success);
        Assert.Equal("Authorization cancelled or failed: access_denied", cancelled.Error);

        using var http = new HttpClient();
        // The stub never issued this code, so it answers 400; default passes no cancellation
        // token.
        var refused = await BrowserLoginFlow.ExchangeCodeAsync(http, f.Service.Url, "never-issued", "state", "pc", "autocad", default);
        Assert.False(refused.Success);
        Assert.Equal("The sign-in code was not accepted (HTTP 400). Please sign in again.", refused.Error);
    }
}
