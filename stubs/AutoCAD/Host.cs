// Stand-in for AutoCAD's .NET API: the host's own side (add-in loading, command line, host loop), written
// for running the add-in off AutoCAD. Tests and the example host drive the stand-in through this class.
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcadStandIn;

public static class Host
{
    private static readonly List<IExtensionApplication> Loaded = new();
    private static readonly Dictionary<string, MethodInfo> Commands = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> Reported = new();
    internal static readonly List<string> AlertsShown = new();

    /// <summary>Every alert shown with ShowAlertDialog, in order.</summary>
    public static IReadOnlyList<string> Alerts => AlertsShown;

    /// <summary>The command names the loaded add-ins registered.</summary>
    public static IReadOnlyCollection<string> CommandNames => Commands.Keys;

    /// <summary>Everything written to the drawing's editor.</summary>
    public static string EditorText(Document doc) => doc.Editor.Written.ToString();

    /// <summary>Every string sent to the drawing with SendStringToExecute, in order.</summary>
    public static IReadOnlyList<string> CommandHistory(Document doc) => doc.History;

    /// <summary>How many UNDO groups are open (begun and not yet ended) in the drawing.</summary>
    public static int OpenUndoGroups(Document doc) => doc.UndoGroups;

    /// <summary>NETLOAD: loads the assembly (a second copy from another path in its own load context),
    /// creates and initialises its extension application, and registers its commands.</summary>
    internal static void NetLoad(string fileName)
    {
        var path = Path.GetFullPath(fileName);
        var name = AssemblyName.GetAssemblyName(path).Name;
        var loaded = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToList();
        var asm = loaded.FirstOrDefault(a => string.Equals(a.Location, path, StringComparison.OrdinalIgnoreCase))
            ?? (loaded.Any(a => a.GetName().Name == name)
                ? new AssemblyLoadContext(path).LoadFromAssemblyPath(path)
                : Assembly.LoadFrom(path));

        Type[] types;
        try { types = asm.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types.OfType<Type>().ToArray(); }

        foreach (var t in types.Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var app = (IExtensionApplication)Activator.CreateInstance(t)!;
            Loaded.Add(app);
            try { app.Initialize(); }
            catch (Exception ex) { Report($"{t.Name}.Initialize", ex); }
        }
        foreach (var t in types)
        {
            MethodInfo[] methods;
            try { methods = t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly); }
            catch (Exception) { continue; }
            foreach (var m in methods)
                foreach (var c in m.GetCustomAttributes<CommandMethodAttribute>())
                    if (!Commands.TryAdd(c.GlobalName, m) && Commands[c.GlobalName] != m)
                        Console.Error.WriteLine($"[AutoCAD stand-in] command {c.GlobalName} is already defined; {path} does not redefine it.");
        }
    }

    /// <summary>AutoCAD shutting down: terminates the loaded add-ins (last loaded first) and forgets their commands.</summary>
    public static void Shutdown()
    {
        for (int i = Loaded.Count - 1; i >= 0; i--)
        {
            try { Loaded[i].Terminate(); }
            catch (Exception ex) { Report($"{Loaded[i].GetType().Name}.Terminate", ex); }
        }
        Loaded.Clear();
        Commands.Clear();
    }

    /// <summary>The host loop: runs the strings queued on the drawing in front and raises Idle, until an
    /// Idle leaves no more work queued.</summary>
    public static void RunLoop()
    {
        for (int round = 0; round < 100; round++)
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            while (doc != null && !doc.IsDisposed && doc.Pending.TryDequeue(out var text)) Execute(doc, text);
            AcApp.RaiseIdle();
            if (AcApp.DocumentManager.MdiActiveDocument is not { Pending.Count: > 0 }) return;
        }
    }

    /// <summary>The command line: each word names a command (a leading "_" or "." is dropped). The add-ins'
    /// commands run; UNDO takes BEGIN or END as its option; any other name is unknown here.</summary>
    private static void Execute(Document doc, string text)
    {
        var words = text.Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < words.Length; i++)
        {
            var name = words[i].TrimStart('_', '.');
            if (Commands.TryGetValue(name, out var m)) Run(doc, name, m);
            else if (name.Equals("UNDO", StringComparison.OrdinalIgnoreCase) && i + 1 < words.Length)
            {
                var option = words[++i].TrimStart('_').ToUpperInvariant();
                if (option == "BEGIN") doc.UndoGroups++;
                else if (option == "END" && doc.UndoGroups > 0) doc.UndoGroups--;
            }
            else doc.Editor.WriteMessage($"\nUnknown command \"{name.ToUpperInvariant()}\".  Press F1 for help.");
        }
    }

    /// <summary>A static command runs as is; an instance command on one object of its class per drawing.</summary>
    private static void Run(Document doc, string name, MethodInfo m)
    {
        try
        {
            object? target = null;
            if (!m.IsStatic && !doc.CommandObjects.TryGetValue(m.DeclaringType!, out target))
                doc.CommandObjects[m.DeclaringType!] = target = Activator.CreateInstance(m.DeclaringType!, true)!;
            m.Invoke(target, null);
        }
        catch (TargetInvocationException ex) { Report("command " + name, ex.InnerException ?? ex); }
        catch (Exception ex) { Report("command " + name, ex); }
    }

    /// <summary>Raises an event handler by handler, as AutoCAD does: a handler that throws is reported and the others still run.</summary>
    internal static void Raise<T>(T? handlers, Action<T> call) where T : Delegate
    {
        if (handlers is null) return;
        foreach (var h in handlers.GetInvocationList().Cast<T>())
        {
            try { call(h); }
            catch (Exception ex) { Report($"handler {h.Method.DeclaringType?.Name}.{h.Method.Name}", ex); }
        }
    }

    /// <summary>Prints an exception that escaped into AutoCAD, once per place and message.</summary>
    private static void Report(string where, Exception ex)
    {
        if (Reported.Add(where + "|" + ex.GetType().FullName + "|" + ex.Message))
            Console.Error.WriteLine($"[AutoCAD stand-in] {where} threw {ex.GetType().Name}: {ex.Message}");
    }
}
