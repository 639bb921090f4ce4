using System;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SelleLix.AutoCADPlugin.Views
{
    /// <summary>
    /// A small topmost window at the bottom right of the screen's work area that tells the user
    /// a review is ready (or failed) while the palette is out of view: title, description and one
    /// button. One at a time: a new one replaces the one shown. The button calls back with the
    /// notification's kind and closes it.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class ReviewNotification
    {
        private static readonly string[] Kinds = { "reviewReady", "reviewFailed" };
        private static Window? _current;

        public static bool IsKnownKind(string kind) => Array.IndexOf(Kinds, kind) >= 0;

        /// <summary>Shows the notification in place of the one shown. Returns false, showing
        /// nothing, while the palette is showing: the page itself is in view.</summary>
        public static bool ShowOrReplace(string kind, string title, string description, string buttonText, Action<string> onClick)
        {
            if (PaletteHost.IsShowing)
            {
                PluginLog.Info("Notify", $"{kind} not shown: the palette is in view");
                return false;
            }
            HideCurrent();

            var button = new Button
            {
                Content = buttonText,
                Padding = new Thickness(14, 4, 14, 4),
                Margin = new Thickness(0, 12, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            var body = new StackPanel { Margin = new Thickness(16) };
            body.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = Hex("#1c1917") });
            body.Children.Add(new TextBlock { Text = description, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = Hex("#44403c") });
            body.Children.Add(button);

            var window = new Window
            {
                Title = title,
                Width = 340,
                SizeToContent = SizeToContent.Height,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
                Content = new Border { Background = Hex("#fafaf9"), BorderBrush = Hex("#d6d3d1"), BorderThickness = new Thickness(1), Child = body },
            };
            window.Loaded += (_, _) =>
            {
                var area = SystemParameters.WorkArea;
                window.Left = area.Right - window.ActualWidth - 16;
                window.Top = area.Bottom - window.ActualHeight - 16;
            };
            window.Closed += (_, _) => { if (ReferenceEquals(_current, window)) _current = null; };
            button.Click += (_, _) =>
            {
                window.Close();
                onClick(kind);
            };

            _current = window;
            window.Show();
            PluginLog.Info("Notify", $"{kind} shown");
            return true;
        }

        /// <summary>Closes the notification shown; says whether one was open.</summary>
        public static bool HideCurrent()
        {
            var window = _current;
            _current = null;
            if (window == null) return false;
            window.Close();
            return true;
        }

        private static SolidColorBrush Hex(string rgb)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(rgb));
            brush.Freeze();
            return brush;
        }
    }
}
