/*
 * Outcomes of a settings import; None is the zero default value.
 */
namespace ElraNex.Core.Settings;

public enum SettingsImportError
{
    None,
    Empty,
    InvalidJson,
    NotSettingsFile,
    UnsupportedVersion
}
