using System;
using System.Collections.Concurrent;
using Autodesk.AutoCAD.Runtime;

namespace SelleLix.AutoCADPlugin.Drawing
{
    /// <summary>
    /// Plots staged by the bridge run inside AutoCAD's command SELLELIXPLOTLAYOUT, which the
    /// bridge sends to the drawing: a plot must run as a command, not from the palette's UI
    /// thread. The command runs every staged plot in order; a failing one is logged and does
    /// not stop the rest.
    /// </summary>
    public static class LayoutPlotCommand
    {
        private static readonly ConcurrentQueue<Action> Pending = new();

        internal static void Enqueue(Action plot) => Pending.Enqueue(plot);

        [CommandMethod("SELLELIXPLOTLAYOUT")]
        public static void RunPending()
        {
            while (Pending.TryDequeue(out var plot))
            {
                try { plot(); }
                catch (System.Exception ex) { PluginLog.Error("Plot", "queued plot failed", ex); }
            }
        }
    }
}
