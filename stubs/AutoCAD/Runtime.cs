// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Runtime), written for running the add-in off AutoCAD.
namespace Autodesk.AutoCAD.Runtime;

/// <summary>The add-in's entry class: created and initialised at load, terminated at shutdown.</summary>
public interface IExtensionApplication
{
    void Initialize();
    void Terminate();
}

/// <summary>Marks a method as the command of that name.</summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class CommandMethodAttribute : Attribute
{
    public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
    public string GlobalName { get; }
}

/// <summary>The runtime class of a database object.</summary>
public class RXClass
{
    internal RXClass(string name, string dxfName, string appName) { Name = name; DxfName = dxfName; AppName = appName; }
    public string Name { get; }
    public string DxfName { get; }
    public string AppName { get; }
}

/// <summary>What NETLOAD does: loads an add-in assembly, initialises its extension application and
/// registers its commands.</summary>
public static class ExtensionLoader
{
    public static void Load(string fileName) => AcadStandIn.Host.NetLoad(fileName);
}
