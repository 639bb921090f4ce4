/*
 * Decides which backend the AutoCAD plugin talks to and where its credentials live. Outside dev
 * mode the environment is Production, and the base URL comes from BuildInfo.ReadMeta with the
 * production backend URL passed as the default. In dev mode the environment is read from a
 * per-user text file on every access. The config path and all credential calls derive from
 * BaseUrl, so switching environment also switches which stored credentials are used.
 */
using System;
using System.IO;
using SelleLix.PluginCore;
using SelleLix.PluginCore.Auth;

namespace SelleLix.AutoCADPlugin
{
    public static class AcadEnvironment
    {
        // In dev mode the selected environment is persisted per user in this file;
        // production builds always use the Production environment.
        private static readonly string StateFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SelleLix", "dev-environment-autocad.txt");

        public static AppEnvironment Current
        {
            get
            {
                if (!DevEnvironment.IsDevMode)
                    return AppEnvironment.Production;

                try
                {
                    // Missing, empty or unrecognized content falls through to Production;
                    // Enum.TryParse also accepts a numeric string.
                    if (File.Exists(StateFile) &&
                        Enum.TryParse(File.ReadAllText(StateFile).Trim(), ignoreCase: true, out AppEnvironment env))
                        return env;
                }
                catch (Exception ex)
                {
                    PluginLog.Warn("AcadEnvironment", "state file read failed, defaulting to Production (non-fatal): " + ex.GetType().Name + ": " + ex.Message);
                }
                return AppEnvironment.Production;
            }
            // The setter writes the file regardless of dev mode, but the getter ignores it outside
            // dev mode.
            set
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
                    File.WriteAllText(StateFile, value.ToString());
                }
                catch (Exception ex)
                {
                    PluginLog.Warn("AcadEnvironment", "state file write failed (non-fatal): " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Trailing slashes are trimmed in both branches so callers can append paths that start
        /// with "/".
        /// </summary>
        public static string BaseUrl => DevEnvironment.IsDevMode
            ? DevEnvironment.BackendUrlFor(Current).TrimEnd('/')
            : BuildInfo.ReadMeta("SelleLix.BaseUrl", DevEnvironment.BackendUrlFor(AppEnvironment.Production)).TrimEnd('/');

        public static string Label => DevEnvironment.LabelFor(Current);
        public static string ConfigPath => AuthStore.ConfigFilePathFor(BaseUrl);

        public static PluginCore.AuthCredentials? LoadCredentials() => AuthStore.Load(ConfigPath, BaseUrl);
        /// <summary>
        /// Loads credentials from disk on each call; signed in means the loaded API key is
        /// non-empty.
        /// </summary>
        public static bool IsSignedIn() => !string.IsNullOrEmpty(LoadCredentials()?.ApiKey);
        public static void ClearCredentials() => AuthStore.Clear(ConfigPath, BaseUrl);
    }
}
