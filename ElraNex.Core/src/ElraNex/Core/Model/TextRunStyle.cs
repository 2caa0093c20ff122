namespace ElraNex.Core.Model;

/// <summary>Character formatting of a text run. A record, so equal styles merge into one run.</summary>
public sealed record TextRunStyle
{
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public bool Underline { get; init; }
}
