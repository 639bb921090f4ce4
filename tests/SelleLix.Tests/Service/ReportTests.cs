/*
 * Tests the reports the add-in posts to the stub service that ServiceFixture runs: the startup
 * ping and the executor's failure report. The service is shared across the "service" collection,
 * so each test counts Reports before it acts and only looks at what arrives after. Posts happen in
 * the background, so the tests poll with WaitFor for what should arrive. They use a fixed delay to
 * show that nothing more arrived.
 */
using System.Text.Json.Nodes;
using SelleLix.AutoCADPlugin;
using SelleLix.AutoCADPlugin.Updater;
using SelleLix.PluginCore;
using SelleLix.PluginCore.Roslyn;
using Xunit;

namespace SelleLix.Tests.Service;

[Collection("service")]
public sealed class ReportTests(ServiceFixture f)
{
    [Fact]
    public async Task StartupPing_NonDevBuildPostsTheOkPingOnce_DevBuildSendsNothing()
    {
        // Earlier tests in the collection may already have left reports, so only those after this
        // index belong to this test.
        int before = f.Service.Reports.Length;
        StartupPing.SendOkPingInBackground();
        Assert.True(await ServiceFixture.WaitFor(() => f.Service.Reports.Length > before));
        var ping = JsonNode.Parse(f.Service.Reports[before])!;
        Assert.Equal(("ok", "autocad", BuildInfo.PluginVersion, PluginState.SessionId),
            ((string?)ping["outcome"], (string?)ping["platform"], (string?)ping["plugin_version"], (string?)ping["session"]));

        BuildInfo.HostAssembly = typeof(ReportTests).Assembly; // a dev build
        try { StartupPing.SendOkPingInBackground(); }
        finally { BuildInfo.HostAssembly = typeof(AcadEnvironment).Assembly; }
        // An absence cannot be polled for; the fixed wait gives a stray background post time to
        // land before the count is checked.
        await Task.Delay(500);
        Assert.Equal(before + 1, f.Service.Reports.Length);
    }

    [Fact]
    public async Task EngineFailureReport_IsSavedLocally_AndPostedOncePerStatus()
    {
        // The report is sent while signed in; the finally clears the saved credentials for later
        // tests.
        AuthStore.Save(await f.SignInAsync());
        try
        {
            var fault = new TypeLoadException("Could not load type 'Microsoft.CodeAnalysis.Foo'.");
            // The returned id is matched as report_id in the posted report and names the local
            // file executor-{id}.json.
            string id = ExecutorDiagnostics.ReportOnce("engine-unavailable-test", fault, "probe");
            bool Posted(JsonNode? r) => (string?)r?["report_id"] == id && (string?)r?["status"] == "engine-unavailable-test";

            Assert.True(await ServiceFixture.WaitFor(() => f.Service.Reports.Any(r => Posted(JsonNode.Parse(r)))));
            string saved = File.ReadAllText(Path.Combine(ServiceFixture.AppData, "SelleLix", "diagnostics", $"executor-{id}.json"));
            Assert.Contains("Microsoft.CodeAnalysis.Foo", saved);

            // A second call with the same status returns this marker instead of a new id; the wait
            // and Assert.Single then show that it posted nothing.
            Assert.Equal("(already sent earlier this session)", ExecutorDiagnostics.ReportOnce("engine-unavailable-test", fault, "again"));
            await Task.Delay(500);
            Assert.Single(f.Service.Reports, r => (string?)JsonNode.Parse(r)?["status"] == "engine-unavailable-test");
        }
        finally { AcadEnvironment.ClearCredentials(); }
    }
}
