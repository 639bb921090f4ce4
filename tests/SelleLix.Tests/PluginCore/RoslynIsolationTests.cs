using System.Runtime.Loader;
using SelleLix.PluginCore.Roslyn;
using Xunit;

namespace SelleLix.Tests.PluginCore;

/// <summary>An executor and a checker for the isolation to load: each says where it ran.</summary>
public static class IsolatedEngine
{
    /// <summary>
    /// MatchedToken carries the name of the load context that loaded SafetyResult. The test can
    /// then see that the checker ran in the isolated context.
    /// </summary>
    public static SafetyResult Check(string code) =>
        SafetyResult.Deny(AssemblyLoadContext.GetLoadContext(typeof(SafetyResult).Assembly)!.Name!, "checked " + code);

    /// <summary>
    /// This echoes its arguments and whether it sees itself as shadow-copied. status is the
    /// caller's text about where it loaded from.
    /// </summary>
    public static ScriptResult Run(string code, string arg, int? timeoutSeconds, string status) =>
        ScriptResult.Error($"{code} {arg} {timeoutSeconds} shadow={RoslynIsolation.IsShadowCopy} caller: {status}");
}

public class RoslynIsolationTests
{
    private const string Engine = "SelleLix.Tests.PluginCore.IsolatedEngine";

    [Fact]
    public void Enabled_isolation_runs_the_named_checker_and_executor_in_their_own_context()
    {
        var off = new IsolationConfig(false, Engine, "Run", Engine, "Check");
        // With isolation disabled, both calls return null and the work stays with the caller.
        Assert.Null(RoslynIsolation.TryCheckSafety("x", off));
        Assert.Null(RoslynIsolation.TryRun("x", new object?[] { "a" }, 5, off));

        var on = off with { DefaultEnabled = true };
        var safety = RoslynIsolation.TryCheckSafety("snippet", on);
        Assert.NotNull(safety);
        Assert.False(safety!.Allowed);
        Assert.Equal("SelleLix.Roslyn", safety.MatchedToken);
        Assert.Equal("checked snippet", safety.Reason);

        var run = RoslynIsolation.TryRun("code", new object?[] { "arg" }, 7, on);
        Assert.NotNull(run);
        Assert.True(run!.IsError);
        Assert.False(run.IsEngineFailure);
        // Inside the isolated context IsShadowCopy reads true. In the test's own context it stays
        // false, because each context holds its own copy of the static.
        Assert.StartsWith("code arg 7 shadow=True caller: isolated context loaded from", run.Output);
        Assert.False(RoslynIsolation.IsShadowCopy);
    }

    [Fact]
    public void An_isolated_engine_that_cannot_start_is_an_engine_failure_with_its_cause()
    {
        // A type name that cannot be loaded makes the isolated engine fail to start.
        var missing = new IsolationConfig(true, "SelleLix.Tests.PluginCore.NoSuchEngine", "Run", "SelleLix.Tests.PluginCore.NoSuchEngine", "Check");
        var run = RoslynIsolation.TryRun("code", Array.Empty<object?>(), null, missing);
        Assert.True(run!.IsEngineFailure);
        Assert.Contains("TypeLoadException", run.Output);
        Assert.Null(RoslynIsolation.TryCheckSafety("code", missing)); // the caller checks in-process
        // Status records which step failed and the exception type.
        Assert.StartsWith("isolated engine failed (check): TypeLoadException", RoslynIsolation.Status);
    }
}
