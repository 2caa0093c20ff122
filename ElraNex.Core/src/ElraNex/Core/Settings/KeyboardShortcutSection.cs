/*
 * Lists the sections that keyboard shortcuts are grouped under.
 */
namespace ElraNex.Core.Settings;

public enum KeyboardShortcutSection
{
    Document,
    Sheet,
    Text,
    Formula,
    Favorites
}
