/*
 * Wraps one DWM thumbnail registration that draws a source window inside a destination window.
 * Attach registers the pair and stores the handle in _key, which every other member checks through
 * IsAttached. Update and Hide then push the destination rectangle, opacity, visibility and
 * client-area flag. RefreshSourceSize caches the source dimensions for aspect calculations. Detach
 * unregisters and resets Source and SourceSize, and Attach calls it first, so one instance never
 * holds two registrations.
 */
using System;
using System.Drawing;

namespace TaskPreview.Interop;

/// <summary>
/// A live DWM thumbnail: mirrors another top-level window into our window. DWM does the compositing,
/// which is what makes this hardware-cheap versus screen capture.
/// </summary>
internal sealed class DwmThumbnail : IDisposable
{
    /// <summary>
    /// The DWM thumbnail handle; zero means nothing is registered.
    /// </summary>
    private nint _key;

    /// <summary>The window being mirrored (the DWM source), or <see cref="IntPtr.Zero"/>.</summary>
    public nint Source { get; private set; }

    public bool IsAttached => _key != nint.Zero;

    /// <summary>Last known source size; <see cref="Size.Empty"/> until queried.</summary>
    public Size SourceSize { get; private set; } = Size.Empty;

    public static bool CompositionEnabled
    {
        get
        {
            try
            {
                // A failing HRESULT and a missing export both read as composition being off.
                return NativeMethods.DwmIsCompositionEnabled(out bool enabled) == 0 && enabled;
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Connect the thumbnail. A child-window source is replaced by its ROOT window first. Any previous
    /// registration is dropped before the new one is made. Returns false on failure.
    /// </summary>
    public bool Attach(nint dest, nint src)
    {
        Detach();

        // Only top-level windows are registered: a child is replaced by its GA_ROOT ancestor. If
        // there is none, or it is still a child, Attach fails and leaves nothing registered, since
        // Detach already ran.
        if (NativeMethods.IsChildWindow(src))
        {
            nint root = NativeMethods.GetAncestor(src, NativeMethods.GA_ROOT);
            Log.Error($"thumbnail source {Hex(src)} ({NativeMethods.GetWindowClass(src)}) is a child window; promoting to root {Hex(root)}");
            if (root == nint.Zero || NativeMethods.IsChildWindow(root))
            {
                return false;
            }

            src = root;
        }

        int hr = NativeMethods.DwmRegisterThumbnail(dest, src, out nint key);
        // Both a failing HRESULT and a zero handle count as failure, and the instance stays
        // detached.
        if (hr != 0 || key == nint.Zero)
        {
            Log.Error($"DwmRegisterThumbnail(dest={dest}, src={src}) failed hr=0x{hr:X8}");
            return false;
        }

        _key = key;
        Source = src;
        // If this query fails, SourceSize stays Empty, because Detach reset it.
        RefreshSourceSize();
        return true;
    }

    /// <summary>Re-read the source window's own size; the supported way to learn an aspect ratio.
    /// Returns false when the source is gone or has no measurable area.</summary>
    public bool RefreshSourceSize()
    {
        if (!IsAttached)
        {
            return false;
        }

        // On a failed query or a zero area, SourceSize keeps its previous value; only a successful
        // query replaces it.
        if (NativeMethods.DwmQueryThumbnailSourceSize(_key, out NativeMethods.SIZE size) != 0)
        {
            return false;
        }

        if (size.cx <= 0 || size.cy <= 0)
        {
            return false;
        }

        SourceSize = new Size(size.cx, size.cy);
        return true;
    }

    /// <param name="destination">Where to draw, in window-local coordinates.</param>
    /// <param name="opacity">0..255 (0 = this thumbnail contributes nothing).</param>
    /// <param name="visible">Whether DWM draws the thumbnail at all.</param>
    /// <param name="clientAreaOnly">True strips the window frame.</param>
    public void Update(Rectangle destination, byte opacity, bool visible, bool clientAreaOnly)
    {
        if (!IsAttached)
        {
            return;
        }

        // DWM rejects empty destinations outright.
        if (destination.Width <= 0 || destination.Height <= 0)
        {
            // Hide depends on this: it passes Rectangle.Empty, which becomes a 1×1 rectangle at
            // the origin.
            destination = new Rectangle(0, 0, 1, 1);
        }

        // All four flags are always set, so every call overwrites the destination, opacity,
        // visibility and client-area setting together.
        var props = new NativeMethods.DWM_THUMBNAIL_PROPERTIES
        {
            dwFlags =
                NativeMethods.DWM_TNP_RECTDESTINATION |
                NativeMethods.DWM_TNP_OPACITY |
                NativeMethods.DWM_TNP_VISIBLE |
                NativeMethods.DWM_TNP_SOURCECLIENTAREAONLY,
            rcDestination = NativeMethods.RECT.FromRectangle(destination),
            opacity = opacity,
            fVisible = visible,
            fSourceClientAreaOnly = clientAreaOnly,
        };

        int hr = NativeMethods.DwmUpdateThumbnailProperties(_key, ref props);
        if (hr != 0)
        {
            Log.Error($"DwmUpdateThumbnailProperties failed hr=0x{hr:X8} (dest={destination}, visible={visible})");
        }
    }

    public void Detach()
    {
        // Detach can be called repeatedly; a zero key is never unregistered.
        if (_key != nint.Zero)
        {
            NativeMethods.DwmUnregisterThumbnail(_key);
            _key = nint.Zero;
        }

        Source = nint.Zero;
        SourceSize = Size.Empty;
    }

    private static string Hex(nint h) => h == nint.Zero ? "0" : $"0x{h.ToInt64():X}";

    /// <summary>Hidden = no opacity + hidden flag.</summary>
    public void Hide() => Update(Rectangle.Empty, 0, false, false);

    public void Dispose() => Detach();
}
