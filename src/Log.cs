/*
 * Appends timestamped lines to a single file in the local application-data folder, with every
 * caller sharing one lock. Init must run first: until it sets the path, Info and Error write
 * nothing. Init deletes the file when it has grown past 512 KiB, and write errors are swallowed so
 * logging never throws into callers.
 */
using System.IO;

namespace TaskPreview;

/// <summary>
/// A plain file log. An interop window with no console is otherwise impossible to
/// debug — HWNDs, HRESULTs and thumbnail rectangles all vanish into nothing.
/// Logging is cheap and bounded: it never blocks the UI for longer than one append.
/// </summary>
internal static class Log
{
    public static string Directory { get; private set; } = string.Empty;
    private static string _path = string.Empty;
    private static readonly object Gate = new();
    private const long MaxBytes = 512 * 1024;

    public static void Init()
    {
        Directory = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TaskPreview");
        // CreateDirectory is outside any try, so a failure here reaches the caller of Init.
        System.IO.Directory.CreateDirectory(Directory);
        _path = System.IO.Path.Combine(Directory, "taskpreview.log");

        try
        {
            var fi = new FileInfo(_path);
            if (fi.Exists && fi.Length > MaxBytes) fi.Delete();
        }
        catch { }

        Info($"--- session start, pid {Environment.ProcessId}, {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version} ---");
    }

    public static void Info(string message) => Write(message);

    public static void Error(string message) => Write("ERROR " + message);

    private static void Write(string message)
    {
        if (string.IsNullOrEmpty(_path)) return;
        try
        {
            // The lock serializes appends from the UI thread and from the unhandled-exception
            // handlers, which may run on other threads.
            lock (Gate)
                File.AppendAllText(_path, $"{DateTime.Now:HH:mm:ss.fff}  {message}{Environment.NewLine}");
        }
        catch { }
    }
}
