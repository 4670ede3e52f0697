/*
 * Runs the tray application's single message loop and turns every kind of input into actions on
 * the preview registry. The constructor loads settings and builds the PreviewManager, then waits
 * for the first Idle event to create the hidden host window, the tray and the hotkeys, and to
 * apply the launch arguments. Hotkeys, tray actions and command lines forwarded through the host
 * window all end in HandleCommand or the same few helpers. Those helpers resolve a target window
 * through WindowEnumerator and hand it to Previews. The static PrintWindowList and Diagnose report
 * on open windows without needing the loop, and ExitApp or ExitThreadCore tear everything down and
 * save settings.
 */
using TaskPreview.Interop;
using TaskPreview.UI;

namespace TaskPreview;

/// <summary>
/// Owns the single message loop, the tray, the picker, and the registry of
/// previews. Exactly one instance is ever alive: a second launch forwards its
/// command line to this one instead of starting another loop.
/// </summary>
internal sealed class App : ApplicationContext
{
    public AppSettings Settings { get; }
    public PreviewManager Previews { get; }

    /// <summary>
    /// These stay null until the first Idle, and every use goes through ?. or a null check, so
    /// calls that arrive earlier quietly do nothing.
    /// </summary>
    private HostWindow? _host;
    private TrayManager? _tray;
    private PickerForm? _picker;

    /// <summary>Arguments from the first launch, applied once the window exists.</summary>
    private readonly string[] _startupArgs;

    public App(string[] args)
    {
        _startupArgs = args;
        Settings = AppSettings.Load();
        Previews = new PreviewManager(Settings);

        // CatchException sends UI-thread exceptions to the ThreadException handler below instead
        // of the default dialog, so they are logged and the loop keeps running. The mode must be
        // set before any form exists, which holds here because forms are only created in
        // OnFirstIdle.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        AppDomain.CurrentDomain.UnhandledException += (_, e)
            => Log.Error($"unhandled: {e.ExceptionObject}");
        Application.ThreadException += (_, e)
            => Log.Error($"thread exception: {e.Exception}");

        // Windows forms must exist and be created on the UI thread. Idle fires once the
        // loop is running, which gives us a clean place to bring the tray up.
        Application.Idle += OnFirstIdle;
    }

    private void OnFirstIdle(object? sender, EventArgs e)
    {
        // Idle fires every time the message queue empties, so the handler detaches itself first
        // and runs exactly once.
        Application.Idle -= OnFirstIdle;
        try
        {
            // The host window must exist before ApplyHotkeys, which returns early without it. The
            // tray must exist before HandleCommand so its balloons can show. OnRemoteCommand
            // receives the arguments that later launches forward.
            _host = new HostWindow(OnRemoteCommand);
            _tray = new TrayManager(this);
            ApplyHotkeys();
            HandleCommand(_startupArgs);
        }
        catch (Exception ex)
        {
            Log.Error($"startup failed: {ex}");
            // Without the host or the tray the process would be an invisible loop, so a failed
            // start ends it.
            ExitThread();
        }
    }

    // ------------------------------------------------------------------ picker

    public void ShowPicker()
    {
        // At most one picker exists at a time: a closed picker clears the field through
        // FormClosed, and a live one is restored and focused rather than duplicated.
        if (_picker is null || _picker.IsDisposed)
        {
            _picker = new PickerForm(Previews);
            _picker.FormClosed += (_, _) => _picker = null;
            _picker.Show();          // modeless: it drags the crosshair over other windows
        }
        else
        {
            _picker.WindowState = FormWindowState.Normal;
            _picker.BringToFront();
            _picker.Activate();
        }
    }

    /// <summary>
    /// Pins whatever window is under the cursor right now. The cursor position is read
    /// the instant the hotkey fires, so the window the user was looking at is still
    /// where the cursor is.
    /// </summary>
    public void PinWindowUnderCursor()
    {
        // ResolvePoint returns IntPtr.Zero when nothing at the point can be previewed, and its
        // trace is logged either way.
        var target = WindowEnumerator.ResolvePoint(System.Windows.Forms.Cursor.Position, out var trace);
        Log.Info("pin under cursor: " + trace);
        if (target == IntPtr.Zero)
        {
            _tray?.Balloon("TaskPreview", "Nothing previewable under the cursor.");
            return;
        }
        var title = NativeMethods.GetWindowTitle(target);
        Previews.Create(target, title);
    }

    /// <summary>Master switch for the system-wide keys. Off is safe while combining apps.</summary>
    public void ToggleHotkeys()
    {
        Settings.GlobalHotkeys = !Settings.GlobalHotkeys;
        Settings.Save();
        ApplyHotkeys();
        _tray?.Balloon("TaskPreview",
            Settings.GlobalHotkeys ? "Global hotkeys enabled." : "Global hotkeys disabled.");
    }

    /// <summary>
    /// Chords built on Ctrl+Alt, pressed as one step.
    /// </summary>
    private void ApplyHotkeys()
    {
        if (_host is null) return;
        // Everything is unregistered first, so running this again after a toggle never registers a
        // chord twice, and switching off leaves no keys held.
        _host.UnregisterAll();
        if (!Settings.GlobalHotkeys) return;

        const uint ctrlAlt = 0x0002 | 0x0001; // MOD_CONTROL | MOD_ALT
        // any becomes true as soon as one Register call returns true, so the log says unavailable
        // only when every chord failed.
        var any = false;
        any |= _host.Register(ctrlAlt, (uint)Keys.N, ShowPicker);
        any |= _host.Register(ctrlAlt, (uint)Keys.M, PinWindowUnderCursor);
        // T, A and W act on whichever preview is under the cursor; see WithTargeted.
        any |= _host.Register(ctrlAlt, (uint)Keys.T, () => WithTargeted(p => p.ToggleClickThrough()));
        any |= _host.Register(ctrlAlt, (uint)Keys.A, () => WithTargeted(p => p.ToggleTopMost()));
        any |= _host.Register(ctrlAlt, (uint)Keys.W, () => WithTargeted(p => p.CloseSelf()));
        any |= _host.Register(ctrlAlt, (uint)Keys.H, () =>
        {
            Previews.ToggleAllVisible();
            // The tray is updated right after the toggle so its hidden indicator matches
            // AllHidden.
            _tray?.SetHiddenState(Previews.AllHidden);
        });
        any |= _host.Register(ctrlAlt, (uint)Keys.X, Previews.CloseAll);
        Log.Info("global hotkeys: " + (any ? "registered" : "unavailable"));
    }

    private void WithTargeted(Action<PreviewForm> action)
    {
        // UnderCursor gives null when the cursor is over no preview; a balloon is shown instead of
        // acting.
        var p = Previews.UnderCursor();
        if (p is null)
        {
            _tray?.Balloon("TaskPreview", "No preview to act on - create one with Ctrl+Alt+N.");
            return;
        }
        action(p);
    }

    // ----------------------------------------------------------- control plane

    private void OnRemoteCommand(string payload)
    {
        // The payload carries one argument per line, with blank lines dropped and entries trimmed.
        // An empty payload becomes --pick, so a forward with no arguments still opens the picker.
        var args = payload.Split('\n').Select(a => a.Trim()).Where(a => a.Length > 0).ToArray();
        if (args.Length == 0) args = new[] { "--pick" };
        HandleCommand(args);
    }

    /// <summary>
    /// Interprets one command line, whether it came from the first launch or was
    /// forwarded by another instance of TaskPreview.
    /// </summary>
    public void HandleCommand(string[] args)
    {
        // Matching ignores case. An option that takes a value moves i past it with ++i, and when
        // the value is missing the guard fails and the loop ends. Options run in order and act on
        // the previews that exist at that moment, so in "--hwnd 0x1F2E3 --top on" the new preview
        // is also affected.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                case "--first-run":
                    _tray?.Balloon("TaskPreview",
                        "Pin a live preview of any window. Ctrl+Alt+N opens the picker; drag its crosshair onto a window to pin it.");
                    ShowPicker();
                    break;

                case "--pick":
                case "--pin":
                    ShowPicker();
                    break;

                case "--name" or "--title":
                    if (++i < args.Length) PinByTitle(args[i]);
                    break;

                case "--pid":
                    // Every window FindByPid returns for that process gets its own preview,
                    // created with a null title.
                    if (++i < args.Length && uint.TryParse(args[i], out var pid))
                        foreach (var info in WindowEnumerator.FindByPid(pid))
                            Previews.Create(info.Hwnd, null);
                    break;

                case "--hwnd":
                    // Every "0x" is removed and the rest is always read as hex, so 1F2E3 and
                    // 0x1F2E3 name the same handle, and 100 means 0x100.
                    if (++i < args.Length && long.TryParse(args[i].Replace("0x", "", StringComparison.OrdinalIgnoreCase),
                            System.Globalization.NumberStyles.HexNumber, null, out var h))
                        Previews.Create(new IntPtr(h), null);
                    break;

                case "--close-all":
                    Previews.CloseAll();
                    break;

                case "--through":
                    if (++i < args.Length) ForEachPreview(p => p.SetClickThrough(On(args[i])));
                    break;

                case "--top":
                    if (++i < args.Length)
                    {
                        var on = On(args[i]);
                        // ToggleTopMost is only called on previews whose state differs, which
                        // turns the toggle into a set.
                        ForEachPreview(p => { if (p.IsTopMost != on) p.ToggleTopMost(); });
                    }
                    break;

                case "--opacity":
                    // Percent is mapped to 0–255 with integer division and a floor of 20, and the
                    // byte cast happens only after the clamp. For example, 50 gives 12750/100 =
                    // 127, 5 gives 12 and is raised to 20, and 200 gives 510 and is capped at 255.
                    if (++i < args.Length && int.TryParse(args[i], out var pct))
                        ForEachPreview(p => p.SetOpacity((byte)Math.Clamp(pct * 255 / 100, 20, 255)));
                    break;

                case "--ghost":
                    if (++i < args.Length && int.TryParse(args[i], out var ghostPct))
                    {
                        // At 100 or more the window becomes fully opaque. Below that the floor is
                        // 15, so 50 gives 127 and 3 gives 7, which is raised to 15.
                        if (ghostPct >= 100)
                            ForEachPreview(p => p.SetWindowAlpha(255));
                        else
                            ForEachPreview(p => p.SetWindowAlpha((byte)Math.Clamp(ghostPct * 255 / 100, 15, 255)));
                    }
                    break;

                case "--repaint":
                    if (++i < args.Length) ForEachPreview(p => p.SetKeepPainting(On(args[i])));
                    break;

                case "--hide":
                    ForEachPreview(p => p.SetShown(false));
                    break;

                case "--show":
                    ForEachPreview(p => p.SetShown(true));
                    break;

                case "--exit":
                    ExitApp();
                    break;

                // An unrecognised option that starts with '-' is ignored without any message.
                default:
                    // A bare argument is treated as a window title so that double-clicking
                    // a file or running `TaskPreview notepad` does something sensible.
                    if (!args[i].StartsWith('-')) PinByTitle(args[i]);
                    break;
            }
        }
    }

    /// <summary>
    /// Only "on" and "true" in any case, or exactly "1", count as on; every other value means off.
    /// </summary>
    private static bool On(string arg) =>
        arg.Equals("on", StringComparison.OrdinalIgnoreCase) ||
        arg.Equals("1") || arg.Equals("true", StringComparison.OrdinalIgnoreCase);

    private void ForEachPreview(Action<PreviewForm> action)
    {
        // Disposed previews that are still listed are skipped, so an action never touches a closed
        // form.
        foreach (var p in Previews.Previews.Where(p => !p.IsDisposed))
            action(p);
    }

    private void PinByTitle(string fragment)
    {
        // FindByTitle yields one match or null, and the match's DisplayTitle becomes the preview's
        // title.
        var match = WindowEnumerator.FindByTitle(fragment);
        if (match is null)
        {
            _tray?.Balloon("TaskPreview", $"No open window matches “{fragment}”.");
            return;
        }
        Previews.Create(match.Hwnd, match.DisplayTitle);
    }

    // ------------------------------------------------------------ diagnostics

    /// <summary>Lists what is open, in the same terms --name and the picker use.</summary>
    public static void PrintWindowList()
    {
        var sb = new System.Text.StringBuilder();
        // The header widths match the padding in each row. The handle is printed as at least eight
        // hex digits with 0x, the form --hwnd accepts.
        sb.AppendLine($"{"HWND",-14} {"PID",-8} {"APP",-18} {"SIZE",-12} TITLE");
        // includeInfrastructure: true includes windows that are not visible, so the list is wider
        // than what is on screen.
        foreach (var w in WindowEnumerator.Enumerate(includeInfrastructure: true))
        {
            var size = w.Minimized ? "min" : $"{w.Bounds.Width}x{w.Bounds.Height}";
            sb.AppendLine($"0x{w.Hwnd.ToInt64():X8}     {w.Pid,-8} {Truncate(w.ProcessName, 18),-18} {size,-12} {w.DisplayTitle}");
        }
        ConsoleHelper.Print(sb.ToString());
    }

    /// <summary>
    /// Walks the same path a real capture takes and reports each step.
    /// </summary>
    public static string Diagnose(string[] args)
    {
        var sb = new System.Text.StringBuilder();

        // Treat the running instance's windows as our own.
        var running = HostWindow.RunningInstancePid();
        // RunningInstancePid returns 0 when no other instance is running, and WindowEnumerator
        // then keeps its default self pid.
        if (running != 0) WindowEnumerator.SelfPid = running;

        // Any positional argument is a handle or point to examine; with none at all,
        // the window under the cursor -- its current position, not a remembered one.
        var target = args.FirstOrDefault(a =>
            !a.StartsWith("-", StringComparison.Ordinal) && !a.Equals("diagnose", StringComparison.OrdinalIgnoreCase));

        // Exactly one target form applies: with point set, the point path below runs; otherwise
        // hwnd holds the parsed handle.
        System.Drawing.Point? point = null;
        IntPtr hwnd = IntPtr.Zero;

        // Points are tried before handles, so "800,400" is read as a point, and a string with a
        // comma can never reach the handle parser.
        if (target is null)
        {
            point = System.Windows.Forms.Cursor.Position;
            sb.AppendLine($"target   : the cursor, right now, at {point.Value.X},{point.Value.Y}");
            sb.AppendLine("           (hover over the window that looks wrong, then run this - the mouse does not have to move to type)");
        }
        else if (TryParsePoint(target, out var p))
        {
            point = p;
            sb.AppendLine($"target   : point {p.X},{p.Y}");
        }
        else if (TryParseHandle(target, out hwnd))
        {
            sb.AppendLine($"target   : handle 0x{hwnd.ToInt64():X}");
        }
        else
        {
            return $"could not understand '{target}' - use a point like 800,400 or a handle like 0x1F2E3\n";
        }

        sb.AppendLine();

        if (point is { } pt)
        {
            // The raw hit and its three ancestors are printed beside the resolved choice, so a gap
            // between what the cursor touches and what would be mirrored shows up.
            var raw = NativeMethods.WindowFromPoint(new NativeMethods.POINT { X = pt.X, Y = pt.Y });
            Line(sb, "hit", raw, "what WindowFromPoint returns - usually a child control, never mirrorable on its own");
            Line(sb, "GA_PARENT", NativeMethods.GetAncestor(raw, NativeMethods.GA_PARENT), "the immediate parent - NOT enough for a deep child");
            Line(sb, "GA_ROOT", NativeMethods.GetAncestor(raw, NativeMethods.GA_ROOT), "the top-level window - what DWM can mirror");
            Line(sb, "GA_ROOTOWNER", NativeMethods.GetAncestor(raw, NativeMethods.GA_ROOTOWNER), "top-level, following the owner chain");
            sb.AppendLine();

            // This is the same call PinWindowUnderCursor makes, so the result is exactly what
            // Ctrl+Alt+M would pin.
            var chosen = WindowEnumerator.ResolvePoint(pt, out var trace);
            sb.AppendLine($"trace    : {trace}");
            sb.AppendLine();
            if (chosen == IntPtr.Zero)
            {
                sb.AppendLine("result   : nothing mirrorable under the cursor - no preview would be created");
            }
            else
            {
                sb.AppendLine($"result   : would mirror {Describe(chosen)}");
                // WhyNotMirrorable returns null when the window passes its checks, and otherwise a
                // reason that is printed as is.
                var why = WindowEnumerator.WhyNotMirrorable(chosen, pt);
                sb.AppendLine($"           {(why is null ? "mirrorable: visible, top-level, not cloaked" : why)}");
                sb.AppendLine($"           pin it by hand with:  TaskPreview.exe --hwnd 0x{chosen.ToInt64():X}");
            }
            sb.AppendLine();
            OtherWindowsAt(sb, pt, chosen);
        }
        else
        {
            // A named handle is checked as given, without the point resolution, so its root is
            // shown only for comparison.
            Line(sb, "handle", hwnd, "the window you named");
            Line(sb, "GA_ROOT", NativeMethods.GetAncestor(hwnd, NativeMethods.GA_ROOT), "the top-level window DWM would have to mirror");
            var why = WindowEnumerator.WhyNotMirrorable(hwnd, null);
            sb.AppendLine();
            sb.AppendLine(why is null ? "result   : mirrorable as-is" : "result   : NOT mirrorable - " + why);
        }

        return sb.ToString();
    }

    private static void Line(System.Text.StringBuilder sb, string label, IntPtr h, string note)
    {
        // The label is padded to 12 characters and followed by ": ", so the 14-space indent lines
        // the note up under the description.
        sb.AppendLine($"{label,-12}: {Describe(h)}\n{new string(' ', 14)}{note}");
    }

    private static string Describe(IntPtr h)
    {
        // A zero handle is reported as none instead of being queried.
        if (h == IntPtr.Zero) return "0 (none)";
        var cls = NativeMethods.GetWindowClass(h);
        var title = NativeMethods.GetWindowTitle(h);
        var kind = NativeMethods.IsChildWindow(h) ? "child" : "top-level";
        NativeMethods.GetWindowThreadProcessId(h, out var pid);
        return $"0x{h.ToInt64():X} [{kind,-9}] {Truncate(cls, 30),-30} {Truncate(title, 44)} pid {pid}";
    }

    /// <summary>
    /// Lists the other mirrorable top-level windows that lie below the hit window at
    /// this point, in z-order.
    /// </summary>
    private static void OtherWindowsAt(System.Text.StringBuilder sb, System.Drawing.Point pt, IntPtr chosen)
    {
        sb.AppendLine("other top-level windows under this point (z-order, most recent first):");
        var shown = 0;
        // The walk starts from the root of the raw hit, which can differ from the chosen window,
        // and GW_HWNDNEXT steps downward in z-order.
        var top = NativeMethods.GetAncestor(NativeMethods.WindowFromPoint(new() { X = pt.X, Y = pt.Y }), NativeMethods.GA_ROOT);
        // The walk visits at most 128 windows and prints at most 6.
        var step = NativeMethods.GetWindow(top, NativeMethods.GW_HWNDNEXT);

        // The loop is bounded and also fenced against a cyclic z-order, which GetWindow
        // can report and which would otherwise spin here forever.
        for (int guard = 0; step != IntPtr.Zero && guard < 128 && shown < 6; step = NativeMethods.GetWindow(step, NativeMethods.GW_HWNDNEXT), guard++)
        {
            var root = WindowEnumerator.TopLevelRoot(step);
            // Windows with no top-level root, and the chosen window itself, are skipped, so only
            // alternatives are listed.
            if (root == IntPtr.Zero || root == chosen) continue;
            if (WindowEnumerator.WhyNotMirrorable(root, pt) is null)
            {
                sb.AppendLine($"  {Describe(root)}  {(root == chosen ? "<- chosen" : "available")}");
                shown++;
            }
        }
        if (shown == 0) sb.AppendLine("  (none)");
    }

    private static bool TryParsePoint(string s, out System.Drawing.Point pt)
    {
        pt = System.Drawing.Point.Empty;
        var parts = s.Split(',').Select(part => part.Trim()).ToArray();
        // The trailing pattern test is always true and only serves to assign pt inside the
        // expression. pt is set only when both numbers parse; otherwise it stays Empty.
        return parts.Length == 2 && int.TryParse(parts[0], out var x) && int.TryParse(parts[1], out var y)
            && (pt = new System.Drawing.Point(x, y)) is var _;
    }

    private static bool TryParseHandle(string s, out IntPtr h)
    {
        h = IntPtr.Zero;
        // Hex is tried first, so any string made only of digits is read as hex: "1234" becomes
        // 0x1234 = 4660. The decimal attempt only matters for strings that hex parsing rejects.
        s = s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? s[2..] : s;
        if (!long.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out var n) &&
            !long.TryParse(s, out n)) return false;
        h = new IntPtr(n);
        return true;
    }

    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..(max - 1)] + "…";

    public void ExitApp()
    {
        Log.Info("exiting");
        // Previews close before the tray and host are disposed, and settings are saved last.
        // ExitThread then ends the loop through ExitThreadCore.
        Previews.CloseAll();
        _tray?.Dispose();
        _host?.Dispose();
        Settings.Save();
        ExitThread();
    }

    protected override void ExitThreadCore()
    {
        // ExitThreadCore runs however the loop ends, including the failed start in OnFirstIdle
        // that never reaches ExitApp. Errors are only logged, and the base call in finally always
        // ends the thread.
        try
        {
            _tray?.Dispose();
            _host?.Dispose();
            Settings.Save();
        }
        catch (Exception ex)
        {
            Log.Error("shutdown: " + ex.Message);
        }
        finally
        {
            base.ExitThreadCore();
        }
    }
}
