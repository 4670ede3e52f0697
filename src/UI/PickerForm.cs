/*
 * A Windows Forms dialog lists top-level windows, filters them by search text and mirrors the
 * selected one through a thumbnail attached to this form's own handle. Search edits, the
 * background-windows checkbox, F5 and a 1.2 s timer all go through RefreshList. RefreshList is
 * guarded against re-entry and skips the rebuild when a signature of the visible fields has not
 * changed. Selecting a row attaches the thumbnail and positions it over the preview panel. Pinning
 * from the button, a double-click, Enter, the context menu or an AimPad drag calls
 * PreviewManager.Create and then closes the picker. AimPad captures the mouse while it is held and
 * reports the root window under the cursor, and that report moves the highlight box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TaskPreview.Interop;

namespace TaskPreview.UI;

/// <summary>
/// Window picker: lists every capturable window and shows a live DWM
/// thumbnail of the selected one, which can then be pinned as a preview.
/// </summary>
internal sealed class PickerForm : Form
{
    /// <summary>
    /// Receives every pin request; the picker only calls Create on it and never disposes it.
    /// </summary>
    private readonly PreviewManager _manager;
    private readonly TextBox _search = new();
    private readonly ListView _list = new();
    private readonly Panel _previewHost = new();
    private readonly Label _info = new();
    private readonly Label _hint = new();
    private readonly CheckBox _showAll = new();
    private readonly Button _btnPin = new();
    private readonly Button _btnClose = new();
    private readonly AimPad _aim = new();
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 1200 };

    /// <summary>
    /// Slot 0 always holds the default application icon, because the constructor adds it and the
    /// cache reset re-adds it. Rows can therefore use index 0 as a fallback. The 32-bit depth keeps
    /// icon alpha.
    /// </summary>
    private readonly ImageList _icons = new() { ImageSize = new Size(16, 16), ColorDepth = ColorDepth.Depth32Bit };
    private readonly ToolTip _toolTips = new();

    /// <summary>
    /// Registered against this form's handle, not the panel's. Its rectangle is therefore in form
    /// client coordinates. Disposed on FormClosed.
    /// </summary>
    private readonly DwmThumbnail _preview = new();
    private readonly HighlightBox _halo = new();
    /// <summary>
    /// The full filtered enumeration from the last refresh. It can hold more entries than the 400
    /// rows shown, and PinSiblings reads it.
    /// </summary>
    private List<WindowInfo> _current = new();
    private string _filter = string.Empty;
    /// <summary>
    /// Set for the duration of RefreshList so a nested call returns immediately instead of
    /// rebuilding twice.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Starts empty, so the first refresh that finds any window always rebuilds the rows.
    /// </summary>
    private string _signature = string.Empty;
    /// <summary>
    /// Entries are only dropped by the full reset in RefreshList. A cached 0 from a failed lookup
    /// is not retried until that reset.
    /// </summary>
    private readonly Dictionary<nint, int> _iconIndex = new();   // hwnd -> _icons index (0 = default icon)
    /// <summary>
    /// Zero means no thumbnail is attached. The preview panel's Paint handler reads it to decide
    /// whether to draw the placeholder text.
    /// </summary>
    private nint _previewedHwnd;

    public PickerForm(PreviewManager manager)
    {
        _manager = manager;
        Text = "TaskPreview - pick a window";
        Name = "TaskPreviewPicker";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(680, 420);
        Size = new Size(860, 500);
        // Same dark palette the pinned preview windows use, so pickers feel native.
        BackColor = Palette.Surface;
        ForeColor = Palette.CaptionText;
        ShowInTaskbar = true;
        // Routes key presses to OnKeyDownEx before the focused child control handles them.
        KeyPreview = true;
        Font = new Font("Segoe UI", 9f);

        // Builds the controls first, because the icon setup and event wiring below reference them.
        BuildLayout();

        _icons.Images.Add(SystemIcons.Application);
        _list.SmallImageList = _icons;

        // Slow refresh so a newly opened / closed window shows up, and the
        // live preview stays honest, without spinning.
        _refresh.Tick += (_, _) => RefreshList();

        // The timer starts only once the form is shown, so enumeration never runs before the
        // window handle exists.
        Shown += (_, _) => { _refresh.Start(); RefreshList(); FocusSearch(); };
        // The refresh timer, thumbnail and highlight box are released here because they are not
        // controls in this form's Controls tree.
        FormClosed += (_, _) => { _refresh.Dispose(); _preview.Dispose(); _halo.Dispose(); };
        KeyDown += OnKeyDownEx;
    }

    private void BuildLayout()
    {
        TableLayoutPanel root = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Palette.Surface,
        };
        // Search row + list (flex height) + a button row pinned at the bottom.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
        Controls.Add(root);

        Panel searchRow = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10, 8, 10, 4),
            BackColor = Palette.Surface,
        };
        root.Controls.Add(searchRow, 0, 0);

        _search.Dock = DockStyle.Left;
        _search.Width = 330;
        _search.Height = 26;
        _search.PlaceholderText = "Search windows, apps, classes…";
        _search.BackColor = Palette.Caption;
        _search.ForeColor = Palette.CaptionText;
        _search.BorderStyle = BorderStyle.FixedSingle;
        // Every keystroke runs a full enumeration. The text is kept in _filter so timer refreshes
        // keep applying it.
        _search.TextChanged += (_, _) => { _filter = _search.Text; RefreshList(); };
        searchRow.Controls.Add(_search);

        _showAll.AutoSize = true;
        _showAll.Text = "Show background windows";
        _showAll.ForeColor = Palette.CaptionTextDim;
        _showAll.Dock = DockStyle.Right;
        _showAll.Padding = new Padding(0, 4, 0, 0);
        // The checkbox state is read on every refresh and passed to WindowEnumerator.Enumerate.
        _showAll.CheckedChanged += (_, _) => RefreshList();
        searchRow.Controls.Add(_showAll);

        // Aim-and-pin lives on the title row on purpose: parking it in the
        // full-width footer made it read as an action button, and nobody
        // discovered the drag. Here it is exactly where the eye starts.
        _aim.Dock = DockStyle.Right;
        _aim.Size = new Size(34, 30);
        _aim.Cursor = Cursors.Cross;
        _toolTips.SetToolTip(_aim, "Press and hold, drag onto any window, release to pin a live preview of it");
        // WinForms docks the last-added control first, so the crosshair takes the far right edge
        // and the checkbox sits to its left.
        searchRow.Controls.Add(_aim);

        TableLayoutPanel middle = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Palette.Surface,
            Padding = new Padding(10, 0, 10, 0),
        };
        middle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // The list flexes with the form while the preview column stays 320 px wide.
        middle.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 320f));
        root.Controls.Add(middle, 0, 1);

        _list.Dock = DockStyle.Fill;
        _list.View = View.Details;
        _list.FullRowSelect = true;
        _list.MultiSelect = false;
        _list.HideSelection = false;
        _list.OwnerDraw = false;
        _list.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        _list.BackColor = Palette.Caption;
        _list.ForeColor = Palette.CaptionText;
        _list.BorderStyle = BorderStyle.None;
        _list.Columns.Add("Window", 330);
        _list.Columns.Add("App", 120);
        _list.Columns.Add("Size", 86);
        _list.Columns.Add("Status", 110);
        // Only a change of selected window reattaches the thumbnail. See ShowPreviewForSelection.
        _list.SelectedIndexChanged += (_, _) => ShowPreviewForSelection();
        _list.DoubleClick += (_, _) => PinSelected();
        // Right-click row selection makes the context menu act on the row under the cursor.
        _list.MouseUp += OnListMouseUp;
        BuildListContextMenu();
        middle.Controls.Add(_list, 0, 0);

        TableLayoutPanel right = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Palette.Surface,
            Padding = new Padding(10, 0, 0, 0),
        };
        right.RowStyles.Add(new RowStyle(SizeType.Absolute, 190f));
        right.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        middle.Controls.Add(right, 1, 0);

        _previewHost.Dock = DockStyle.Fill;
        _previewHost.BackColor = Color.Black;
        _previewHost.Paint += (_, e) =>
        {
            // Once a thumbnail is attached, the panel paints only its black background and the
            // mirrored window covers it.
            if (_previewedHwnd != nint.Zero)
            {
                return;
            }

            using Font f = new("Segoe UI", 9f);
            TextRenderer.DrawText(
                e.Graphics,
                "live preview",
                f,
                _previewHost.ClientRectangle,
                Palette.CaptionTextDim,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        };
        right.Controls.Add(_previewHost, 0, 0);

        _info.Dock = DockStyle.Fill;
        _info.ForeColor = Palette.CaptionText;
        _info.Padding = new Padding(2, 10, 2, 0);
        _info.Text = "Pick a window on the left, or drag the crosshair onto a window.";
        right.Controls.Add(_info, 0, 1);

        Panel buttons = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 8, 10, 8),
            BackColor = Palette.Surface,
        };
        root.Controls.Add(buttons, 0, 2);

        // Keyboard hints sit bottom-left; the aim tool lives on the title row
        // now, where it actually gets looked at.
        _hint.Dock = DockStyle.Left;
        _hint.AutoSize = true;
        _hint.ForeColor = Palette.CaptionTextDim;
        _hint.Padding = new Padding(2, 8, 0, 0);
        _hint.Text = "Enter = pin   ·   double-click = pin   ·   right-click = more   ·   F5 = refresh   ·   Esc = close";
        buttons.Controls.Add(_hint);

        // Docked right so the pair hugs the window edge.
        _btnClose.Text = "Close";
        _btnClose.Size = new Size(86, 30);
        _btnClose.Dock = DockStyle.Right;
        _btnClose.FlatStyle = FlatStyle.Flat;
        _btnClose.BackColor = Palette.Caption;
        _btnClose.ForeColor = Palette.CaptionText;
        _btnClose.FlatAppearance.BorderColor = Palette.BorderIdle;
        _btnClose.Click += (_, _) => Close();
        buttons.Controls.Add(_btnClose);

        _btnPin.Text = "Pin preview";
        _btnPin.Size = new Size(110, 30);
        _btnPin.Dock = DockStyle.Right;
        _btnPin.FlatStyle = FlatStyle.Flat;
        _btnPin.BackColor = Palette.Accent;
        _btnPin.ForeColor = Color.White;
        _btnPin.FlatAppearance.BorderColor = Palette.Accent;
        _btnPin.Click += (_, _) => PinSelected();
        // Added after Close, so Pin is docked at the outer right edge and Close sits to its left.
        buttons.Controls.Add(_btnPin);

        // A null result, meaning empty desktop or one of this process's windows, hides the
        // highlight. Otherwise the highlight tracks the target's visible bounds.
        _aim.AimMoved += info =>
        {
            if (info == null)
            {
                _halo.Hide();
                return;
            }

            _halo.ShowOver(info.Bounds);
        };
        // Releasing over nothing or over the picker itself only hides the highlight and leaves the
        // dialog open. Releasing over a valid window pins it and closes the dialog.
        _aim.AimFinished += info =>
        {
            _halo.Hide();
            if (info == null)
            {
                return;
            }

            _manager.Create(info.Hwnd, info.DisplayTitle);
            Close();
        };
    }

    /// <summary>
    /// Re-enumerates, filters and redraws the rows only when the visible content changed, then
    /// reselects the previously selected window.
    /// </summary>
    private void RefreshList()
    {
        if (_updating)
        {
            return;
        }

        _updating = true;
        // Captured before Items.Clear, which drops the selection.
        nint wasSelected = SelectedHwnd;
        try
        {
            _current = WindowEnumerator.Enumerate(_showAll.Checked);

            // A whitespace-only filter shows everything. Otherwise the trimmed text is matched
            // case-insensitively as a substring of title, process name or class.
            if (!string.IsNullOrWhiteSpace(_filter))
            {
                string needle = _filter.Trim();
                _current = _current.Where(w =>
                    w.DisplayTitle.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
                    w.ProcessName.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
                    w.ClassName.Contains(needle, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            // Only rebuild rows when something visible actually changed - this
            // runs every 1.2s, and a blind Clear/Add flickers the list under
            // the cursor and throws away the hover/scroll state.
            string signature = string.Join("|", _current.Select(
                w => $"{w.Hwnd.ToInt64():X}:{w.Title}:{w.Minimized}:{w.Cloaked}:{w.Bounds.Width}x{w.Bounds.Height}"));
            // The signature uses Title, not DisplayTitle, and omits Status and ProcessName, so a
            // change only in those fields does not rebuild. The Count check means an empty list is
            // always rebuilt even when both signatures are empty.
            if (signature == _signature && _list.Items.Count > 0)
            {
                return;
            }

            _signature = signature;

            // Reset the icon cache once it grows too large.
            if (_icons.Images.Count > 600)
            {
                // Clearing shifts every index, so the default icon is re-added at 0 and the hwnd
                // map is emptied so that icons are fetched again.
                _icons.Images.Clear();
                _icons.Images.Add(SystemIcons.Application);
                _iconIndex.Clear();
            }

            // BeginUpdate/EndUpdate batch the clear and re-add into a single repaint.
            _list.BeginUpdate();
            _list.Items.Clear();
            int cap = 0;
            foreach (WindowInfo w in _current)
            {
                ListViewItem item = new(w.DisplayTitle) { Tag = w };
                item.SubItems.Add(w.ProcessName);
                item.SubItems.Add(w.Minimized ? "—" : $"{w.Bounds.Width}×{w.Bounds.Height}");
                item.SubItems.Add(w.Status);
                // Windows of this process get the default icon without an icon lookup.
                item.ImageIndex = w.OwnProcess ? 0 : IconIndexFor(w);
                if (w.Minimized || w.Cloaked)
                {
                    item.ForeColor = Palette.CaptionTextDim;
                }
                _list.Items.Add(item);
                // Stops after 400 rows. For example, with 450 matching windows, rows 401–450 are
                // not listed but stay in _current.
                if (++cap >= 400)
                {
                    break;
                }
            }
            _list.EndUpdate();

            // Restore the selection the user had (by HWND, since order can shift).
            if (wasSelected != nint.Zero)
            {
                // Selecting the match raises SelectedIndexChanged, which runs
                // ShowPreviewForSelection. If the window has disappeared, nothing is reselected.
                foreach (ListViewItem item in _list.Items)
                {
                    if (item.Tag is WindowInfo w && w.Hwnd == wasSelected)
                    {
                        item.Selected = true;
                        item.EnsureVisible();
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A failed refresh is only logged. The finally block clears the guard so the next
            // timer tick tries again.
            Log.Error($"picker refresh failed: {ex}");
        }
        finally
        {
            _updating = false;
        }
    }

    /// <summary>
    /// Returns the cached index when present. Otherwise it fetches the window icon and appends it,
    /// so its index is Count − 1. A null icon or a failed Add records 0.
    /// </summary>
    private int IconIndexFor(WindowInfo w)
    {
        if (_iconIndex.TryGetValue(w.Hwnd, out int cached))
        {
            return cached;
        }

        Icon? icon = WindowIcon.Get(w.Hwnd);
        int index = 0;
        if (icon != null)
        {
            try
            {
                _icons.Images.Add($"w{w.Hwnd.ToInt64():X}", icon);
                index = _icons.Images.Count - 1;
            }
            catch
            {
                index = 0;
            }
        }

        _iconIndex[w.Hwnd] = index;
        return index;
    }

    /// <summary>
    /// Zero when nothing is selected or the row carries no WindowInfo.
    /// </summary>
    private nint SelectedHwnd =>
        _list.SelectedItems.Count > 0 && _list.SelectedItems[0].Tag is WindowInfo w ? w.Hwnd : nint.Zero;

    private WindowInfo? SelectedInfo =>
        _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as WindowInfo : null;

    /// <summary>
    /// Attaches the thumbnail only when the selected hwnd differs from the attached one, so
    /// repeated selection events keep the existing thumbnail. With no selection it hides the
    /// thumbnail and restores the placeholder.
    /// </summary>
    private void ShowPreviewForSelection()
    {
        nint hwnd = SelectedHwnd;
        WindowInfo? info = SelectedInfo;

        if (info == null || hwnd == nint.Zero)
        {
            _preview.Hide();
            _previewedHwnd = nint.Zero;
            _info.Text = "Pick a window on the left, or drag the crosshair onto a window.";
            _previewHost.Invalidate();
            return;
        }

        if (_previewedHwnd != hwnd)
        {
            // On failure _previewedHwnd is zeroed, so selecting the same row again retries the
            // attach.
            if (!_preview.Attach(Handle, hwnd))
            {
                _info.Text = $"{info.DisplayTitle}\n\nThis window refuses a live preview (it may be protected or already gone).";
                _previewedHwnd = nint.Zero;
                return;
            }
            _previewedHwnd = hwnd;
        }

        // If a window is both minimised and cloaked, the minimised note wins.
        string note = info.Minimized ? "minimised - the mirror stays blank until you restore it"
            : info.Cloaked ? "on another virtual desktop"
            : null;
        _info.Text = $"{info.DisplayTitle}\n{info.ProcessName} · hwnd 0x{hwnd.ToInt64():X} · {info.ClassName}"
            + (note == null ? string.Empty : $"\n\n{note}");
        UpdatePreviewRect();
        _previewHost.Invalidate();
    }

    /// <summary>
    /// The thumbnail's destination rectangle is in this form's client coordinates, so the panel's
    /// area is converted from screen coordinates. For example, a panel at screen (500, 300) in a
    /// form whose client origin is at (100, 80) maps to (400, 220).
    /// </summary>
    private void UpdatePreviewRect()
    {
        if (_previewedHwnd == nint.Zero || !IsHandleCreated || !_previewHost.IsHandleCreated)
        {
            return;
        }

        Point topLeft = _previewHost.PointToScreen(Point.Empty);
        Rectangle screenRect = new(topLeft, _previewHost.ClientSize);
        Rectangle clientRect = RectangleToClient(screenRect);
        // A panel collapsed below 2 px in either dimension hides the thumbnail instead of updating
        // it.
        if (clientRect.Width < 2 || clientRect.Height < 2)
        {
            _preview.Hide();
            return;
        }

        _preview.Update(clientRect, 255, true, false);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Resizing can move the preview panel within the form. Moving the whole form needs no
        // update because the rectangle is relative to the form.
        UpdatePreviewRect();
    }

    protected override void OnShown(EventArgs e)
    {
        // base.OnShown raises Shown, which runs the constructor's handler (timer start, first
        // refresh, search focus). The preview rectangle is updated after that.
        base.OnShown(e);
        UpdatePreviewRect();
    }

    /// <summary>
    /// Pins the selected window and closes the picker whether or not Create succeeds. With no
    /// selection it replaces the keyboard hint text with a notice.
    /// </summary>
    private void PinSelected()
    {
        WindowInfo? info = SelectedInfo;
        if (info == null)
        {
            _hint.Text = "Nothing selected.";
            return;
        }

        _manager.Create(info.Hwnd, info.DisplayTitle);
        Close();
    }

    /// <summary>
    /// Pins every window in _current that shares the selected window's process id, including the
    /// selected one and any rows beyond the 400-row cap. It counts only non-null Create results and
    /// leaves the picker open.
    /// </summary>
    private void PinSiblings(WindowInfo w)
    {
        int count = 0;
        foreach (WindowInfo sib in _current.Where(x => x.Pid == w.Pid))
        {
            if (_manager.Create(sib.Hwnd, null) != null)
            {
                count++;
            }
        }

        _hint.Text = $"Pinned {count} window(s) of {w.ProcessName}.";
    }

    /// <summary>
    /// Every item reads the current selection at click time. OnListMouseUp sets that selection for
    /// right-clicks.
    /// </summary>
    private void BuildListContextMenu()
    {
        ContextMenuStrip menu = new()
        {
            BackColor = Palette.Caption,
            ForeColor = Palette.CaptionText,
        };
        menu.Items.Add(new ToolStripMenuItem("Pin preview", null, (_, _) => PinSelected()));
        menu.Items.Add(new ToolStripMenuItem("Pin every window of this app", null, (_, _) =>
        {
            if (SelectedInfo is WindowInfo w)
            {
                PinSiblings(w);
            }
        }));
        menu.Items.Add(new ToolStripMenuItem("Switch to it", null, (_, _) =>
        {
            if (SelectedHwnd != nint.Zero)
            {
                NativeMethods.BringToForeground(SelectedHwnd);
            }
        }));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Copy HWND", null, (_, _) =>
        {
            if (SelectedHwnd != nint.Zero)
            {
                // Formats the handle as uppercase hex with a 0x prefix, matching the info panel.
                Clipboard.SetText($"0x{SelectedHwnd.ToInt64():X}");
            }
        }));
        menu.Items.Add(new ToolStripMenuItem("Copy window class", null, (_, _) =>
        {
            if (SelectedInfo is WindowInfo w)
            {
                Clipboard.SetText(w.ClassName);
            }
        }));
        _list.ContextMenuStrip = menu;
    }

    private void OnListMouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right)
        {
            return;
        }

        // A right-click on empty space leaves the current selection unchanged.
        ListViewItem? hit = _list.GetItemAt(e.X, e.Y);
        if (hit != null)
        {
            hit.Selected = true;
        }
    }

    /// <summary>
    /// Form-level shortcuts, received through KeyPreview. SuppressKeyPress keeps Enter and Esc from
    /// also reaching the focused control as a key press.
    /// </summary>
    private void OnKeyDownEx(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Enter:
                PinSelected();
                e.Handled = e.SuppressKeyPress = true;
                break;
            case Keys.Escape:
                Close();
                e.Handled = e.SuppressKeyPress = true;
                break;
            case Keys.F5:
                RefreshList();
                e.Handled = true;
                break;
            case Keys.F when e.Control:
                FocusSearch();
                e.Handled = true;
                break;
        }
    }

    private void FocusSearch()
    {
        _search.Focus();
        _search.SelectAll();
    }

    /// <summary>
    /// Runs before the focused control sees the key. F5 always refreshes here. Enter pins here only
    /// when the search box is not focused; with the search box focused, Enter reaches OnKeyDownEx
    /// instead.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // F5 needs to reach this form even when the search box has focus,
        // otherwise the TextBox swallows it.
        if (keyData == Keys.F5)
        {
            RefreshList();
            return true;
        }
        if (keyData == Keys.Enter && !_search.Focused)
        {
            PinSelected();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}

/// <summary>
/// A tiny draggable button over which a capture cursor takes effect while held,
/// so the user can "aim" at any window on their desktop to pin it.
/// </summary>
internal sealed class AimPad : Control
{
    /// <summary>
    /// True from a left-button press until release. It gates move handling and switches the paint
    /// colours.
    /// </summary>
    private bool _aiming;

    /// <summary>
    /// Raised with null when no window is under the cursor or the window belongs to this process.
    /// </summary>
    public event Action<WindowInfo?>? AimMoved;
    public event Action<WindowInfo?>? AimFinished;

    public AimPad()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Palette.Caption;
        Cursor = Cursors.Cross;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        _aiming = true;
        // Mouse capture keeps move and release messages arriving here while the cursor is over
        // other windows.
        Capture = true;
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_aiming)
        {
            return;
        }
        // Uses the screen cursor position, because e.Location is relative to this small control.
        AimMoved?.Invoke(Resolve(Cursor.Position));
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (!_aiming)
        {
            return;
        }
        _aiming = false;
        Capture = false;
        Invalidate();
        // Capture is released before the event is raised, so the handler can close the form with
        // normal mouse input restored.
        AimFinished?.Invoke(Resolve(Cursor.Position));
    }

    /// <summary>
    /// Finds the root window under a screen point and builds a fresh WindowInfo for it. It returns
    /// null for no window or for this process's windows, compared by process id.
    /// </summary>
    private static WindowInfo? Resolve(Point screen)
    {
        nint root = WindowEnumerator.RootWindowAt(screen);
        if (root == nint.Zero)
        {
            return null;
        }

        // Our own windows are not capturable targets, and neither is what lies beneath them: the
        // resolved root has already fallen through them, so the top-level under the point is tested.
        _ = NativeMethods.GetWindowThreadProcessId(WindowEnumerator.TopLevelRoot(NativeMethods.WindowFromPoint(new() { X = screen.X, Y = screen.Y })), out uint pid);
        if (pid == (uint)Environment.ProcessId)
        {
            return null;
        }

        _ = NativeMethods.GetWindowThreadProcessId(root, out pid);
        Rectangle bounds = NativeMethods.GetVisibleWindowRect(root);
        return new WindowInfo
        {
            Hwnd = root,
            Title = NativeMethods.GetWindowTitle(root),
            ClassName = NativeMethods.GetWindowClass(root),
            Pid = pid,
            ProcessName = WindowEnumerator.GetProcessName(pid),
            Bounds = bounds,
            Minimized = NativeMethods.IsIconic(root),
            Cloaked = NativeMethods.IsCloaked(root),
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The accent fill while aiming shows that the drag is active.
        g.Clear(_aiming ? Palette.Accent : Palette.Caption);

        using Pen pen = new(_aiming ? Color.White : Palette.Glyph, 1.6f);
        // Draws a 12 px circle centred in the control plus full-width and full-height lines inset
        // 3 px. For a 34×30 pad the centre is (17, 15) and the circle spans (11, 9) to (23, 21).
        int cx = ClientSize.Width / 2;
        int cy = ClientSize.Height / 2;
        g.DrawEllipse(pen, cx - 6, cy - 6, 12, 12);
        g.DrawLine(pen, cx, 3, cx, ClientSize.Height - 3);
        g.DrawLine(pen, 3, cy, ClientSize.Width - 3, cy);
    }
}
