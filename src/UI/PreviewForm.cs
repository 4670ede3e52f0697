/*
 * One pinned live preview: a borderless dark window whose content area shows a DWM thumbnail of
 * the source window under a caption with the source's icon, its title and a close glyph. The
 * settings give its starting state; the tray, the hotkeys and the control plane change it through
 * the public members. Dragging the body moves it, dragging an edge or corner resizes it through
 * ResizeGeometry (keeping the source's aspect when LockAspect), and the wheel zooms. A timer
 * follows the source: it closes the preview when the source is gone, keeps the aspect when the
 * source's size changes, and pokes the source to repaint when asked to.
 */
using TaskPreview.Interop;

namespace TaskPreview.UI;

internal sealed class PreviewForm : Form
{
    private const int Border = 1;
    private const int CaptionHeight = 28;
    private const int ResizeZone = 6;
    private const int MinWidth = 160, MinHeight = 120;

    private readonly AppSettings _settings;
    private readonly Action<PreviewForm> _onClosed;
    private readonly DwmThumbnail _thumb = new();
    private readonly System.Windows.Forms.Timer _follow = new() { Interval = 250 };
    private readonly Icon? _icon;

    private byte _opacity;
    private byte _alpha;
    private bool _keepPainting;
    private bool _clickThrough;
    private Size _sourceSize;

    /// <summary>The drag in progress: the edges being resized (None = move), where it started, and the bounds then.</summary>
    private bool _dragging;
    private WindowEdge _dragEdges;
    private Point _dragStart;
    private Rectangle _dragBounds;
    private bool _closeHot;

    public nint Target { get; }
    public string TargetTitle => NativeMethods.GetWindowTitle(Target);
    public bool IsTopMost => TopMost;
    public bool IsClickThrough => _clickThrough;

    /// <summary>0 when the DPI cannot be read, which PlaceOnScreen takes as scale 1.</summary>
    public new int DeviceDpi => (int)NativeMethods.GetDpiForWindow(Handle);

    public PreviewForm(nint target, AppSettings settings, Action<PreviewForm> onClosed)
    {
        Target = target;
        _settings = settings;
        _onClosed = onClosed;
        _opacity = settings.Opacity;
        _alpha = settings.WindowAlpha;
        _keepPainting = settings.KeepSourcePainting;

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        BackColor = Palette.Surface;
        ForeColor = Palette.CaptionText;
        Font = new Font("Segoe UI", 9f);
        TopMost = settings.AlwaysOnTop;
        MinimumSize = new Size(MinWidth, MinHeight);

        if (!NativeMethods.IsWindow(target))
            throw new InvalidOperationException("That window no longer exists.");
        if (!_thumb.Attach(Handle, target))
            throw new InvalidOperationException("Windows refused a live thumbnail of this window (it may be a child window, protected, or already gone).");
        _sourceSize = _thumb.SourceSize;
        _icon = WindowIcon.Get(_thumb.Source);

        var source = _sourceSize.IsEmpty ? new Size(640, 480) : _sourceSize;
        var start = new Rectangle(0, 0,
            Math.Max(MinWidth, (int)(source.Width * settings.InitialScale) + 2 * Border),
            Math.Max(MinHeight, (int)(source.Height * settings.InitialScale) + FrameHeight));
        Size = Fit(start, WindowEdge.None).Size;

        _follow.Tick += (_, _) => Follow();
        _follow.Start();
    }

    /// <summary>The height above the content area: the caption, or only the border without one.</summary>
    private int FrameHeight => _settings.ShowCaption ? CaptionHeight : Border;

    private Rectangle ContentArea => new(Border, FrameHeight, ClientSize.Width - 2 * Border, ClientSize.Height - FrameHeight);

    private Rectangle CloseGlyph => new(ClientSize.Width - Border - CaptionHeight, Border, CaptionHeight, CaptionHeight - Border);

    private double Aspect => _settings.LockAspect && _sourceSize.Width > 0 && _sourceSize.Height > 0
        ? (double)_sourceSize.Width / _sourceSize.Height
        : 0d;

    /// <summary>Bounds corrected to the source's aspect (a no-op without LockAspect).</summary>
    private Rectangle Fit(Rectangle requested, WindowEdge edges) =>
        ResizeGeometry.KeepAspect(requested, edges, Aspect, FrameHeight, Border, MinWidth, MinHeight);

    // ------------------------------------------------------------ commands

    public void ToggleTopMost() => TopMost = !TopMost;

    public void ToggleClickThrough() => SetClickThrough(!_clickThrough);

    public void SetClickThrough(bool on)
    {
        _clickThrough = on;
        ApplyLayering();
    }

    /// <summary>The thumbnail's own opacity, 0..255.</summary>
    public void SetOpacity(byte opacity)
    {
        _opacity = opacity;
        UpdateThumbnail();
    }

    /// <summary>Whole-window alpha through the layered window, 0..255.</summary>
    public void SetWindowAlpha(byte alpha)
    {
        _alpha = alpha;
        ApplyLayering();
    }

    public void SetKeepPainting(bool on) => _keepPainting = on;

    public void SetShown(bool shown)
    {
        Visible = shown;
        if (shown) UpdateThumbnail();
    }

    public void CloseSelf() => Close();

    public void FocusTarget() => NativeMethods.BringToForeground(Target);

    // ------------------------------------------------------------ window

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ExStyle |= unchecked((int)NativeMethods.WS_EX_TOOLWINDOW);
            return cp;
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        ApplyLayering();
        UpdateThumbnail();
    }

    /// <summary>Layered when asked for, or when click-through or alpha need it; transparent to clicks when click-through.</summary>
    private void ApplyLayering()
    {
        if (!IsHandleCreated) return;
        bool layered = _settings.LayeredForPassthrough || _clickThrough || _alpha < 255;
        nint ex = NativeMethods.GetExStyle(Handle);
        ex = layered ? ex | (nint)NativeMethods.WS_EX_LAYERED : ex & ~(nint)NativeMethods.WS_EX_LAYERED;
        ex = _clickThrough ? ex | (nint)NativeMethods.WS_EX_TRANSPARENT : ex & ~(nint)NativeMethods.WS_EX_TRANSPARENT;
        NativeMethods.SetExStyle(Handle, ex);
        if (layered) NativeMethods.SetWindowAlpha(Handle, _alpha);
    }

    private void UpdateThumbnail()
    {
        if (Visible) _thumb.Update(ContentArea, _opacity, true, _settings.ClientAreaOnly);
        else _thumb.Hide();
    }

    /// <summary>Runs on the timer: closes with the source, keeps the aspect when it changes, and pokes it to repaint.</summary>
    private void Follow()
    {
        if (!NativeMethods.IsWindow(Target))
        {
            Log.Info($"source {Target.ToInt64():X} is gone; closing its preview");
            CloseSelf();
            return;
        }
        if (_thumb.RefreshSourceSize() && _thumb.SourceSize != _sourceSize)
        {
            _sourceSize = _thumb.SourceSize;
            if (!_dragging) Bounds = Fit(Bounds, WindowEdge.None);
        }
        if (_keepPainting) NativeMethods.Repaint(Target);
        UpdateThumbnail();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        Invalidate();   // OnPaint moves the thumbnail to the new content area
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _follow.Stop();
        _follow.Dispose();
        _thumb.Dispose();
        base.OnFormClosed(e);
        _onClosed(this);
    }

    // ------------------------------------------------------------ painting

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        using (var border = new Pen(Palette.BorderIdle))
            g.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        if (_settings.ShowCaption)
        {
            var caption = new Rectangle(Border, Border, ClientSize.Width - 2 * Border, CaptionHeight - Border);
            using (var brush = new SolidBrush(Palette.Caption))
                g.FillRectangle(brush, caption);
            if (_icon is not null)
            {
                using var bitmap = WindowIcon.ToBitmap(_icon, 16);
                g.DrawImage(bitmap, Border + 6, (CaptionHeight - 16) / 2);
            }
            var text = new Rectangle(Border + 28, Border, CloseGlyph.Left - Border - 32, CaptionHeight - Border);
            TextRenderer.DrawText(g, TargetTitle, Font, text, Palette.CaptionText,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

            var glyph = CloseGlyph;
            if (_closeHot)
                using (var hover = new SolidBrush(Palette.CaptionHover))
                    g.FillRectangle(hover, glyph);
            using var pen = new Pen(_closeHot ? Palette.GlyphHover : Palette.Glyph, 1.4f);
            int cx = glyph.Left + glyph.Width / 2, cy = glyph.Top + glyph.Height / 2;
            g.DrawLine(pen, cx - 5, cy - 5, cx + 5, cy + 5);
            g.DrawLine(pen, cx + 5, cy - 5, cx - 5, cy + 5);
        }
        UpdateThumbnail();
    }

    // ------------------------------------------------------------ mouse

    private WindowEdge EdgesAt(Point p) => ResizeCursors.EdgesAt(p.X, p.Y, ClientSize.Width, ClientSize.Height, ResizeZone);

    private bool OverClose(Point p) => _settings.ShowCaption && CloseGlyph.Contains(p);

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || OverClose(e.Location)) return;
        _dragging = true;
        _dragEdges = EdgesAt(e.Location);
        _dragStart = Cursor.Position;
        _dragBounds = Bounds;
        Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragging)
        {
            int dx = Cursor.Position.X - _dragStart.X, dy = Cursor.Position.Y - _dragStart.Y;
            if (_dragEdges == WindowEdge.None)
            {
                Location = new Point(_dragBounds.X + dx, _dragBounds.Y + dy);
                return;
            }
            var r = ResizeGeometry.Drag(_dragBounds, _dragEdges, dx, dy, MinWidth, MinHeight);
            Bounds = Fit(r, _dragEdges);
            return;
        }

        bool hot = OverClose(e.Location);
        if (hot != _closeHot)
        {
            _closeHot = hot;
            Invalidate(CloseGlyph);
        }
        var stock = ResizeCursors.For(EdgesAt(e.Location));
        Cursor = hot ? Cursors.Hand : ToCursor(stock == StockCursor.None ? StockCursor.Move : stock);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_dragging)
        {
            _dragging = false;
            Capture = false;
            return;
        }
        if (e.Button == MouseButtons.Left && OverClose(e.Location)) CloseSelf();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (!_closeHot) return;
        _closeHot = false;
        Invalidate(CloseGlyph);
    }

    /// <summary>Zooms about the centre: the width scales by a tenth a notch and drives the height.</summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        double factor = e.Delta > 0 ? 1.1 : 1 / 1.1;
        int w = Math.Max(MinWidth, (int)Math.Round(Width * factor));
        int h = Math.Max(MinHeight, (int)Math.Round(Height * factor));
        var centre = new Point(Left + Width / 2, Top + Height / 2);
        Bounds = Fit(new Rectangle(centre.X - w / 2, centre.Y - h / 2, w, h), WindowEdge.None);
    }

    private static Cursor ToCursor(StockCursor stock) => stock switch
    {
        StockCursor.Move => Cursors.SizeAll,
        StockCursor.SizeWe => Cursors.SizeWE,
        StockCursor.SizeNs => Cursors.SizeNS,
        StockCursor.SizeNwse => Cursors.SizeNWSE,
        StockCursor.SizeNesw => Cursors.SizeNESW,
        _ => Cursors.Default,
    };
}
