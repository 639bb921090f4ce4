using System;
using System.Runtime.CompilerServices;
using SelleLix.PluginCore.Roslyn;

namespace SelleLix.AutoCADPlugin.Roslyn
{
    /// <summary>
    /// Safety and compile checks for snippets. When the engine is not the shadow copy, the
    /// isolated worker is asked first; otherwise the check runs in-process.
    /// </summary>
    public static class AcadRoslynEngine
    {
        /// <summary>Whether <paramref name="code"/> passes every safety pattern.</summary>
        public static SafetyResult CheckSafety(string code, out ScriptResult? engineFailure)
        {
            engineFailure = null;

            // The shadow copy never asks the worker, so it always checks in-process.
            if (!RoslynIsolation.IsShadowCopy)
            {
                var fromChild = RoslynIsolation.TryCheckSafety(code, AcadCodeExecutor.Isolation);
                // A null answer means the worker gave no verdict, so the check falls back to
                // running in-process.
                if (fromChild != null)
                    return fromChild;
            }
            // Only engine faults are caught here; any other exception reaches the caller.
            try
            {
                return CheckSafetyInProcess(code);
            }
            catch (Exception ex) when (ExecutorDiagnostics.IsEngineFault(ex))
            {
                engineFailure = AcadCodeExecutor.EngineFailure(ex, RoslynIsolation.Status);
                // The snippet is denied when the engine cannot start, and engineFailure carries
                // the details.
                return SafetyResult.Deny("(engine)", "the C# execution engine could not start");
            }
        }

        /// <summary>
        /// Compile-check <paramref name="code"/> without running it. <c>null</c> means it compiles,
        /// or that the isolated worker answered the check.
        /// </summary>
        public static ScriptResult? CheckCompile(string code, out ScriptResult? engineFailure)
        {
            engineFailure = null;

            if (!RoslynIsolation.IsShadowCopy
                && RoslynIsolation.TryCheckSafety(code, AcadCodeExecutor.Isolation) != null)
            {
                return null;
            }

            try
            {
                return CheckCompileInProcess(code);
            }
            catch (Exception ex) when (ExecutorDiagnostics.IsEngineFault(ex))
            {
                engineFailure = AcadCodeExecutor.EngineFailure(ex, RoslynIsolation.Status);
                // Null here does not mean the code compiled, so callers must check engineFailure
                // first.
                return null;
            }
        }

        // Kept out of line so the Roslyn types they reference are only resolved when the
        // in-process path is actually taken.

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static SafetyResult CheckSafetyInProcess(string code)
            => AcadCodeSafety.Check(code);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ScriptResult? CheckCompileInProcess(string code)
            => AcadCodeExecutor.CompileOnly(code);
    }
}
