/*
 * Keeps the list of open preview windows and is the only place new previews are built, so creation
 * and every bulk tray action go through it. Create checks the handle, reuses an existing preview
 * of the same window, builds a PreviewForm, places it on the cursor's screen, records it, shows
 * it, and raises Changed. The form is given Remove as a callback so it can drop itself later. Bulk
 * actions skip disposed forms, and Changed fires after membership or visibility changes.
 */
using TaskPreview.Interop;
using TaskPreview.UI;

namespace TaskPreview;

/// <summary>The set of open preview windows.</summary>
internal sealed class PreviewManager
{
    private readonly List<PreviewForm> _previews = new();
    private readonly AppSettings _settings;
    /// <summary>
    /// Counts every placement since startup; only its value modulo 8 is used, giving eight cascade
    /// slots.
    /// </summary>
    private int _cascade;

    public event EventHandler? Changed;

    public PreviewManager(AppSettings settings) => _settings = settings;

    public IReadOnlyList<PreviewForm> Previews => _previews;

    /// <summary>Create a preview of a specific window. Returns null when it cannot be opened.</summary>
    public PreviewForm? Create(nint hwnd, string? friendlyName = null)
    {
        if (hwnd == nint.Zero || !NativeMethods.IsWindow(hwnd))
        {
            Notify("That window no longer exists.", friendlyName ?? "TaskPreview");
            return null;
        }

        // Never stack two previews of the same window; just raise the existing one.
        var existing = _previews.FirstOrDefault(p => p.Target == hwnd);
        // A disposed match is passed over, and a fresh form is built for the same handle.
        if (existing is { IsDisposed: false })
        {
            existing.SetShown(true);
            return existing;
        }

        PreviewForm form;
        try
        {
            // Remove is passed as a callback so the form can take itself out of _previews and
            // raise Changed.
            form = new PreviewForm(hwnd, _settings, Remove);
        }
        catch (Exception ex)
        {
            Log.Error($"preview creation failed for {hwnd}: {ex}");
            Notify("Could not create a preview for that window:\n" + ex.Message, "TaskPreview");
            return null;
        }

        PlaceOnScreen(form);
        _previews.Add(form);
        form.Show();

        NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
        Log.Info($"created preview hwnd={hwnd.ToInt64():X} for {WindowEnumerator.GetProcessName(pid)} \"{NativeMethods.GetWindowTitle(hwnd)}\"");
        Changed?.Invoke(this, EventArgs.Empty);
        return form;
    }

    private void Remove(PreviewForm form)
    {
        if (_previews.Remove(form))
            Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>New previews cascade diagonally so several opened at once do not stack exactly.</summary>
    private void PlaceOnScreen(PreviewForm form)
    {
        var area = SafeWorkArea();
        // The step is 36 pixels scaled by DPI, so at 144 DPI it is 54; a DPI of 0 is treated as
        // scale 1.
        int step = (int)(36 * (form.DeviceDpi == 0 ? 1f : form.DeviceDpi / 96f));
        int n = _cascade++ % 8;

        // Slot n shifts the centred position by (n-3) steps on both axes: slot 0 sits 3 steps
        // up-left of centre, slot 3 is exactly centred, and slot 7 sits 4 steps down-right. The
        // clamps then keep the form inside the work area, and Math.Max keeps the bound valid when
        // the form is larger than the area.
        int x = area.Left + area.Width / 2 - form.Width / 2 + (n - 3) * step;
        int y = area.Top + area.Height / 2 - form.Height / 2 + (n - 3) * step;
        x = Math.Clamp(x, area.Left, Math.Max(area.Left, area.Right - form.Width));
        y = Math.Clamp(y, area.Top, Math.Max(area.Top, area.Bottom - form.Height));

        form.Location = new Point(x, y);
    }

    private static Rectangle SafeWorkArea()
    {
        // If the screen query throws, a fixed rectangle at the origin is used instead.
        try { return Screen.FromPoint(Cursor.Position).WorkingArea; }
        catch { return new Rectangle(0, 0, 1920, 1040); }
    }

    // ----- tray actions -----

    public PreviewForm? UnderCursor()
    {
        var pt = Cursor.Position;
        var shown = _previews.Where(p => !p.IsDisposed && p.Visible).ToList();
        if (shown.Count == 0) return null;

        // A preview containing the cursor wins outright. Otherwise dx and dy are the gaps to the
        // nearest edge, zero on an axis the cursor lies within. The closest preview by squared
        // distance is chosen if it is within 200 pixels: 50 left and 30 above gives 3400, which is
        // under 40000. If no preview qualifies, the result is null.
        return shown.FirstOrDefault(p => p.Bounds.Contains(pt))
            ?? shown.Select(p =>
                    {
                        var b = p.Bounds;
                        int dx = Math.Max(Math.Max(b.Left - pt.X, 0), pt.X - b.Right);
                        int dy = Math.Max(Math.Max(b.Top - pt.Y, 0), pt.Y - b.Bottom);
                        return (p, d: dx * dx + dy * dy);
                    })
                    .Where(x => x.d <= 200 * 200)
                    .OrderBy(x => x.d)
                    .Select(x => x.p)
                    .FirstOrDefault();
    }

    public void SetAllTopMost(bool on)
    {
        // Only forms whose state differs are toggled, because a toggle is the only switch used
        // here.
        foreach (var p in _previews.Where(p => !p.IsDisposed))
            if (p.IsTopMost != on)
                p.ToggleTopMost();
    }

    /// <summary>True when every open preview is currently hidden.</summary>
    public bool AllHidden => _previews.Count > 0 && _previews.All(p => p.IsDisposed || !p.Visible);

    /// <summary>
    /// If every preview is hidden, all are shown; otherwise all are hidden. With no previews
    /// AllHidden is false, so nothing changes, but Changed still fires.
    /// </summary>
    public void ToggleAllVisible()
    {
        bool show = AllHidden;
        foreach (var p in _previews.Where(p => !p.IsDisposed))
            p.SetShown(show);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void CloseAll()
    {
        // The loop works on a copy, so it stays valid if closing a form removes it from _previews
        // through Remove. Clear then drops any disposed entries that are left.
        foreach (var p in _previews.Where(p => !p.IsDisposed).ToList())
            p.CloseSelf();
        _previews.Clear();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static void Notify(string message, string title) =>
        MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
}
