using System;
using Avalonia;
using Avalonia.Input.TextInput;

namespace ElraNex.App.Services;

/// <summary>
/// IME path for widgets that aren't themselves <see cref="TextInputMethodClient"/>s.
/// Text arrives as a growing preedit, applied as a diff against the previous preedit;
/// a commit is then applied as one diff against the last preedit.
/// </summary>
internal sealed class SheetTextInputClient : TextInputMethodClient
{
    private readonly Visual _textView;
    private readonly Action<string> _insertText;
    private readonly Action _backspace;

    private string? _pendingCommit;
    private string _composing = string.Empty;

    public SheetTextInputClient(Visual textView, Action<string> insertText, Action backspace)
    {
        _textView = textView;
        _insertText = insertText;
        _backspace = backspace;
    }

    public override Visual TextViewVisual => _textView;

    public override bool SupportsPreedit => true;

    public override bool SupportsSurroundingText => false;

    public override string SurroundingText => string.Empty;

    public override Rect CursorRectangle => default;

    public override TextSelection Selection
    {
        get => default;
        set { }
    }

    public override void SetPreeditText(string? preeditText)
    {
        if (preeditText is null)
        {
            // A null preedit ends the composition. The last preedit is kept as the base for the
            // commit that follows, so the commit replaces it instead of being inserted twice. An
            // empty composition leaves nothing pending, so the caller inserts the commit itself.
            _pendingCommit = _composing.Length > 0 ? _composing : null;
            _composing = string.Empty;
            return;
        }

        // A new preedit means composition resumed, so any earlier pending commit is dropped.
        _pendingCommit = null;
        ApplyDiff(_composing, preeditText);
        _composing = preeditText;
    }

    // true when a finished composition was pending and the commit was applied
    // against it, so the caller can skip its own insert
    public bool TryCommitComposition(string text)
    {
        if (_pendingCommit is not { } old)
        {
            return false;
        }
        _pendingCommit = null;
        ApplyDiff(old, text);
        ClearPendingText();
        return true;
    }

    public void ResetComposition() => _pendingCommit = null;

    public void ShowInputPane() => RaiseInputPaneActivationRequested();

    public void ClearPendingText() => RaiseSurroundingTextChanged();

    /// <summary>
    /// Keeps the shared prefix and rewrites the rest. For example, old "abc" and new "abd" share 2
    /// chars, giving one backspace and an insert of "d".
    /// </summary>
    private void ApplyDiff(string oldText, string newText)
    {
        var common = 0;
        while (common < oldText.Length && common < newText.Length && oldText[common] == newText[common])
        {
            common++;
        }

        for (var i = common; i < oldText.Length; i++)
        {
            _backspace();
        }

        if (newText.Length > common)
        {
            _insertText(newText[common..]);
        }
    }
}
