using System.IO;

namespace SelleLix.PluginCore.Roslyn;

/// <summary>Sends <c>Console.Out</c> to a buffer until disposed; the previous writer is then restored.</summary>
public sealed class ConsoleCapture : IDisposable
{
    private readonly TextWriter _previous = Console.Out;
    private readonly StringWriter _buffer = new();
    private bool _done;

    private ConsoleCapture() => Console.SetOut(_buffer);

    public static ConsoleCapture Begin() => new();

    /// <summary>What was written so far.</summary>
    public string Text => _buffer.ToString();

    public void Dispose()
    {
        if (_done) return;
        _done = true;
        Console.SetOut(_previous);
    }
}
