using ElraNex.Core.Model;

namespace ElraNex.Core.Editing;

public sealed partial class FormulaEditor
{
    public bool HasTextSelection => UsesTextCaret && _textAnchor is { } anchor && anchor != _textCaret;

    public int TextSelectionStart => Math.Min(_textAnchor ?? _textCaret, _textCaret);

    public int TextSelectionEnd => Math.Max(_textAnchor ?? _textCaret, _textCaret);

    /// <summary>
    /// Places the text caret in a text line (other lines are simply focused); with
    /// <paramref name="extendSelection"/> the selection grows from its anchor.
    /// </summary>
    public void FocusTextCaret(int lineIndex, int caretIndex, bool extendSelection = false)
    {
        if (lineIndex < 0 || lineIndex >= _document.Lines.Count)
            return;
        var line = _document.Lines[lineIndex];
        if (!line.IsText)
        {
            FocusLine(lineIndex, caretIndex);
            return;
        }

        var lineChanged = lineIndex != _document.ActiveLineIndex;
        if (lineChanged)
        {
            SetActiveLine(lineIndex, atEnd: false);
            extendSelection = false;
        }

        _textAnchor = extendSelection ? _textAnchor ?? _textCaret : null;
        _textCaret = Math.Clamp(caretIndex, 0, line.Text?.Length ?? 0);
        SyncPendingStyleFromText();
        if (lineChanged)
            RaiseActiveLineChanged();
        else
            RaiseCaretChanged();
    }

    public void SelectAllText()
    {
        if (!UsesTextCaret)
            return;
        _textAnchor = 0;
        _textCaret = _document.ActiveLine.Text?.Length ?? 0;
        RaiseCaretChanged();
    }

    public void ClearTextSelection()
    {
        _textAnchor = null;
        RaiseCaretChanged();
    }

    /// <summary>Selects a whole text line from a drag that left it sideways (forward: anchor at the start).</summary>
    public void BeginTextLineDragSelection(bool forward)
    {
        if (!UsesTextCaret)
            return;
        var length = _document.ActiveLine.Text?.Length ?? 0;
        _textAnchor = forward ? 0 : length;
        _textCaret = forward ? length : 0;
        RaiseCaretChanged();
    }

    /// <summary>Moves the caret end of a pointer selection, keeping its anchor.</summary>
    public void UpdateTextPointerSelection(int caretIndex)
    {
        if (!UsesTextCaret)
            return;
        _textAnchor ??= _textCaret;
        _textCaret = Math.Clamp(caretIndex, 0, _document.ActiveLine.Text?.Length ?? 0);
        RaiseCaretChanged();
    }

    public void EndTextPointerSelection()
    {
        if (_textAnchor == _textCaret)
            _textAnchor = null;
        SyncPendingStyleFromText();
        RaiseCaretChanged();
    }

    /// <summary>A line break inside a text line (the active line becomes text first when it is not).</summary>
    public void InsertSoftNewline()
    {
        if (!UsesTextCaret)
            EnsureActiveLineIsText();
        InsertIntoTextLine("\n");
    }

    public void ToggleBold() => ToggleStyle(s => s.Bold, (s, on) => s with { Bold = on });

    public void ToggleItalic() => ToggleStyle(s => s.Italic, (s, on) => s with { Italic = on });

    public void ToggleUnderline() => ToggleStyle(s => s.Underline, (s, on) => s with { Underline = on });

    /// <summary>Title or normal size; the pixel size that the sheet and the exports draw with follows it (a title is 1.5 × the default).</summary>
    public void SetTextFontSize(TextFontSizeKind size) => ChangeText(t => t.FontSize != size, t =>
    {
        t.FontSize = size;
        t.FontSizePx = (float)(TextTypography.DefaultFontSizePx * (size == TextFontSizeKind.Title ? 1.5 : 1));
    });

    public void SetTextFontSizePx(double sizePx)
    {
        if (double.IsNaN(sizePx) || sizePx <= 0)
            return;
        var px = (float)sizePx;
        ChangeText(t => Math.Abs(t.FontSizePx - px) > 0.01f, t => t.FontSizePx = px);
    }

    public void SetTextFontFamily(string family)
    {
        if (string.IsNullOrWhiteSpace(family))
            return;
        ChangeText(t => !string.Equals(t.FontFamily, family, StringComparison.Ordinal), t => t.FontFamily = family);
    }

    public void SetTextAlignment(TextAlign alignment) => ChangeText(t => t.Alignment != alignment, t => t.Alignment = alignment);

    /// <summary>
    /// With a selection the whole range gets the style, or loses it when all of it already has it;
    /// without one the pending style of the next typed text flips.
    /// </summary>
    private void ToggleStyle(Func<TextRunStyle, bool> get, Func<TextRunStyle, bool, TextRunStyle> set)
    {
        if (HasTextSelection && _document.ActiveLine.Text is { } text)
        {
            var start = TextSelectionStart;
            var length = TextSelectionEnd - start;
            var on = !text.RangeAllMatch(start, length, get);
            var before = BeginEdit();
            text.ApplyStyle(start, length, s => set(s, on));
            PendingTextStyle = set(PendingTextStyle, on);
            CommitEdit(before);
            return;
        }

        PendingTextStyle = set(PendingTextStyle, !get(PendingTextStyle));
        RaiseCaretChanged();
    }

    private void ChangeText(Func<FormattedText, bool> differs, Action<FormattedText> change)
    {
        if (!UsesTextCaret)
            return;
        var line = _document.ActiveLine;
        line.Text ??= new FormattedText();
        if (!differs(line.Text))
            return;
        var before = BeginEdit();
        change(line.Text);
        CommitEdit(before);
    }

    /// <summary>Types into the active text line, replacing the selection, with the pending style.</summary>
    private void InsertIntoTextLine(string text)
    {
        var line = _document.ActiveLine;
        var before = BeginEdit();
        line.Text ??= new FormattedText();
        DeleteTextSelection(line.Text);
        var normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        line.Text.Insert(_textCaret, normalized, PendingTextStyle);
        _textCaret += normalized.Length;
        CommitEdit(before);
    }

    private void TextBackspace()
    {
        var line = _document.ActiveLine;
        var text = line.Text;
        if (text is null || text.IsEmpty)
        {
            DeleteEmptyLineBackwards();
            return;
        }

        if (!HasTextSelection && _textCaret == 0)
            return;
        var before = BeginEdit();
        if (!DeleteTextSelection(text))
        {
            var length = CharLengthBefore(text.PlainText, _textCaret);
            text.Remove(_textCaret - length, length);
            _textCaret -= length;
        }

        CommitEdit(before);
    }

    private void TextDeleteForward()
    {
        var text = _document.ActiveLine.Text;
        if (text is null || (!HasTextSelection && _textCaret >= text.Length))
            return;
        var before = BeginEdit();
        if (!DeleteTextSelection(text))
            text.Remove(_textCaret, CharLengthAfter(text.PlainText, _textCaret));
        CommitEdit(before);
    }

    private void MoveTextCaret(int direction, bool extendSelection)
    {
        var plain = _document.ActiveLine.Text?.PlainText ?? string.Empty;
        if (!extendSelection && HasTextSelection)
        {
            _textCaret = direction < 0 ? TextSelectionStart : TextSelectionEnd;
            _textAnchor = null;
        }
        else
        {
            _textAnchor = extendSelection ? _textAnchor ?? _textCaret : null;
            _textCaret = direction < 0
                ? _textCaret - CharLengthBefore(plain, _textCaret)
                : _textCaret + CharLengthAfter(plain, _textCaret);
        }

        SyncPendingStyleFromText();
        RaiseCaretChanged();
    }

    /// <summary>Removes the selected text (inside an edit already begun); false when nothing was selected.</summary>
    private bool DeleteTextSelection(FormattedText text)
    {
        if (!HasTextSelection)
        {
            _textAnchor = null;
            return false;
        }

        var start = TextSelectionStart;
        text.Remove(start, TextSelectionEnd - start);
        _textCaret = start;
        _textAnchor = null;
        return true;
    }

    /// <summary>Typing continues the style of the text at the caret; an empty line keeps the pending style.</summary>
    private void SyncPendingStyleFromText()
    {
        if (_document.ActiveLine.Text is { IsEmpty: false } text)
            PendingTextStyle = text.StyleAt(_textCaret);
    }

    // A surrogate pair moves and is deleted as one character.
    private static int CharLengthBefore(string text, int index) =>
        index <= 0 ? 0 : index >= 2 && char.IsSurrogatePair(text[index - 2], text[index - 1]) ? 2 : 1;

    private static int CharLengthAfter(string text, int index) =>
        index >= text.Length ? 0 : index + 1 < text.Length && char.IsSurrogatePair(text[index], text[index + 1]) ? 2 : 1;
}
