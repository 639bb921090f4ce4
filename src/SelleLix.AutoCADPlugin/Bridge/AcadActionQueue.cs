using System;
using System.Collections.Concurrent;
using Autodesk.AutoCAD.ApplicationServices;

namespace SelleLix.AutoCADPlugin.Bridge
{
    /// <summary>
    /// The main-thread bridge. AutoCAD must never be touched from a worker thread, so actions
    /// are queued here and drained by an Application.Idle handler on the main thread.
    ///
    /// Every drained action runs inside LockDocument on a document that is still open. An
    /// action pinned to a drawing that has since closed runs without a lock so it can report
    /// the failure itself.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static class AcadActionQueue
    {
        private static readonly ConcurrentQueue<(Action Action, Document? Target)> Queue = new();

        // Subscriptions to Application.Idle are not refcounted. Track our own flag under a lock
        // so overlapping "first enqueuer" calls can't double-subscribe.
        private static readonly object Gate = new();
        private static bool _subscribed;

        internal static void Enqueue(Action action, Document? target = null)
        {
            // The item is queued before the gate is taken, so OnIdle's empty-check under the same
            // gate either sees it and stays subscribed, or has already unsubscribed and this call
            // subscribes again.
            Queue.Enqueue((action, target));
            lock (Gate)
            {
                if (_subscribed) return;
                Application.Idle += OnIdle;
                _subscribed = true;
            }
        }

        /// <summary>
        /// Read and written only inside OnIdle, which Application.Idle raises on the main thread,
        /// so it needs no lock.
        /// </summary>
        private static bool _draining;

        private static void OnIdle(object? sender, EventArgs e)
        {
            // Application.Idle fires for any UI activity, not just our queue. Guard against
            // re-entrant invocation (a tool that pumps messages inside its callback).
            if (_draining) return;
            _draining = true;
            try { Drain(); }
            finally { _draining = false; }

            // Unsubscribe on empty, but re-check under the gate: another thread may have enqueued
            // between the drain loop exiting and us acquiring the lock — in that case keep the
            // subscription alive by leaving OnIdle registered and returning early.
            lock (Gate)
            {
                if (!Queue.IsEmpty) return;
                Application.Idle -= OnIdle;
                _subscribed = false;
            }
        }

        private static void Drain()
        {
            while (Queue.TryDequeue(out var item))
            {
                var action = item.Action;
                try
                {
                    // An unpinned action locks whichever document is active when it is drained,
                    // not when it was queued.
                    var doc = item.Target
                              ?? Application.DocumentManager.MdiActiveDocument;
                    if (doc == null ||
                        (item.Target != null && !DrawingTarget.IsOpen(item.Target)))
                    {
                        // A null doc here means either no active document or a pinned drawing that
                        // is no longer open.
                        action(); // no drawing to lock: let the action report failure itself
                        continue;
                    }
                    using (doc.LockDocument())
                    {
                        action();
                    }
                }
                catch (Exception ex)
                {
                    // A throwing action is logged and the loop goes on, so one failure never
                    // strands the actions queued behind it.
                    PluginLog.Error("Queue", "queued action threw", ex);
                }
            }
        }
    }
}
