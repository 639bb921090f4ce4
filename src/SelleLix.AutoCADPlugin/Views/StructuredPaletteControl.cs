/*
 * WPF palette hosting a WebView2 that loads the web chat UI, with a loading overlay and an error
 * overlay stacked over it in one Grid. EnsureInitializedAsync creates the WebView2 environment in
 * a per-user data folder. It then attaches a WebViewBridge limited to origins derived from the
 * start URL and navigates. On failure it shows the error overlay with the session id as a
 * reference. A retry after a failed start rebuilds the WebView control first.
 * NavigateToCurrentEnvironment re-points an already started view, and its bridge origins, after an
 * environment switch.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using SelleLix.AutoCADPlugin.Bridge;
using SelleLix.PluginCore;
using SelleLix.PluginCore.Security;

namespace SelleLix.AutoCADPlugin.Views
{
    [SupportedOSPlatform("windows")]
    public class StructuredPaletteControl : UserControl
    {
        /// <summary>
        /// Set after the first start attempt, so any later attempt rebuilds the control.
        /// </summary>
        private bool _initStarted;
        /// <summary>
        /// Guards against a second start while the first is still awaiting.
        /// </summary>
        private bool _initializing;
        private WebViewBridge? _bridge;

        public WebViewBridge? Bridge => _bridge;
        private readonly Grid RootGrid;
        private Microsoft.Web.WebView2.Wpf.WebView2 WebView;
        private readonly Border LoadingOverlay;
        private readonly Border ErrorOverlay;
        private readonly TextBlock ErrorMessage;

        /// <summary>
        /// Later Grid children draw on top, so both overlays cover the WebView and the error
        /// overlay is topmost. The WebView stays hidden until navigation is set.
        /// </summary>
        public StructuredPaletteControl()
        {
            WebView = new Microsoft.Web.WebView2.Wpf.WebView2 { Visibility = Visibility.Hidden };

            var spinner = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            spinner.Children.Add(new TextBlock { Text = "Loading SelleLix…", FontSize = 14, Foreground = Hex("#44403c") });
            LoadingOverlay = new Border { Background = Hex("#fafaf9"), Child = spinner };

            ErrorMessage = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Foreground = Hex("#7f1d1d") };
            var errorBox = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            errorBox.Children.Add(new TextBlock { Text = "SelleLix couldn't load", FontWeight = FontWeights.SemiBold, Foreground = Hex("#b91c1c") });
            errorBox.Children.Add(ErrorMessage);
            ErrorOverlay = new Border { Background = Hex("#fff1f2"), BorderBrush = Hex("#fca5a5"), BorderThickness = new Thickness(1), Padding = new Thickness(20), Visibility = Visibility.Collapsed, Child = errorBox };

            RootGrid = new Grid();
            RootGrid.Children.Add(WebView);
            RootGrid.Children.Add(LoadingOverlay);
            RootGrid.Children.Add(ErrorOverlay);
            Content = RootGrid;
        }

        /// <summary>
        /// Freezing makes the brush immutable, so it can be shared freely.
        /// </summary>
        private static SolidColorBrush Hex(string rgb)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(rgb));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// CoreWebView2 stays null until a start succeeds. Access that throws is treated as not
        /// alive.
        /// </summary>
        private bool IsCoreAlive()
        {
            try { return WebView != null && WebView.CoreWebView2 != null; } catch { return false; }
        }

        public void NavigateToCurrentEnvironment()
        {
            try
            {
                if (!IsCoreAlive()) return;   // never initialised — the source is loaded at init
                var url = ResolveSourceUrl();
                PluginLog.Info("Palette", "Environment switch -> navigating to " + url);
                // Origins are updated before Navigate, so the bridge expects the new origin.
                if (_bridge != null) _bridge.TrustedOrigins = TrustedOriginsFor(url);
                WebView.CoreWebView2.Navigate(url);
            }
            catch (Exception ex)
            {
                PluginLog.Error("Palette", "Environment switch navigation failed", ex);
            }
        }

        public async Task EnsureInitializedAsync()
        {
            // Returns at once if a start already succeeded or is in progress.
            if (IsCoreAlive() || _initializing) return;
            _initializing = true;
            try
            {
                // After a failed start the old control is replaced rather than reused.
                if (_initStarted) RebuildWebView();
                _initStarted = true;
                ErrorOverlay.Visibility = Visibility.Collapsed;
                LoadingOverlay.Visibility = Visibility.Visible;
                WebView.Visibility = Visibility.Hidden;

                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SelleLix", "WebView2-autocad");
                Directory.CreateDirectory(userDataFolder);

                PluginLog.Info("Palette", "creating CoreWebView2 environment");
                var env = await CoreWebView2Environment.CreateAsync(userDataFolder: userDataFolder);

                PluginLog.Info("Palette", "attaching WebView2 to the palette");
                await WebView.EnsureCoreWebView2Async(env);

                var core = WebView.CoreWebView2;
                core.Settings.IsWebMessageEnabled = true;
                core.Settings.AreDevToolsEnabled = PaneSource.DevToolsEnabled;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = true;

                // Blank first paint fix: force a rect change with a ~1px Margin bump
                // after navigation, then restore the original Margin.
                core.NavigationCompleted += (_, _) =>
                {
                    // m is captured before the bump, and the original Margin is restored at Render
                    // priority. This runs after every completed navigation, including environment
                    // switches.
                    var m = WebView.Margin;
                    WebView.Margin = new Thickness(m.Left, m.Top, m.Right, m.Bottom + 1);
                    Dispatcher.BeginInvoke(new Action(() => WebView.Margin = m), System.Windows.Threading.DispatcherPriority.Render);
                };

                var urlToLoad = ResolveSourceUrl();
                // The bridge exists before Source is set, so it is in place before the page loads.
                _bridge = new WebViewBridge(core, TrustedOriginsFor(urlToLoad));

                PluginLog.Info("Palette", "navigating to " + urlToLoad);
                WebView.Source = new Uri(urlToLoad);

                // The overlay hides as soon as navigation starts, without waiting for it to
                // complete.
                LoadingOverlay.Visibility = Visibility.Collapsed;
                WebView.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // The session id links the on-screen reference to the log entry.
                var reference = PluginState.SessionId;
                PluginLog.Error("Palette", $"WebView2 initialisation failed (reference {reference})", ex);
                WebView.Visibility = Visibility.Hidden;
                LoadingOverlay.Visibility = Visibility.Collapsed;
                ErrorMessage.Text =
                    "SelleLix couldn't open this palette. Please close and reopen it, or restart AutoCAD. " +
                    "It needs the Microsoft Edge WebView2 Runtime, which comes with Windows 10 and 11.\n\n" +
                    "If this keeps happening, email the file %APPDATA%\\SelleLix\\debug.log to support@plugin-vendor.example " +
                    $"and quote reference {reference}.";
                ErrorOverlay.Visibility = Visibility.Visible;
            }
            finally
            {
                // Always cleared, so a later call can try again.
                _initializing = false;
            }
        }

        /// <summary>
        /// Disposes the old control and inserts a fresh one at index 0, which keeps both overlays
        /// above it. The old bridge is dropped.
        /// </summary>
        private void RebuildWebView()
        {
            _bridge = null;
            try { (WebView as System.Windows.Interop.HwndHost)?.Dispose(); } catch { }
            try { RootGrid.Children.Remove(WebView); } catch { }
            WebView = new Microsoft.Web.WebView2.Wpf.WebView2 { Visibility = Visibility.Hidden };
            RootGrid.Children.Insert(0, WebView);
        }

        private static string ResolveSourceUrl()
        {
            // A base URL from stored credentials is preferred over AcadEnvironment.BaseUrl.
            var stored = AcadEnvironment.LoadCredentials()?.BaseUrl;
            return PaneSource.ResolveStartUrl("SELLELIX_AUTOCAD_URL", stored ?? AcadEnvironment.BaseUrl, "/autocad/chat");
        }

        /// <summary>
        /// Origins come from the start URL, the environment base URL and the dev-mode flag.
        /// </summary>
        private static TrustedOrigins TrustedOriginsFor(string paletteStartUrl)
        {
            return TrustedOrigins.ForPane(
                paletteStartUrl,
                AcadEnvironment.BaseUrl,
                SelleLix.PluginCore.DevEnvironment.IsDevMode);
        }
    }
}
