/*
 * Decides, in a fixed order, between console-only commands, a tray start and forwarding to a copy
 * that is already running. The console commands are --list, --selftest, --diagnose, help, and the
 * unknown-option error. Each prints and exits before any UI setup or single-instance check. Next,
 * the UI is set up and desktop composition is required. Finally the HostWindow mutex decides
 * whether this process runs App or forwards its arguments. The mutex is held for the whole of
 * Application.Run.
 */
using TaskPreview.Interop;
using TaskPreview.UI;

namespace TaskPreview;

internal static class Program
{
    /// <summary>
    /// Matching is case-insensitive. Only the first argument is tested against this set, so values
    /// such as a title after --title are never checked.
    /// </summary>
    private static readonly HashSet<string> KnownArgs = new(StringComparer.OrdinalIgnoreCase)
    {
        "--pick", "--pin", "--title", "--name", "--pid", "--hwnd", "--list", "--selftest", "--diagnose",
        "--through", "--top", "--opacity", "--ghost", "--repaint", "--hide", "--show", "--close-all", "--exit", "--help", "-h", "/?",
    };

    [STAThread]
    private static void Main(string[] args)
    {
        Log.Init();

        // Console commands run before any UI, so they work even when a preview is already open
        // (a second instance reaches us only through the single-instance forwarding below).
        if (args.Any(a => a.Equals("--list", StringComparison.OrdinalIgnoreCase)))
        {
            App.PrintWindowList();
            return;
        }
        // --list, --selftest and --diagnose are found at any position. --list is tested first, so
        // it wins when several are given.
        if (args.Any(a => a.Equals("--selftest", StringComparison.OrdinalIgnoreCase)))
        {
            ConsoleHelper.Print(SelfTest.Run());
            return;
        }
        if (args.Any(a => a.Equals("--diagnose", StringComparison.OrdinalIgnoreCase)))
        {
            ConsoleHelper.Print(App.Diagnose(args));
            return;
        }

        // Help is recognised only as the first argument, and only by its exact text.
        if (args.Length > 0 && (args[0] == "--help" || args[0] == "-h" || args[0] == "/?"))
        {
            ConsoleHelper.Print(Usage);
            return;
        }

        // A flag typo on its own is a mistake, not a request to show the picker.
        // (Quoted titles reach here as one argument, so a spaced title does not trip this.)
        if (args.Length > 0 && args[0].StartsWith('-') && !KnownArgs.Contains(args[0]))
        {
            ConsoleHelper.Print($"unknown option '{args[0]}'\n\n{Usage}");
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Checked before the mutex, so a machine without composition neither starts nor forwards.
        if (!DwmThumbnail.CompositionEnabled)
        {
            MessageBox.Show(
                "Windows desktop composition is turned off, so live window previews are impossible.\n\n" +
                "Enable the desktop experience (Aero) and try again.",
                "TaskPreview", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The first process to get the mutex becomes the tray instance; later launches only
        // forward their command and exit.
        if (!HostWindow.TryAcquireSingleInstance(out var mutex))
        {
            // Already running: hand the command over to that instance.
            ForwardToRunningInstance(args);
            return;
        }

        using (mutex)
        {
            // A bare launch is passed to App as "--first-run". This happens after the
            // unknown-option check, so the flag is never rejected there.
            try
            {
                // Launched with nothing to do: go straight to the picker.
                Application.Run(new App(args.Length == 0 ? new[] { "--first-run" } : args));
            }
            catch (Exception ex)
            {
                // Any exception escaping the message loop is logged in full and also shown to the
                // user.
                Log.Error($"fatal: {ex}");
                MessageBox.Show("TaskPreview stopped unexpectedly:\n\n" + ex.Message,
                    "TaskPreview", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// A launch that is parsed only to be forwarded to the instance that is already running.
    /// </summary>
    private static void ForwardToRunningInstance(string[] args)
    {
        // Bare launch means "pick a window", so normalise it to the command the running one understands.
        string command = args.Length == 0 ? "--pick" : string.Join("\n", args);

        // All arguments travel as one newline-separated string, and a bare launch becomes "--pick"
        // here rather than "--first-run". If delivery fails, only a notice is shown and the
        // command is dropped.
        if (HostWindow.SendToRunningInstance(command))
            ConsoleHelper.Print("TaskPreview is already running in the system tray - command forwarded.\n");
        else
            MessageBox.Show("TaskPreview is already running in the system tray.",
                "TaskPreview", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// In this raw string literal the closing quotes' indentation is stripped from every line, and
    /// the blank line before them leaves a trailing newline.
    /// </summary>
    private const string Usage = """
        TaskPreview - pin a live, always-on-top preview of any window.

        usage: TaskPreview.exe [options]

          (no options)      start in the tray and open the picker
          --pick            open the window picker
          --title <text>    pin the first window whose title contains <text>
          --pid <pid>       pin every window of a process
          --hwnd 0x<hex>    pin an exact window handle
          --list            list previewable windows
          --selftest        run the pure-logic checks and exit
          --diagnose [what] why is a preview grey? [what] = 800,400 or 0x1F2E3, or nothing
                            to ask about the window under the cursor right now
          --through on|off  click-through, all previews
          --top on|off      always on top, all previews
          --opacity <pct>   mirror opacity, all previews
          --ghost <pct>     whole-window translucency, all previews
          --repaint on|off  keep poking the source so unfocused apps keep drawing
          --hide | --show   ghost every preview
          --close-all       close all previews
          --exit            quit

        hotkeys: Ctrl+Alt+N picker, Ctrl+Alt+M pin window under cursor, Ctrl+Alt+T click-through,
                 Ctrl+Alt+A always-on-top, Ctrl+Alt+W close, Ctrl+Alt+H hide/show all, Ctrl+Alt+X close all

        """;
}
