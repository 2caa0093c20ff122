/*
 * The horizontal alignment of a text line; FormattedText starts at Left.
 */
namespace ElraNex.Core.Model;

public enum TextAlign
{
    Left,
    Center,
    Right,
}
