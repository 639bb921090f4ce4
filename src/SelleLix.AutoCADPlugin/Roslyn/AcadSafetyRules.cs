/*
 * Adapts the shared sandbox policy to AutoCAD. CreatePolicy starts from the baseline policy, adds
 * the host namespaces and installs two callbacks, and Policy keeps that one result for every
 * check. ClassifyMember sorts a referenced member through an ordered chain where the first match
 * wins: the script context's write methods, then refusals, host operations and writes for Autodesk
 * members, and null for anything left unclassified. ClassifyOperation inspects calls rather than
 * symbols, so it catches an object opened for write through an OpenMode argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Operations;
using SelleLix.PluginCore.Roslyn;

namespace SelleLix.AutoCADPlugin.Roslyn
{
    /// <summary>
    /// AutoCAD's part of the snippet sandbox: the namespaces a snippet imports and may use, and
    /// the sorting of host members into refused, write (needs the user's approval, with the
    /// label the approval card shows) and host operation (reported; allowed in a read run).
    /// Members are recognised by namespace, type and member name.
    /// </summary>
    public static class AcadSafetyRules
    {
        /// <summary>
        /// Shared by the imports, the allowed namespaces and the OpenMode namespace test in
        /// ClassifyOperation, so all three name the same namespace.
        /// </summary>
        private const string Dbs = "Autodesk.AutoCAD.DatabaseServices";

        /// <summary>
        /// The namespaces a snippet imports, so it can use their types without qualifying them.
        /// </summary>
        public static string[] ScriptImports { get; } =
        {
            "System", "System.Linq", "System.Collections.Generic", "System.Text",
            "Autodesk.AutoCAD.ApplicationServices", Dbs,
            "Autodesk.AutoCAD.EditorInput", "Autodesk.AutoCAD.Geometry",
        };

        /// <summary>
        /// These namespaces also appear in HostNamespaces, so code using them passes the namespace
        /// rule.
        /// </summary>
        public static string[] CivilImports { get; } =
        {
            "Autodesk.Civil.ApplicationServices", "Autodesk.Civil.DatabaseServices",
        };

        /// <summary>
        /// Wider than the imports: Core, Runtime and Colors types may be used here when written out
        /// in full.
        /// </summary>
        private static readonly string[] HostNamespaces =
        {
            "Autodesk.AutoCAD.ApplicationServices", "Autodesk.AutoCAD.ApplicationServices.Core", Dbs,
            "Autodesk.AutoCAD.EditorInput", "Autodesk.AutoCAD.Geometry", "Autodesk.AutoCAD.Runtime",
            "Autodesk.AutoCAD.Colors", "Autodesk.Civil", "Autodesk.Civil.ApplicationServices",
            "Autodesk.Civil.DatabaseServices",
        };

        /// <summary>One policy object for every check: a checked snippet is only reused with the
        /// policy it was checked against.</summary>
        public static SandboxPolicy Policy { get; } = CreatePolicy();

        /// <summary>
        /// Only method groups are stored here and nothing is called, so the arrays declared further
        /// down are initialised before any check runs the callbacks.
        /// </summary>
        private static SandboxPolicy CreatePolicy()
        {
            var policy = SandboxBaseline.CreatePolicy();
            foreach (var ns in HostNamespaces) policy.AllowedNamespaces.Add(ns);
            policy.ClassifyMember = ClassifyMember;
            policy.ClassifyOperation = ClassifyOperation;
            return policy;
        }

        /// <summary>
        /// Used as a pair: a member is refused only when its type is in DocumentTypes and its name
        /// is in DocumentLifecycle.
        /// </summary>
        private static readonly string[] DocumentTypes =
            { "Application", "Document", "DocumentCollection", "DocumentCollectionExtension", "DocumentExtension" };
        private static readonly string[] DocumentLifecycle =
        {
            "Open", "Add", "CloseAll", "CloseAndDiscard", "CloseAndSave", "Quit",
            "AppContextNewDocument", "AppContextOpenDocument", "AppContextCloseDocument",
        };

        // Labels the approval card shows.
        private static readonly Dictionary<string, string> DrawingWrites = new()
        {
            ["AppendEntity"] = "adds objects to the drawing",
            ["AddNewlyCreatedDBObject"] = "adds objects to the drawing",
            ["Erase"] = "erases objects",
            ["UpgradeOpen"] = "opens objects for write",
            ["CreateLayout"] = "creates, deletes, renames or copies layouts",
            ["DeleteLayout"] = "creates, deletes, renames or copies layouts",
            ["RenameLayout"] = "creates, deletes, renames or copies layouts",
            ["CopyLayout"] = "creates, deletes, renames or copies layouts",
            ["CloneLayout"] = "creates, deletes, renames or copies layouts",
        };
        /// <summary>
        /// Keyed with nameof, so renaming a context method keeps its key in step instead of
        /// silently dropping the write label.
        /// </summary>
        private static readonly Dictionary<string, string> ContextWrites = new()
        {
            [nameof(AcadScriptContext.NewLayout)] = "creates a layout",
            [nameof(AcadScriptContext.SetPageSetup)] = "changes a layout's page setup",
            [nameof(AcadScriptContext.ApplyNamedPageSetup)] = "applies a named page setup to a layout",
        };

        internal static HostMemberClassification? ClassifyMember(ISymbol member)
        {
            var type = member.ContainingType;
            if (type == null) return null;
            var ns = SymbolNames.NamespaceOf(type);
            // A property accessor is matched by its property's name. For example, set_Layer on an
            // entity becomes "Layer" with setter true, while the getter gets the same name with
            // setter false.
            bool setter = member is IMethodSymbol { MethodKind: MethodKind.PropertySet };
            var name = member is IMethodSymbol { AssociatedSymbol: IPropertySymbol p } ? p.Name : member.Name;

            // Members of the script context end classification here: only the three listed ones
            // are writes, and everything else on it is null.
            if (type.Name == nameof(AcadScriptContext) && ns == typeof(AcadScriptContext).Namespace)
                return ContextWrites.TryGetValue(name, out var ctxLabel) ? Write(ctxLabel) : null;
            // Non-Autodesk members get no classification from this callback. Refusals are tested
            // before host operations and writes, so a member matching both is refused.
            if (!ns.StartsWith("Autodesk.", StringComparison.Ordinal)) return null;

            // Refused.
            if (member is IMethodSymbol m && m.Parameters.Any(SandboxBaseline.IsPathLikeString))
                return Refused("host calls that take a file or folder path reach the disk without the user's approval. " + SandboxBaseline.FileAccessHint);
            // SendStringToExecute is refused on any Autodesk type, Command and CommandAsync only
            // on Editor.
            if (name == "SendStringToExecute" || (type.Name == "Editor" && name is "Command" or "CommandAsync"))
                return Refused("snippets may not run AutoCAD commands; make the change through the API, in the run's transaction (ctx.Transaction)");
            // For example, DocumentCollection.Open is refused here, while Add on a LayerTable
            // passes on to the table rule further down.
            if (Array.IndexOf(DocumentTypes, type.Name) >= 0 && Array.IndexOf(DocumentLifecycle, name) >= 0)
                return Refused("snippets may not open, close or quit drawings or AutoCAD; ask the user to do it");

            // Host operations.
            if (type.Name == "Editor" && name is "SetCurrentView" or "SwitchToModelSpace" or "SwitchToPaperSpace")
                return new HostMemberClassification(HostMemberKind.HostOperation, "changes the view");
            // Only setting CurrentLayout counts; reading it stays unclassified.
            if (type.Name == "LayoutManager" && setter && name == "CurrentLayout")
                return new HostMemberClassification(HostMemberKind.HostOperation, "switches the current layout");

            // Writes.
            if (name == "SetSystemVariable") return Write("changes a system variable");
            // SetSystemVariable, matched just above, counts in any Autodesk namespace. Beyond it,
            // only namespaces ending in .DatabaseServices, Civil 3D's included, can yield a write.
            if (!ns.EndsWith(".DatabaseServices", StringComparison.Ordinal)) return null;
            // Any property setter there, such as Entity.Layer, counts as a write.
            if (setter) return Write("changes properties of drawing objects");
            // Matched by member name alone, whatever the type.
            if (DrawingWrites.TryGetValue(name, out var label)) return Write(label);
            // For example, LayerTable.Add (name ends in Table) or DBDictionary.SetAt (name
            // contains Dictionary).
            if ((name is "Add" or "Remove" or "SetAt") && (type.Name.EndsWith("Table", StringComparison.Ordinal) || type.Name.Contains("Dictionary")))
                return Write("adds or removes table or dictionary entries");
            // Every other DatabaseServices member, reads included, is left unclassified.
            return null;
        }

        /// <summary>Opening an object for write: any host call given an <c>OpenMode</c> that is
        /// ForWrite, or that is not a constant.</summary>
        internal static HostMemberClassification? ClassifyOperation(IOperation op)
        {
            // Property reads and other operations are ignored; only calls carry OpenMode
            // arguments.
            if (op is not IInvocationOperation call) return null;
            foreach (var arg in call.Arguments)
            {
                // Only parameters of type OpenMode from DatabaseServices are inspected; a
                // same-named type elsewhere is skipped.
                if (arg.Parameter?.Type is not INamedTypeSymbol { Name: "OpenMode" } mode || SymbolNames.NamespaceOf(mode) != Dbs)
                    continue;
                // ForWrite's constant is read from the enum symbol rather than written out here.
                var forWrite = mode.GetMembers("ForWrite").OfType<IFieldSymbol>().FirstOrDefault()?.ConstantValue;
                var value = arg.Value.ConstantValue;
                // GetObject(id, OpenMode.ForRead) has a constant other than ForWrite and is let
                // through. A mode held in a variable has no constant, so it counts as a write
                // because it cannot be proved to be a read.
                if (!value.HasValue || Equals(value.Value, forWrite))
                    return Write("opens objects for write");
            }
            // No OpenMode argument, or only constant non-ForWrite ones, leaves the call
            // unclassified.
            return null;
        }

        /// <summary>
        /// These shorthands keep each rule to one line; the label is what the approval card or the
        /// refusal shows.
        /// </summary>
        private static HostMemberClassification Write(string label) => new(HostMemberKind.Write, label);
        private static HostMemberClassification Refused(string label) => new(HostMemberKind.Refused, label);
    }
}
