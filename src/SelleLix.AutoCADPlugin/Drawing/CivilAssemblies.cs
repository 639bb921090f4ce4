using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SelleLix.AutoCADPlugin.Drawing
{
    /// <summary>
    /// Civil 3D's managed API assemblies, as far as they are loaded in this process now. Plain
    /// AutoCAD loads none of them; Civil 3D loads them at start. Only reads what is loaded, so
    /// asking never binds a Civil 3D assembly.
    /// </summary>
    internal static class CivilAssemblies
    {
        private static readonly string[] Names = { "AeccDbMgd", "AecBaseMgd", "AeccPressurePipesMgd" };

        /// <summary>True when Civil 3D's core API (AeccDbMgd) is loaded.</summary>
        internal static bool IsLoaded => Loaded().Any(a => a.GetName().Name == "AeccDbMgd");

        /// <summary>The loaded Civil 3D API assemblies, one per name, in a fixed order.</summary>
        internal static IReadOnlyList<Assembly> Loaded() =>
            AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && Array.IndexOf(Names, a.GetName().Name) >= 0)
                .GroupBy(a => a.GetName().Name)
                .Select(g => g.First())
                .OrderBy(a => Array.IndexOf(Names, a.GetName().Name))
                .ToList();
    }
}
