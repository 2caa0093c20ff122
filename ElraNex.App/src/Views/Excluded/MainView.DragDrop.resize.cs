// Left out of the build (ElraNex.App.csproj: Compile Remove="src/Views/Excluded/**").
// Moved unchanged from MainView.DragDrop.cs: the lambda form of the graph resize handle calls ResizeEmbeddedGraph, which exists nowhere; the built
// copy in MainView.DragDrop.cs wires the MainView.SheetHandlers GraphResizeHandlers.

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using ElraNex.App.Controls;
using ElraNex.App.Services;
using ElraNex.App.Localization;
using ElraNex.App.ViewModels;
using ElraNex.Core.Editor;
using ElraNex.Core.Formatting;
using ElraNex.Core.Model;
using ElraNex.Core.Services;
using Avalonia.Threading;
using SkiaSharp;
using System.Security.Cryptography;

namespace ElraNex.App.Views;

public partial class MainView : UserControl
{
    /// <summary>Maniglia di ridimensionamento in basso a destra del blocco grafico
    /// del rigo attivo. Rispetta il rapporto d'aspetto del grafico.</summary>
    private void AttachGraphResizeHandle(Grid host, Border frame, Control media,
        EmbeddedGraph graph, double naturalWidth, double naturalHeight)
    {
        var handle = new Border
        {
            Width = 14,
            Height = 14,
            Background = new SolidColorBrush(Color.Parse("#2F4A6E")),
            BorderBrush = Brushes.White,
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(2),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, -5, -5),
            Cursor = new Cursor(StandardCursorType.BottomRightCorner),
            ZIndex = 2,
            IsHitTestVisible = true
        };
        ToolTip.SetTip(handle, Localizer.T("Ui.Tip.DragResize"));
        host.Children.Add(handle);

        // Aspect is height over width. For 520 × 280 it is about 0.54, so dragging to 800 wide
        // gives about 431 high.
        var aspect = naturalHeight / Math.Max(1d, naturalWidth);
        var resizing = false;
        var startX = 0d;
        var startWidth = media.Width;
        handle.PointerPressed += (_, ev) =>
        {
            resizing = true;
            startX = ev.GetPosition(host).X;
            // The width is re-read on each press, because earlier drags have changed it.
            startWidth = media.Width;
            ev.Pointer.Capture(handle);
            ev.Handled = true;
        };
        handle.PointerMoved += (_, ev) =>
        {
            if (!resizing)
                return;
            var x = ev.GetPosition(host).X;
            // Width is clamped to 160..1400 and height separately to 90..700. At aspect 0.54, a
            // width of 1400 gives 754, which stops at 700.
            media.Width = Math.Clamp(startWidth + (x - startX), 160, 1400);
            media.Height = Math.Clamp(media.Width * aspect, 90, 700);
            // The frame adds its left and right border thickness to the media width.
            frame.Width = media.Width + frame.BorderThickness.Horizontal;
            ToolTip.SetTip(handle,
                $"{Math.Round(media.Width)} × {Math.Round(media.Height)} px");
            ev.Handled = true;
        };
        handle.PointerReleased += (_, ev) =>
        {
            resizing = false;
            ev.Pointer.Capture(null);
            ToolTip.SetTip(handle, Localizer.T("Ui.Tip.DragResize"));
            // A width within half a pixel of the natural width is sent as null, otherwise the new
            // width is sent.
            _vm?.ResizeEmbeddedGraph(graph.ImageKey,
                media.Width < naturalWidth - 0.5 || media.Width > naturalWidth + 0.5
                    ? media.Width
                    : null);
            ev.Handled = true;
        };
        // Annullamento (uscita finestra, comando di sistema, altro dispositivo):
        // senza reset l'handle resterebbe "resizing" al prossimo passaggio.
        handle.PointerCaptureLost += (_, _) => resizing = false;
    }
}
