/*
 * Swaps the scroll presenter's generic scroll gesture recognizers for one
 * SheetEmptyAreaScrollGestureRecognizer, whose horizontal, vertical and inertia flags are bound to
 * the presenter's own properties.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input.GestureRecognizers;

namespace ElraNex.App.Controls;

public static class SheetScrollGestures
{
    public static void InstallEmptyAreaDragScroll(ScrollViewer viewer)
    {
        // Presenter exists only after the viewer's template is applied; before that the call
        // returns without changing anything.
        if (viewer.Presenter is not ScrollContentPresenter presenter)
        {
            return;
        }

        // The Any check keeps repeated calls from adding a second sheet recognizer.
        if (!presenter.GestureRecognizers.OfType<SheetEmptyAreaScrollGestureRecognizer>().Any())
        {
            var recognizer = new SheetEmptyAreaScrollGestureRecognizer();
            recognizer.Bind(ScrollGestureRecognizer.CanHorizontallyScrollProperty, presenter.GetObservable(ScrollContentPresenter.CanHorizontallyScrollProperty));
            recognizer.Bind(ScrollGestureRecognizer.CanVerticallyScrollProperty, presenter.GetObservable(ScrollContentPresenter.CanVerticallyScrollProperty));
            recognizer.Bind(ScrollGestureRecognizer.IsScrollInertiaEnabledProperty, presenter.GetObservable(ScrollViewer.IsScrollInertiaEnabledProperty));
            presenter.GestureRecognizers.Add(recognizer);
        }

        // ToArray takes a snapshot of the matches, so removing them from the collection does not
        // disturb the enumeration.
        foreach (var generic in presenter.GestureRecognizers
            .OfType<ScrollGestureRecognizer>()
            .Where(recognizer => recognizer is not SheetEmptyAreaScrollGestureRecognizer)
            .ToArray())
        {
            // Replace only Avalonia's generic empty-space panning.
            presenter.GestureRecognizers.Remove(generic);
        }
    }
}
