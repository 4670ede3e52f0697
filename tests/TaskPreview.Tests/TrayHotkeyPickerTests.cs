/*
 * Drives the running program through xdotool key chords, rows of the tray menu and clicks on the
 * picker, all at fixed screen coordinates. Effects are read from window names, the settings file,
 * the log, preview state and tray icon pixels. One test counts traced method entries in the
 * program's standard output.
 */
using System.IO;
using Xunit;

namespace TaskPreview.Tests;

/// <summary>Jobs 15 to 17: global hotkeys, the tray menu and the picker, through the stand-in.</summary>
public class TrayHotkeyPickerTests
{
    // Item rows of the tray menu, below its top edge, with and without open previews.
    private const int GlobalHotkeysWithoutPreviews = 92, HideAllWithPreviews = 92;

    [Fact]
    public void ChordOpensThePickerUntilTheMasterSwitchTurnsHotkeysOff()
    {
        using var desktop = new Desktop(tray: true);
        desktop.Start("--show");
        Desktop.WaitFor(() => desktop.LogText.Contains("global hotkeys: registered"), "the hotkeys");

        desktop.Tool("xdotool", "key", "ctrl+alt+n");
        Desktop.WaitFor(() => desktop.HasWindowNamed("pick a window"), "the picker");
        desktop.Tool("xdotool", "mousemove", "897", "596", "click", "1");   // its Close button
        Desktop.WaitFor(() => !desktop.HasWindowNamed("pick a window"), "the picker to close");

        // This row flips the hotkeys master switch; the test waits for false in the settings file
        // before pressing the chord again.
        desktop.TrayMenu(GlobalHotkeysWithoutPreviews);
        Desktop.WaitFor(() => File.Exists(desktop.SettingsPath) && File.ReadAllText(desktop.SettingsPath).Contains("\"GlobalHotkeys\": false"), "the switch to be saved");
        desktop.Tool("xdotool", "key", "ctrl+alt+n");
        // Nothing should appear, so the test can only sleep and then check.
        Thread.Sleep(2000);
        Assert.False(desktop.HasWindowNamed("pick a window"));
    }

    [Fact]
    public void TrayHideAllHidesThePreviewsAndDimsTheIcon()
    {
        using var desktop = new Desktop(tray: true);
        var clock = desktop.WindowOf(desktop.Launch("xclock", "-geometry", "300x300+0+300"));
        desktop.Start("--hwnd", $"0x{clock:X}");
        desktop.OnePreview();
        // The tray icon pixel near the top right is sampled with a preview open, then again after
        // Hide all.
        Desktop.WaitFor(() => desktop.Pixel(1267, 7) == "76,141,246", "the accent tray icon");

        desktop.TrayMenu(HideAllWithPreviews);
        Desktop.WaitFor(() => desktop.Previews().All(p => !p.Shown), "the preview to hide");
        Desktop.WaitFor(() => desktop.Pixel(1267, 7) == "150,150,160", "the dimmed tray icon");
    }

    [Fact]
    public void CloseChordActsOnThePreviewWithin200PixelsOfTheCursor()
    {
        using var desktop = new Desktop(tray: true);
        var clock = desktop.WindowOf(desktop.Launch("xclock", "-geometry", "300x300+0+300"));
        desktop.Start("--hwnd", $"0x{clock:X}");
        var preview = desktop.OnePreview();
        Desktop.WaitFor(() => desktop.LogText.Contains("global hotkeys: registered"), "the hotkeys");

        // The cursor is 250 px right of the preview, beyond the 200 px reach, so the chord must
        // only show a balloon.
        desktop.Tool("xdotool", "mousemove", $"{preview.Right + 250}", $"{preview.Y}", "key", "ctrl+alt+w");
        Desktop.WaitFor(() => desktop.HasWindowNamed("No preview to act on"), "the balloon");
        Assert.Single(desktop.Previews());

        // Now the cursor is 100 px right of and below the corner, about 141 px away, so the chord
        // closes the preview.
        desktop.Tool("xdotool", "mousemove", $"{preview.Right + 100}", $"{preview.Bottom + 100}", "key", "ctrl+alt+w");
        Desktop.WaitFor(() => desktop.Previews().Count == 0, "the preview to close");
    }

    [Fact]
    public void PickerSearchSelectAndEnterPinsTheWindow()
    {
        using var desktop = new Desktop(tray: true);
        desktop.Launch("xclock", "-geometry", "300x300+0+300");
        desktop.Launch("xterm", "-T", "Notes", "-geometry", "40x10+0+0");
        // Mono's --trace, limited to PickerForm.RefreshList, prints an ENTER line on each call;
        // the variable is cleared after Start so later processes do not inherit it.
        Environment.SetEnvironmentVariable("MONO_ENV_OPTIONS", "--trace=M:TaskPreview.UI.PickerForm:RefreshList");
        var app = desktop.Start();
        Environment.SetEnvironmentVariable("MONO_ENV_OPTIONS", null);
        int refreshes = 0;
        app.OutputDataReceived += (_, e) => { if (e.Data?.Contains("ENTER: TaskPreview.UI.PickerForm:RefreshList") == true) Interlocked.Increment(ref refreshes); };
        app.BeginOutputReadLine();
        Desktop.WaitFor(() => desktop.HasWindowNamed("pick a window"), "the picker");

        desktop.Tool("xdotool", "mousemove", "900", "500");
        // Typing "note" with a 100 ms delay filters the picker to the Notes xterm, so the first
        // row clicked next should be that window, not xclock.
        desktop.Tool("xdotool", "type", "--delay", "100", "note");
        Thread.Sleep(1500);
        desktop.Tool("xdotool", "mousemove", "300", "228", "click", "1");   // the first row
        Thread.Sleep(500);
        desktop.Tool("xdotool", "key", "Return");

        Desktop.WaitFor(() => desktop.LogText.Contains("for xterm \"Notes\""), "the pin");
        Assert.DoesNotContain("for xclock", desktop.LogText);
        Desktop.WaitFor(() => !desktop.HasWindowNamed("pick a window"), "the picker to close");
        // The refresh count is frozen once the picker is gone and must not grow afterwards.
        int closedAt = refreshes;
        Thread.Sleep(3000);   // the closed picker's 1.2 s refresh has stopped
        Assert.Equal(closedAt, refreshes);
    }

    [Fact]
    public void AimingTheCrosshairHighlightsAndPinsTheWindowButNotThroughThePicker()
    {
        using var desktop = new Desktop(tray: true);
        var clock = desktop.WindowOf(desktop.Launch("xclock", "-geometry", "300x300+900+450"));
        desktop.Start();
        Desktop.WaitFor(() => desktop.HasWindowNamed("pick a window"), "the picker");

        // Releasing over the picker must neither close it nor pin xclock, though xclock lies
        // beneath that point.
        desktop.Drag(1032, 174, 950, 500);   // from the crosshair onto the picker, xclock lies beneath
        Assert.True(desktop.HasWindowNamed("pick a window"));
        Assert.DoesNotContain("created preview", desktop.LogText);

        // The callback passed to Drag waits for the highlight colour 2 px left of xclock's left
        // edge at x = 900, so the box is drawn just outside the window.
        desktop.Drag(1032, 174, 1100, 700, () =>
            Desktop.WaitFor(() => desktop.Pixel(900 - 2, 700) == "76,141,246", "the highlight box over xclock"));

        Desktop.WaitFor(() => desktop.LogText.Contains($"created preview hwnd={clock:X} for xclock"), "the pin");
        Desktop.WaitFor(() => !desktop.HasWindowNamed("pick a window"), "the picker to close");
    }
}
