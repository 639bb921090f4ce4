namespace SelleLix.PluginCore.Roslyn;

/// <summary>
/// Per-thread wall-clock budget for dynamic user code. A thread is armed with a
/// deadline; snippet code calls <see cref="Check"/> at guarded back-edges, which
/// throws <see cref="SnippetTimeoutException"/> once the deadline has passed.
/// </summary>
public static class LoopGuard
{
    /// <summary>
    /// ThreadStatic gives each thread its own deadline, and new threads start unarmed.
    /// </summary>
    [ThreadStatic] private static long _deadline; // Stopwatch ticks; 0 = unarmed

    /// <summary>Arm the current thread with a budget measured from now.</summary>
    public static void Arm(TimeSpan budget) =>
        _deadline = System.Diagnostics.Stopwatch.GetTimestamp()
                  + (long)(budget.TotalSeconds * System.Diagnostics.Stopwatch.Frequency);

    public static void Disarm() => _deadline = 0;

    /// <summary>
    /// Suspend the current thread's deadline while the engine legitimately WAITS
    /// on something the snippet cannot cause, such as a file-access dialog. When
    /// the returned object is disposed, the thread's deadline moves forward by
    /// exactly the waited span.
    /// </summary>
    public static IDisposable Suspend()
    {
        return new Suspension();
    }

    private sealed class Suspension : IDisposable
    {
        private readonly long _started = System.Diagnostics.Stopwatch.GetTimestamp();
        private bool _done;

        public void Dispose()
        {
            // A second Dispose does nothing, so the waited span is never added twice.
            if (_done) return;
            _done = true;
            // The deadline is thread-static, so Dispose must run on the thread that called
            // Suspend. A thread disarmed during the wait stays disarmed.
            if (LoopGuard._deadline != 0)
                LoopGuard._deadline += System.Diagnostics.Stopwatch.GetTimestamp() - _started;
        }
    }

    /// <summary>
    /// Called from snippet code at guarded back-edges. No-op when unarmed
    /// (receipts, tests, anything forgetting to clean up) — an unguarded caller
    /// gets exactly the old behaviour, never a surprise timeout.
    /// </summary>
    public static void Check()
    {
        // The deadline is read once, so the zero test and the comparison both use the same value.
        long deadline = _deadline;
        if (deadline != 0 && System.Diagnostics.Stopwatch.GetTimestamp() > deadline)
            throw new SnippetTimeoutException();
    }
}

/// <summary>
/// The snippet exceeded its wall-clock budget. Distinct type so the agent can
/// tell "your snippet is slow or looping" from "your snippet crashed".
/// </summary>
public sealed class SnippetTimeoutException : Exception
{
    public SnippetTimeoutException() : base("snippet exceeded its execution budget") { }
}
