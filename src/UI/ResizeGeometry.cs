/*
 * Computes the bounds of a preview window during an edge drag, using two pure functions with no
 * shared state. Drag moves only the grabbed edges by the pointer offset. It then clamps each
 * dimension between a caller-given minimum and a fixed maximum, moving the dragged side.
 * KeepAspect takes a rectangle and edge set of the same form and reshapes it so the content area
 * matches a ratio. The rectangle Drag returns can therefore be passed straight to KeepAspect.
 */
using System;
using System.Drawing;

namespace TaskPreview.UI;

/// <summary>
/// Pure geometry for the edge-resize drags of a preview window, kept separate from the WinForms/GDI
/// plumbing: move the dragged edges, then clamp into the size limits by moving the edge that was
/// dragged, so the opposite edge stays put.
/// </summary>
public static class ResizeGeometry
{
    /// <summary>
    /// MaxEdge caps both dimensions in Drag; the two MaxAspect constants cap width and height
    /// separately in KeepAspect.
    /// </summary>
    private const int MaxEdge = 16384;
    private const int MaxAspectWidth = 7680;
    private const int MaxAspectHeight = 4320;

    /// <summary>
    /// The new bounds while dragging <paramref name="edges"/> of a window whose grab point has moved by
    /// (<paramref name="dx"/>, <paramref name="dy"/>):
    /// <list type="bullet">
    /// <item><description>each dragged edge follows its axis by (dx, dy); undragged edges stay put.</description></item>
    /// <item><description>a dimension below <paramref name="minW"/> × <paramref name="minH"/> or above
    /// 16384 is clamped by moving the dragged side.</description></item>
    /// </list>
    /// </summary>
    public static Rectangle Drag(
        Rectangle start,
        WindowEdge edges,
        int dx,
        int dy,
        int minW,
        int minH)
    {
        // Working on four edges rather than on location and size lets a dragged edge move alone
        // while the opposite edge keeps its coordinate.
        int left = start.Left;
        int top = start.Top;
        int right = start.Right;
        int bottom = start.Bottom;

        if ((edges & WindowEdge.Left) != 0)
        {
            left += dx;
        }

        if ((edges & WindowEdge.Right) != 0)
        {
            right += dx;
        }

        if ((edges & WindowEdge.Top) != 0)
        {
            top += dy;
        }

        if ((edges & WindowEdge.Bottom) != 0)
        {
            bottom += dy;
        }

        // Min lever: hold the min-size line on the anchored side (right, for a Left-side drag).
        if (right - left < minW)
        {
            // Example: left 100, right 400, Left dragged by dx = 250 gives left 350 and width 50;
            // with minW 120, left becomes 400 - 120 = 280, so the right edge stays at 400. When
            // Left is not dragged, the right edge moves instead, and this also covers a start
            // rectangle already below the minimum.
            if ((edges & WindowEdge.Left) != 0)
            {
                left = right - minW;
            }
            else
            {
                right = left + minW;
            }
        }

        if (bottom - top < minH)
        {
            if ((edges & WindowEdge.Top) != 0)
            {
                top = bottom - minH;
            }
            else
            {
                bottom = top + minH;
            }
        }

        // Max lever: same rule for the upper limit.
        if (right - left > MaxEdge)
        {
            // The max clamp runs after the min clamp, so a minW above 16384 still ends at 16384
            // wide.
            if ((edges & WindowEdge.Left) != 0)
            {
                left = right - MaxEdge;
            }
            else
            {
                right = left + MaxEdge;
            }
        }

        if (bottom - top > MaxEdge)
        {
            if ((edges & WindowEdge.Top) != 0)
            {
                top = bottom - MaxEdge;
            }
            else
            {
                bottom = top + MaxEdge;
            }
        }

        // FromLTRB turns the edges back into a rectangle whose width is right - left and whose
        // height is bottom - top.
        return Rectangle.FromLTRB(left, top, right, bottom);
    }

    /// <summary>
    /// Corrects <paramref name="requested"/> so that its content area (width minus two borders, height
    /// minus the frame) keeps <paramref name="aspect"/>. A side drag drives the height from the width, a
    /// top/bottom drag drives the width from the height; the dragged side moves and an undragged axis is
    /// centred. A non-positive aspect leaves the rectangle unchanged.
    /// </summary>
    public static Rectangle KeepAspect(
        Rectangle requested,
        WindowEdge edges,
        double aspect,
        int frameHeight,
        int border,
        int minW,
        int minH)
    {
        if (aspect <= 0d)
        {
            return requested;
        }

        bool left = (edges & WindowEdge.Left) != 0;
        bool right = (edges & WindowEdge.Right) != 0;
        bool top = (edges & WindowEdge.Top) != 0;
        bool bottom = (edges & WindowEdge.Bottom) != 0;
        bool horizontal = left || right;
        bool vertical = top || bottom;

        int width = requested.Width;
        int height = requested.Height;

        // A pure top or bottom drag is the only case where height drives width; side drags, corner
        // drags and calls with no edges all derive height from width. Example: width 400, border
        // 8, aspect 16/9, frameHeight 30. The content width 384 divided by 1.777… is 216, so the
        // height is 246.
        if (horizontal || !vertical)
        {
            width = Math.Max(minW, width);
            height = (int)Math.Round((width - 2 * border) / aspect) + frameHeight;
        }
        else
        {
            height = Math.Max(minH, height);
            width = (int)Math.Round((height - frameHeight) * aspect) + 2 * border;
        }

        // The clamp runs after the derivation, so a clamped dimension stops matching the ratio; a
        // computed height above 4320 is cut to 4320 while the width stays.
        width = Math.Clamp(width, minW, MaxAspectWidth);
        height = Math.Clamp(height, minH, MaxAspectHeight);

        int x;
        int y;
        // For a corner drag, x = Right - width when Left is dragged keeps the right edge fixed,
        // and the same holds vertically. The corner opposite the grabbed one stays where the
        // requested rectangle put it.
        if (horizontal && vertical)
        {
            x = left ? requested.Right - width : requested.Left;
            y = top ? requested.Bottom - height : requested.Top;
        }
        else if (horizontal)
        {
            x = left ? requested.Right - width : requested.Left;
            // Integer division centres the undragged axis. With requested height 300 and new
            // height 245, the top moves down 27, which leaves the odd pixel on the bottom side.
            y = requested.Top + (requested.Height - height) / 2;
        }
        else if (vertical)
        {
            x = requested.Left + (requested.Width - width) / 2;
            y = top ? requested.Bottom - height : requested.Top;
        }
        else
        {
            x = requested.Left + (requested.Width - width) / 2;
            y = requested.Top + (requested.Height - height) / 2;
        }

        return new Rectangle(x, y, width, height);
    }
}
