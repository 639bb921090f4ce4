using System;
using Autodesk.AutoCAD.ApplicationServices;
using SelleLix.AutoCADPlugin.Drawing;

namespace SelleLix.AutoCADPlugin.Bridge
{
    /// <summary>
    /// A request's drawing context: <c>{path, fingerprint}</c> resolved against the live
    /// Documents collection, matching the path against <see cref="Document.Name"/>.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal readonly struct DrawingTarget
    {
        /// <summary>The open document this target names; for an unpinned request the active
        /// document. null for a pinned request whose drawing is not open, or whose fingerprint
        /// no longer matches.</summary>
        internal Document? Doc { get; }

        /// <summary>True when the request named a drawing path.</summary>
        internal bool Pinned { get; }

        /// <summary>The file name alone, without the directory, so a result says "Plan.dwg" and
        /// never a full path. Survives a close, which is exactly when you need to say which
        /// drawing went away.</summary>
        internal string FileName { get; }

        private DrawingTarget(Document? doc, bool pinned, string fileName)
        {
            Doc = doc;
            Pinned = pinned;
            FileName = fileName;
        }

        /// <summary>Pinned, and the drawing this request named is not open.</summary>
        internal bool Closed => Pinned && Doc == null;

        /// <summary>Pinned, still open, but not the drawing AutoCAD has in front.</summary>
        internal bool InBackground => Pinned && Doc != null && !IsActive(Doc);

        internal static DrawingTarget Resolve(string? targetPath, string? targetFingerprint)
        {
            var docs = Application.DocumentManager;
            if (string.IsNullOrEmpty(targetPath))
            {
                var active = docs.MdiActiveDocument;
                // With no active document, the target has no Doc and an empty FileName.
                return new DrawingTarget(active, false, FileNameOf(active?.Name));
            }

            var fileName = FileNameOf(targetPath);
            foreach (Document d in docs)
            {
                // The match is a case-insensitive comparison against the whole Document.Name, so
                // the same file written in another path form will not match.
                if (!string.Equals(d.Name, targetPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // An empty fingerprint accepts the first drawing whose path matches. A fingerprint
                // mismatch keeps searching and, if nothing else matches, ends as Closed.
                if (string.IsNullOrEmpty(targetFingerprint) ||
                    string.Equals(DrawingReader.Fingerprint(d.Database), targetFingerprint,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return new DrawingTarget(d, true, fileName);
                }
            }
            // A path with no matching open drawing resolves to no document; the caller
            // reports it as closed.
            return new DrawingTarget(null, true, fileName);
        }

        /// <summary>
        /// Membership test against the open documents: the same wrapper, or a wrapper around
        /// the same unmanaged document.
        /// </summary>
        internal static bool IsOpen(Document doc)
        {
            try
            {
                // This is checked before the loop, so UnmanagedObject is never compared for a
                // disposed wrapper.
                if (doc.IsDisposed) return false;
                foreach (Document d in Application.DocumentManager)
                {
                    // A different managed wrapper around the same unmanaged document still counts
                    // as open.
                    if (ReferenceEquals(d, doc) ||
                        d.UnmanagedObject == doc.UnmanagedObject)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed check is treated as not open, so the queue runs the action without a
                // lock.
                PluginLog.Warn("DrawingTarget", "IsOpen check failed: " + ex.Message);
            }
            return false;
        }

        internal static bool IsActive(Document doc)
        {
            var active = Application.DocumentManager.MdiActiveDocument;
            return active != null &&
                   (ReferenceEquals(active, doc) ||
                    active.UnmanagedObject == doc.UnmanagedObject);
        }

        /// <summary>The file name part of a path. Never throws; returns "" for an empty path
        /// and the path itself when it cannot be parsed.</summary>
        internal static string FileNameOf(string? path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            // Example: "C:\work\Plan.dwg" gives "Plan.dwg". If GetFileName throws, the whole path
            // is returned instead of throwing.
            try { return System.IO.Path.GetFileName(path); }
            catch { return path; }
        }
    }
}
