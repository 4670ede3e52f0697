/*
 * Runs the TaskPreview program end to end on a Desktop fixture. Each test launches X clients such
 * as xclock and xterm and starts the program with flags. It then checks the log text, the settings
 * file, the open previews, screen pixels and the output of xprop or xdotool. Delayed effects are
 * awaited with Desktop.WaitFor. Checks that something did not happen sleep a fixed time first.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace TaskPreview.Tests;

/// <summary>Jobs 10 to 14, 18 and 19: pinning, the control plane and the preview window, through the stand-in.</summary>
public class PreviewTests
{
    /// <summary>
    /// Counts non-overlapping occurrences as the number of split pieces minus one; "a-b-a" split on
    /// "a" gives three pieces, so 2, and text without part gives one piece, so 0.
    /// </summary>
    private static int Count(string text, string part) => text.Split(new[] { part }, StringSplitOptions.None).Length - 1;

    [Fact]
    public void TitleNameAndBareWordPinOneWindowOnce()
    {
        using var desktop = new Desktop(tray: true);
        desktop.Launch("xterm", "-T", "Notes");
        // Three targets, by title, by name and as a bare word, resolve to the one xterm and must
        // pin it once; the fourth matches nothing and should only raise a balloon.
        desktop.Start("--title", "Notes", "--name", "notes", "Notes", "--title", "nosuchwindow");

        Desktop.WaitFor(() => desktop.Tool("xdotool", "search", "--name", "No open window matches").Length > 0, "the balloon");
        desktop.OnePreview();
        Assert.Equal(1, Count(desktop.LogText, "created preview"));
        Assert.Contains("for xterm \"Notes\"", desktop.LogText);
    }

    [Fact]
    public void PidPinsEveryWindowOfTheProcess()
    {
        using var desktop = new Desktop();
        // The escape sequence makes xterm open its Tektronix window, so one process owns two
        // top-level windows; sleep 60 keeps the shell alive during the test.
        var twin = desktop.Launch("xterm", "-T", "Twin", "-e", "sh", "-c", "printf '\\033[?38h'; sleep 60");
        Desktop.WaitFor(() => desktop.Run("--list").Contains("tektronix"), "the second window");
        desktop.Start("--pid", twin.Id.ToString());
        Desktop.WaitFor(() => desktop.Previews().Count == 2, "two previews");
        Desktop.WaitFor(() => desktop.LogText.Contains("\"Twin\"") && desktop.LogText.Contains("\"tektronix(Tek)\""), "both pins logged");
    }

    [Fact]
    public void HwndPinsByHexHandleWithOrWithoutPrefix()
    {
        using var desktop = new Desktop();
        var clock = desktop.WindowOf(desktop.Launch("xclock"));
        // The same handle is passed as upper-case hex with 0x and lower-case hex without it, yet
        // only one preview may result; 0x1 names no window and brings up a box titled TaskPreview.
        desktop.Start("--hwnd", $"0x{clock:X}", "--hwnd", $"{clock:x}", "--hwnd", "0x1");

        Desktop.WaitFor(() => desktop.Tool("xdotool", "search", "--name", "^TaskPreview$").Length > 0, "the no-such-window box");
        desktop.OnePreview();
        Assert.Equal(1, Count(desktop.LogText, $"created preview hwnd={clock:X} for xclock"));
    }

    [Fact]
    public void ControlPlaneFlagsActOnEveryPreview()
    {
        using var desktop = new Desktop();
        var clock = desktop.WindowOf(desktop.Launch("xclock", "-geometry", "400x400+700+200"));
        var face = System.Text.RegularExpressions.Regex.Match(desktop.Tool("xwininfo", "-children", "-id", $"{clock}"), @"\n\s+(0x[0-9a-f]+) ").Groups[1].Value;
        // stdbuf -oL makes xev flush each line, so exposures.txt grows while the test polls it
        // rather than when xev exits.
        var exposures = desktop.Spawn("sh", "-c", $"stdbuf -oL xev -id {face} -event expose > exposures.txt");
        // --through is given in capitals as TRUE and must still take effect, as the click-through
        // check below shows.
        desktop.Start("--hwnd", $"0x{clock:X}", "--through", "TRUE", "--opacity", "50", "--ghost", "50", "--repaint", "on", "--top", "off");
        var preview = desktop.OnePreview();
        var id = desktop.Previews().Single().Id;

        // 127 in each of the four bytes: 127 * 0x01010101 = 2139062143, the same form as the other
        // opacity checks.
        Assert.Contains("= 2139062143", desktop.Tool("xprop", "-id", $"{id}", "_NET_WM_WINDOW_OPACITY"));   // 127 of 255
        // The sample sits 30 px left of centre and 10 px below the 28 px caption, so it lands on
        // the mirrored image.
        Desktop.WaitFor(() => desktop.Pixel(preview.X + preview.Width / 2 - 30, preview.Y + 28 + 10) == "127,127,127", "the half-opaque mirror");
        int Exposures() => Count(File.ReadAllText(Path.Combine(desktop.Home, "exposures.txt")), "Expose event");
        var before = Exposures();
        Desktop.WaitFor(() => Exposures() > before + 2, "the source to be poked to repaint");

        // Click-through: a click on the close glyph goes to the window below, so the preview stays.
        desktop.Tool("xdotool", "mousemove", $"{preview.Right - 14}", $"{preview.Y + 14}", "click", "1");
        // A negative result cannot be waited for, so the test sleeps a second before asserting the
        // click left the preview open.
        Thread.Sleep(1000);
        Assert.Single(desktop.Previews());
        exposures.Kill();
    }

    [Fact]
    public void HideShowAndCloseAllActOnEveryPreview()
    {
        using var desktop = new Desktop();
        var clock = desktop.WindowOf(desktop.Launch("xclock"));
        var notes = desktop.WindowOf(desktop.Launch("xterm", "-T", "Notes"));
        // --hide comes after both pins, so it must reach each preview, which then exists but is
        // not shown.
        desktop.Start("--hwnd", $"0x{clock:X}", "--hwnd", $"0x{notes:X}", "--hide");
        Desktop.WaitFor(() => desktop.Previews().Count == 2, "two previews");
        Assert.All(desktop.Previews(), p => Assert.False(p.Shown));
        desktop.Dispose();

        using var again = new Desktop();
        clock = again.WindowOf(again.Launch("xclock"));
        // The flags must act in order: pin, hide, show, close all, pin again, close all, leaving
        // two creation lines and no preview.
        again.Start("--hwnd", $"0x{clock:X}", "--hide", "--show", "--close-all", "--hwnd", $"0x{clock:X}", "--close-all");
        Desktop.WaitFor(() => Count(again.LogText, "created preview") == 2, "two pins");
        Thread.Sleep(1000);
        Assert.Empty(again.Previews());
    }

    [Fact]
    public void ExitClosesEverythingSavesAndEnds()
    {
        using var desktop = new Desktop(tray: true);
        desktop.Launch("xterm", "-T", "Notes");
        var app = desktop.Start("--title", "Notes", "--exit");
        Assert.True(app.WaitForExit(30000));
        Assert.Contains("created preview", desktop.LogText);
        Assert.True(File.Exists(desktop.SettingsPath));
        Assert.Empty(desktop.Previews());
        // One child in the tray panel is the count the no-composition test sees, where the program
        // starts nothing.
        Assert.Contains("1 child", desktop.TrayPanel());
    }

    [Fact]
    public void PreviewMovesResizesZoomsAndCloses()
    {
        using var desktop = new Desktop();
        var clock = desktop.Launch("xclock", "-geometry", "600x300+0+0");
        desktop.Start("--title", "xclock");
        var start = desktop.OnePreview();
        // 0.35 of the 600x300 source, plus the 1 px borders and the 28 px caption, at the source's aspect.
        Assert.Equal(new Size(210 + 2, 105 + 28), start.Size);

        // A drag inside the mirror by (50, 40) must move the preview by exactly that offset and
        // keep its size.
        desktop.Drag(start.X + 60, start.Y + 60, start.X + 110, start.Y + 100);
        var moved = desktop.OnePreview();
        Assert.Equal(new Rectangle(start.X + 50, start.Y + 40, start.Width, start.Height), moved);

        // Dragging the right border 60 px outward widens the preview by 60 and keeps X; height
        // follows the 2:1 aspect, so width 272 gives (272 - 2) / 2 = 135 plus 28, that is 163.
        desktop.Drag(moved.Right - 2, moved.Y + moved.Height / 2, moved.Right + 58, moved.Y + moved.Height / 2);
        var wider = desktop.OnePreview();
        Assert.Equal(moved.X, wider.X);
        Assert.Equal(moved.Width + 60, wider.Width);
        Assert.Equal((int)Math.Round((wider.Width - 2) / 2.0) + 28, wider.Height);

        desktop.Tool("xdotool", "mousemove", $"{wider.X + 50}", $"{wider.Y + 60}", "click", "4");
        Desktop.WaitFor(() => desktop.OnePreview().Width > wider.Width, "the zoom");

        var now = desktop.OnePreview();
        desktop.Tool("xdotool", "mousemove", $"{now.Right - 14}", $"{now.Y + 14}");
        Thread.Sleep(300);
        desktop.Tool("xdotool", "click", "1");
        Desktop.WaitFor(() => desktop.Previews().Count == 0, "the close glyph");

        desktop.Start("--title", "xclock");
        desktop.OnePreview();
        clock.Kill();
        Desktop.WaitFor(() => desktop.Previews().Count == 0, "the preview to follow its source");
    }

    [Fact]
    public void SettingsFileSetsTheStartingStateAndBrokenFallsBack()
    {
        using var desktop = new Desktop();
        desktop.Launch("xclock", "-geometry", "600x300+0+0");
        Directory.CreateDirectory(Path.GetDirectoryName(desktop.SettingsPath)!);
        File.WriteAllText(desktop.SettingsPath, """{ "Opacity": 128, "AlwaysOnTop": false, "ShowCaption": false, "InitialScale": 0.5 }""");
        var app = desktop.Start("--title", "xclock");
        var preview = desktop.OnePreview();
        // Scale 0.5 of 600x300 gives 300x150; with ShowCaption false the height adds 1 px instead
        // of the 28 px caption.
        Assert.Equal(new Size(300 + 2, 150 + 1), preview.Size);
        Desktop.WaitFor(() => desktop.Pixel(preview.X + 20, preview.Y + 20) == "128,128,128", "the settings' opacity");
        Assert.DoesNotContain("_NET_WM_STATE_ABOVE", desktop.Tool("xprop", "-id", $"{desktop.Previews().Single().Id}", "_NET_WM_STATE"));
        app.Kill();
        app.WaitForExit();

        File.WriteAllText(desktop.SettingsPath, "{ broken");
        desktop.Start("--title", "xclock");
        // Unparseable settings fall back to defaults: 0.35 of 600 is 210, plus 2 px of border.
        Desktop.WaitFor(() => desktop.Previews().Count(p => p.Shown && p.Bounds.Width == 210 + 2) == 1, "a default-sized preview");
        // The log keeps both runs, so two session-start lines show the second run got going
        // despite the broken file.
        Assert.Equal(2, Count(desktop.LogText, "session start"));
    }

    [Fact]
    public void PercentValuesAreClampedToTheirFloors()
    {
        using var desktop = new Desktop();
        var clock = desktop.WindowOf(desktop.Launch("xclock", "-geometry", "600x300+0+0"));
        var app = desktop.Start("--hwnd", $"0x{clock:X}", "--opacity", "5", "--ghost", "3");
        var preview = desktop.OnePreview();
        Desktop.WaitFor(() => desktop.Pixel(preview.X + 20, preview.Y + 40) == "20,20,20", "opacity 5% raised to 20");
        Assert.Contains($"= {15 * 0x01010101}", desktop.Tool("xprop", "-id", $"{desktop.Previews().Single().Id}", "_NET_WM_WINDOW_OPACITY"));
        app.Kill();
        app.WaitForExit();

        // --ghost is given twice and the later 100 must win: 255 * 0x01010101 = 4294967295, fully
        // opaque.
        desktop.Start("--hwnd", $"0x{clock:X}", "--ghost", "50", "--ghost", "100");
        desktop.OnePreview();
        Desktop.WaitFor(() => desktop.Tool("xprop", "-id", $"{desktop.Previews().Single().Id}", "_NET_WM_WINDOW_OPACITY").Contains("= 4294967295"), "ghost 100% opaque");
    }

    [Fact]
    public void NewPreviewsCascadeAndStayInsideTheWorkArea()
    {
        using var desktop = new Desktop();
        var small = desktop.WindowOf(desktop.Launch("xclock", "-geometry", "160x120+0+0"));
        var large = desktop.WindowOf(desktop.Launch("xclock", "-geometry", "1200x760+0+0"));
        Directory.CreateDirectory(Path.GetDirectoryName(desktop.SettingsPath)!);
        File.WriteAllText(desktop.SettingsPath, """{ "InitialScale": 1.0 }""");
        desktop.Start("--hwnd", $"0x{small:X}", "--hwnd", $"0x{large:X}");
        Desktop.WaitFor(() => desktop.Previews().Count == 2, "two previews");

        var bounds = desktop.Previews().Select(p => p.Bounds).OrderBy(b => b.Width).ToList();
        // Slot 0 sits three 36 px steps up-left of the centre of the 1280x800 screen.
        Assert.Equal(new Rectangle(640 - 81 - 108, 400 - 74 - 108, 162, 148), bounds[0]);
        // Slot 1 would start above and left of the screen; it is pulled inside.
        Assert.Equal(new Rectangle(0, 0, 1202, 788), bounds[1]);
    }
}
