using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.Windows;

namespace SelleLix.AutoCADPlugin
{
    /// <summary>
    /// Ribbon tab of the add-in: the open-palette button, plus an environment combo in dev mode.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static class Ribbon
    {
        private const string TabId = "SAI_TAB";
        internal static void Install()
        {
            // The tab is built on Idle because the ribbon may not exist yet while Initialize runs.
            AcApp.Idle += OnIdle;
        }
        private static void OnIdle(object? sender, EventArgs e)
        {
            var ribbon = ComponentManager.Ribbon;
            // The handler stays subscribed, so the attempt repeats on the next idle until the
            // ribbon exists.
            if (ribbon is null) return;
            // Unsubscribed before building, so a failing build is attempted only once.
            AcApp.Idle -= OnIdle;
            try
            {
                // Idempotency guard: a reload in the same process must not stack
                // another tab onto the ribbon.
                foreach (var existing in ribbon.Tabs)
                    if (existing.Id == TabId) return;

                var btn = new RibbonButton
                {
                    Text = "Structured\nAI",
                    Id = "SAI_OPEN",
                    ShowText = true,
                    ShowImage = true,
                    Size = RibbonItemSize.Large,
                    Orientation = System.Windows.Controls.Orientation.Vertical,
                    LargeImage = LoadIcon("structured-32.png"),
                    Image = LoadIcon("structured-16.png"),
                    ToolTip = "Open the SelleLix panel",
                };
                // The handler receives the button itself and reads this string from it.
                btn.CommandParameter = "SELLELIX ";
                btn.CommandHandler = new SendCommandHandler();

                var panel = new RibbonPanelSource { Title = "SelleLix" };
                panel.Items.Add(btn);

                // Outside dev mode the panel holds only the open button.
                if (PluginCore.DevEnvironment.IsDevMode)
                    AddEnvironmentCombo(panel);

                var tab = new RibbonTab { Title = "SelleLix", Id = TabId, IsContextualTab = false };
                tab.Panels.Add(new RibbonPanel { Source = panel });
                ribbon.Tabs.Add(tab);
                PluginLog.Info("Ribbon", "tab installed");
            }
            catch (Exception ex)
            {
                PluginLog.Error("Ribbon", "install failed", ex);
            }
        }

        /// <summary>Dev mode only: Environment combo.</summary>
        private static void AddEnvironmentCombo(RibbonPanelSource source)
        {
            source.Items.Add(new RibbonSeparator());

            var envCombo = new RibbonCombo
            {
                Id = "SAI_ENV",
                Text = "Environment",
                ShowText = true,
                ShowImage = false,
                ResizeStyle = RibbonItemResizeStyles.NoResize,
                ToolTip = "DEV ONLY — choose which environment the add-in targets. Drives both the palette and all API/auth calls. Your choice is remembered across AutoCAD launches.",
            };
            var envProd = new RibbonButton { Id = "env_prod", Text = "Production", ShowText = true };
            var envStaging = new RibbonButton { Id = "env_staging", Text = "Staging", ShowText = true };
            var envLocal = new RibbonButton { Id = "env_local", Text = "Local", ShowText = true };
            var envDev = new RibbonButton { Id = "env_dev", Text = "Dev", ShowText = true };
            envCombo.Items.Add(envProd);
            envCombo.Items.Add(envStaging);
            envCombo.Items.Add(envLocal);
            envCombo.Items.Add(envDev);
            // Any environment not listed is shown as Production.
            envCombo.Current = AcadEnvironment.Current switch
            {
                PluginCore.AppEnvironment.Local => envLocal,
                PluginCore.AppEnvironment.Dev => envDev,
                PluginCore.AppEnvironment.Staging => envStaging,
                _ => envProd,
            };
            // Subscribed after Current is set, so the initial selection does not trigger a switch.
            envCombo.CurrentChanged += OnEnvironmentChanged;
            source.Items.Add(envCombo);

            PluginLog.Info("Ribbon", $"dev mode ON — added Environment combo (current={AcadEnvironment.Current})");
        }

        /// <summary>
        /// Environment switch: flips the base URL (persisted) and re-points the palette WebView at
        /// that environment's web app. An unexpected value falls to Production.
        /// </summary>
        private static void OnEnvironmentChanged(object? sender, RibbonPropertyChangedEventArgs e)
        {
            try
            {
                var env = (e.NewValue as RibbonItem)?.Id switch // the value is the button itself
                {
                    "env_local" => PluginCore.AppEnvironment.Local,
                    "env_staging" => PluginCore.AppEnvironment.Staging,
                    "env_dev" => PluginCore.AppEnvironment.Dev,
                    _ => PluginCore.AppEnvironment.Production,
                };
                AcadEnvironment.Current = env;  // persists + re-resolves BaseUrl

                PluginLog.Info("Env", $"switched to {env} ({AcadEnvironment.BaseUrl})");
                // If the palette has never been opened there is nothing to re-point.
                PaletteHost.Control?.NavigateToCurrentEnvironment();
            }
            catch (Exception ex)
            {
                PluginLog.Error("Env", "switch failed (non-fatal)", ex);
            }
        }

        /// <summary>
        /// The pack URI names this assembly; renaming the assembly or moving the icons makes every
        /// lookup return null.
        /// </summary>
        private static BitmapImage? LoadIcon(string fileName)
        {
            try
            {
                // Returns null on resource lookup miss so we render an icon-less button
                // rather than failing the whole ribbon tab.
                return new BitmapImage(new Uri(
                    $"pack://application:,,,/SelleLix.AutoCADPlugin;component/Resources/Icons/{fileName}"));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps a RibbonButton press to `SendStringToExecute(_parameter, true, false, true)` on
        /// the active MDI document. The trailing space makes AutoCAD submit the command as if
        /// typed. ICommand.CanExecute returns true unconditionally.
        /// </summary>
        private sealed class SendCommandHandler : ICommand
        {
            public bool CanExecute(object? parameter) => true;
            /// <summary>
            /// Empty accessors: CanExecute never changes, so there is nothing to raise.
            /// </summary>
            public event EventHandler? CanExecuteChanged { add { } remove { } }

            public void Execute(object? parameter)
            {
                try
                {
                    var item = parameter as RibbonButton;
                    // A parameter that is not a RibbonButton is ignored.
                    if (item is null) return;
                    // args: string, activate, wrapUpInactiveDoc, echoToCommandLine.
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?
                        .SendStringToExecute((string)item.CommandParameter, true, false, true);
                }
                catch (Exception ex)
                {
                    PluginLog.Error("Ribbon", "command dispatch failed", ex);
                }
            }
        }
    }
}
