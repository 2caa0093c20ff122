namespace ElraNex.App.Services;

internal enum SaveChangesPromptResult
{
    /// <summary>
    /// Save, not Cancel, is the zero value and so the default here.
    /// </summary>
    Save,
    DontSave,
    Cancel
}
