using System.Diagnostics;
using System.Drawing;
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
    private readonly List<Process> _processes = new();
    private static int _next;
    private Process? _xvfb;
    public string Display { get; private set; } = string.Empty;
    public string Home { get; } = Path.Combine(Path.GetTempPath(), "tp-home-" + Guid.NewGuid().ToString("N"));
    public static string Bin => AppDomain.CurrentDomain.BaseDirectory;
    public string LogText => ReadOrEmpty(Path.Combine(Home, ".local/share/TaskPreview/taskpreview.log"));
    public string SettingsPath => Path.Combine(Home, ".config/TaskPreview/settings.json");

    public Desktop(bool display = true, bool composite = true, bool tray = false)
    {
        try { Open(display, composite, tray); }
        catch { Dispose(); throw; }
    }

    private void Open(bool display, bool composite, bool tray)
    {
        Directory.CreateDirectory(Home);
        if (!display) return;
        var extra = composite ? "" : " -extension Composite";
        for (int attempt = 0; Display.Length == 0; attempt++)
        {
            var n = 100 + (Process.GetCurrentProcess().Id * 13 + Interlocked.Increment(ref _next)) % 800;
            if (File.Exists($"/tmp/.X{n}-lock")) continue;
            Display = ":" + n;
            _xvfb = Process.Start(new ProcessStartInfo("Xvfb", $"{Display} -screen 0 1280x800x24 -nolisten tcp -noreset{extra}") { UseShellExecute = false, RedirectStandardError = true })!;
            WaitFor(() => _xvfb.HasExited || Tool("xdpyinfo").Length > 0, "Xvfb " + Display);
            Thread.Sleep(200);   // an Xvfb that found the display taken is gone by now
            if (_xvfb.HasExited && attempt < 5) Display = string.Empty;
        }
        if (!tray) return;
        var trayer = Spawn("trayer", "--edge", "top", "--align", "right", "--widthtype", "pixel", "--width", "120", "--height", "24");
        WaitFor(() => trayer.HasExited ? throw new Exception("trayer: " + trayer.StandardError.ReadToEnd()) : TrayPanel().Contains("child"), "trayer");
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
        info.EnvironmentVariables["MONO_WINFORMS_XIM_STYLE"] = "disabled";
        info.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(Bin, "../../../../../stubs")) + ":" + Environment.GetEnvironmentVariable("PATH");
        info.EnvironmentVariables["HOME"] = Home;
        info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
        info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, ".local/share");
        return info;
    }

    private static string Quote(string a) => a.Length > 0 && a.All(c => char.IsLetterOrDigit(c) || "-_./:,=+".Contains(c)) ? a : "\"" + a.Replace("\"", "\\\"") + "\"";

    /// <summary>Starts an X program (xclock, xterm …) and waits until it has a window.</summary>
    public Process Launch(string program, params string[] args)
    {
        var p = Spawn(program, args);
        WaitFor(() => p.HasExited ? throw new Exception(program + ": " + p.StandardError.ReadToEnd())
            : Tool("xdotool", "search", "--onlyvisible", "--pid", p.Id.ToString()).Trim().Length > 0, program);
        return p;
    }

    /// <summary>Starts a program on this display, stopped with the desktop.</summary>
    public Process Spawn(string program, params string[] args)
    {
        var p = Process.Start(Info(program, args))!;
        _processes.Add(p);
        return p;
    }

    /// <summary>The top-level window id of a launched program.</summary>
    public long WindowOf(Process p) =>
        Tool("xdotool", "search", "--onlyvisible", "--pid", p.Id.ToString()).Split('\n').Where(s => s.Length > 0).Select(long.Parse).Min();

    /// <summary>The tray panel's windows: trayer's own one, and one more for each embedded icon.</summary>
    public string TrayPanel()
    {
        var panel = Tool("xdotool", "search", "--name", "^panel$").Trim();
        return panel.Length == 0 ? string.Empty : Tool("xwininfo", "-children", "-id", panel);
    }

    /// <summary>The program's preview windows on this display (layered tool windows): bounds and whether they are shown.</summary>
    public List<(long Id, Rectangle Bounds, bool Shown)> Previews()
    {
        var found = new List<(long, Rectangle, bool)>();
        foreach (var line in Tool("xwininfo", "-root", "-children").Split('\n').Where(l => l.Contains("(has no name)")))
        {
            var m = System.Text.RegularExpressions.Regex.Match(line, @"^\s*0x([0-9a-f]+) .*?(\d+)x(\d+)\+(-?\d+)\+(-?\d+)");
            if (!m.Success || int.Parse(m.Groups[2].Value) < 120 || int.Parse(m.Groups[3].Value) < 100) continue;
            var id = m.Groups[1].Value;
            var props = Tool("xprop", "-id", "0x" + id, "_NET_WM_WINDOW_TYPE", "_NET_WM_WINDOW_OPACITY");
            if (!props.Contains("UTILITY") || !props.Contains("OPACITY(CARDINAL)")) continue;
            found.Add((Convert.ToInt64(id, 16),
                new Rectangle(int.Parse(m.Groups[4].Value), int.Parse(m.Groups[5].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value)),
                Tool("xwininfo", "-id", "0x" + id).Contains("IsViewable")));
        }
        return found;
    }

    /// <summary>Waits for exactly one shown preview and returns its bounds.</summary>
    public Rectangle OnePreview()
    {
        WaitFor(() => Previews().Count(p => p.Shown) == 1, "one preview");
        return Previews().Single(p => p.Shown).Bounds;
    }

    /// <summary>The red, green and blue of one screen pixel.</summary>
    public string Pixel(int x, int y) =>
        System.Text.RegularExpressions.Regex.Match(Tool("import", "-window", "root", "-crop", $"1x1+{x}+{y}", "-depth", "8", "txt:-"), @"\((\d+,\d+,\d+)").Groups[1].Value;

    /// <summary>Presses the left button at one point, moves in steps to another and releases, as a hand does; held runs before the release.</summary>
    public void Drag(int x1, int y1, int x2, int y2, Action? held = null)
    {
        Tool("xdotool", "mousemove", $"{x1}", $"{y1}");
        Thread.Sleep(300);
        Tool("xdotool", "mousedown", "1");
        Thread.Sleep(300);
        Tool("xdotool", "mousemove", $"{(x1 + x2) / 2}", $"{(y1 + y2) / 2}");
        Thread.Sleep(300);
        Tool("xdotool", "mousemove", $"{x2}", $"{y2}");
        Thread.Sleep(300);
        held?.Invoke();
        Tool("xdotool", "mouseup", "1");
        Thread.Sleep(500);
    }

    /// <summary>Opens the tray icon's menu and clicks the item that far below the menu's top edge.</summary>
    public void TrayMenu(int itemY)
    {
        Tool("xdotool", "mousemove", "1267", "13", "click", "3");
        var menu = System.Text.RegularExpressions.Match.Empty;
        WaitFor(() => (menu = System.Text.RegularExpressions.Regex.Match(Tool("xwininfo", "-root", "-children"), @"\(\)\s+(4\d\d)x\d+\+(\d+)\+(\d+)")).Success, "the tray menu");
        Tool("xdotool", "mousemove", $"{int.Parse(menu.Groups[2].Value) + 100}", $"{int.Parse(menu.Groups[3].Value) + itemY}");
        Thread.Sleep(300);
        Tool("xdotool", "click", "1");
    }

    public bool HasWindowNamed(string pattern) => Tool("xdotool", "search", "--name", pattern).Length > 0;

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
        if (_xvfb is { HasExited: false })
        {
            Process.Start("kill", _xvfb.Id.ToString())!.WaitForExit();   // TERM, so Xvfb removes its lock
            _xvfb.WaitForExit(5000);
        }
        try { Directory.Delete(Home, true); } catch (IOException) { }
    }
}
