/*
 * Lets the user drag a zero along the sign chart axis, with undo and label syncing. A move is
 * ignored unless a zero is being dragged. Movement only counts once it passes an 8-unit threshold.
 * Release clears the shared drag fields and refreshes which commands can run. Undo snapshots are
 * whole scenes kept in a capped list.
 */
using System;
using System.Linq;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraNex.Core.Export;
using ElraNex.Core.Editing;
using ElraNex.Core.Ocr;
using ElraNex.Core.Plotting;
using ElraNex.Core.Rendering;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Media;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    public void HandleSignChartMoved(SignChartLayout layout, double x)
    {
        if (_signChartDragZeroIndex is not { } zeroIndex)
        {
            return;
        }

        var axisX = (float)x;
        // Until the drag has moved, small jitter is ignored. For example, starting at 100, a move
        // to 105 does nothing, but a move to 110 starts the drag. After that, every move applies.
        if (!_signChartDragMoved && Math.Abs(axisX - _signChartDragStartX) < 8f)
        {
            return;
        }

        // Only one snapshot is taken per drag, so the whole drag undoes in a single step.
        if (!_signChartDragUndoPushed)
        {
            PushSignChartUndo();
            _signChartDragUndoPushed = true;
        }

        _signChartDragMoved = true;
        _signChartLabelFocusPending = false;
        SignChartScene = SignChartOps.MoveZero(SignChartScene, zeroIndex, layout.AxisPositionFromX(axisX));
        // The tracked index follows the new scene's selection, so later moves still target the
        // same zero if its index changed.
        if (SignChartScene.SelectedZeroIndex is { } movedZeroIndex)
        {
            _signChartDragZeroIndex = movedZeroIndex;
        }
    }

    public void HandleSignChartReleased()
    {
        if (_signChartDragMoved)
        {
            _signChartLabelFocusPending = false;
        }
        _signChartDragZeroIndex = null;
        _signChartDragMoved = false;
        _signChartDragUndoPushed = false;
        // The undo stack or selection may have changed during the drag.
        NotifySignChartCommands();
    }

    /// <summary>False when the sign chart stays closed because the premium gate refused it.</summary>
    private bool EnsureSignChartPanel()
    {
        if (!IsSignChartMode && !IsSignChartPanelOpen)
        {
            SelectSignChartMode();
        }

        // This is false only if SelectSignChartMode left both the mode and the panel off.
        return IsSignChartMode || IsSignChartPanelOpen;
    }

    private void PushSignChartUndo()
    {
        _signChartUndoStack.Add(SignChartScene);
        // Past 64 snapshots, the oldest is dropped.
        if (_signChartUndoStack.Count > 64)
        {
            _signChartUndoStack.RemoveAt(0);
        }
    }

    private void SyncEditLabelFromSelection()
    {
        // A selected zero wins over a factor. A factor's label is used only when the product row
        // isn't selected. Otherwise the label is empty.
        if (SignChartScene.SelectedZeroIndex is { } zeroIndex &&
            zeroIndex >= 0 && zeroIndex < SignChartScene.Zeros.Count)
        {
            SignChartEditLabel = SignChartScene.Zeros[zeroIndex].Label;
            return;
        }

        if (SignChartScene.SelectedFactorIndex is { } factorIndex &&
            !SignChartScene.ProductSelected &&
            factorIndex >= 0 && factorIndex < SignChartScene.Factors.Count)
        {
            SignChartEditLabel = SignChartScene.Factors[factorIndex].Label;
            return;
        }

        SignChartEditLabel = string.Empty;
    }

    private void NotifySignChartCommands()
    {
        UndoSignChartCommand.NotifyCanExecuteChanged();
        ClearSignChartCommand.NotifyCanExecuteChanged();
        InsertSignChartIntoSheetCommand.NotifyCanExecuteChanged();
        RemoveSignChartFactorCommand.NotifyCanExecuteChanged();
        DeleteSignChartSelectionCommand.NotifyCanExecuteChanged();
    }
}
