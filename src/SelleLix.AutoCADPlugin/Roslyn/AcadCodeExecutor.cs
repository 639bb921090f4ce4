/*
 * Runs C# snippets against a live AutoCAD document. Run hands the snippet to the isolated worker
 * unless this is the shadow copy, and falls back to RunInProcess when the worker is unavailable or
 * reports an engine failure. RunInProcess takes cached script options, compiles and safety-checks
 * the snippet through AcadCodeSafety.Snippets, and applies the read/write gate. It may swap in a
 * loop-guarded recompile, then executes inside a transaction with console capture and a time
 * budget. The cached options and their key are shared state, rebuilt when the loaded Civil
 * assemblies change. CompileOnly runs the checks without executing, and EngineFailure turns
 * startup faults into a diagnostic result.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using SelleLix.AutoCADPlugin.Drawing;
using SelleLix.PluginCore.Roslyn;
using SelleLix.PluginCore.Wpf;

namespace SelleLix.AutoCADPlugin.Roslyn
{
    /// <summary>
    /// Compiles and runs a C# source snippet against a live AutoCAD document using
    /// CSharpScript. The snippet has access to <c>doc</c>, <c>db</c>, <c>ed</c>, <c>ctx</c>
    /// and <c>files</c>. Its return value and anything it writes to the console are returned
    /// together.
    ///
    /// Scripts run inside a <see cref="Transaction"/>; it is committed only for an approved
    /// write run and aborted otherwise.
    /// </summary>
    public static class AcadCodeExecutor
    {
        /// <summary>
        /// Used when the caller passes no timeout. The one value sets both the cancellation token's
        /// deadline and the loop guard's budget.
        /// </summary>
        private const int DefaultTimeoutSeconds = 30;

        /// <summary>
        /// Cached options reused across runs; valid only while _optionsKey matches the current
        /// Civil assembly key computed in GetOptions.
        /// </summary>
        private static ScriptOptions? _options;

        internal static ScriptOptions GetOptions()
        {
            var civil = CivilAssemblies.Loaded();
            // The key joins the simple names in the order Loaded returns them, so assemblies named
            // A and B give "A|B". Adding, removing or reordering assemblies changes the key and
            // forces a rebuild.
            var key = string.Join("|", civil.Select(a => a.GetName().Name));

            // Rebuilds on the first call, or when Civil assemblies were loaded or unloaded since
            // the last build, so the references and imports match what is loaded now.
            if (_options == null || key != _optionsKey)
            {
                _options = BuildOptions(civil);
                _optionsKey = key;
            }
            return _options;
        }

        private static ScriptOptions BuildOptions(IReadOnlyList<Assembly> civil)
        {
            // Each typeof picks the assembly that defines that type, giving the script compiler
            // the core library, LINQ, collections, the AutoCAD database and application APIs, and
            // PluginCore.
            Assembly[] coreAssemblies =
            {
                typeof(object).Assembly,                                    // System.Private.CoreLib
                typeof(System.Linq.Enumerable).Assembly,                    // System.Linq
                typeof(System.Collections.Generic.HashSet<int>).Assembly,   // System.Collections
                typeof(Database).Assembly,                                  // acdbmgd (Autodesk.AutoCAD.DatabaseServices)
                typeof(Document).Assembly,                                  // accoremgd (Autodesk.AutoCAD.ApplicationServices)
                typeof(LoopGuard).Assembly,                                 // PluginCore
            };

            // Snippets get AcadSafetyRules.ScriptImports as implicit usings, and unsafe code is
            // rejected at compile time.
            var options = ScriptOptions.Default
                .WithReferences(coreAssemblies)
                .WithImports(AcadSafetyRules.ScriptImports)
                .WithAllowUnsafe(false);

            // Civil 3D's managed assemblies are only referenced when they are loaded.
            return civil.Count == 0
                ? options
                : options
                    .AddReferences(civil.Select(a => MetadataReference.CreateFromFile(a.Location)))
                    .AddImports(AcadSafetyRules.CivilImports);
        }

        /// <summary>
        /// Compile <paramref name="code"/> and run it against <paramref name="doc"/>. Write snippets
        /// require <paramref name="isWriteRun"/>.
        ///
        /// When the engine is not the shadow copy, the isolated worker is tried first; its result is
        /// returned unless it reports an engine failure, in which case the snippet runs in-process.
        /// </summary>
        public static ScriptResult Run(string code, Document doc, bool isWriteRun, int? timeoutSeconds = null)
        {
            // Blank or whitespace-only code is rejected before either the worker or the compiler
            // is touched.
            if (string.IsNullOrWhiteSpace(code)) return ScriptResult.Error("Empty script.");

            string? workerNote = null;

            if (!RoslynIsolation.IsShadowCopy)
            {
                // doc and isWriteRun travel as the argument array; Isolation names the target type
                // and method by string.
                var workerResult = RoslynIsolation.TryRun(code, new object?[] { doc, isWriteRun }, timeoutSeconds, Isolation);

                // The property pattern matches only a non-null result whose IsEngineFailure is
                // false. Snippet errors and refusals from the worker are returned as they are. A
                // null result or an engine failure falls through to in-process execution.
                if (workerResult is { IsEngineFailure: false })
                    return workerResult;

                // Keeps the worker's failure text, or the isolation status when TryRun returned
                // null, so an in-process engine failure can report why isolation was not used.
                workerNote = workerResult?.Output ?? RoslynIsolation.Status;
            }

            // In-process execution.
            try
            {
                return RunInProcess(code, doc, isWriteRun, timeoutSeconds, workerNote);
            }
            catch (Exception ex) when (ExecutorDiagnostics.IsEngineFault(ex))
            {
                return EngineFailure(ex, workerNote);
            }
        }

        /// <summary>
        /// The in-process engine: the snippet is safety-checked, loop-guarded where possible, and run
        /// inside a transaction on the calling thread.
        /// </summary>
        public static ScriptResult RunInProcess(string code, Document doc, bool isWriteRun,
            int? timeoutSeconds, string? isolationNote)
        {
            // Repeated here because RunInProcess is public and is also named in Isolation, so it
            // can be entered without going through Run.
            if (string.IsNullOrWhiteSpace(code)) return ScriptResult.Error("Empty script.");

            ScriptOptions? options;
            try
            {
                options = GetOptions();
            }
            catch (Exception ex)
            {
                // Any failure while building options counts as an engine failure, whatever its
                // type, because nothing can compile without them.
                return EngineFailure(ex, isolationNote);
            }

            CheckedSnippet snippet;
            try
            {
                // Take compiles and runs the safety analysis. A null Safety later means
                // compilation stopped with errors before analysis.
                snippet = AcadCodeSafety.Snippets.Take(code, options, typeof(AcadGlobals), AcadSafetyRules.Policy);
            }
            catch (Exception ex) when (ExecutorDiagnostics.IsEngineFault(ex))
            {
                return EngineFailure(ex, isolationNote);
            }
            catch (Exception ex)
            {
                // Anything other than an engine fault during analysis refuses the snippet rather
                // than running it unchecked.
                PluginLog.Error("RoslynExec", "compile / sandbox analysis threw — refusing", ex);
                return ScriptResult.Error($"Refused: the snippet could not be compiled and safety-checked ({ex.GetType().Name}: {ex.Message}).");
            }

            if (snippet.Safety == null)
                return CompileErrorResult(snippet.Errors);

            var safety = snippet.Safety;
            // An allowed verdict without a compiled script is also refused, so the execution path
            // below always has a script.
            if (!safety.Allowed || snippet.Script == null)
                return Refused(safety);

            // Read-vs-write gate: a write-classified snippet runs only when the user approved it.
            if (safety.IsWrite && !isWriteRun)
                return ScriptResult.Error($"Refused: this snippet modifies the drawing ({safety.Reason}) and the user has not approved it.");

            // Prefer the loop-guarded rewrite of the snippet; if it fails to compile, the original
            // script runs instead.
            Script<object?>? script = snippet.Script;
            // Returns the rewritten source and sets guarded when a loop guard was inserted;
            // otherwise it returns the original code and guarded is false.
            string executedSource = LoopGuardRewriter.GuardedOrOriginal(code, out bool guarded);
            if (guarded)
            {
                try
                {
                    // The guarded source is recompiled with the same options and globals type, so
                    // it sees the same identifiers as the checked snippet.
                    var guardedScript = CSharpScript.Create<object?>(
                        executedSource, options, typeof(AcadGlobals), null);
                    // Only error-severity diagnostics reject the guarded build; warnings still let
                    // it replace the original script.
                    if (!guardedScript.Compile().Any(d => d.Severity == DiagnosticSeverity.Error))
                        script = guardedScript;
                    else
                        PluginLog.Warn("RoslynExec", "guarded snippet failed to compile — running unguarded");
                }
                catch (Exception ex)
                {
                    PluginLog.Warn("RoslynExec", "guarded compile threw — running unguarded: " + ex.Message);
                }
            }

            var db = doc.Database;
            var ed = doc.Editor;

            // The same budget drives both the cancellation token and the loop guard.
            int timeout = timeoutSeconds ?? DefaultTimeoutSeconds;
            // With no timeout given, the token cancels after 30 seconds.
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeout));

            try
            {
                object? returnValue = null;
                Exception? runError = null;
                string captured = "";
                bool committed = false;
                // File-access prompts from the snippet's files object go through this dialog host,
                // parented to AutoCAD's main window or to no window when the handle is zero.
                var approvals = new ApprovalDialogs(MainWindowHandle());

                // Started before the globals so ctx can wrap it. The outer finally disposes it
                // after the inner finally has committed or aborted it.
                var tx = doc.TransactionManager.StartTransaction();
                try
                {
                    var gctx = new AcadGlobals
                    {
                        doc = doc,
                        db = db,
                        ed = ed,
                        ctx = new AcadScriptContext(tx, isWriteRun, db, ed),
                        files = new SnippetFiles(approvals.AskFileAccess),
                    };

                    // The script runs on this thread with no synchronization context, so its
                    // continuations do not get posted back to AutoCAD's main thread.
                    var previousContext = SynchronizationContext.Current;
                    // Cleared before arming the guard and restored in the finally, so AutoCAD's
                    // context comes back even when the script throws or times out.
                    SynchronizationContext.SetSynchronizationContext(null);
                    // Armed with the same budget as the token; disarmed in the finally on every
                    // exit path.
                    LoopGuard.Arm(TimeSpan.FromSeconds(timeout));
                    try
                    {
                        // Console output is captured only for the script's run. The capture is
                        // disposed when this block exits, before any catch runs.
                        using var capture = ConsoleCapture.Begin();
                        if (RoslynIsolation.IsShadowCopy)
                        {
                            // This path does not receive the cancellation token, so only the loop
                            // guard bounds its running time.
                            returnValue = RoslynIsolation.RunScriptInOwnContext(script!, gctx);
                        }
                        else
                        {
                            // Blocks the calling thread until the script finishes; cancellation
                            // surfaces here as OperationCanceledException.
                            var state = script!.RunAsync(gctx, cts.Token).GetAwaiter().GetResult();
                            returnValue = state.ReturnValue;
                        }
                        captured = capture.Text;

                        // Only write runs commit. If Commit throws, committed stays false and the
                        // finally still aborts.
                        if (isWriteRun)
                        {
                            tx.Commit();
                            committed = true;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // The finally still disarms the guard, restores the context and aborts, so
                        // nothing is committed on a timeout.
                        return ScriptResult.Error(
                            $"Script timed out after {timeout}s. Rewrite the snippet to bound the work " +
                            "(e.g. .Take(N) on an entity walk).");
                    }
                    catch (CompilationErrorException cee)
                    {
                        return ScriptResult.Error(
                            "Compile error during execution:\n" +
                            string.Join("\n", cee.Diagnostics.Select(FormatDiagnostic)));
                    }
                    catch (Exception ex)
                    {
                        // Unwraps one level, so an exception wrapped by the scripting layer,
                        // including SnippetTimeoutException, is examined as its inner cause.
                        runError = ex.InnerException ?? ex;
                    }
                    finally
                    {
                        LoopGuard.Disarm();
                        SynchronizationContext.SetSynchronizationContext(previousContext);
                        // Covers read runs, failures, timeouts and a Commit that threw. An
                        // exception from Abort is logged so it cannot hide the original result.
                        if (!committed)
                        {
                            try { tx.Abort(); }
                            catch (Exception ex) { PluginLog.Warn("RoslynExec", $"abort threw: {ex.Message}"); }
                        }
                    }

                    // The loop guard's stop is told apart from other runtime errors so the caller
                    // gets the budget message rather than a generic exception.
                    if (runError is SnippetTimeoutException)
                    {
                        PluginLog.Warn("RoslynExec", $"loop guard cancelled a runaway snippet at {timeout}s");
                        return ScriptResult.Error(
                            $"Script exceeded its {timeout}s execution budget and was stopped (AutoCAD is responsive again; " +
                            "no partial output is returned, and nothing was committed). Bound the work before retrying.");
                    }
                    if (runError != null)
                    {
                        PluginLog.Info("RoslynExec", $"runtime exception: {runError.GetType().Name}: {runError.Message}");
                        return ScriptResult.Error($"Runtime error: {runError.GetType().Name}: {runError.Message}" +
                            (isWriteRun ? " (the transaction was rolled back; nothing changed)" : ""));
                    }

                    // Example: console "hi\n" and return 42 give "hi\n---\n42". Only console text
                    // is trimmed, and a null return counts as no value.
                    var printed = returnValue?.ToString() ?? "";
                    var printedTrimmed = captured.TrimEnd();
                    var output = (printedTrimmed.Length, printed.Length) switch
                    {
                        ( > 0, > 0) => printedTrimmed + "\n---\n" + printed,
                        ( > 0, _) => printedTrimmed,
                        ( _, > 0) => printed,
                        _ => "(no output — snippet ran but didn't return a value or call Console.WriteLine)",
                    };
                    PluginLog.Info("RoslynExec", $"ok: write={isWriteRun} committed={committed} {output.Length} chars output");
                    return ScriptResult.Ok(output);
                }
                finally
                {
                    // Disposed after commit or abort, on every path out of the inner try,
                    // including early returns.
                    tx.Dispose();
                }
            }
            finally
            {
                cts.Dispose();
            }
        }

        /// <summary>
        /// The parent window handle for approval and file-access prompts, or zero when AutoCAD's
        /// main window is not available.
        /// </summary>
        private static IntPtr MainWindowHandle()
        {
            try
            {
                // A null main window yields the zero handle, as does any exception from the
                // lookup.
                return Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow?.Handle ?? default;
            }
            catch (Exception ex)
            {
                PluginLog.Warn("RoslynExec", "no AutoCAD main window for the approval dialog: " + ex.Message);
                return default;
            }
        }

        /// <summary>
        /// Compiles <paramref name="code"/> but does NOT run it. Returns null if it
        /// compiles cleanly; otherwise a ScriptResult describing the diagnostics.
        /// </summary>
        internal static ScriptResult? CompileOnly(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return ScriptResult.Error("Empty script.");
            // Called outside the try, so any exception from building options reaches the caller;
            // AcadRoslynEngine.CheckCompile turns engine faults into an engine-failure result.
            ScriptOptions options = GetOptions();

            try
            {
                var snippet = AcadCodeSafety.Snippets.Check(code, options, typeof(AcadGlobals), AcadSafetyRules.Policy);
                if (snippet.Safety == null)
                    return CompileErrorResult(snippet.Errors);

                var safety = snippet.Safety;
                if (!safety.Allowed) return Refused(safety);
                return null;
            }
            catch (Exception ex) when (!ExecutorDiagnostics.IsEngineFault(ex))
            {
                PluginLog.Error("RoslynExec", "compile check threw", ex);
                return ScriptResult.Error($"Compile error: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Reports that the execution engine could not start: logs the exception chain and the
        /// loaded and shipped Roslyn assemblies, files a diagnostic report once, and returns an
        /// engine-failure result describing the cause.
        /// </summary>
        internal static ScriptResult EngineFailure(Exception ex, string? isolationNote)
        {
            // The innermost exception gives the one-line cause in the result, while the full chain
            // goes to the log and report.
            var root = ex.GetBaseException();
            var isolation = isolationNote ?? RoslynIsolation.Status;
            var diagnostics =
                "Exception chain:"                          + Environment.NewLine + ExecutorDiagnostics.DescribeException(ex) + Environment.NewLine +
                "Loaded in this process:"                  + Environment.NewLine + ExecutorDiagnostics.DescribeLoadedRoslyn() + Environment.NewLine +
                "Shipped next to the add-in:"              + Environment.NewLine + ExecutorDiagnostics.DescribeShippedRoslyn() + Environment.NewLine +
                "Isolation: " + isolation;
            PluginLog.Error("RoslynExec", "execution engine failed to initialise" +
                Environment.NewLine + diagnostics, ex);

            // The report key separates failures in the shadow copy from failures in the main
            // engine.
            var report = ExecutorDiagnostics.ReportOnce(
                RoslynIsolation.IsShadowCopy ? "executor_init_failed_isolated" : "executor_init_failed",
                ex, diagnostics);

            return ScriptResult.EngineFailure(
                "Execution engine failed to initialise on this machine — the snippet was not compiled or run, and " +
                "every snippet will fail the same way for the rest of this AutoCAD session. " +
                $"Cause: {root.GetType().Name}: {root.Message} " +
                $"Loaded Roslyn: {ExecutorDiagnostics.SummarizeLoadedRoslyn()}. Isolation: {isolation}. " +
                "Diagnostic report " + report + " was sent to SelleLix. Restarting AutoCAD is the only local remedy; " +
                "if it recurs, another add-in's Roslyn build conflicts with this one and needs a plugin fix.");
        }

        /// <summary>Turn compile diagnostics into an actionable error result, or null if there are no errors.</summary>
        private static ScriptResult? CompileErrorResult(ImmutableArray<Diagnostic> diags)
        {
            // Warnings and info diagnostics are ignored. Returns null when none are errors.
            var errors = diags.Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
            if (errors.Count == 0)
                return null;

            var sb = new StringBuilder();
            sb.AppendLine("Compile errors:");
            // Caps the listing at ten; 13 errors print ten lines plus "… and 3 more".
            foreach (var d in errors.Take(10))
                sb.AppendLine(FormatDiagnostic(d));
            if (errors.Count > 10)
                sb.AppendLine($"… and {errors.Count - 10} more");
            return ScriptResult.Error(sb.ToString().TrimEnd());
        }

        private static ScriptResult Refused(SafetyResult safety)
        {
            PluginLog.Warn("RoslynExec", "refused: token=" + safety.MatchedToken + " reason=" + safety.Reason);
            return ScriptResult.Error("Refused: " + safety.Reason + ".");
        }

        private static string FormatDiagnostic(Diagnostic d)
        {
            var span = d.Location.GetLineSpan();
            // Roslyn positions are zero-based. Adding one gives 1-based display, so the first
            // character of the first line shows as (1,1).
            var line = span.StartLinePosition.Line + 1;
            var col = span.StartLinePosition.Character + 1;
            return $"  ({line},{col}) {d.Id}: {d.GetMessage()}";
        }

        /// <summary>
        /// Names RunInProcess and AcadCodeSafety.Check by type and method string. Run and
        /// AcadRoslynEngine pass it to the isolated worker.
        /// </summary>
        internal static readonly IsolationConfig Isolation = new IsolationConfig(
            false,
            "SelleLix.AutoCADPlugin.Roslyn.AcadCodeExecutor", "RunInProcess",
            "SelleLix.AutoCADPlugin.Roslyn.AcadCodeSafety", "Check");

        /// <summary>
        /// The Civil assembly key for which _options was last built, compared against the current
        /// key in GetOptions.
        /// </summary>
        private static string _optionsKey = "";
    }
}
