/*
 * Walks every top-level window through EnumWindows and keeps those that pass class, title, style,
 * size and shell checks, returning them as WindowInfo records sorted with this process's windows
 * last. Find, FindByTitle and FindByPid each run that full enumeration again and filter its
 * result. For the pointer, ResolvePoint takes the hit window and climbs to its top-level root with
 * TopLevelRoot. If WhyNotMirrorable rejects that root, it walks down the Z-order for the next
 * top-level window that passes and contains the point. Process names are cached by PID in a
 * dictionary shared by all calls.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace TaskPreview.Interop;

/// <summary>Enumerates top-level windows via EnumWindows, filtered down to the ones a user would consider a real window.</summary>
internal static class WindowEnumerator
{
    // Things that are legitimately top-level but never something you want in a switcher.
    private static readonly HashSet<string> IgnoredClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "Shell Embedded WA Window", "WorkerW", "Progman", "Button",
        "NotifyIconOverflowWindow", "#32769", "Windows.UI.Core.CoreWindow", "WindowsInputExperience",
        "EdgeUiInputTopWndClass", "TopLevelWindowForOverflowXamlIsland", "XamlExplorerHostIslandWindow",
        "TaskViewWindowClass", "TaskViewWndClass", "MultitaskingViewFrame", "TaskbarAloWindow",
        "TaskbarAloThumbnailWindow", "ThumbnailHelperWindow", "Chrome_InputOverlay", "SysShadow",
        "MSCTFIME UI", "Tooltipped_Class32", "Default IME", "OleDdeWndClass", "Intermediate D3D Window",
    };

    /// <summary>
    /// Titles are matched whole, ignoring case, so a window whose title merely contains one of
    /// these words is still kept.
    /// </summary>
    private static readonly HashSet<string> IgnoredTitles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Program Manager", "Windows Input Experience", "Microsoft Text Input Application",
        "Task View", "New Task View Window", "Cortana", "Search", "Toast Window",
    };

    /// <summary>PID of this process - used to exclude our own windows.</summary>
    public static uint SelfPid { get; set; } = (uint)Environment.ProcessId;

    /// <summary>The visible, user-facing windows on the desktop right now.</summary>
    /// <param name="includeInfrastructure">
    /// Include hidden, tool and owned windows that a switcher would not list.
    /// </param>
    public static List<WindowInfo> Enumerate(bool includeInfrastructure)
    {
        // Filled from inside the callback; EnumWindows returns only after every window has been
        // visited, so the list is complete before it is sorted.
        var results = new List<WindowInfo>(64);
        uint mine = (uint)Environment.ProcessId;

        // Every path through the callback returns true, so one failing window never stops the
        // walk; its exception is logged and the window is skipped.
        NativeMethods.EnumWindows(delegate(IntPtr hwnd, IntPtr _)
        {
            try
            {
                if (!NativeMethods.IsWindow(hwnd)) return true;

                // Both flags are read before any filtering because minimized also decides the size
                // gate and whether Cloaked is queried.
                bool visible = NativeMethods.IsWindowVisible(hwnd);
                bool minimized = NativeMethods.IsIconic(hwnd);

                // Invisible windows are either tooling or our own host shells.
                if (!visible && !includeInfrastructure) return true;

                // WS_EX_TOOLWINDOW windows never appear in Alt+Tab. Neither do WS_CHILD, WS_EX_NOACTIVATE or cloaked ones.
                nint style = NativeMethods.GetStyle(hwnd);
                bool toolWindow = (NativeMethods.GetExStyle(hwnd) & NativeMethods.WS_EX_TOOLWINDOW) != 0;
                bool childWindow = (style & NativeMethods.WS_CHILD) != 0;
                // A window with an owner (a dialog or popup) is dropped in normal mode but kept in
                // infrastructure mode.
                bool hasOwner = NativeMethods.GetWindow(hwnd, NativeMethods.GW_OWNER) != IntPtr.Zero;

                string cls = NativeMethods.GetWindowClass(hwnd);
                // The class and title lists apply in both modes, before the mode-specific style
                // checks.
                if (IgnoredClasses.Contains(cls)) return true;

                string title = NativeMethods.GetWindowTitle(hwnd);
                if (IgnoredTitles.Contains(title)) return true;

                NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
                // A PID of 0 never counts as this process, so a failed lookup is not mistaken for
                // one of our windows.
                bool ownProcess = pid != 0 && pid == mine;

                // Normal mode keeps only unowned, non-tool, titled windows; infrastructure mode
                // drops only child windows, so hidden, owned and tool windows come through.
                if (!includeInfrastructure)
                {
                    if (childWindow || hasOwner) return true;
                    if (toolWindow) return true;
                    if (string.IsNullOrWhiteSpace(title)) return true;
                    // No-activate windows are notifications, menus, and similar.
                    if ((NativeMethods.GetExStyle(hwnd) & NativeMethods.WS_EX_NOACTIVATE) != 0) return true;
                }
                else
                {
                    if (childWindow) return true; // Child windows are never composited on their own
                }

                Rectangle rect = NativeMethods.GetVisibleWindowRect(hwnd);
                // Minimized windows keep whatever bounds they had when minimized, which can look like a real window, so don't size-gate them.
                if (!minimized && (rect.Width < 24 || rect.Height < 24))
                {
                    // The bound is inclusive: a 24x24 window is kept, while a 20x300 one is
                    // dropped unless it is minimized.
                    return true;
                }

                // Excluded by handle whatever its class or title.
                if (hwnd == NativeMethods.GetShellWindow()) return true;

                // Cloaked is queried only for non-minimized windows, so a minimized window always
                // reports false; the process name goes through the PID cache.
                results.Add(new WindowInfo
                {
                    Hwnd = hwnd,
                    Title = title,
                    ClassName = cls,
                    Pid = pid,
                    ProcessName = GetProcessName(pid),
                    Bounds = rect,
                    Minimized = minimized,
                    Cloaked = !minimized && NativeMethods.IsCloaked(hwnd),
                    OwnProcess = ownProcess,
                });
            }
            catch (Exception ex)
            {
                Log.Error($"Enumerate: skipped hwnd={hwnd}: {ex.Message}");
            }
            return true; // keep going
        }, IntPtr.Zero);

        // Our own process last, then by process name and title.
        return results
            .OrderBy(w => w.OwnProcess ? 1 : 0)
            .ThenBy(w => w.ProcessName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(w => w.DisplayTitle, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Keyed by PID and only ever added to, so each PID is resolved at most once per run and keeps
    /// the first name it got.
    /// </summary>
    private static readonly Dictionary<uint, string> ProcessNameCache = new();

    public static string GetProcessName(uint pid)
    {
        // PID 0 is never looked up or cached.
        if (pid == 0) return string.Empty;
        if (ProcessNameCache.TryGetValue(pid, out var cached)) return cached;
        // If the lookup throws, the PID's decimal text is used and cached like a real name; for
        // example, PID 4321 becomes "4321".
        string name;
        try
        {
            using System.Diagnostics.Process p = System.Diagnostics.Process.GetProcessById((int)pid);
            name = p.ProcessName;
        }
        catch { name = pid.ToString(); }
        ProcessNameCache[pid] = name;
        return name;
    }

    /// <summary>
    /// An empty or whitespace query returns every window; otherwise the trimmed query is a
    /// case-insensitive substring test on title, process name or class, so "  note " matches a
    /// process named notepad.
    /// </summary>
    public static List<WindowInfo> Find(string query)
    {
        var all = Enumerate(includeInfrastructure: false);
        if (string.IsNullOrWhiteSpace(query)) return all;
        string q = query.Trim();
        return all
            .Where(w => w.DisplayTitle.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || w.ProcessName.Contains(q, StringComparison.OrdinalIgnoreCase)
                     || w.ClassName.Contains(q, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>The window that owns the screen point, or <c>IntPtr.Zero</c> if there is nothing to preview there.</summary>
    public static IntPtr RootWindowAt(Point pt) => ResolvePoint(pt, out _);

    /// <summary>
    /// The window a preview target follows if the user releases here, <c>IntPtr.Zero</c> if there is nothing to follow.
    /// </summary>
    /// <param name="trace">
    /// What was seen along the way, so a failed resolution can still be diagnosed.
    /// </param>
    public static IntPtr ResolvePoint(Point pt, out string trace)
    {
        var sb = new System.Text.StringBuilder();
        // WindowFromPoint returns the deepest visible window at the point, often a child control,
        // hence the climb to its root next.
        var hit = NativeMethods.WindowFromPoint(new NativeMethods.POINT { X = pt.X, Y = pt.Y });
        sb.Append($"point ({pt.X},{pt.Y}): {Hex(hit)} {NativeMethods.GetWindowClass(hit)}");

        // A root that cannot be resolved comes back as zero, which WhyNotMirrorable reports as
        // "not a window".
        var root = TopLevelRoot(hit);
        sb.Append($" -> root {Hex(root)} {NativeMethods.GetWindowClass(root)}");
        // The direct root is accepted without a point test, since the hit window lies inside it;
        // only fall-through candidates must contain the point.
        if (IsMirrorable(root)) { trace = sb.ToString(); return root; }
        sb.Append($" [skipped: {WhyNotMirrorable(root, null)}]");

        // The top-level under the cursor is not something a DWM preview can follow (shell, our own window):
        // walk the Z-order below it rather than giving up.
        for (nint h = NativeMethods.GetWindow(root, NativeMethods.GW_HWNDNEXT), i = 0; h != IntPtr.Zero && i < 128; h = NativeMethods.GetWindow(h, NativeMethods.GW_HWNDNEXT), i++)
        {
            // Each window below the root is climbed to its own root; the original root and zero
            // roots are skipped, at most 128 windows are visited, and the candidate must contain
            // the point after the 2-pixel inset.
            var r = TopLevelRoot(h);
            if (r != root && r != IntPtr.Zero && IsMirrorable(r, pt))
            {
                sb.Append($" -> fell through to {Hex(r)} {NativeMethods.GetWindowClass(r)}");
                trace = sb.ToString();
                return r;
            }
        }
        // The trace keeps every step, so a failure reads as hit window, its root, the reason the
        // root was skipped, then this ending.
        trace = sb + " -> nothing mirrorable under the cursor";
        return IntPtr.Zero;
    }

    /// <summary>
    /// The top-level window that <paramref name="hwnd"/> lives in, or <c>IntPtr.Zero</c> if its root is still a child window.
    /// </summary>
    public static IntPtr TopLevelRoot(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return IntPtr.Zero;
        var ancestor = NativeMethods.GetAncestor(hwnd, NativeMethods.GA_ROOT);
        // GA_ROOT follows the parent chain only, so an owned dialog still resolves to itself.
        var result = ancestor == IntPtr.Zero ? hwnd : ancestor;
        // Keep climbing while the result is still a child window.
        for (int i = 0; i < 16 && NativeMethods.IsChildWindow(result); i++)
        {
            // Stops after 16 climbs, or when GetAncestor returns zero or the same window; a result
            // that is still a child yields zero rather than a child handle.
            var up = NativeMethods.GetAncestor(result, NativeMethods.GA_ROOT);
            if (up == IntPtr.Zero || up == result) break;
            result = up;
        }
        return NativeMethods.IsChildWindow(result) ? IntPtr.Zero : result;
    }

    /// <summary>Whether a window is worth offering as a preview target at <paramref name="pt"/>.</summary>
    public static bool IsMirrorable(IntPtr hwnd, Point? pt = null) => WhyNotMirrorable(hwnd, pt) is null;

    /// <summary>Why a window is not worth offering, or <c>null</c> if it is.</summary>
    public static string? WhyNotMirrorable(IntPtr hwnd, Point? pt)
    {
        // Checks run in a fixed order and the first one that fails supplies the reason, so a
        // hidden, minimized window reports "not visible" rather than "minimized".
        if (hwnd == IntPtr.Zero || !NativeMethods.IsWindow(hwnd)) return "not a window";
        if (NativeMethods.IsChildWindow(hwnd)) return "child window - DWM composites top-level windows only";
        NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
        // Uses SelfPid, which callers may reassign.
        if (pid == SelfPid) return "our own window";
        if (!NativeMethods.IsWindowVisible(hwnd)) return "not visible";
        if (NativeMethods.IsIconic(hwnd)) return "minimized";
        if (NativeMethods.IsCloaked(hwnd)) return "cloaked (another virtual desktop?)";
        if (IgnoredClasses.Contains(NativeMethods.GetWindowClass(hwnd)))
            return "shell or desktop furniture";
        Rectangle rect = NativeMethods.GetVisibleWindowRect(hwnd);
        // The threshold here is 16 pixels, lower than Enumerate's 24, so a 20x20 window passes
        // here but is not listed.
        if (rect.Width < 16 || rect.Height < 16)
            return $"too small ({rect.Width}x{rect.Height})";
        if (pt is { } p)
        {
            // Shrunk slightly so a cursor resting on the window's very edge does not count as being over it.
            rect.Inflate(-2, -2);
            // Example: a window at (100,100) sized 200x150 shrinks to (102,102) sized 196x146, so
            // the point (101,150) is rejected.
            if (!rect.Contains(p)) return $"not under the cursor (rect {rect})";
        }
        return null;
    }

    /// <summary>
    /// Zero prints as a bare "0"; other handles print in uppercase hex, such as 0x1A2B.
    /// </summary>
    private static string Hex(IntPtr h) => h == IntPtr.Zero ? "0" : "0x" + h.ToInt64().ToString("X");

    /// <summary>
    /// Takes the first match in the sorted order, so a match in another process wins over one in
    /// this process.
    /// </summary>
    public static WindowInfo? FindByTitle(string fragment)
        => Enumerate(includeInfrastructure: false)
            .FirstOrDefault(w => w.DisplayTitle.Contains(fragment, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Enumerates again on every call; an empty list means no listed window belongs to that PID.
    /// </summary>
    public static List<WindowInfo> FindByPid(uint pid)
        => Enumerate(includeInfrastructure: false).Where(w => w.Pid == pid).ToList();
}
