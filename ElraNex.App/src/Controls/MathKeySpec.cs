namespace ElraNex.App.Controls;

/// <summary>
/// Un tasto della tastiera matematica: etichetta, azione, tipo, dato opzionale da inserire ed etichetta secondaria.
/// </summary>
public readonly record struct MathKeySpec(
    string Label,
    MathKeyAction Action,
    MathKeyKind Kind,
    string? Data = null,
    string? SubLabel = null);
