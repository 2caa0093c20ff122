namespace ElraNex.Core.Model;

/// <summary>A stretch of text with one style.</summary>
public sealed record TextRun(string Text, TextRunStyle Style);
