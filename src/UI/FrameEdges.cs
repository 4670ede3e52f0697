/*
 * Defines combinable edge flags, such as Left|Top being 5, and stock cursor kinds.
 */
namespace TaskPreview.UI;

[Flags]
public enum WindowEdge
{
    None   = 0,
    Left   = 1,
    Right  = 2,
    Top    = 4,
    Bottom = 8,
}

public enum StockCursor
{
    None,
    Arrow,
    Move,
    SizeWe,
    SizeNs,
    SizeNwse,
    SizeNesw,
}
