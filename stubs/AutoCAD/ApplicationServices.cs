// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.ApplicationServices), written for running the add-in off AutoCAD.
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>The same application as <see cref="Core.Application"/>, as the add-in reaches it from acmgd.</summary>
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        public static event EventHandler? Idle
        {
            add => Core.Application.Idle += value;
            remove => Core.Application.Idle -= value;
        }
    }

    /// <summary>One open drawing.</summary>
    public class Document
    {
        private static long _lastPointer = 0x10000;

        internal Document(string name)
        {
            Name = name;
            Database = new Database();
            Editor = new Editor(this);
        }

        /// <summary>The drawing's file name (its full path once saved).</summary>
        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }
        public bool IsDisposed { get; internal set; }
        public IntPtr UnmanagedObject { get; } = new(Interlocked.Increment(ref _lastPointer));
        public DatabaseServices.TransactionManager TransactionManager => Database.TransactionManager;

        public DocumentLock LockDocument()
        {
            if (IsDisposed) throw new InvalidOperationException("eNoDocument: the drawing is closed.");
            // The lock returned here guards nothing and its Dispose is empty; in AutoCAD the
            // document stays locked until the lock is disposed.
            return new DocumentLock();
        }

        /// <summary>Queues the text on this drawing's command line; the host loop runs it.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            if (IsDisposed) throw new InvalidOperationException("eNoDocument: the drawing is closed.");
            // Here the text is only recorded in History and queued in Pending, and
            // wrapUpInactiveDoc and echoCommand are ignored; AutoCAD passes the text to the
            // drawing's command line.
            History.Add(command);
            Pending.Enqueue(command);
            if (activate) Core.Application.DocumentManager.MdiActiveDocument = this;
        }

        internal readonly List<string> History = new();
        internal readonly Queue<string> Pending = new();
        internal readonly Dictionary<Type, object> CommandObjects = new();
        internal int UndoGroups;
    }

    public sealed class DocumentLock : IDisposable
    {
        internal DocumentLock() { }
        public void Dispose() { }
    }

    public class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    /// <summary>The open drawings and which one is in front.</summary>
    public class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _docs = new();
        private Document? _active;
        private int _created;

        internal DocumentCollection() { }

        public event DocumentCollectionEventHandler? DocumentActivated;
        public event DocumentCollectionEventHandler? DocumentToBeDestroyed;

        public Document? MdiActiveDocument
        {
            get => _active;
            set
            {
                if (value is null || !_docs.Contains(value)) throw new ArgumentException("eInvalidInput: that drawing is not open.");
                if (value == _active) return;
                _active = value;
                AcadStandIn.Host.Raise(DocumentActivated, h => h(this, new DocumentCollectionEventArgs(value)));
            }
        }

        /// <summary>A new drawing named Drawing&lt;n&gt;.dwg (AutoCAD's default drawing; the template is not read), brought to the front.</summary>
        public Document Add(string templateFileName)
        {
            var doc = new Document($"Drawing{++_created}.dwg");
            _docs.Add(doc);
            MdiActiveDocument = doc;
            return doc;
        }

        internal void Close(Document doc)
        {
            if (!_docs.Contains(doc)) throw new InvalidOperationException("eNoDocument: the drawing is not open.");
            AcadStandIn.Host.Raise(DocumentToBeDestroyed, h => h(this, new DocumentCollectionEventArgs(doc)));
            _docs.Remove(doc);
            doc.IsDisposed = true;
            if (_active != doc) return;
            _active = null;
            if (_docs.Count > 0) MdiActiveDocument = _docs[^1];
        }

        public IEnumerator GetEnumerator() => _docs.ToList().GetEnumerator();
    }

    public static class DocumentExtension
    {
        public static void CloseAndDiscard(this Document document) => Core.Application.DocumentManager.Close(document);

        /// <summary>Draws the entities of the current layout that fall inside the current view: white
        /// background, dark strokes, the view fitted into the image without distortion.</summary>
        public static Bitmap CapturePreviewImage(this Document document, uint width, uint height)
        {
            var db = document.Database;
            var view = document.Editor.View();
            var space = (BlockTableRecord)db.Find(db.CurrentLayoutObject.BlockTableRecordId.H)!;
            var bmp = new Bitmap((int)width, (int)height);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.White);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            double scale = Math.Min(width / view.Width, height / view.Height);
            PointF At(Point3d p) => new((float)(width / 2.0 + (p.X - view.CenterPoint.X) * scale),
                (float)(height / 2.0 - (p.Y - view.CenterPoint.Y) * scale));
            using var pen = new Pen(Color.FromArgb(30, 30, 30), 2);
            // Only lines and circles are drawn here; AutoCAD's capture shows every visible entity.
            foreach (var e in space.Entities())
            {
                if (e is Line l) g.DrawLine(pen, At(l.StartPoint), At(l.EndPoint));
                else if (e is Circle c)
                {
                    var p = At(c.Center);
                    var r = (float)(c.Radius * scale);
                    g.DrawEllipse(pen, p.X - r, p.Y - r, 2 * r, 2 * r);
                }
            }
            return bmp;
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new();

        public static event EventHandler? Idle;

        /// <summary>AutoCAD 2026 (R25.1).</summary>
        public static Version Version { get; } = new(25, 1);

        /// <summary>A command-line host has no main window.</summary>
        public static Windows.Window? MainWindow => null;

        /// <summary>
        /// Only these two variables exist in this stub, so any other name throws, where AutoCAD
        /// would return its value.
        /// </summary>
        private static readonly Dictionary<string, object> SystemVariables = new(StringComparer.OrdinalIgnoreCase)
        {
            ["CPROFILE"] = "<<Unnamed Profile>>",
            ["BACKGROUNDPLOT"] = (short)2,
        };

        public static object GetSystemVariable(string name) =>
            SystemVariables.TryGetValue(name, out var v) ? v : throw new ArgumentException($"eInvalidInput: no system variable named {name}.");

        public static void SetSystemVariable(string name, object value)
        {
            if (!SystemVariables.ContainsKey(name)) throw new ArgumentException($"eInvalidInput: no system variable named {name}.");
            // Any value of any type is stored here; AutoCAD rejects a value of the wrong type or
            // outside the variable's range.
            SystemVariables[name] = value;
        }

        /// <summary>
        /// Shows no dialog in this stub and only records the message; AutoCAD opens a modal alert.
        /// </summary>
        public static void ShowAlertDialog(string message) => AcadStandIn.Host.AlertsShown.Add(message);

        internal static void RaiseIdle() => AcadStandIn.Host.Raise(Idle, h => h(null, EventArgs.Empty));
    }
}
