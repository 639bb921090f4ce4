using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using SelleLix.PluginCore.Roslyn;

namespace SelleLix.AutoCADPlugin.Roslyn
{
    /// <summary>
    /// The globals object visible to <see cref="AcadCodeExecutor"/> scripts. Each member here is
    /// one identifier a snippet can use directly.
    /// </summary>
    [ScriptSurface]
    public sealed class AcadGlobals
    {
        /// <summary>The document the snippet runs against.</summary>
        public Document doc = null!;

        /// <summary>Convenience accessor for <c>doc.Database</c>.</summary>
        public Database db = null!;

        /// <summary>Convenience accessor for <c>doc.Editor</c>.</summary>
        public Editor ed = null!;

        /// <summary>
        /// Script context wrapping the run's transaction, database and editor. See
        /// <see cref="AcadScriptContext"/> for the full surface.
        /// </summary>
        public AcadScriptContext ctx = null!;

        /// <summary>
        /// File access for the snippet; access requests go through the user's approval prompt.
        /// </summary>
        public SnippetFiles? files;
    }
}
