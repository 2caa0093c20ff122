using Avalonia.Input;
using Avalonia.Input.GestureRecognizers;

namespace ElraNex.App.Controls;

/// <summary>Pinch-to-zoom on the sheet, with a reset for when the host drops its touch input.</summary>
public sealed class SheetPinchGestureRecognizer : PinchGestureRecognizer
{
    private readonly List<IPointer> _pointers = [];

    protected override void PointerPressed(PointerPressedEventArgs e)
    {
        if (!_pointers.Contains(e.Pointer))
            _pointers.Add(e.Pointer);
        base.PointerPressed(e);
    }

    protected override void PointerReleased(PointerReleasedEventArgs e)
    {
        _pointers.Remove(e.Pointer);
        base.PointerReleased(e);
    }

    /// <summary>Forgets every pointer of a pinch in progress, as if their capture had been lost.</summary>
    public void Reset()
    {
        foreach (var pointer in _pointers.ToArray())
            PointerCaptureLost(pointer);
        _pointers.Clear();
    }
}
