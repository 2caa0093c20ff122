namespace ElraNex.App.Services;

internal enum PasteImageOrOcrChoice
{
    /// <summary>
    /// Cancel is the zero value, so an unset choice is Cancel.
    /// </summary>
    Cancel,
    PasteImage,
    RunOcr
}
