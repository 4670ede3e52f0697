/*
 * Owns the notification-area icon and its context menu, and turns menu clicks into calls on App
 * and its preview collection. Every open clears and rebuilds the items from App's current previews
 * and settings, so labels and check marks show the state at that moment. Each click goes through
 * Run, which logs an exception instead of letting it escape the menu's event handler.
 * SetHiddenState swaps in the dimmed icon and is used both by the hide/show item and by outside
 * callers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TaskPreview.UI;

/// <summary>
/// Tray icon with its context menu. The menu is rebuilt from live state on every open (preview list with
/// a per-preview submenu, visibility toggle, hotkey/autostart toggles) — a cached menu goes stale the
/// moment a preview closes or settings change from elsewhere.
/// </summary>
internal sealed class TrayManager : IDisposable
{
    private readonly App _app;
    private readonly NotifyIcon _icon = new();
    private readonly ContextMenuStrip _menu = new();

    public TrayManager(App app)
    {
        _app = app;
        _icon.Icon = AppIcons.Tray;
        _icon.Text = "TaskPreview - Ctrl+Alt+N for a new preview";
        _icon.ContextMenuStrip = _menu;
        _icon.DoubleClick += (_, _) => _app.ShowPicker();
        // Subscribing to Opening, plus the Rebuild call below, means the menu has items before its
        // first open and is refreshed on every later one.
        _menu.Opening += (_, _) => Rebuild();
        Rebuild();
        _icon.Visible = true;
    }

    public void Balloon(string title, string text)
    {
        try
        {
            // The 4000 is a timeout in milliseconds; a failure is logged and swallowed, so showing
            // a balloon never throws to the caller.
            _icon.ShowBalloonTip(4000, title, text, ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            Log.Error($"balloon failed: {ex.Message}");
        }
    }

    public void SetHiddenState(bool hidden) => _icon.Icon = hidden ? AppIcons.TrayDim : AppIcons.Tray;

    private void Rebuild()
    {
        // Clear only detaches the old items; each is disposed, its dropdown with it, to free its handles.
        var old = _menu.Items.Cast<ToolStripItem>().ToList();
        _menu.Items.Clear();
        old.ForEach(i => i.Dispose());

        Add("New preview…  (Ctrl+Alt+N)", () => _app.ShowPicker());
        Add("Preview window under cursor  (Ctrl+Alt+M)", () => _app.PinWindowUnderCursor());
        _menu.Items.Add(new ToolStripSeparator());

        // Only previews not yet disposed are listed, so a closed form never gets an entry; the
        // count in the label uses the same filtered list.
        List<PreviewForm> previews = _app.Previews.Previews.Where(p => !p.IsDisposed).ToList();
        var previewsMenu = new ToolStripMenuItem(previews.Count == 0 ? "No previews" : $"Previews ({previews.Count})")
        {
            Enabled = previews.Count > 0,
        };
        foreach (PreviewForm preview in previews)
        {
            var item = new ToolStripMenuItem(Trim(preview.TargetTitle)) { Tag = preview };

            var focus = new ToolStripMenuItem("Switch to app") { Tag = preview };
            focus.Click += (_, _) => Run(() => preview.FocusTarget());

            var topmost = new ToolStripMenuItem("Always on top") { Tag = preview, Checked = preview.IsTopMost };
            topmost.Click += (_, _) => Run(() => preview.ToggleTopMost());

            var through = new ToolStripMenuItem("Click-through") { Tag = preview, Checked = preview.IsClickThrough };
            // The new value is the negation of IsClickThrough read at click time, not at menu
            // build time.
            through.Click += (_, _) => Run(() => preview.SetClickThrough(!preview.IsClickThrough));

            var close = new ToolStripMenuItem("Close preview") { Tag = preview };
            close.Click += (_, _) => Run(() => preview.CloseSelf());

            item.DropDownItems.AddRange([focus, topmost, through, close]);
            previewsMenu.DropDownItems.Add(item);
        }

        _menu.Items.Add(previewsMenu);

        if (previews.Count > 0)
        {
            _menu.Items.Add(new ToolStripSeparator());
            bool allHidden = _app.Previews.AllHidden;
            Add(allHidden ? "Show all previews  (Ctrl+Alt+H)" : "Hide all previews  (Ctrl+Alt+H)", () =>
            {
                _app.Previews.ToggleAllVisible();
                // The icon is dimmed or restored right after the toggle, so it matches AllHidden
                // without waiting for the next menu open.
                SetHiddenState(_app.Previews.AllHidden);
            });
            Add("Close all previews  (Ctrl+Alt+X)", () => _app.Previews.CloseAll());
        }

        _menu.Items.Add(new ToolStripSeparator());
        AddChecked("Global hotkeys", _app.Settings.GlobalHotkeys, () => _app.ToggleHotkeys());
        // StartWithWindows is a static property toggled directly on AppSettings; Settings.Save is
        // called afterwards to persist the change.
        AddChecked("Start with Windows", AppSettings.StartWithWindows, () =>
        {
            AppSettings.StartWithWindows = !AppSettings.StartWithWindows;
            _app.Settings.Save();
        });

        Add("Open settings folder", () =>
        {
            // Creating the folder first lets Explorer open it even before any settings have been
            // written.
            Directory.CreateDirectory(AppSettings.StoreDirectory);
            Process.Start("explorer.exe", AppSettings.StoreDirectory);
        });
        Add("Open log", () =>
        {
            string file = Path.Combine(Log.Directory, "taskpreview.log");
            if (File.Exists(file))
            {
                Process.Start("explorer.exe", file);
            }
            else
            {
                Balloon("TaskPreview", "No log file yet.");
            }
        });

        _menu.Items.Add(new ToolStripSeparator());
        Add("Exit", () => _app.ExitApp());
    }

    private void Add(string text, Action action)
    {
        var item = new ToolStripMenuItem(text);
        item.Click += (_, _) => Run(action);
        _menu.Items.Add(item);
    }

    private void AddChecked(string text, bool isChecked, Action action)
    {
        // CheckOnClick is off, so the mark changes only when the next Rebuild reads the state that
        // the action actually produced.
        var item = new ToolStripMenuItem(text) { Checked = isChecked, CheckOnClick = false };
        item.Click += (_, _) => Run(action);
        _menu.Items.Add(item);
    }

    private static void Run(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Log.Error($"tray action failed: {ex}");
        }
    }

    private static string Trim(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return "(untitled window)";
        }

        // Titles longer than 58 characters are cut to 55 plus an ellipsis, so a 70-character title
        // shows as 56 characters.
        return s.Length > 58 ? s[..55] + "…" : s;
    }

    public void Dispose()
    {
        // The icon is hidden before it is disposed, and the menu it referenced is disposed last.
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }
}
