/*
 * Tests AutoUpdater against the stub service and two extra local listeners. Each step sets the
 * release the stub offers, calls CheckAndDownloadAsync, and expects false. It then reads the cause
 * from GetLastError and from the stub's request log. HostAcadVersion is static state, set at the
 * start of each test, and it appears in both the version query and the pending-update folder name.
 * The last test puts a pending update in place by hand to check that ScheduleApplyOnExit refuses a
 * path it does not know.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using SelleLix.AutoCADPlugin.Updater;
using SelleLix.PluginCore;
using Xunit;

namespace SelleLix.Tests.Service;

[Collection("service")]
public sealed class UpdaterTests(ServiceFixture f)
{
    /// <summary>
    /// The add-in's own DLL serves as a candidate that targets this runtime.
    /// </summary>
    private static readonly string AddinDll = typeof(AutoUpdater).Assembly.Location;

    [Fact]
    public async Task CheckAndDownload_StagesOnlyAVerifiedUpdateForThisRuntime()
    {
        AutoUpdater.HostAcadVersion = "2026";
        var creds = await f.SignInAsync();
        // What the updater compares the offered version with: the build's commit, else the version marker.
        string current = BuildInfo.Commit is { Length: > 0 } c && c != "dev" ? c : AutoUpdater.GetLocalVersion();

        // The same version: nothing to do, nothing downloaded.
        (f.Service.ReleaseDll, f.Service.ReleaseVersion) = (AddinDll, current);
        // The offer equals the current version, so the check stops before any download.
        Assert.False(await AutoUpdater.CheckAndDownloadAsync(creds));
        Assert.Contains("GET /api/autocad/plugin-version?acad=2026", f.Service.Requests);
        Assert.DoesNotContain(f.Service.Requests, q => q.StartsWith("GET /downloads/"));

        // Newer, but built for another runtime (Newtonsoft.Json's .NET 6 build): rejected and recorded.
        (f.Service.ReleaseDll, f.Service.ReleaseVersion) = (typeof(Newtonsoft.Json.JsonConvert).Assembly.Location, "9.9.8");
        // Newtonsoft.Json's assembly stands for a newer release built for .NET 6.
        Assert.False(await AutoUpdater.CheckAndDownloadAsync(creds));
        Assert.Contains("Rejected update 9.9.8: runtime mismatch (candidate targets .NETCoreApp,Version=v6.0", AutoUpdater.GetLastError());

        // Newer and for this runtime, but unsigned: off Windows the signature gate refuses; nothing is staged.
        (f.Service.ReleaseDll, f.Service.ReleaseVersion) = (AddinDll, "9.9.9");
        Assert.False(await AutoUpdater.CheckAndDownloadAsync(creds));
        Assert.Contains("GET /downloads/SelleLix.AutoCADPlugin.dll", f.Service.Requests);
        Assert.Contains("Rejected update 9.9.9: no Authenticode verifier on this platform", AutoUpdater.GetLastError());
        Assert.False(AutoUpdater.HasPendingUpdate);
        // No copy or partial download of the DLL is left anywhere under AppData.
        Assert.Empty(Directory.GetFiles(ServiceFixture.AppData, "SelleLix.AutoCADPlugin.dll*", SearchOption.AllDirectories));

        // A key the service never issued gets no update.
        Assert.False(await AutoUpdater.CheckAndDownloadAsync(new AuthCredentials { BaseUrl = f.Service.Url, ApiKey = "slx_unknown" }));
        // An unknown key is refused by the service, and the updater records the 401 it got.
        Assert.Contains("401", AutoUpdater.GetLastError());

        // A download the service places on another host (storage, a CDN) is fetched without the key.
        var keys = new ConcurrentDictionary<string, string?>();   // host -> X-API-Key it received
        using var hosts = new HttpListener { Prefixes = { "http://127.0.0.3:8766/", "http://127.0.0.4:8766/" } };
        hosts.Start();
        _ = Task.Run(async () =>
        {
            // Exactly two requests are served: the version check, then the download.
            for (int i = 0; i < 2; i++)
            {
                var ctx = await hosts.GetContextAsync();
                keys[ctx.Request.Url!.Host] = ctx.Request.Headers["X-API-Key"];
                await ctx.Response.OutputStream.WriteAsync(ctx.Request.Url.Host == "127.0.0.3"
                    ? Encoding.UTF8.GetBytes("{\"version\":\"9.9.7\",\"download_url\":\"http://127.0.0.4:8766/SelleLix.AutoCADPlugin.dll\"}")
                    : await File.ReadAllBytesAsync(AddinDll));
                ctx.Response.Close();
            }
        });
        // The rejection only shows that the flow ran to the end; the point is which host received
        // the key.
        Assert.False(await AutoUpdater.CheckAndDownloadAsync(new AuthCredentials { BaseUrl = "http://127.0.0.3:8766", ApiKey = creds.ApiKey }));
        Assert.Contains("Rejected update 9.9.7", AutoUpdater.GetLastError());
        Assert.Equal(creds.ApiKey, keys["127.0.0.3"]);
        Assert.Null(keys["127.0.0.4"]);
    }

    [Fact]
    public void ScheduleApplyOnExit_OutsideAKnownAddinFolder_RecordsItsErrorAndStartsNothing()
    {
        AutoUpdater.HostAcadVersion = "2026";
        // The folder name carries the "2026" set above; a DLL placed here makes HasPendingUpdate
        // true.
        string pending = Path.Combine(ServiceFixture.AppData, "SelleLix", "pending-update-autocad-2026", "SelleLix.AutoCADPlugin.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(pending)!);
        File.Copy(AddinDll, pending, overwrite: true);
        try
        {
            Assert.True(AutoUpdater.HasPendingUpdate);
            // This path lies outside every bundle root the updater knows.
            AutoUpdater.ScheduleApplyOnExit("/opt/elsewhere/SelleLix.AutoCADPlugin.dll");
            Assert.Contains("ScheduleApplyOnExit: currentDllPath is not inside a known bundle root: /opt/elsewhere/", AutoUpdater.GetLastError());
            // The refused schedule leaves the pending DLL in place.
            Assert.True(File.Exists(pending));
        }
        finally { File.Delete(pending); }
    }
}
