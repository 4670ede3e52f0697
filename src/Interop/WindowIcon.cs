/*
 * Finds and caches an icon for a window handle, trying the window's WM_GETICON replies first, then
 * its class icons, then the first icon of its process's executable, and finally the stock
 * application icon. Every icon returned is a copy made by Clone, so the result does not depend on
 * handles the window owns. ToBitmap turns a result into a square bitmap for drawing.
 */
using System.Diagnostics;
using System.Drawing;

namespace TaskPreview.Interop;

/// <summary>
/// The icon a window advertises for itself, for drawing onto a live-preview chip the way Alt+Tab labels one.
/// </summary>
/// <remarks>
/// Asks the window through <c>WM_GETICON</c>, then its class icons, then the icon of its process's executable,
/// and finally falls back to the stock application icon.
/// </remarks>
internal static class WindowIcon
{
    /// <summary>
    /// Entries are shared: every call for the same handle returns the same Icon instance, so
    /// disposing it affects later callers.
    /// </summary>
    private static readonly Dictionary<IntPtr, Icon?> Cache = new();
    private const int CacheLimit = 256;

    /// <param name="hwnd">The window.</param>
    /// <returns>The window's icon, or <c>null</c> for a null handle.</returns>
    public static Icon? Get(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return null;
        if (Cache.TryGetValue(hwnd, out var icon)) return icon;
        var read = Read(hwnd);
        // Bounded only against leaks from hwnds being reused; the value space is windows actually previewed.
        if (Cache.Count > CacheLimit) Cache.Clear();
        // Example: with 257 entries cached, the next new handle clears them all and becomes the
        // only entry.
        Cache[hwnd] = read;
        return read;
    }

    private static Icon? Read(IntPtr hwnd)
    {
        // Ask the window itself first, smallest sizes first.
        foreach (int idx in new[] { NativeMethods.ICON_SMALL2, NativeMethods.ICON_SMALL, NativeMethods.ICON_BIG })
        {
            // SMTO_ABORTIFHUNG with a 120 ms timeout keeps a hung window from stalling the caller;
            // a failed send or a zero icon moves on to the next size.
            var reply = NativeMethods.SendMessageTimeout(hwnd, NativeMethods.WM_GETICON, (IntPtr)idx,
                IntPtr.Zero, NativeMethods.SMTO_ABORTIFHUNG, 120, out IntPtr hIcon);
            if (reply == IntPtr.Zero || hIcon == IntPtr.Zero) continue;
            if (Clone(hIcon) is { } fromReply) return fromReply;
        }
        foreach (int offset in new[] { NativeMethods.GCLP_HICONSM, NativeMethods.GCLP_HICON })
        {
            // Class icons are tried small first, then large.
            var h = NativeMethods.GetClassLongPtr(hwnd, offset);
            if (h != IntPtr.Zero && Clone(h) is { } fromClass) return fromClass;
        }
        // Neither: what a window shows when it advertises no icon and its process has an executable: that file's icon.
        {
            NativeMethods.GetWindowThreadProcessId(hwnd, out uint owner);
            if (owner != 0)
            {
                try
                {
                    using var proc = Process.GetProcessById((int)owner);
                    string? exe = proc.MainModule?.FileName;
                    if (!string.IsNullOrEmpty(exe))
                    {
                        // ExtractIconEx fills this one-slot array with the executable's first
                        // large icon; no small icon is requested.
                        var large = new IntPtr[1];
                        uint got = NativeMethods.ExtractIconEx(exe!, 0, large, null, 1);
                        if (got > 0 && large[0] != IntPtr.Zero)
                        {
                            var fromExe = Clone(large[0]);
                            // Unlike window and class icons, this handle was created here, so it
                            // is destroyed once copied.
                            NativeMethods.DestroyIcon(large[0]);
                            if (fromExe != null) return fromExe;
                        }
                    }
                }
                catch { /* the process exited, or belongs to something we can't introspect; move on to the stock icon */ }
            }
        }
        // Cloned so the cached icon is never the shared system instance.
        return (Icon?)SystemIcons.Application.Clone();
    }

    /// <summary>A new icon the caller owns, independent of the window: the source handle stays alive and belongs to it.</summary>
    private static Icon? Clone(IntPtr hIcon)
    {
        // Deliberately no DestroyIcon on `hIcon`: it is the window's own (or its class's) icon.
        try { using var source = Icon.FromHandle(hIcon); return (Icon)source.Clone(); }
        catch { return null; }
    }

    /// <summary>
    /// The icon drawn onto a square bitmap of the given size.
    /// </summary>
    public static Bitmap ToBitmap(Icon? icon, int size)
    {
        // A null icon, or one that fails to draw, yields an empty bitmap of the requested size; the
        // caller owns and disposes the bitmap.
        var bitmap = new Bitmap(size, size);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        if (icon != null)
        {
            try { g.DrawIcon(icon, new Rectangle(0, 0, size, size)); }
            catch { g.Clear(Color.Transparent); }
        }
        return bitmap;
    }
}
