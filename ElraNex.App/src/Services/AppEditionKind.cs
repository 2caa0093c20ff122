namespace ElraNex.App.Services;

public enum AppEditionKind
{
    /// <summary>
    /// Desktop is the zero value, so it is the default edition.
    /// </summary>
    Desktop,
    Web,
    Store,
    Premium,
}
