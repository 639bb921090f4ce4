using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.CodeAnalysis.Scripting;

namespace SelleLix.PluginCore.Roslyn;

/// <summary>
/// Runs and checks snippets in an AssemblyLoadContext of their own, so the add-in's Roslyn build
/// cannot clash with another add-in's. SelleLix.* and Microsoft.CodeAnalysis* load privately from the
/// add-in's folder; everything else (the host's and the framework's assemblies) is shared from the
/// default context. Used only where the host's <see cref="IsolationConfig"/> enables it.
/// </summary>
public static class RoslynIsolation
{
    private const string ContextName = "SelleLix.Roslyn";
    private static readonly object Gate = new();
    private static AssemblyLoadContext? _context;
    private static string _status = "not started: snippets run in-process";

    /// <summary>Whether this copy of PluginCore was loaded into the isolation's own context.</summary>
    public static bool IsShadowCopy => AssemblyLoadContext.GetLoadContext(typeof(RoslynIsolation).Assembly)?.Name == ContextName;

    /// <summary>One line on the isolation's state, for reports.</summary>
    public static string Status => IsShadowCopy ? "running inside the isolated context" : _status;

    /// <summary>
    /// Runs the snippet through the isolated executor: null while isolation is off (the caller runs
    /// it in-process); an engine failure with the cause when the isolated engine cannot start.
    /// </summary>
    public static ScriptResult? TryRun(string code, object?[] args, int? timeoutSeconds, IsolationConfig config)
    {
        if (!config.DefaultEnabled) return null;
        try
        {
            var method = Resolve(config.ExecutorTypeName, config.ExecutorRunMethod);
            var callArgs = new object?[] { code }.Concat(args).Append(timeoutSeconds).Append(Status).ToArray();
            var result = method.Invoke(null, callArgs)
                ?? throw new InvalidOperationException($"{config.ExecutorTypeName}.{config.ExecutorRunMethod} returned no result");
            var output = Read<string>(result, "Output") ?? "";
            return Read<bool>(result, "IsEngineFailure") ? ScriptResult.EngineFailure(output)
                : Read<bool>(result, "IsError") ? ScriptResult.Error(output)
                : ScriptResult.Ok(output);
        }
        catch (Exception ex)
        {
            var cause = Failed("run", ex);
            return ScriptResult.EngineFailure($"The isolated C# engine could not start ({cause}); the snippet was not run there.");
        }
    }

    /// <summary>The isolated analyzer's verdict, or null while isolation is off, when the host has no
    /// analyzer, or when it cannot start (the caller then checks in-process).</summary>
    public static SafetyResult? TryCheckSafety(string code, IsolationConfig config)
    {
        if (!config.DefaultEnabled || string.IsNullOrEmpty(config.AnalyzerTypeName)) return null;
        try
        {
            var result = Resolve(config.AnalyzerTypeName, config.AnalyzerCheckMethod).Invoke(null, new object?[] { code })
                ?? throw new InvalidOperationException($"{config.AnalyzerTypeName}.{config.AnalyzerCheckMethod} returned no result");
            var token = Read<string>(result, "MatchedToken") ?? "";
            var reason = Read<string>(result, "Reason") ?? "";
            return Read<bool>(result, "Allowed")
                ? SafetyResult.Classified(Read<bool>(result, "IsWrite") ? token : "", reason, Array.Empty<string>())
                : SafetyResult.Deny(token, reason);
        }
        catch (Exception ex)
        {
            Failed("check", ex);
            return null;
        }
    }

    /// <summary>Runs the script to its end inside this copy's context (contextual reflection), so what
    /// it loads resolves here, and returns its value.</summary>
    public static object? RunScriptInOwnContext(Script<object?> script, object globals)
    {
        var own = AssemblyLoadContext.GetLoadContext(typeof(RoslynIsolation).Assembly) ?? AssemblyLoadContext.Default;
        using (own.EnterContextualReflection())
            return script.RunAsync(globals).GetAwaiter().GetResult().ReturnValue;
    }

    /// <summary>The static method <paramref name="methodName"/> of <paramref name="typeName"/>, loaded in
    /// the isolated context from the assembly the type's namespace names in the add-in's folder.</summary>
    private static MethodInfo Resolve(string typeName, string methodName)
    {
        var dir = Path.GetDirectoryName(typeof(RoslynIsolation).Assembly.Location) ?? "";
        var context = Context(dir);
        var parts = typeName.Split('.');
        for (int i = parts.Length - 1; i > 0; i--)
        {
            var path = Path.Combine(dir, string.Join(".", parts, 0, i) + ".dll");
            if (!File.Exists(path)) continue;
            var type = context.LoadFromAssemblyName(new AssemblyName(Path.GetFileNameWithoutExtension(path))).GetType(typeName, throwOnError: true)!;
            return type.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                ?? throw new MissingMethodException(typeName, methodName);
        }
        throw new FileNotFoundException($"no assembly for {typeName} in {dir}");
    }

    private static AssemblyLoadContext Context(string dir)
    {
        lock (Gate)
        {
            if (_context == null)
            {
                _context = new IsolationContext(dir);
                _status = "isolated context loaded from " + dir;
                PluginLog.Info("RoslynIsolation", _status);
            }
            return _context;
        }
    }

    private static string Failed(string what, Exception ex)
    {
        var cause = (ex as TargetInvocationException)?.InnerException ?? ex;
        var text = cause.GetType().Name + ": " + cause.Message;
        _status = $"isolated engine failed ({what}): {text}";
        PluginLog.Error("RoslynIsolation", _status, cause);
        return text;
    }

    private static T? Read<T>(object result, string property) => (T?)result.GetType().GetProperty(property)?.GetValue(result);

    private sealed class IsolationContext : AssemblyLoadContext
    {
        private readonly string _dir;

        public IsolationContext(string dir) : base(ContextName) => _dir = dir;

        protected override Assembly? Load(AssemblyName name)
        {
            var simple = name.Name ?? "";
            if (!simple.StartsWith("SelleLix.", StringComparison.Ordinal)
                && !simple.StartsWith("Microsoft.CodeAnalysis", StringComparison.Ordinal))
                return null; // shared from the default context
            var path = Path.Combine(_dir, simple + ".dll");
            return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
        }
    }
}
