using System.IO;

namespace SelleLix.PluginCore;

/// <summary>
/// The add-in's log, <c>%APPDATA%\SelleLix\debug.log</c> (the file SELLELIXDIAG names and support
/// asks for). One timestamped line per call, with level and category. Thread-safe, and it never
/// throws: logging must not break its caller.
/// </summary>
public static class PluginLog
{
    private static readonly object Gate = new();

    public static string LogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelleLix", "debug.log");

    public static void Debug(string category, string message) => Log("DEBUG", category, message);
    public static void Info(string category, string message) => Log("INFO", category, message);
    public static void Warn(string category, string message) => Log("WARN", category, message);

    /// <summary>An error, with the exception's type, message and stack when there is one.</summary>
    public static void Error(string category, string message, Exception? ex = null) =>
        Log("ERROR", category, ex == null ? message
            : message + " — " + ex.GetType().FullName + ": " + ex.Message + Environment.NewLine + ex.StackTrace);

    /// <summary>Appends <paramref name="line"/> as given.</summary>
    public static void Write(string line) => Append(line);

    private static void Log(string level, string category, string message) =>
        Append($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{category}] {message}");

    private static void Append(string line)
    {
        try
        {
            var path = LogPath;
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, line + Environment.NewLine);
            }
        }
        catch
        {
            // The log is best effort: a full disk or a locked file must not fail the caller.
        }
    }
}
