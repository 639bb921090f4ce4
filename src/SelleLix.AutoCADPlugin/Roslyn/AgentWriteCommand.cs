using System;
using System.Collections.Concurrent;
using Autodesk.AutoCAD.Runtime;

namespace SelleLix.AutoCADPlugin.Roslyn
{
    /// <summary>
    /// Approved writes staged by the bridge run inside AutoCAD's command SELLELIXAGENTAPPLY,
    /// which the bridge sends to the drawing: a change to the drawing must run as a command so
    /// that it lands in the drawing's undo history (inside the turn's <see cref="AgentUndoGroup"/>).
    /// The command runs every staged write in order; a failing one is logged and does not stop
    /// the rest.
    /// </summary>
    public static class AgentWriteCommand
    {
        private static readonly ConcurrentQueue<Action> Pending = new();

        internal static void Enqueue(Action write) => Pending.Enqueue(write);

        [CommandMethod("SELLELIXAGENTAPPLY")]
        public static void RunPending()
        {
            while (Pending.TryDequeue(out var write))
            {
                try { write(); }
                catch (System.Exception ex) { PluginLog.Error("AgentWrite", "queued write failed", ex); }
            }
        }
    }
}
