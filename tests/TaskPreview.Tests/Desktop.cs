using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaskPreview.Tests;

/// <summary>
/// A fresh Xvfb display (optionally with trayer) and a fresh home for one test, with the built
/// TaskPreview.exe run on it under Mono the way the README's start command runs it.
/// </summary>
internal sealed class Desktop : IDisposable
{
    private static int _next;
    private readonly List<Process> _processes = new();
    public string Display { get; }
    public string Home { get; } = Path.Combine(Path.GetTempPath(), "tp-home-" + Guid.NewGuid().ToString("N"));
    public static string Bin => AppDomain.CurrentDomain.BaseDirectory;
    public string LogText => ReadOrEmpty(Path.Combine(Home, ".local/share/TaskPreview/taskpreview.log"));
    public string SettingsPath => Path.Combine(Home, ".config/TaskPreview/settings.json");

    public Desktop(bool display = true, bool composite = true, bool tray = false)
    {
        Directory.CreateDirectory(Home);
        Display = ":" + (300 + Process.GetCurrentProcess().Id % 200 + 200 * (Interlocked.Increment(ref _next) % 8));
        if (!display) return;
        var args = $"{Display} -screen 0 1280x800x24 -nolisten tcp" + (composite ? "" : " -extension Composite");
        _processes.Add(Process.Start(new ProcessStartInfo("Xvfb", args) { UseShellExecute = false, RedirectStandardError = true })!);
        WaitFor(() => File.Exists("/tmp/.X11-unix/X" + Display.Substring(1)), "Xvfb " + Display);
        if (tray) Launch("trayer", "--edge", "top", "--align", "right", "--widthtype", "pixel", "--width", "120", "--height", "24");
    }

    private ProcessStartInfo Info(string file, IEnumerable<string> args)
    {
        var info = new ProcessStartInfo(file, string.Join(" ", args.Select(Quote)))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Home,
        };
        info.EnvironmentVariables["DISPLAY"] = Display;
        info.EnvironmentVariables["HOME"] = Home;
        info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
        info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, ".local/share");
        return info;
    }

    private static string Quote(string a) => a.Length > 0 && a.All(c => char.IsLetterOrDigit(c) || "-_./:,=+".Contains(c)) ? a : "\"" + a.Replace("\"", "\\\"") + "\"";

    /// <summary>Starts an X program (xclock, xterm …) and waits until it has a window.</summary>
    public Process Launch(string program, params string[] args)
    {
        var p = Process.Start(Info(program, args))!;
        _processes.Add(p);
        WaitFor(() => Tool("xdotool", "search", "--pid", p.Id.ToString()).Trim().Length > 0 || program == "trayer" && Tool("xdotool", "search", "--class", "trayer").Length > 0, program);
        return p;
    }

    /// <summary>The top-level window id of a launched program.</summary>
    public long WindowOf(Process p) =>
        Tool("xdotool", "search", "--onlyvisible", "--pid", p.Id.ToString()).Split('\n').Where(s => s.Length > 0).Select(long.Parse).Min();

    /// <summary>The tray panel's windows: trayer's own one, and one more for each embedded icon.</summary>
    public string TrayPanel() => Tool("xwininfo", "-children", "-id", Tool("xdotool", "search", "--name", "^panel$").Trim());

    /// <summary>Runs TaskPreview.exe to its end and returns what it printed.</summary>
    public string Run(params string[] args)
    {
        using var p = Process.Start(Info("mono", new[] { Path.Combine(Bin, "TaskPreview.exe") }.Concat(args)))!;
        var output = p.StandardOutput.ReadToEndAsync();
        Assert.True(p.WaitForExit(60000), "TaskPreview did not end");
        return output.Result;
    }

    /// <summary>Starts TaskPreview.exe and leaves it running until the desktop is disposed.</summary>
    public Process Start(params string[] args)
    {
        var p = Process.Start(Info("mono", new[] { Path.Combine(Bin, "TaskPreview.exe") }.Concat(args)))!;
        _processes.Add(p);
        return p;
    }

    /// <summary>Runs a command on this display and returns its output ("" when it fails).</summary>
    public string Tool(string program, params string[] args)
    {
        using var p = Process.Start(Info(program, args))!;
        var output = p.StandardOutput.ReadToEndAsync();
        p.WaitForExit(20000);
        return output.Result;
    }

    public static void WaitFor(Func<bool> condition, string what, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out waiting for " + what);
            Thread.Sleep(100);
        }
    }

    private static string ReadOrEmpty(string path)
    {
        try { return File.ReadAllText(path); }
        catch (IOException) { return string.Empty; }
    }

    public void Dispose()
    {
        foreach (var p in Enumerable.Reverse(_processes))
        {
            try { if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); } } catch (InvalidOperationException) { }
            p.Dispose();
        }
        try { Directory.Delete(Home, true); } catch (IOException) { }
    }
}
