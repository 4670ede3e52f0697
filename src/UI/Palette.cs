using System.Drawing;

namespace TaskPreview.UI;

/// <summary>
/// One shared dark palette.  Every form/control reads from here, so the whole
/// UI has a single source of truth to retheme from.
/// </summary>
internal static class Palette
{
    /// <summary>Window/control background (the flat areas between chrome and client).</summary>
    public static readonly Color Surface = Color.FromArgb(24, 24, 27);

    /// <summary>Chrome (title bar) background at rest.</summary>
    public static readonly Color Caption = Color.FromArgb(37, 37, 42);

    /// <summary>Chrome button background on hover/press.</summary>
    public static readonly Color CaptionHover = Color.FromArgb(62, 62, 70);

    /// <summary>Primary text on <see cref="Caption"/>.</summary>
    public static readonly Color CaptionText = Color.FromArgb(233, 233, 238);

    /// <summary>Secondary/muted text (status lines, hints, dimmed rows).</summary>
    public static readonly Color CaptionTextDim = Color.FromArgb(150, 150, 160);

    /// <summary>Neutral 1px border around chrome controls.</summary>
    public static readonly Color BorderIdle = Color.FromArgb(70, 70, 78);

    /// <summary>The single interactive accent.</summary>
    public static readonly Color Accent = Color.FromArgb(76, 141, 246);

    /// <summary>Warning colour.</summary>
    public static readonly Color Warn = Color.FromArgb(232, 120, 12);

    /// <summary>Chrome button glyph stroke at rest.</summary>
    public static readonly Color Glyph = Color.FromArgb(205, 205, 212);

    /// <summary>Chrome button glyph stroke on hover, against <see cref="CaptionHover"/>.</summary>
    public static readonly Color GlyphHover = Color.White;
}
