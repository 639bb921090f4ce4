using System.Reflection;
using SelleLix.AutoCADPlugin;
using SelleLix.Backend.Stub;
using SelleLix.PluginCore;
using SelleLix.PluginCore.Auth;
using Xunit;

// What a dev build carries; read only while a test makes this assembly the host (BuildInfo.HostAssembly).
[assembly: AssemblyMetadata("SelleLix.DevMode", "true")]

namespace SelleLix.Tests.Service;

/// <summary>The service stand-in on the address the add-in under test is built for
/// (-p:SelleLixBaseUrl=http://127.0.0.2:8765), and the browser stand-in first on PATH.</summary>
public sealed class ServiceFixture : IDisposable
{
    /// <summary>
    /// This must equal the add-in's build-time base URL, which the constructor checks.
    /// </summary>
    public BackendStub Service { get; } = new("http://127.0.0.2:8765/");

    public ServiceFixture()
    {
        string dir = AppContext.BaseDirectory;
        // This walks up from the output folder. GetDirectoryName gives null at the root, which
        // ends the search with an exception.
        while (!File.Exists(Path.Combine(dir, "stubs", "browser", "xdg-open")))
            dir = Path.GetDirectoryName(dir) ?? throw new InvalidOperationException("stubs/browser/xdg-open not found above " + AppContext.BaseDirectory);
        // Putting the stub folder first makes its xdg-open win over any real browser opener.
        Environment.SetEnvironmentVariable("PATH",
            Path.Combine(dir, "stubs", "browser") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

        // As App.Initialize does: the add-in's build metadata decides base URL and dev mode.
        BuildInfo.HostAssembly = typeof(AcadEnvironment).Assembly;
        // The fixture refuses to start unless the add-in targets the stub, so no test reaches a
        // real service.
        if (AcadEnvironment.BaseUrl != Service.Url)
            throw new InvalidOperationException($"The add-in under test points at {AcadEnvironment.BaseUrl}; " +
                "build it with -p:SelleLixBaseUrl=http://127.0.0.2:8765 so no test reaches a real service.");
        Service.Start();
    }

    public void Dispose() => Service.Stop();

    /// <summary>Signs in through the browser stand-in, as the palette's signIn does.</summary>
    public async Task<AuthCredentials> SignInAsync()
    {
        var r = await BrowserLoginFlow.SignInAsync(Service.Url, "AutoCAD", "/auth/revit", "autocad");
        Assert.True(r.Success, r.Error);
        return new AuthCredentials { ApiKey = r.ApiKey, Email = r.Email, TenantId = r.TenantId, TenantName = r.TenantName, BaseUrl = Service.Url };
    }

    public static async Task<bool> WaitFor(Func<bool> done)
    {
        // This polls every 50 ms up to 100 times, about 5 s. The last call reports the state after
        // the final wait.
        for (int i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        return done();
    }

    public static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
}

/// <summary>
/// One fixture is shared by the collection, and xUnit runs tests in one collection one at a time,
/// so their changes to shared stub state do not overlap.
/// </summary>
[CollectionDefinition("service")]
public sealed class ServiceCollection : ICollectionFixture<ServiceFixture> { }
