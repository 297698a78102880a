/*
 * Cell formatting options for tables: horizontal and vertical alignment, and border style.
 */
namespace EZTable.Models;

public enum HorizontalAlignment
{
    Left,
    Center,
    Right,
}

public enum VerticalAlignment
{
    Top,
    Center,
    Bottom,
}

public enum BorderStyle
{
    None,
    Thin,
    Medium,
    Thick,
    Double,
    Dashed,
}
