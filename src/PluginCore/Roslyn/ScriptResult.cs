/*
 * An immutable outcome of running a script, built only through the three factories. Error and
 * EngineFailure both set IsError, so only IsEngineFailure tells them apart.
 */
namespace SelleLix.PluginCore.Roslyn
{
  public sealed class ScriptResult
  {
    public string Output { get; private set; } = "";
    public bool IsError { get; private set; }

    /// <summary>
    /// The engine itself failed, as opposed to the script faulting.
    /// </summary>
    public bool IsEngineFailure { get; private set; }

    /// <summary>
    /// A null argument becomes an empty Output.
    /// </summary>
    public static ScriptResult Ok(string output) => new() { Output = output ?? "", IsError = false };
    public static ScriptResult Error(string message) => new() { Output = message ?? "", IsError = true };
    public static ScriptResult EngineFailure(string message) => new() { Output = message ?? "", IsError = true, IsEngineFailure = true };
  }
}
