using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using SelleLix.PluginCore.Roslyn;
using Xunit;

namespace SelleLix.Tests.PluginCore;

/// <summary>
/// This is the globals type each snippet compiles against. Snippets reach files through `files`, as
/// the refusal reasons below require.
/// </summary>
[ScriptSurface]
public sealed class SnippetGlobals
{
    public SnippetFiles? files;
}

public class SandboxTests
{
    private static readonly SandboxPolicy Policy = SandboxBaseline.CreatePolicy();

    /// <summary>
    /// Microsoft.CSharp is referenced so `dynamic` compiles and reaches the analyzer. The LoopGuard
    /// assembly is referenced so rewritten loops compile.
    /// </summary>
    private static readonly ScriptOptions Options = ScriptOptions.Default
        .WithReferences(typeof(object).Assembly, typeof(Enumerable).Assembly, typeof(Regex).Assembly,
            typeof(Microsoft.CSharp.RuntimeBinder.Binder).Assembly, typeof(LoopGuard).Assembly)
        .WithImports("System", "System.Linq", "System.Collections.Generic", "System.Text.RegularExpressions")
        .WithAllowUnsafe(true); // so that the analyzer, not the compiler, meets `unsafe`

    private static CheckedSnippet Check(string code) =>
        new SnippetChecker().Check(code, Options, typeof(SnippetGlobals), Policy);

    [Fact]
    public void Linq_regex_and_the_files_helper_pass_as_a_read()
    {
        // A read through `files` is allowed and is not classed as a write.
        var snippet = Check("var xs = new List<int> { 3, 1, 2 };\n" +
            "var text = files.ReadAllText(\"/tmp/a.txt\");\n" +
            "return string.Join(\",\", xs.OrderBy(x => x)) + Regex.IsMatch(text, \"a.\") + $\"{xs.Count}\";");
        Assert.True(snippet.Errors.IsEmpty);
        Assert.True(snippet.Safety.Allowed);
        Assert.False(snippet.Safety.IsWrite);
    }

    [Theory]
    [InlineData("return System.IO.File.ReadAllText(\"/etc/passwd\");", "System.IO.File.ReadAllText", "Use the `files` helper")]
    [InlineData("System.Diagnostics.Process.Start(\"sh\");", "System.Diagnostics.Process.Start", "process and diagnostics APIs")]
    [InlineData("new System.Threading.Thread(() => { }).Start();", "System.Threading.Thread.Start", "threads and tasks")]
    [InlineData("typeof(string).GetMethod(\"Trim\", new Type[0]).Invoke(\"a\", null);", "System.Reflection.MethodBase.Invoke", "may not load, create, read or invoke")]
    [InlineData("typeof(string).GetMethods(System.Reflection.BindingFlags.NonPublic);", "System.Type.GetMethods", "non-public members")]
    [InlineData("#r \"evil.dll\"\nreturn 1;", "#r", "loading assemblies")]
    [InlineData("unsafe { int x = 1; int* p = &x; }", "unsafe", "pointers are not allowed")]
    [InlineData("dynamic d = \"a\"; return d.Length;", "dynamic", "late-bound")]
    [InlineData("var f = new SelleLix.PluginCore.Roslyn.SnippetFiles(null);", "new SelleLix.PluginCore.Roslyn.SnippetFiles", "add-in internals")]
    [InlineData("return Environment.GetEnvironmentVariable(\"PATH\");", "System.Environment.GetEnvironmentVariable", "environment control")]
    public void Refused_with_the_token_and_a_reason(string code, string token, string reason)
    {
        // Every snippet here compiles, so the refusal comes from analysis. The token is the fully
        // qualified member or directive that was hit.
        var safety = Check(code).Safety;
        Assert.False(safety.Allowed);
        Assert.Equal(token, safety.MatchedToken);
        Assert.Contains(reason, safety.Reason);
    }

    [Fact]
    public void A_compile_error_comes_back_as_errors_and_the_checked_result_is_taken_once()
    {
        // A snippet that fails to compile gets no safety result, only compiler diagnostics.
        // Assigning a string to an int gives CS0029.
        var broken = Check("int x = \"text\";");
        Assert.Null(broken.Safety);
        Assert.Contains(broken.Errors, d => d.Id == "CS0029");

        var checker = new SnippetChecker();
        var checkedOne = checker.Check("return 1;", Options, typeof(SnippetGlobals), Policy);
        // Take returns the result of an earlier Check for the same code, options, globals and
        // policy, and does so once. The next Take checks again.
        Assert.Same(checkedOne, checker.Take("return 1;", Options, typeof(SnippetGlobals), Policy));
        var again = checker.Take("return 1;", Options, typeof(SnippetGlobals), Policy);
        Assert.NotSame(checkedOne, again);
        Assert.True(again.Safety.Allowed);
        // Another options object is another compilation: checked afresh.
        checker.Check("return 1;", Options, typeof(SnippetGlobals), Policy);
        // The options object is part of the key. Changing AllowUnsafe gives a fresh result.
        Assert.NotSame(checkedOne, checker.Take("return 1;", Options.WithAllowUnsafe(false), typeof(SnippetGlobals), Policy));
    }

    [Fact]
    public void Host_operations_alone_are_not_a_write()
    {
        // With no matched token, host operations alone are not a write, and the reason is the list
        // of those operations. With a token, its reason comes first and the host operations are
        // appended.
        var hostOps = SafetyResult.Classified("", "", new[] { "change the view" });
        Assert.False(hostOps.IsWrite);
        Assert.Equal("change the view", hostOps.Reason);
        var write = SafetyResult.Classified("Entity.Erase", "erase entities", new[] { "change the view" });
        Assert.True(write.IsWrite);
        Assert.Equal("Entity.Erase", write.MatchedToken);
        Assert.StartsWith("erase entities", write.Reason);
        Assert.Contains("change the view", write.Reason);
    }

    [Fact]
    public void A_guarded_runaway_loop_is_stopped_by_the_armed_loop_guard()
    {
        // There are four loops (for, foreach, do, while), so four LoopGuard.Check calls. The six
        // lines in give six lines out, so diagnostics keep the snippet's line numbers.
        var guarded = LoopGuardRewriter.GuardedOrOriginal(
            "int n = 0;\nfor (;;) n++;\nforeach (var c in \"ab\") { n++; }\ndo n++; while (false);\nwhile (true) { n++; }\nreturn n;", out var ok);
        Assert.True(ok);
        Assert.Equal(4, Regex.Matches(guarded, "LoopGuard.Check").Count);
        Assert.Equal(6, guarded.Split('\n').Length); // line numbers stay those of the snippet

        // Code without loops, and code that does not parse, come back unchanged with ok false.
        Assert.Equal("return 1;", LoopGuardRewriter.GuardedOrOriginal("return 1;", out ok));
        Assert.False(ok);
        Assert.Equal("while (", LoopGuardRewriter.GuardedOrOriginal("while (", out ok));
        Assert.False(ok);

        var script = CSharpScript.Create<object>(guarded, Options, typeof(SnippetGlobals));
        // The for (;;) never ends, so Check throws once the 200 ms budget passes. Disarm runs in
        // finally so the budget does not outlive this test.
        LoopGuard.Arm(TimeSpan.FromMilliseconds(200));
        try
        {
            Assert.Throws<SnippetTimeoutException>(() => script.RunAsync(new SnippetGlobals()).GetAwaiter().GetResult());
        }
        finally { LoopGuard.Disarm(); }
    }
}
