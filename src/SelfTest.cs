/*
 * Builds a plain-text report of checks on the resize logic. The checks cover which edges a point
 * hits, which cursor those edges imply, how a drag changes bounds within the minimum and maximum
 * sizes, and how the aspect lock rebuilds bounds. Run keeps one StringBuilder and a failure
 * counter, which the local Check and CheckNear functions share, and ends with a summary line. The
 * wrappers at the bottom fix the window size, zone and minimum size, so each case states only what
 * varies. Nothing is shown on screen; the caller prints the returned string.
 */
using System.Text;
using System.Windows.Forms;
using TaskPreview.Interop;
using TaskPreview.UI;

namespace TaskPreview;

/// <summary>
/// Headless checks for the pure logic, run with --selftest.
/// Every case here is a real decision the app makes: which edge the cursor means, which cursor
/// shape that implies, and how a drag by a given distance changes the bounds.
/// </summary>
internal static class SelfTest
{
    // A 400x300 window with an 8px resize zone.
    private const int W = 400, H = 300, Zone = 8;

    public static string Run()
    {
        var sb = new StringBuilder();
        int failed = 0;
        void Check(string what, object expected, object actual)
        {
            // object.Equals compares the boxed values, so enums, Point, Size and Rectangle match
            // by value, and values of different types never match.
            bool pass = Equals(expected, actual);
            if (!pass) failed++;
            // The label is padded to 42 columns and the expected value to 12, so the report lines
            // up.
            sb.AppendLine((pass ? "  pass  " : "  FAIL  ") + what.PadRight(42) + $" expected {expected,-12} actual {actual}");
        }
        void CheckNear(string what, int expected, int actual)
        {
            // One pixel either way is accepted, because splitting an odd change into two halves
            // cannot be exact in integers.
            bool pass = Math.Abs(expected - actual) <= 1;
            if (!pass) failed++;
            sb.AppendLine((pass ? "  pass  " : "  FAIL  ") + what.PadRight(42) + $" expected {expected,-12} actual {actual}");
        }

        // Native constants used when walking window ancestry.
        Check("GA_PARENT", NativeMethods.GA_PARENT, 1);
        // These pin the ancestry constants to fixed values, so a changed constant shows up as a
        // failure.
        Check("GA_ROOT", NativeMethods.GA_ROOT, 2);
        Check("GA_ROOTOWNER", NativeMethods.GA_ROOTOWNER, 3);

        // Edge detection: corners take precedence over edges.
        Check("(  2,   2) top-left corner", WindowEdge.Left | WindowEdge.Top, Edges(2, 2));
        // With W=400, x=398 is 2 pixels from the right edge; likewise y=298 is 2 pixels from the
        // bottom with H=300.
        Check("(398,   2) top-right corner", WindowEdge.Right | WindowEdge.Top, Edges(398, 2));
        Check("(  2, 298) bottom-left corner", WindowEdge.Left | WindowEdge.Bottom, Edges(2, 298));
        Check("(398, 298) bottom-right corner", WindowEdge.Right | WindowEdge.Bottom, Edges(398, 298));
        Check("(  2, 150) left edge", WindowEdge.Left, Edges(2, 150));
        Check("(398, 150) right edge", WindowEdge.Right, Edges(398, 150));
        Check("(200,   2) top edge", WindowEdge.Top, Edges(200, 2));
        Check("(200, 298) bottom edge", WindowEdge.Bottom, Edges(200, 298));
        Check("(200, 150) middle", WindowEdge.None, Edges(200, 150));
        // At (8,8) the point is exactly Zone pixels in from both edges, and the check expects that
        // to count as outside the zone.
        Check("(  8,   8) just outside zone", WindowEdge.None, Edges(8, 8));

        // Cursor shapes: the two diagonals are genuinely different axes.
        Check("top-left NWSE", StockCursor.SizeNwse, CursorFor(WindowEdge.Left | WindowEdge.Top));
        Check("bottom-right NWSE (same axis as top-left)", StockCursor.SizeNwse, CursorFor(WindowEdge.Right | WindowEdge.Bottom));
        Check("bottom-left NESW", StockCursor.SizeNesw, CursorFor(WindowEdge.Left | WindowEdge.Bottom));
        Check("top-right NESW (same axis as bottom-left)", StockCursor.SizeNesw, CursorFor(WindowEdge.Right | WindowEdge.Top));
        Check("left or right edge", StockCursor.SizeWe, CursorFor(WindowEdge.Left));
        Check("right edge", StockCursor.SizeWe, CursorFor(WindowEdge.Right));
        Check("top edge", StockCursor.SizeNs, CursorFor(WindowEdge.Top));
        Check("bottom edge", StockCursor.SizeNs, CursorFor(WindowEdge.Bottom));
        // Opposite edges together are not a real grab; the checks expect them to fall back to the
        // plain horizontal or vertical cursor.
        Check("left+right (degenerate)", StockCursor.SizeWe, CursorFor(WindowEdge.Left | WindowEdge.Right));
        Check("top+bottom (degenerate)", StockCursor.SizeNs, CursorFor(WindowEdge.Top | WindowEdge.Bottom));
        Check("middle", StockCursor.None, CursorFor(WindowEdge.None));

        // Drag geometry: the edge you grabbed is the one that moves; the others stay put.
        Rectangle start = new(100, 100, W, H);
        // start spans x 100..500 and y 100..400. Dragging Left by +20 gives Left 120 and width
        // 380, with Right unchanged at 500.
        Check("drag left  +20 moves X", 120, Drag(start, WindowEdge.Left, 20, 0).Left);
        Check("drag left  +20 holds Right", 500, Drag(start, WindowEdge.Left, 20, 0).Right);
        Check("drag left  +20 shrinks width", 380, Drag(start, WindowEdge.Left, 20, 0).Width);
        Check("drag top   +15 moves Y", 115, Drag(start, WindowEdge.Top, 0, 15).Top);
        Check("drag top   +15 holds Bottom", 400, Drag(start, WindowEdge.Top, 0, 15).Bottom);
        Check("drag bottom-right holds Top-Left", new Point(100, 100),
            Drag(start, WindowEdge.Right | WindowEdge.Bottom, 30, 20).Location);
        Check("drag bottom-right grows size", new Size(430, 320),
            Drag(start, WindowEdge.Right | WindowEdge.Bottom, 30, 20).Size);
        // A (-30,-20) top-left drag moves Left and Top out to 70 and 80, while the opposite corner
        // stays at (500,400).
        Check("drag top-left holds Bottom-Right", new Point(500, 400),
            Corner(Drag(start, WindowEdge.Left | WindowEdge.Top, -30, -20)));

        // Clamping: the far edge never moves, however far the cursor goes.
        Check("left edge honours min width", 160, Drag(start, WindowEdge.Left, 9999, 0).Width);
        // A +9999 left drag would leave a negative width. Clamping to 160 puts Left at 340 and
        // keeps Right at 500; the top case likewise ends 120 high with Top at 280.
        Check("left edge at min holds Right", 500, Drag(start, WindowEdge.Left, 9999, 0).Right);
        Check("top edge honours min height", 120, Drag(start, WindowEdge.Top, 0, 9999).Height);
        Check("top edge at min holds Bottom", 400, Drag(start, WindowEdge.Top, 0, 9999).Bottom);

        // Dragging outward grows the window, and still cannot exceed DWM's composition limit.
        Check("drag left outward grows width", start.Width + 40, Drag(start, WindowEdge.Left, -40, 0).Width);
        // Width is capped at 16384, so Left lands at 500 - 16384 = -15884 while Right holds.
        Check("absurd outward drag is clamped", 16384, Drag(start, WindowEdge.Left, -99999, 0).Width);
        Check("absurd outward drag holds Right", 500, Drag(start, WindowEdge.Left, -99999, 0).Right);

        // Aspect lock: only the dragged axis matters, and that axis decides both resulting sizes.
        // Source content is 1280x720 (16:9), plus a 1px border each side and a 28px title bar.
        const double aspect = 1280.0 / 720.0;
        // frame is the height above the content and border is the width on each side; AspectOk
        // subtracts them the same way.
        const int frame = 28, border = 1;

        // A Left +20 drag leaves the window 380 wide, so the content is 378. A content height near
        // 378*720/1280, about 212.6, passes AspectOk.
        Rectangle left = Aspect(Drag(start, WindowEdge.Left, 20, 0), WindowEdge.Left, aspect, frame, border, 160, 120);
        Check("aspect left: Right still anchored", 500, left.Right);
        Check("aspect left: content keeps 16:9", true, AspectOk(left, aspect, frame, border));

        Rectangle top = Aspect(Drag(start, WindowEdge.Top, 0, 40), WindowEdge.Top, aspect, frame, border, 160, 120);
        Check("aspect top: Bottom still anchored", 400, top.Bottom);
        Check("aspect top: content keeps 16:9", true, AspectOk(top, aspect, frame, border));
        // Top +40 gives height 260 and content 232, so the content width becomes about 412 and the
        // window grows wider than 400.
        Check("aspect top: width followed height", true, top.Width != start.Width);

        Rectangle corner = Aspect(Drag(start, WindowEdge.Left | WindowEdge.Top, 20, 20), WindowEdge.Left | WindowEdge.Top, aspect, frame, border, 160, 120);
        Check("aspect top-left corner: holds Bottom-Right", new Point(500, 400), Corner(corner));
        Check("aspect top-left corner: content keeps 16:9", true, AspectOk(corner, aspect, frame, border));

        // Dragging a single edge spreads the other axis evenly around its centre.
        Rectangle topUp = Aspect(Drag(start, WindowEdge.Top, 0, -40), WindowEdge.Top, aspect, frame, border, 160, 120);
        // Top -40 makes the content 312 high, so the width grows to roughly 557. About 78 pixels
        // go to each side of the centre X of 300.
        CheckNear("aspect top: grows equally left and right", topUp.Left - start.Left, start.Right - topUp.Right);
        CheckNear("aspect top: centre X unchanged", start.Left + start.Width / 2, topUp.Left + topUp.Width / 2);
        Check("aspect top: still pinned to grabbed edge", 400, topUp.Bottom);

        Rectangle leftOut = Aspect(Drag(start, WindowEdge.Left, -20, 0), WindowEdge.Left, aspect, frame, border, 160, 120);
        // Left -20 makes the content 418 wide and about 235 high. The window height changes by
        // roughly 37 pixels, split around the centre Y of 250.
        CheckNear("aspect left: grows equally top and bottom", leftOut.Top - start.Top, start.Bottom - leftOut.Bottom);
        CheckNear("aspect left: centre Y unchanged", start.Top + start.Height / 2, leftOut.Top + leftOut.Height / 2);
        Check("aspect left: still pinned to grabbed edge", 500, leftOut.Right);

        Rectangle right = Aspect(Drag(start, WindowEdge.Right | WindowEdge.Bottom, 40, 40), WindowEdge.Right | WindowEdge.Bottom, aspect, frame, border, 160, 120);
        Check("aspect bottom-right: holds Top-Left", new Point(100, 100), right.Location);
        Check("aspect bottom-right: content keeps 16:9", true, AspectOk(right, aspect, frame, border));

        // Wheel zoom has no edges: the window maps width straight onto the content and follows.
        Rectangle wheel = Aspect(new Rectangle(100, 100, 500, 300), WindowEdge.None, aspect, frame, border, 160, 120);
        // Width 500 gives content 498, so the content height should follow to about 280.
        Check("aspect with no edges (wheel): width drives height", true, AspectOk(wheel, aspect, frame, border));

        // And the switch itself: off means the drag is taken at face value.
        Check("aspect disabled leaves bounds", start, Aspect(start, WindowEdge.Right | WindowEdge.Bottom, 0, frame, border, 160, 120));

        // Only a zero failure count produces the all-passed line.
        sb.AppendLine(failed == 0 ? "all checks passed" : $"{failed} check(s) FAILED");
        return sb.ToString();
    }

    private static Point Corner(Rectangle r) => new(r.Right, r.Bottom);

    private static WindowEdge Edges(int x, int y) => ResizeCursors.EdgesAt(x, y, W, H, Zone);
    private static StockCursor CursorFor(WindowEdge e) => ResizeCursors.For(e);

    /// <summary>
    /// Every drag uses a 160x120 minimum, which matches the numbers the clamping checks expect.
    /// </summary>
    private static Rectangle Drag(Rectangle start, WindowEdge edges, int dx, int dy) =>
        ResizeGeometry.Drag(start, edges, dx, dy, minW: 160, minH: 120);

    private static Rectangle Aspect(Rectangle r, WindowEdge edges, double aspect, int frame, int border, int minW, int minH) =>
        ResizeGeometry.KeepAspect(r, edges, aspect, frame, border, minW, minH);

    /// <summary>
    /// Content is the window less a border on each side and the frame once. A ratio within 0.01 of
    /// the target passes, which tolerates integer rounding.
    /// </summary>
    private static bool AspectOk(Rectangle window, double aspect, int frame, int border)
    {
        int contentW = window.Width - 2 * border, contentH = window.Height - frame;
        return Math.Abs((double)contentW / contentH - aspect) < 0.01;
    }
}
