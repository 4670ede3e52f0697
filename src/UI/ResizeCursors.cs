/*
 * Finds which edges of a preview window's client area a pointer position lies near, then picks the
 * resize cursor for that set of edges. EdgesAt's result is meant to be passed to For, and both
 * work on plain numbers with no window handle or state.
 */
using System.Windows.Forms;

namespace TaskPreview.UI;

/// <summary>
/// Edge-resize cursors for a preview window: which edges a client point is near, and which stock
/// cursor belongs to those edges.
/// </summary>
public static class ResizeCursors
{
    /// <param name="x">Client x in device pixels.</param>
    /// <param name="y">Client y in device pixels.</param>
    /// <param name="width">Client width in device pixels.</param>
    /// <param name="height">Client height in device pixels.</param>
    /// <param name="zone">Strip width in device pixels; <= 0 disables it.</param>
    public static WindowEdge EdgesAt(int x, int y, int width, int height, int zone)
    {
        // A non-positive zone or an empty client area gives no edges, so edge hit-testing is
        // switched off rather than every point counting as an edge.
        if (zone <= 0 || width <= 0 || height <= 0)
        {
            return WindowEdge.None;
        }

        WindowEdge edges = WindowEdge.None;
        if (x < zone)
        {
            edges |= WindowEdge.Left;
        }

        // Left and Right are tested separately, so a window narrower than twice the zone can set
        // both; with width 10 and zone 8, x = 3 sets both. Top and Bottom behave the same way.
        if (x >= width - zone)
        {
            edges |= WindowEdge.Right;
        }

        if (y < zone)
        {
            edges |= WindowEdge.Top;
        }

        if (y >= height - zone)
        {
            edges |= WindowEdge.Bottom;
        }

        return edges;
    }

    /// <summary>The stock cursor for <paramref name="edges"/>; <see cref="StockCursor.None"/> means "not at a window edge".</summary>
    public static StockCursor For(WindowEdge edges)
    {
        bool left = (edges & WindowEdge.Left) != 0;
        bool right = (edges & WindowEdge.Right) != 0;
        bool top = (edges & WindowEdge.Top) != 0;
        bool bottom = (edges & WindowEdge.Bottom) != 0;

        // Corners are checked before single sides, so Left|Top gives the diagonal cursor rather
        // than the horizontal one.
        if ((left && top) || (right && bottom))
        {
            return StockCursor.SizeNwse;
        }

        if ((left && bottom) || (right && top))
        {
            return StockCursor.SizeNesw;
        }

        if (left || right)
        {
            return StockCursor.SizeWe;
        }

        if (top || bottom)
        {
            return StockCursor.SizeNs;
        }

        return StockCursor.None;
    }
}
