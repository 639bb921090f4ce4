using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using SelleLix.AutoCADPlugin.Bridge;

namespace SelleLix.AutoCADPlugin.Roslyn
{
    /// <summary>
    /// One undo group per assistant turn and drawing, so that one Undo steps back one prompt:
    /// the turn's first approved write opens it (UNDO BEGIN) and the turn's end closes it
    /// (UNDO END). Both are AutoCAD commands sent to that drawing.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static class AgentUndoGroup
    {
        private static readonly object Gate = new();
        private static readonly Dictionary<IntPtr, Document> Open = new();

        /// <summary>Forgets a drawing's group when the drawing closes.</summary>
        internal static void Hook()
        {
            Application.DocumentManager.DocumentToBeDestroyed += (_, e) =>
            {
                lock (Gate)
                {
                    if (!Open.Remove(e.Document.UnmanagedObject)) return;
                }
                PluginLog.Info("Undo", $"forgot the undo group of {DrawingTarget.FileNameOf(e.Document.Name)} (drawing closing)");
            };
        }

        internal static bool IsOpen(Document doc)
        {
            lock (Gate) return Open.ContainsKey(doc.UnmanagedObject);
        }

        /// <summary>Opens the turn's group in this drawing unless one is open there already.</summary>
        internal static void EnsureOpen(Document doc)
        {
            lock (Gate)
            {
                if (Open.ContainsKey(doc.UnmanagedObject)) return;
                Open[doc.UnmanagedObject] = doc;
            }
            if (!Send(doc, "_.UNDO _BEGIN ", "opened", "approved write"))
                lock (Gate) Open.Remove(doc.UnmanagedObject);
        }

        internal static void Close(Document doc, string reason)
        {
            lock (Gate)
            {
                if (!Open.Remove(doc.UnmanagedObject)) return;
            }
            Send(doc, "_.UNDO _END ", "closed", reason);
        }

        internal static void CloseAll(string reason)
        {
            List<Document> docs;
            lock (Gate) docs = Open.Values.ToList();
            foreach (var doc in docs) Close(doc, reason);
        }

        private static bool Send(Document doc, string command, string what, string reason)
        {
            var name = DrawingTarget.FileNameOf(doc.Name);
            try
            {
                doc.SendStringToExecute(command, false, false, false);
                PluginLog.Info("Undo", $"{what} the undo group of {name} ({reason})");
                return true;
            }
            catch (Exception ex)
            {
                PluginLog.Warn("Undo", $"undo group of {name} not {what} ({reason}): AutoCAD refused {command.Trim()}: {ex.Message}");
                return false;
            }
        }
    }
}
