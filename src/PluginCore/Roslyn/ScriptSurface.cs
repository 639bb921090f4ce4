using System;

namespace SelleLix.PluginCore.Roslyn
{
  /// <summary>
  /// Marks a type as part of the surface exposed to scripts.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
  public sealed class ScriptSurfaceAttribute : Attribute { }
}
