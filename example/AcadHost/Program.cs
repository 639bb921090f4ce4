// Example host: plays AutoCAD's command line for the add-in, over the AutoCAD stand-in (stubs/AutoCAD).
// It starts a session with one new drawing, loads the add-in DLL from its build output as NETLOAD does,
// then reads command names at a `Command:` prompt, sends each to the drawing in front, runs the host loop
// until its work is done and prints what the editor wrote and any alert. End of input or QUIT unloads the
// add-in (Terminate). Optional argument: the add-in DLL to load instead of the built one.
using System.Reflection;
using AcadStandIn;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

var addIn = args.Length > 0 ? args[0]
    : Assembly.GetEntryAssembly()!.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "AcadHost.AddInPath").Value!;
var docs = Application.DocumentManager;
var doc = docs.Add("acad.dwt");
int written = 0, alerts = 0;

Console.WriteLine($"Command: NETLOAD {addIn}");
ExtensionLoader.Load(addIn);
Show();

while (true)
{
    Console.Write("Command: ");
    var name = Console.ReadLine()?.Trim();
    if (name is null) { Console.WriteLine(); break; }
    if (Console.IsInputRedirected) Console.WriteLine(name);
    if (name.Equals("QUIT", StringComparison.OrdinalIgnoreCase)) break;
    if (name.Length == 0) continue;
    doc.SendStringToExecute(name + " ", true, false, true);
    Host.RunLoop();
    Show();
}
Host.Shutdown();
Show();

// What the editor wrote and the alerts shown since the last call.
void Show()
{
    var text = Host.EditorText(doc);
    if (text.Length > written) Console.WriteLine(text[written..].TrimStart('\n'));
    written = text.Length;
    for (; alerts < Host.Alerts.Count; alerts++) Console.WriteLine("** Alert: " + Host.Alerts[alerts]);
}
