/*
 * Drives the draw pad through the real main window in a headless Avalonia session. Tests press
 * named buttons, send mouse and key input at window positions, and read the scene and selection
 * back from the view model. StartAsync must run first, because it fills the shared _vm and _window
 * fields that every helper reads. At turns math coordinates into window points by probing the
 * plane's own mapping, so clicks land where the plane puts them at any size. Each helper pumps the
 * UI dispatcher after input, so layout, commands and bindings have settled before the asserts run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ElraNex.App.Controls;
using ElraNex.App.ViewModels;
using ElraNex.Core.Model;
using ElraNex.Core.Plotting;
using ElraNex.Tests.Documents;
using Xunit;

namespace ElraNex.Tests.App;

/// <summary>The draw pad as the program shows it: MainWindow, MainView's DrawPlane, MainViewModel.</summary>
public sealed class DrawViewTests
{
    /// <summary>
    /// Set by StartAsync. Every helper below reads these, so no helper may run before it.
    /// </summary>
    private MainViewModel _vm = null!;
    private Window _window = null!;

    /// <summary>The main window on a new document, with the draw tab chosen.</summary>
    private async Task<SheetWindow> StartAsync()
    {
        var sheet = await SheetWindow.ShowNewDocumentAsync("Drawing");
        (_vm, _window) = (sheet.Vm, sheet.Window);
        // Plane finds the GeometryDrawControl with Single, so the draw tab is chosen before any
        // helper searches the visual tree.
        Press("GuideTabDraw");
        return sheet;
    }

    /// <summary>
    /// Looked up again on each use. Single throws if the plane is missing or appears twice.
    /// </summary>
    private GeometryDrawControl Plane => _window.GetVisualDescendants().OfType<GeometryDrawControl>().Single();

    private GeometryScene Scene => _vm.DrawScene!;

    private void Press(string button)
    {
        // Executes the button's command directly instead of clicking it, so position and
        // hit-testing play no part. First throws when no button has that name.
        var b = _window.GetVisualDescendants().OfType<Button>().First(x => x.Name == button);
        b.Command!.Execute(b.CommandParameter);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Window position of a math point, from two probes of the plane's own mapping.</summary>
    private Point At(double x, double y)
    {
        // Pending layout runs first, so Bounds and the mapping reflect the plane's current size.
        Dispatcher.UIThread.RunJobs();
        var plane = Plane;
        var c = new Point(plane.Bounds.Width / 2, plane.Bounds.Height / 2);
        Assert.True(plane.TryGetMathPoint(c, out var cx, out var cy, out _));
        Assert.True(plane.TryGetMathPoint(c + new Point(100, 100), out var ex, out var ey, out _));
        // The two probes give the math change over 100 pixels on each axis, and a math offset is
        // scaled back to pixels from that. For example, if the centre maps to (0, 0) and the probe
        // maps to (2, -2), then math (1, 2) lands at centre + (50, -100).
        var local = new Point(c.X + (x - cx) * 100 / (ex - cx), c.Y + (y - cy) * 100 / (ey - cy));
        return plane.TranslatePoint(local, _window)!.Value;
    }

    /// <summary>Press, layout, release: the frame a real click has between its two halves.</summary>
    private void Click(Point p, MouseButton button = MouseButton.Left)
    {
        _window.MouseMove(p);
        _window.MouseDown(p, button);
        // Running jobs between press and release lets the plane react to the press before the
        // release arrives, as it would during a real click.
        Dispatcher.UIThread.RunJobs();
        _window.MouseUp(p, button);
        Dispatcher.UIThread.RunJobs();
    }

    private void Click(double x, double y, MouseButton button = MouseButton.Left) => Click(At(x, y), button);

    private void Drag(double x0, double y0, double x1, double y1)
    {
        Point a = At(x0, y0), b = At(x1, y1);
        _window.MouseMove(a);
        _window.MouseDown(a, MouseButton.Left);
        // Five intermediate moves, each one fifth further along, so the drag passes through the
        // plane's move handling instead of jumping to the end.
        for (var i = 1; i <= 5; i++)
            _window.MouseMove(a + (b - a) * (i / 5.0));
        _window.MouseUp(b, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Matches a context-menu row by its header text. Single throws if no row or several rows carry
    /// that header.
    /// </summary>
    private MenuItem MenuRow(string header) =>
        Plane.ContextMenu!.Items.OfType<MenuItem>().Single(i => (string?)i.Header == header);

    private static void Choose(MenuItem item)
    {
        // Raising the click event runs the item's handlers directly, without opening the menu's
        // popup.
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task Tools_draw_on_the_plane_and_the_drawing_goes_into_the_sheet_and_back()
    {
        using var sheet = await StartAsync();
        Press("GuideDrawPoint");
        Click(1, 2);
        // The new point's label box has the focus, so typing names it.
        _window.KeyTextInput("A");
        _window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(("A", 1d, 2d), (Scene.Points[0].Label, Scene.Points[0].X, Scene.Points[0].Y));

        Press("GuideDrawLine");
        Click(-4, -4);
        Click(4, -4);
        Press("GuideDrawInfiniteLine");
        Click(-4, 4);
        Click(4, 6);
        Press("GuideDrawVector");
        Click(0, -8);
        Click(3, -6);
        Press("GuideDrawPolygon");
        // The polygon is closed by clicking its first vertex, (-8, -8), again.
        foreach (var (x, y) in new[] { (-8d, -8d), (-6d, -8d), (-7d, -6d), (-8d, -8d) })
            Click(x, y);
        // The circle shape button adds a circle on its own, with no clicks on the plane. The check
        // below finds exactly one circle curve.
        Press("GuideShapeCircle");
        // The first segment came from the line tool and the second from the infinite-line tool, so
        // only the second is infinite.
        Assert.Equal([false, true], Scene.Segments.Take(2).Select(s => s.Infinite));
        Assert.Single(Scene.Vectors);
        Assert.Single(Scene.Polygons);
        Assert.Equal(GeometryCurveKind.Circle, Assert.Single(Scene.Curves).Kind);

        // A plain click with the select tool only selects: the label box it shows must not
        // resize the plane under the pointer and move the point.
        Press("GuideDrawSelect");
        Click(1, 2);
        Assert.Equal(0, _vm.DrawSelectedPointIndex);
        Assert.Equal((1d, 2d), (Scene.Points[0].X, Scene.Points[0].Y));

        // Undo takes back the most recent change, the circle, and redo restores it.
        Press("GuideDrawUndo");
        Assert.Empty(Scene.Curves);
        Press("GuideDrawRedo");
        Assert.Single(Scene.Curves);

        // Insert closes the pad and puts the drawing into the document as a graph line.
        Press("GuideDrawInsert");
        Assert.False(_vm.IsDrawPanelOpen);
        var graph = _vm.Editor.Document.Lines.Single(l => l.Graph is not null).Graph!;
        Assert.True(graph.HasDrawScene);
        // Several tools add points, so the point count is matched loosely with \d+. The caption
        // must still report exactly one shape.
        Assert.Matches(@"^Drawing: \d+ pts, 1 shape$", graph.Caption);

        // A double click on the drawing in the sheet opens it in the pad again.
        var lines = _window.GetVisualDescendants().OfType<StackPanel>().Single(x => x.Name == "SheetLines");
        var image = lines.GetVisualDescendants().OfType<Image>().Single();
        var p = image.TranslatePoint(new Point(40, 40), _window)!.Value;
        // Two clicks at the same spot in a row make the double click.
        Click(p);
        Click(p);
        Dispatcher.UIThread.RunJobs();
        Assert.True(_vm.IsEditingSheetDrawing);
        Assert.Equal("A", Scene.Points.Single(pt => pt.X == 1 && pt.Y == 2).Label);
        // The JSON saved on the graph line deserializes to as many segments as the reopened scene
        // holds.
        Assert.Equal(Scene.Segments.Count, GeometrySceneSerializer.TryDeserialize(graph.DrawSceneJson)!.Segments.Count);
    }

    [AvaloniaFact]
    public async Task The_plane_menu_makes_angles_groups_and_locks_and_the_pad_clears_after_asking()
    {
        using var sheet = await StartAsync();
        Press("GuideDrawLine");
        Click(-4, -4);
        Click(4, -4);
        Press("GuideDrawLine");
        Click(4, -4);
        Click(4, 0);
        // Right-clicking the shared end point (4, -4) opens the plane menu there, and the first
        // angle entry is chosen.
        Click(4, -4, MouseButton.Right);
        Choose(MenuRow("Create angle").Items.OfType<MenuItem>().First());
        Plane.ContextMenu!.Close();
        Assert.Single(Scene.Angles);

        Press("GuideDrawPoint");
        Click(-6, 6);
        Press("GuideDrawAreaSelect");
        // The rectangle from (-5, -5) to (5, 1) takes in the three line points (-4, -4), (4, -4)
        // and (4, 0), but not the point at (-6, 6).
        Drag(-5, -5, 5, 1);
        Assert.Equal(3, _vm.DrawSelectedPointIndices.Count);
        Click(0, -4, MouseButton.Right);
        Choose(MenuRow("Group"));
        Choose(MenuRow("Lock"));
        Plane.ContextMenu!.Close();
        Assert.All(Scene.Segments, s => Assert.True(s.Locked && s.GroupId is not null));

        Press("GuideDrawSelect");
        // Dragging a point of the locked group with the select tool leaves it where it was.
        Drag(-4, -4, -2, -1);
        Assert.Equal((-4d, -4d), (Scene.Points[0].X, Scene.Points[0].Y));

        // The menu of a point outside the locked group offers to lock that point, not the group.
        Click(-6, 6, MouseButton.Right);
        Assert.Equal(["Lock"], Plane.ContextMenu!.Items.OfType<MenuItem>().Select(i => (string?)i.Header));
        Choose(MenuRow("Lock"));
        Plane.ContextMenu!.Close();
        Assert.True(Scene.Points.Single(p => p.X == -6).Locked);

        // The clear command waits on a confirmation window, so it is started without awaiting. The
        // default button of the newest owned window then answers it.
        var clearing = _vm.ClearDrawCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        var confirm = _window.OwnedWindows.Last();
        confirm.GetVisualDescendants().OfType<Button>().First(b => b.IsDefault).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.True(clearing.IsCompleted);
        Assert.True(Scene.IsEmpty);
    }

    [AvaloniaFact]
    public async Task A_function_graph_line_is_plotted_by_the_graph_backend()
    {
        using var sheet = await StartAsync();
        _vm.Editor.InsertGraphAfterActive(new EmbeddedGraph("x^2 - 3", -4, 4, null, null));
        Dispatcher.UIThread.RunJobs();
        // The graph line is drawn by a CartesianPlotControl. For x^2 - 3 on [-4, 4], the sampled y
        // runs from -3 at x = 0 to 13 at x = ±4, checked to six places.
        var plot = _window.GetVisualDescendants().OfType<CartesianPlotControl>().Single().PlotResult!;
        Assert.True(plot.Success);
        Assert.Equal(-3, plot.Points.Min(p => p.Y), 6);
        Assert.Equal(13, plot.Points.Max(p => p.Y), 6);
    }
}
