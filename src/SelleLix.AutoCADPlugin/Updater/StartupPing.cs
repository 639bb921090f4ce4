/*
 * Sends a fire-and-forget POST to the backend diagnostics endpoint reporting that the plugin
 * started. The ping is skipped in dev mode. The payload carries the host version, build info, the
 * DLL version marker from AutoUpdater, the machine name and the session id. The status is logged
 * and failures become warnings, never exceptions.
 */
using System;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SelleLix.PluginCore;
using SelleLix.PluginCore.Roslyn;

namespace SelleLix.AutoCADPlugin.Updater
{
    [SupportedOSPlatform("windows")]
    internal static class StartupPing
    {
        /// <summary>
        /// Its own client with a 10 s timeout, separate from the updater's.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        internal static void SendOkPingInBackground()
        {
            if (SelleLix.PluginCore.DevEnvironment.IsDevMode)
            {
                PluginLog.Info("Ping", "dev mode — startup ok-ping not sent");
                return;
            }
            // The task is discarded, so the caller is never blocked and never sees its errors.
            _ = Task.Run(async () =>
            {
                try
                {
                    string hostVersion = "";
                    // The host-version delegate may be unset or may throw; either gives "".
                    try { hostVersion = HostFacts.HostVersion?.Invoke() ?? ""; } catch { }
                    // The id is the first 12 of the 32 hex digits from a GUID in "N" format.
                    var payload = new
                    {
                        id = Guid.NewGuid().ToString("N")[..12],
                        outcome = "ok",
                        ts = DateTime.UtcNow.ToString("o"),
                        platform = "autocad",
                        host_version = hostVersion,
                        plugin_version = SelleLix.PluginCore.BuildInfo.PluginVersion,
                        commit = SelleLix.PluginCore.BuildInfo.Commit,
                        dll_version = AutoUpdater.GetLocalVersion(),
                        machine = Environment.MachineName,
                        session = PluginState.SessionId,
                    };
                    using var body = new StringContent(JsonConvert.SerializeObject(payload), System.Text.Encoding.UTF8, "application/json");
                    var resp = await Http.PostAsync(AcadEnvironment.BaseUrl.TrimEnd('/') + HostFacts.DiagnosticsPath, body);
                    // A non-success status is only logged, not treated as a failure.
                    PluginLog.Info("Ping", $"startup ok-ping -> {(int)resp.StatusCode}");
                }
                catch (Exception ex)
                {
                    PluginLog.Warn("Ping", "startup ok-ping failed: " + ex.Message);
                }
            });
        }
    }
}
