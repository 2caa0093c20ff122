/*
 * Builds the context menus for the geometry drawing surface and forwards its pointer gestures,
 * along with those of the sign chart, to the MainViewModel held in _vm. Each menu opener first
 * asks the view model to select its target and stops if that fails. It then collects the rows in a
 * list and hands them to OpenDrawMenuPopup. Move gestures run as Started, Moving and Completed
 * calls, and each start handler writes the index the view model resolved back into the event
 * arguments. After a gesture ends, a pending label-focus request is consumed and the label TextBox
 * is focused through dispatcher posts with a bounded retry. When the DataContext changes, the view
 * moves its event subscriptions and host services over to the new view model.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Platform;
using Avalonia.Media;
using Avalonia.Threading;
using ElraNex.App.Controls;
using ElraNex.Core.Plotting;
using ElraNex.App.ViewModels;
using ElraNex.App.Localization;

namespace ElraNex.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Shows a single-row menu that returns the label to automatic placement. The click lambda
    /// captures kind and index, so it resets that label even if the selection changes later.
    /// </summary>
    private void OpenDrawLabelMenu(
        GeometryDrawControl plane,
        GeometryLabelTargetKind kind,
        int index,
        Point? touchAnchor)
    {
        if (_vm is null)
            return;

        var resetItem = new MenuItem { Header = Localizer.T("Draw.Menu.AutomaticPosition") };
        resetItem.Click += (_, _) => _vm.ResetDrawLabelToAutomatic(kind, index);
        OpenDrawMenuPopup(plane, [resetItem], touchAnchor);
    }

    private void OpenDrawStyleMenu(
        GeometryDrawControl plane,
        DrawStyleTargetKind target,
        int index,
        Point? touchAnchor)
    {
        if (_vm is null)
            return;

        // The group offer is read before SelectDrawStyleTarget runs, so it reflects the state
        // before that call. If selection fails, no menu is built or shown.
        var offerGroup = _vm.OffersDrawGroupMenuOnSelection(target, index);
        if (!_vm.SelectDrawStyleTarget(target, index))
            return;

        // The style is read once, only to set the initial check marks.
        var style = _vm.DrawStyleOf(target, index);
        var items = new List<Control>();
        var colorItems = new List<(MenuItem Item, GeometrySegmentColor Color)>();
        // The order of this array is the order of the colour rows in the menu.
        foreach (var color in new[]
                 {
                     GeometrySegmentColor.Blue,
                     GeometrySegmentColor.Black,
                     GeometrySegmentColor.Red,
                     GeometrySegmentColor.Green
                 })
        {
            // This segment exists only to obtain the colour's ColorHex for the swatch. Its
            // coordinates and empty label play no part.
            var seg = new GeometrySegment(0, 0, 1, 0, "", Color: color);
            // The shared GroupName makes the four colour rows behave as one radio group, so only
            // one of them shows as checked.
            var item = new MenuItem
            {
                Header = ElraNex.App.Localization.Localizer.T(SegmentColorKey(color)),
                ToggleType = MenuItemToggleType.Radio,
                GroupName = "draw-stroke-color",
                IsChecked = style.Color == color,
                Icon = new Border
                {
                    Width = 14,
                    Height = 14,
                    CornerRadius = new CornerRadius(2),
                    Background = new SolidColorBrush(Color.Parse(seg.ColorHex))
                }
            };
            colorItems.Add((item, color));
            items.Add(item);
        }

        items.Add(new Separator());
        var dashedItem = new MenuItem
        {
            Header = ElraNex.App.Localization.Localizer.T("Draw.Menu.Dashed"),
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = style.Dashed
        };
        var thinItem = new MenuItem
        {
            Header = ElraNex.App.Localization.Localizer.T("Draw.Menu.Thin"),
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = style.Thin
        };
        var thickItem = new MenuItem
        {
            Header = ElraNex.App.Localization.Localizer.T("Draw.Menu.Thick"),
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = style.Thick
        };
        // One state object per menu: its handlers know the target and index, and re-read every
        // check mark from the view model after each change.
        var menuState = new DrawStyleMenuState
        {
            Owner = this,
            Target = target,
            Index = index,
            ColorItems = colorItems,
            DashedItem = dashedItem,
            ThinItem = thinItem,
            ThickItem = thickItem
        };
        // Each colour row gets its own small state object holding its colour. All four share the
        // same menuState, which knows the target and index.
        foreach (var (item, color) in colorItems)
            item.Click += new DrawStyleColorItemState { Color = color, Menu = menuState }.OnClick;
        dashedItem.Click += menuState.OnDashedClick;
        thinItem.Click += menuState.OnThinClick;
        thickItem.Click += menuState.OnThickClick;
        items.Add(dashedItem);
        items.Add(thinItem);
        items.Add(thickItem);
        // Lock and unlock rows come after the line-style toggles. Group rows are added only when
        // the view model offered them before selection.
        AppendDrawLockMenuItems(items);

        if (offerGroup)
            InsertDrawGroupMenuItems(items);

        OpenDrawMenuPopup(plane, items, touchAnchor);
    }

    private void OpenDrawPointLockMenu(GeometryDrawControl plane, int pointIndex, Point? touchAnchor)
    {
        if (_vm is null)
            return;

        // As in the style menu, the group offer is captured before the selection call.
        var offerGroup = _vm.OffersDrawGroupMenuOnSelectedPoint(pointIndex);
        if (!_vm.SelectDrawPointForLock(pointIndex))
            return;

        var items = new List<Control>();
        // The create-angle rows are inserted at the front while the lock rows are appended, so
        // create-angle always ends up on top.
        AppendDrawCreateAngleMenuItems(items);
        AppendDrawLockMenuItems(items);
        if (offerGroup)
            InsertDrawGroupMenuItems(items);
        // The list can be empty when there are no wedges, no lock options and no group offer. In
        // that case no popup opens.
        if (items.Count == 0)
            return;
        OpenDrawMenuPopup(plane, items, touchAnchor);
    }

    /// <summary>
    /// Adds a "create angle" submenu at the top of rows, with one checkable entry per wedge around
    /// the selected point.
    /// </summary>
    private void AppendDrawCreateAngleMenuItems(List<Control> rows)
    {
        if (_vm is null || !_vm.CanCreateAngleAtSelectedPoint())
            return;

        var wedges = _vm.GetAngleWedgesAtSelectedPoint();
        if (wedges.Count == 0)
            return;

        // Both inserts go to index 0, so the submenu lands in front of the separator. For example,
        // rows [Lock] becomes [Separator, Lock] and then [Submenu, Separator, Lock].
        if (rows.Count > 0)
            rows.Insert(0, new Separator());

        var submenu = new MenuItem { Header = ElraNex.App.Localization.Localizer.T("Draw.Menu.CreateAngle") };
        var menuState = new AngleAddMenuState { Owner = this, CheckItems = [] };
        // The whole wedge list is handed to the view model as guides before the entries are built.
        _vm.SetDrawAngleWedgeGuides(wedges);
        foreach (var wedge in wedges)
        {
            // The header is the wedge's own index formatted with the invariant culture. The check
            // mark shows whether that wedge already has an angle.
            var item = new MenuItem
            {
                Header = wedge.Index.ToString(CultureInfo.InvariantCulture),
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = _vm.IsAngleWedgePresent(wedge),
                StaysOpenOnClick = true
            };
            // StaysOpenOnClick keeps the submenu open so several wedges can be toggled in a row;
            // hovering a wedge previews it.
            var itemState = new AngleWedgeItemState { Chosen = wedge, Menu = menuState };
            item.Click += itemState.OnClick;
            item.PointerEntered += itemState.OnPointerEntered;
            item.PointerExited += menuState.OnPointerExited;
            menuState.CheckItems.Add((item, wedge));
            submenu.Items.Add(item);
        }

        rows.Insert(0, submenu);
    }

    /// <summary>
    /// The two actions act differently on their target. "Other angle" flips whichever angle is
    /// selected, while "insert measure" uses the captured angleIndex.
    /// </summary>
    private void OpenDrawAngleMenu(GeometryDrawControl plane, int angleIndex, Point? touchAnchor)
    {
        if (_vm is null || !_vm.SelectDrawAngleForLock(angleIndex))
            return;

        var items = new List<Control>();
        var otherAngleItem = new MenuItem { Header = ElraNex.App.Localization.Localizer.T("Draw.Menu.OtherAngle") };
        otherAngleItem.Click += (_, _) => _vm.FlipSelectedDrawAngle();
        items.Add(otherAngleItem);
        var insertMeasureItem = new MenuItem { Header = ElraNex.App.Localization.Localizer.T("Draw.Menu.InsertMeasure") };
        insertMeasureItem.Click += (_, _) => _vm.BeginInsertAngleMeasure(angleIndex);
        items.Add(insertMeasureItem);
        AppendDrawLockMenuItems(items);
        OpenDrawMenuPopup(plane, items, touchAnchor);
    }

    /// <summary>
    /// Adds a separator only when earlier rows exist and at least one of lock or unlock is offered.
    /// Both rows can appear together.
    /// </summary>
    private void AppendDrawLockMenuItems(List<Control> rows)
    {
        if (_vm is null)
            return;

        var (lockVisible, unlockVisible) = _vm.GetDrawLockMenuOptions();
        if (!lockVisible && !unlockVisible)
            return;

        if (rows.Count > 0)
            rows.Add(new Separator());

        if (lockVisible)
        {
            var lockItem = new MenuItem { Header = ElraNex.App.Localization.Localizer.T("Draw.Menu.Lock") };
            lockItem.Click += (_, _) => _vm.LockSelectedDrawItems();
            rows.Add(lockItem);
        }

        if (unlockVisible)
        {
            var unlockItem = new MenuItem { Header = ElraNex.App.Localization.Localizer.T("Draw.Menu.Unlock") };
            unlockItem.Click += (_, _) => _vm.UnlockSelectedDrawItems();
            rows.Add(unlockItem);
        }

    }

    /// <summary>
    /// Any colour other than Black, Red or Green falls through to the Blue key.
    /// </summary>
    private static string SegmentColorKey(GeometrySegmentColor color) => color switch
    {
        GeometrySegmentColor.Black => "Draw.Menu.Color.Black",
        GeometrySegmentColor.Red => "Draw.Menu.Color.Red",
        GeometrySegmentColor.Green => "Draw.Menu.Color.Green",
        _ => "Draw.Menu.Color.Blue"
    };

    /// <summary>
    /// Passes both rectangle corners straight through. The view model also learns whether to extend
    /// the current selection and whether the gesture was empty.
    /// </summary>
    private void OnDrawAreaSelectCompleted(object? sender, GeometryAreaSelectEventArgs e)
    {
        _vm?.ApplyDrawAreaSelection(e.X0, e.Y0, e.X1, e.Y1, e.AddToSelection, e.IsEmptyGesture);
    }

    private void OnDrawPointMoveStarted(object? sender, GeometryDrawPointMoveEventArgs e)
    {
        if (_vm is null)
            return;
        // The view model may pick a different point than the control proposed. Its choice replaces
        // e.PointIndex for the rest of the gesture.
        e.PointIndex = _vm.BeginDrawPointMove(e.X, e.Y, e.HitTolerancePlot, e.PointIndex);
    }

    private void OnDrawPointMoving(object? sender, GeometryDrawPointMoveEventArgs e)
    {
        _vm?.DragDrawPoint(e.PointIndex, e.X, e.Y);
    }

    private void OnDrawPointMoveCompleted(object? sender, GeometryDrawPointMoveEventArgs e)
    {
        _vm?.CompleteDrawPointMove(e.PointIndex, e.X, e.Y, e.HitTolerancePlot);
        // The focus attempt comes after completion, so a focus request raised while the move
        // completes can be acted on here.
        TryFocusDrawLabelBox();
    }

    private void OnDrawLabelMoveStarted(object? sender, GeometryDrawLabelMoveEventArgs e)
    {
        // With no view model, the arguments are set to None and -1 to report that no label move
        // began.
        if (_vm is null)
        {
            e.Kind = GeometryLabelTargetKind.None;
            e.Index = -1;
            return;
        }

        // The view model gets both the pointer position and the label's current origin. On
        // refusal, the same None and -1 values are written back.
        if (!_vm.BeginDrawLabelMove(e.Kind, e.Index, e.X, e.Y, e.LabelOriginX, e.LabelOriginY))
        {
            e.Kind = GeometryLabelTargetKind.None;
            e.Index = -1;
        }
    }

    private void OnDrawLabelMoving(object? sender, GeometryDrawLabelMoveEventArgs e)
    {
        // Unlike the other drag handlers, no index is passed here. The label being moved is
        // whatever BeginDrawLabelMove accepted.
        _vm?.DragDrawLabel(e.X, e.Y);
    }

    private void OnDrawLabelMoveCompleted(object? sender, GeometryDrawLabelMoveEventArgs e)
    {
        _vm?.CompleteDrawLabelMove(e.X, e.Y);
        TryFocusDrawLabelBox();
    }

    private void OnDrawLabelResetRequested(object? sender, GeometryDrawLabelMoveEventArgs e)
    {
        _vm?.ResetDrawLabelToAutomatic(e.Kind, e.Index);
    }

    private void OnDrawEdgeMoveStarted(object? sender, GeometryDrawEdgeMoveEventArgs e)
    {
        if (_vm is null)
            return;
        // The segment and vector indices are written back only when the move opens. Otherwise the
        // arguments keep the values the control sent.
        var opened = _vm.BeginDrawEdgeMove(e.X, e.Y, e.HitTolerancePlot, out var seg, out var vec, e.SegmentIndex, e.VectorIndex);
        if (opened)
        {
            e.SegmentIndex = seg;
            e.VectorIndex = vec;
        }
    }

    private void OnDrawEdgeMoving(object? sender, GeometryDrawEdgeMoveEventArgs e)
    {
        _vm?.DragDrawEdge(e.SegmentIndex, e.VectorIndex, e.X, e.Y);
    }

    private void OnDrawEdgeMoveCompleted(object? sender, GeometryDrawEdgeMoveEventArgs e)
    {
        _vm?.CompleteDrawEdgeMove(e.SegmentIndex, e.VectorIndex, e.X, e.Y);
        TryFocusDrawLabelBox();
    }

    private void OnDrawCurveMoveStarted(object? sender, GeometryDrawCurveMoveEventArgs e)
    {
        if (_vm is null)
            return;
        // The curve and stroke start handlers follow the point pattern: the view model's returned
        // index replaces the proposed one.
        e.CurveIndex = _vm.BeginDrawCurveMove(e.X, e.Y, e.HitTolerancePlot, e.CurveIndex);
    }

    private void OnDrawCurveMoving(object? sender, GeometryDrawCurveMoveEventArgs e)
    {
        _vm?.DragDrawCurve(e.CurveIndex, e.X, e.Y);
    }

    private void OnDrawCurveMoveCompleted(object? sender, GeometryDrawCurveMoveEventArgs e)
    {
        _vm?.CompleteDrawCurveMove(e.CurveIndex, e.X, e.Y);
        TryFocusDrawLabelBox();
    }

    private void OnDrawStrokeMoveStarted(object? sender, GeometryDrawStrokeMoveEventArgs e)
    {
        if (_vm is null)
            return;
        e.StrokeIndex = _vm.BeginDrawStrokeMove(e.X, e.Y, e.HitTolerancePlot, e.StrokeIndex);
    }

    private void OnDrawStrokeMoving(object? sender, GeometryDrawStrokeMoveEventArgs e)
    {
        _vm?.DragDrawStroke(e.StrokeIndex, e.X, e.Y);
    }

    private void OnDrawStrokeMoveCompleted(object? sender, GeometryDrawStrokeMoveEventArgs e)
    {
        _vm?.CompleteDrawStrokeMove(e.StrokeIndex, e.X, e.Y);
        TryFocusDrawLabelBox();
    }

    private void OnDrawViewportChanged(object? sender, GeometryDrawViewportChangedEventArgs e)
    {
        _vm?.ApplyDrawViewport(e.Viewport);
    }

    /// <summary>
    /// These key helpers do nothing without a view model. Whether anything is selected is left to
    /// the view model's Try methods.
    /// </summary>
    private void DeleteSelectedDrawCurveFromKey()
    {
        _vm?.TryDeleteSelectedDrawCurve();
    }

    private void DeleteSelectedDrawEdgeFromKey()
    {
        _vm?.TryDeleteSelectedDrawEdge();
    }

    private void DeleteSelectedDrawPointFromKey()
    {
        _vm?.TryDeleteSelectedDrawPoint();
    }

    private void OnSignChartPressed(object? sender, SignChartPointerEventArgs e)
    {
        // A press passes both coordinates, but a move passes only X, so sign-chart drags are
        // tracked horizontally.
        _vm?.HandleSignChartPressed(e.Layout, e.Position.X, e.Position.Y);
    }

    private void OnSignChartMoved(object? sender, SignChartPointerEventArgs e)
    {
        _vm?.HandleSignChartMoved(e.Layout, e.Position.X);
    }

    private void OnSignChartReleased(object? sender, SignChartPointerEventArgs e)
    {
        _vm?.HandleSignChartReleased();
        TryFocusSignChartLabelBox();
    }

    /// <summary>
    /// These focus flags let FocusEditor leave focus alone while a label box is being edited. Line
    /// selection is cleared when a label takes focus.
    /// </summary>
    private void OnSignChartLabelGotFocus(object? sender, RoutedEventArgs e)
    {
        if (_vm is not null)
        {
            _vm.IsSignChartLabelFocused = true;
            _vm.ClearLineSelection();
        }
    }

    private void OnSignChartLabelLostFocus(object? sender, RoutedEventArgs e)
    {
        if (_vm is not null)
            _vm.IsSignChartLabelFocused = false;
    }

    private void OnDrawPointLabelGotFocus(object? sender, RoutedEventArgs e)
    {
        if (_vm is not null)
        {
            _vm.IsDrawPointLabelFocused = true;
            _vm.ClearLineSelection();
        }
    }

    private void OnDrawPointLabelLostFocus(object? sender, RoutedEventArgs e)
    {
        if (_vm is not null)
        {
            _vm.IsDrawPointLabelFocused = false;
            // Losing focus also ends the label edit in the view model.
            _vm.EndDrawLabelEdit();
        }
    }

    private void TryFocusSignChartLabelBox()
    {
        // The request is consumed before the touch check. On touch-oriented hosts it is therefore
        // discarded instead of staying pending.
        if (_vm?.ConsumeSignChartLabelFocusRequest() != true)
            return;
        if (AppHost.IsTouchOriented)
            return;

        Dispatcher.UIThread.Post(FocusSignChartLabelBox, DispatcherPriority.Input);
    }

    private void FocusSignChartLabelBox()
    {
        var box = this.FindControl<TextBox>("SignChartLabelBox");
        if (box is null)
            return;

        box.Focus();
        box.SelectAll();
    }

    private bool ConsumeDrawLabelFocusRequest()
    {
        // Because || short-circuits, the edge request is consumed only when no point request was
        // pending. If both are pending, the edge request is left for the next call.
        return _vm?.ConsumeDrawPointLabelFocusRequest() == true
               || _vm?.ConsumeDrawEdgeLabelFocusRequest() == true;
    }

    private void TryFocusDrawLabelBox()
    {
        if (!ConsumeDrawLabelFocusRequest())
            return;
        if (AppHost.IsTouchOriented)
            return;

        // Resets the retry budget before posting at Loaded priority, so the box gets a chance to
        // appear after layout.
        _drawLabelFocusRetries = 0;
        Dispatcher.UIThread.Post(FocusDrawLabelBox, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Unlike TryFocusDrawLabelBox, this path neither consumes a request nor checks for a
    /// touch-oriented host.
    /// </summary>
    private void OnDrawAngleMeasureFocusRequested(object? sender, System.EventArgs e)
    {
        _drawLabelFocusRetries = 0;
        Dispatcher.UIThread.Post(FocusDrawLabelBox, DispatcherPriority.Loaded);
    }

    private void FocusDrawLabelBox()
    {
        var box = this.FindControl<TextBox>("DrawLabelBox");
        if (box is null || !box.IsEffectivelyVisible)
        {
            // The post-increment allows four re-posts from a counter of 0. That gives five tries
            // in all: the fifth call sees 4, which is not below 4, and gives up.
            if (_drawLabelFocusRetries++ < 4)
                Dispatcher.UIThread.Post(FocusDrawLabelBox, DispatcherPriority.Loaded);
            return;
        }

        _drawLabelFocusRetries = 0;
        box.Focus();
        box.SelectAll();
    }

    private void FocusEditor(bool force = false)
    {
        // An open modal overlay blocks focus even when force is set.
        if (IsModalOverlayOpen())
            return;
        if (!force && (_vm?.IsGraphUiFocused == true || _vm?.IsSignChartLabelFocused == true || _vm?.IsDrawPointLabelFocused == true))
            return;
        // Forcing clears the sign-chart and draw-label focus flags but leaves IsGraphUiFocused as
        // it is.
        if (force && _vm is not null)
        {
            _vm.IsSignChartLabelFocused = false;
            _vm.IsDrawPointLabelFocused = false;
        }
        Focus();
    }

    private void OnTextToolbarComboDropDownClosed(object? sender, System.EventArgs e)
    {
        FocusEditor(force: true);
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Unsubscribes from the previous view model first, so a replaced view model no longer calls
    /// into this view. The three events are then subscribed on the new one.
    /// </summary>
    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        if (_vm is not null)
            _vm.PropertyChanged -= OnVmPropertyChanged;
        if (_vm is not null)
            _vm.DrawAngleMeasureFocusRequested -= OnDrawAngleMeasureFocusRequested;
        if (_vm is not null)
            _vm.GraffettaGuideRequested -= OnGraffettaGuideRequested;
        _vm = DataContext as MainViewModel;
        if (_vm is not null)
        {
            _vm.StorageProvider = ResolveStorageProvider();
            _vm.DialogOwner = HostWindow;
            _vm.ModalHost = this.FindControl<Panel>("ModalOverlayHost");
            _vm.PropertyChanged += OnVmPropertyChanged;
            _vm.DrawAngleMeasureFocusRequested += OnDrawAngleMeasureFocusRequested;
            _vm.GraffettaGuideRequested += OnGraffettaGuideRequested;
            AttachFormulaSymbolPopup();
            // Plain assignment replaces any earlier callback. When shortcuts change, both the menu
            // gestures and the favourite-bar hints are refreshed.
            _vm.ShortcutsChanged = () =>
            {
                SyncMenuGestures();
                _vm.ReloadFavoriteBarShortcutHints();
            };
            // The shortcut store is reloaded before SyncMenuGestures, so the gestures read the
            // stored shortcuts.
            Services.KeyboardShortcutsRuntime.ReloadFromStore();
            SyncMenuGestures();
            AttachSheetBackgroundClearSelection();
            RebuildSheet();
            UpdatePageGuides();
            UpdateSheetChrome();
        }
    }

    private void SyncMenuGestures()
    {
        SetMenuGesture(MenuFileNew, "File.New");
        SetMenuGesture(MenuFileOpen, "File.Open");
        SetMenuGesture(MenuFileSave, "File.Save");
        SetMenuGesture(MenuFileSaveAs, "File.SaveAs");
        SetMenuGesture(MenuFilePrint, "File.Print");
        SetMenuGesture(MenuHelpGraffetta, "Help.Graffetta");
        SetMenuGesture(MenuEditUndo, "Edit.Undo");
        SetMenuGesture(MenuEditRedo, "Edit.Redo");
        SetMenuGesture(MenuEditCopy, "Edit.Copy");
        SetMenuGesture(MenuEditCut, "Edit.Cut");
        SetMenuGesture(MenuEditPaste, "Edit.Paste");
        SetMenuGesture(MenuEditDuplicate, "Edit.Duplicate");
        SetMenuGesture(MenuEditDeleteLine, "Edit.DeleteLine");
        SetMenuGesture(MenuEditMoveUp, "Edit.MoveLineUp");
        SetMenuGesture(MenuEditMoveDown, "Edit.MoveLineDown");
        SetMenuGesture(MenuViewZoomIn, "View.ZoomIn");
        SetMenuGesture(MenuViewZoomOut, "View.ZoomOut");
        SetMenuGesture(MenuViewZoomReset, "View.ZoomReset");
        SetMenuGesture(MenuViewTemplatePanel, "View.TemplatePanel");
    }

    /// <summary>
    /// A null menu item is skipped, so a missing item does not stop the rest of the sync.
    /// </summary>
    private static void SetMenuGesture(MenuItem? item, string shortcutId)
    {
        if (item is null)
            return;
        item.InputGesture = Services.KeyboardShortcutsRuntime.ToAvaloniaGesture(shortcutId);
    }

    private void OnTextInputMethodClientRequested(object? sender, TextInputMethodClientRequestedEventArgs e)
    {
        // The IME client is supplied only when touch IME is on and the request comes from this
        // control itself.
        if (!_touchImeEnabled || e.Source != this)
            return;

        // The client is created once and reused. Typed text goes to TryTypeSheetText, and
        // backspace goes to the view model.
        _sheetImeClient ??= new Services.SheetTextInputClient(
            this,
            text => TryTypeSheetText(text),
            () => _vm?.Backspace());
        e.Client = _sheetImeClient;
    }

    private void OnBrowserSoftKeyboardText(string text)
    {
        // Soft-keyboard text is typed only while touch IME is on and this control has focus.
        if (!_touchImeEnabled || !IsFocused)
            return;
        TryTypeSheetText(text);
    }

    private void AttachFormulaSymbolPopup()
    {
        // The attached flag is set only after the chrome Border is found. A call made before the
        // template exists returns early and can attach later.
        if (_formulaSymbolPopupAttached
            || this.FindControl<Border>("FormulaSymbolPopupChrome") is not { } chrome)
        {
            return;
        }

        _formulaSymbolPopupAttached = true;
        // The popup Border is an ancestor of every button inside the popup,
        // so a bubbling handler that also sees handled events catches them all.
        chrome.AddHandler(
            Button.ClickEvent,
            (_, e) =>
            {
                if (e.Source is Button)
                {
                    // Posting lets the popup close after the current click handling returns,
                    // instead of inside the routed event.
                    Dispatcher.UIThread.Post(
                        () => _vm?.CloseFormulaSymbolPopup());
                }
            },
            RoutingStrategies.Bubble,
            handledEventsToo: true);
    }

}
