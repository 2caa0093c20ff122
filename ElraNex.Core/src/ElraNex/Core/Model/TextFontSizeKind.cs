/*
 * The size kind of a text line; FormattedText starts at Normal.
 */
namespace ElraNex.Core.Model;

public enum TextFontSizeKind
{
    Normal,
    Title,
}
