using System.Runtime.CompilerServices;
using AcadStandIn;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using SelleLix.AutoCADPlugin;
using SelleLix.AutoCADPlugin.Roslyn;
using Xunit;

namespace SelleLix.Tests.AddIn;

public class LoadTests
{
    [Fact]
    public void Netload_starts_the_add_in_once_per_process()
    {
        Acad.Load();
        Assert.Equal("autocad", SelleLix.PluginCore.Roslyn.HostFacts.Host);
        Assert.Equal("2026", PluginState.HostAcadVersion);
        Assert.Subset(new HashSet<string> { "SELLELIX", "SELLELIXDIAG", "SELLELIXPLOTLAYOUT", "SELLELIXAGENTAPPLY" },
            Host.CommandNames.ToHashSet());

        // A second copy installed elsewhere (per-user and all-users installs) initialises nothing.
        var copy = Path.Combine(TestProfile.Root, "second-install", "SelleLix.AutoCADPlugin.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
        File.Copy(typeof(App).Assembly.Location, copy, true);
        ExtensionLoader.Load(copy);
        Assert.Equal(copy, AppDomain.CurrentDomain.GetData("SelleLix.AutoCAD.DuplicateSkipped"));
        Assert.Contains("duplicate copy : " + copy, Acad.Command(Acad.NewDrawing(), "SELLELIXDIAG"));
    }

    [Fact]
    public void Terminate_closes_open_undo_groups_and_a_closed_drawing_is_forgotten()
    {
        Acad.Load();
        var closing = Acad.NewDrawing();
        AgentUndoGroup.EnsureOpen(closing);
        closing.CloseAndDiscard();
        Assert.False(AgentUndoGroup.IsOpen(closing));

        var doc = Acad.NewDrawing();
        AgentUndoGroup.EnsureOpen(doc);
        AgentUndoGroup.EnsureOpen(doc); // one group per turn
        Host.RunLoop();
        Assert.Equal(1, Host.OpenUndoGroups(doc));

        Host.Shutdown();
        Host.RunLoop();
        Assert.Equal(0, Host.OpenUndoGroups(doc));
        Assert.False(AgentUndoGroup.IsOpen(doc));
        Assert.Equal(new[] { "_.UNDO _BEGIN ", "_.UNDO _END " }, Host.CommandHistory(doc));
        Acad.Load(); // AutoCAD starts again for the other tests
    }

    [Fact]
    public void Diagnostics_print_their_lines_and_civil_counts_on_a_civil_drawing()
    {
        Acad.Load();
        Assert.Contains("=== SelleLix diagnostics ===", Acad.DiagnosticsBeforeCivil);
        Assert.Contains("civil 3d       : not loaded", Acad.DiagnosticsBeforeCivil);

        var doc = Acad.NewDrawing();
        MakeCivil(doc.Database);
        var text = Acad.Command(doc, "SELLELIXDIAG");
        Assert.Contains("base url       : http://127.0.0.2", text);
        Assert.Contains("civil 3d       : loaded", text);
        Assert.Contains("civil alignments : 1", text);
        Assert.Contains("civil profiles : 1", text);
        Assert.Contains("civil surfaces : 1", text);
    }

    /// <summary>Out of line: naming a Civil 3D type loads the Civil stand-in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void MakeCivil(Database db)
    {
        var civil = CivilDrawing.Make(db);
        civil.Profile(civil.Alignment("Main St"), "Existing ground");
        civil.Surface("EG");
    }
}
