/*
 * The tray icons, drawn in code from the palette: there is no art. Tray is the normal icon and
 * TrayDim the one shown while every preview is hidden.
 */
using System.Drawing.Drawing2D;

namespace TaskPreview.UI;

internal static class AppIcons
{
    public static Icon Tray { get; } = Draw(Palette.Accent);
    public static Icon TrayDim { get; } = Draw(Palette.CaptionTextDim);

    /// <summary>A window outline with a caption bar: a preview, in one colour.</summary>
    private static Icon Draw(Color color)
    {
        using var bitmap = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var pen = new Pen(color, 3f);
            using var brush = new SolidBrush(color);
            g.DrawRectangle(pen, 3, 5, 26, 22);
            g.FillRectangle(brush, 3, 5, 26, 7);
        }
        return Icon.FromHandle(bitmap.GetHicon());
    }
}
