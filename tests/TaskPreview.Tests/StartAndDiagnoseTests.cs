/*
 * Checks the program's one-shot reports and its start-up. --list and --diagnose run against xclock
 * and xterm windows, and their output text is matched. Plain starts are judged by the windows that
 * appear, the log and the tray panel's child count. Two tests pin down which windows a point
 * lookup skips: a furniture class and the program's own picker.
 */
using Xunit;

namespace TaskPreview.Tests;

/// <summary>Jobs 4 to 7 through the stand-in, and the window rules that --list and --diagnose rest on.</summary>
public class StartAndDiagnoseTests
{
    [Fact]
    public void ListShowsEachWindowWithItsProcessAndSize()
    {
        using var desktop = new Desktop();
        var clock = desktop.Launch("xclock", "-geometry", "200x150+10+10");
        var notes = desktop.Launch("xterm", "-T", "Notes");
        var list = desktop.Run("--list").Split('\n');

        Assert.StartsWith("HWND", list[0]);
        // X8 pads the handle to eight hex digits; the listed size is 2 px more each way than the
        // 200x150 geometry requested.
        Assert.Contains(list, l => l.StartsWith($"0x{desktop.WindowOf(clock):X8}") && l.Contains($" {clock.Id} ") && l.Contains(" xclock ") && l.Contains("202x152"));
        Assert.Contains(list, l => l.Contains($" {notes.Id} ") && l.Contains(" xterm ") && l.TrimEnd().EndsWith("Notes"));
    }

    [Fact]
    public void DiagnoseReportsAPointAndRejectsJunk()
    {
        using var desktop = new Desktop();
        var clock = desktop.Launch("xclock", "-geometry", "300x300+700+300");
        var report = desktop.Run("--diagnose", "800,400");

        Assert.Contains("target   : point 800,400", report);
        Assert.Contains("GA_ROOTOWNER", report);
        Assert.Contains($"result   : would mirror 0x{desktop.WindowOf(clock):X} [top-level] XClock", report);
        Assert.Contains($"pin it by hand with:  TaskPreview.exe --hwnd 0x{desktop.WindowOf(clock):X}", report);
        // Text that is neither a point nor a handle must be rejected with a message quoting it.
        Assert.StartsWith("could not understand 'xyz'", desktop.Run("--diagnose", "xyz"));
    }

    [Fact]
    public void DiagnoseOfAHandleSaysItIsMirrorable()
    {
        using var desktop = new Desktop();
        var notes = desktop.Launch("xterm", "-T", "Notes");
        Assert.Contains("result   : mirrorable as-is", desktop.Run("--diagnose", $"0x{desktop.WindowOf(notes):X}"));
    }

    [Fact]
    public void BareStartShowsTheTrayIconAndThePicker()
    {
        using var desktop = new Desktop(tray: true);
        desktop.Launch("xclock");
        var app = desktop.Start();
        Desktop.WaitFor(() => desktop.Tool("xdotool", "search", "--name", "pick a window").Length > 0, "the picker");
        Desktop.WaitFor(() => desktop.LogText.Contains("global hotkeys: registered"), "the hotkeys");
        // Two children here, against one when composition is off in the next test.
        Assert.Contains("2 children", desktop.TrayPanel());
        Assert.False(app.HasExited);
    }

    [Fact]
    public void WithoutCompositionTheErrorBoxShowsAndNothingStarts()
    {
        using var desktop = new Desktop(composite: false, tray: true);
        desktop.Start();
        Desktop.WaitFor(() => desktop.Tool("xdotool", "search", "--name", "^TaskPreview$").Length > 0, "the error box");
        Assert.DoesNotContain("global hotkeys", desktop.LogText);
        Assert.Contains("1 child", desktop.TrayPanel());
    }

    [Fact]
    public void AnIgnoredClassIsNeitherListedNorChosen()
    {
        using var desktop = new Desktop();
        var clock = desktop.Launch("xclock", "-geometry", "300x300+100+100");
        // xterm sizes are in characters, so this small window covers 170,170 over the clock; its
        // class Button is what the report must skip.
        desktop.Launch("xterm", "-class", "Button", "-T", "Furniture", "-geometry", "20x5+150+150");

        Assert.DoesNotContain("Furniture", desktop.Run("--list"));
        var report = desktop.Run("--diagnose", "170,170");
        Assert.Contains("[skipped: shell or desktop furniture]", report);
        Assert.Contains($"fell through to 0x{desktop.WindowOf(clock):X} XClock", report);
    }

    [Fact]
    public void APointOverTheRunningInstanceFallsThroughToTheWindowBelow()
    {
        using var desktop = new Desktop();
        var clock = desktop.Launch("xclock", "-geometry", "600x500+300+200");
        desktop.Start();
        Desktop.WaitFor(() => desktop.Tool("xdotool", "search", "--name", "pick a window").Length > 0, "the picker");

        // The point lies inside the clock, and the report must first skip the running instance's
        // own window covering it.
        var report = desktop.Run("--diagnose", "640,400");
        Assert.Contains("[skipped: our own window]", report);
        Assert.Contains($"fell through to 0x{desktop.WindowOf(clock):X} XClock", report);
    }
}
