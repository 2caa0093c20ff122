/*
 * Turns a MathNode tree into a tree of Avalonia controls and maps pointer positions back to caret
 * positions for a FormulaEditor. A change to Node, Editor, Revision or IsActiveLine calls Rebuild,
 * which walks the tree through Build and hands each node kind to its own Build method. Each row
 * becomes a framed slot whose border, fill and padding depend on focus and active-line state. Row
 * panels store their RowNode in Tag and each child host stores its child index, and the
 * hit-testing methods and ApplyLiveSelection find and read these tags later. The font size is a
 * static value shared by every renderer, while _buildInk and _superscriptSeat carry per-instance
 * state through one recursive build.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using ElraNex.Core.Editing;
using ElraNex.Core.Model;
using ElraNex.Core.Rendering;
using ElraNex.Core.Settings;

namespace ElraNex.App.Controls;

/// <summary>
/// Avalonia counterpart of the retained-scene renderer. It is recursive and node-driven, with focus-slot
/// highlighting rather than an editable character string. Bumping <see cref="Revision"/> forces a rebuild
/// when the node tree changed in place.
/// </summary>
public sealed class FormulaRenderer : ContentControl
{
    /// <summary>
    /// Starting value of the shared font size. Every size, padding and stroke in the build is
    /// derived from CurrentFontSize, not from this constant directly.
    /// </summary>
    public const double DefaultFormulaFontSize = 12d;

    /// <summary>
    /// This field is static, so one value serves every renderer instance. Assigning it does not
    /// raise a property change, so controls that are already built keep their old sizes until one
    /// of the four properties changes and calls Rebuild.
    /// </summary>
    private static double _currentFontSize = DefaultFormulaFontSize;

    public static double CurrentFontSize
    {
        get => _currentFontSize;
        // The setter passes the value through DisplaySettings.NormalizeCharacterFontSize before
        // storing it, so reading the property back can return something other than what was
        // assigned.
        set => _currentFontSize = DisplaySettings.NormalizeCharacterFontSize(value);
    }

    /// <summary>Shared active-slot and formula-selection ink.</summary>
    internal static readonly IBrush SharedFocusBorderBrush
        = new SolidColorBrush(Color.Parse("#A06A18"));

    /// <summary>
    /// Alias to the internal shared brush. The focused-slot frame and the insertion marker
    /// therefore use the same brush instance as any other code that reads SharedFocusBorderBrush.
    /// </summary>
    private static IBrush FocusBorderBrush => SharedFocusBorderBrush;
    /// <summary>
    /// The brushes are created once and shared by every instance. ApplyLiveSelection compares them
    /// by reference, so each one must stay a single static instance.
    /// </summary>
    private static readonly IBrush FocusFillBrush = new SolidColorBrush(Color.Parse("#FFE9C2"));
    private static readonly IBrush FocusPlaceholderBrush = new SolidColorBrush(Color.Parse("#7A5010"));
    private static readonly IBrush EmptySlotBorderBrush = new SolidColorBrush(Color.Parse("#5B7A99"));
    private static readonly IBrush EmptySlotFillBrush = new SolidColorBrush(Color.Parse("#E4EDF6"));
    private static readonly IBrush EmptySlotGlyphBrush = new SolidColorBrush(Color.Parse("#3A5570"));
    private static readonly IBrush SlotBorderBrush = new SolidColorBrush(Color.Parse("#D8E2EA"));
    /// <summary>
    /// Tint for children inside the formula selection. BuildRow applies it during a rebuild, and
    /// ApplyLiveSelection toggles it later between this exact instance and Brushes.Transparent.
    /// </summary>
    private static readonly IBrush FormulaSelectionBrush = new SolidColorBrush(Color.Parse("#D5E4F5"));
    /// <summary>
    /// Used twice by BuildCancel: as the _buildInk override for the cancelled content, and as the
    /// colour of the strike line drawn over it.
    /// </summary>
    private static readonly IBrush CancelInkBrush = new SolidColorBrush(Color.FromRgb(122, 132, 148));

    /// <summary>Diagonal strike drawn across cancelled content.</summary>
    private sealed class CancelStrikeLine : Control
    {
        private readonly double _stroke;
        private readonly IBrush _ink;

        public CancelStrikeLine(double fontSize, IBrush ink)
        {
            // The stroke grows with the font but never drops below 1.5. At 12pt, 12 × 0.07 = 0.84
            // is raised to 1.5. At 30pt the stroke is 2.1.
            _stroke = Math.Max(1.5, fontSize * 0.07);
            _ink = ink;
            // The strike sits on top of the cancelled content in the same Grid cell. Making it
            // invisible to hit-testing lets clicks reach the content and slots underneath.
            IsHitTestVisible = false;
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
        }

        public override void Render(DrawingContext context)
        {
            var width = Bounds.Width;
            var height = Bounds.Height;
            // Nothing is drawn when either side of the bounds is under 2 px, which covers controls
            // that have not been laid out or were arranged to almost nothing.
            if (width < 2 || height < 2)
            {
                return;
            }

            var pen = new Pen(_ink, _stroke)
            {
                LineCap = PenLineCap.Round,
            };
            // Insetting by 0.6 × stroke keeps the round caps, whose radius is half the stroke,
            // inside the bounds. With a 1.5 stroke the inset is 0.9, which is more than the 0.75
            // cap radius.
            var inset = _stroke * 0.6;
            // The line runs from the bottom-left to the top-right of the control's bounds.
            context.DrawLine(pen, new Point(inset, height - inset), new Point(width - inset, inset));
        }
    }

    /// <summary>
    /// Drop shadow for the focused slot's frame: one pixel down with a small blur. SlotChrome
    /// returns it only for the focused slot.
    /// </summary>
    private static readonly BoxShadows FocusSlotShadow = new BoxShadows(new BoxShadow
    {
        OffsetX = 0,
        OffsetY = 1,
        Blur = 3,
        Spread = 0,
        Color = Color.FromArgb(69, 160, 106, 24),
    });

    /// <summary>
    /// Centred, softer shadow that SlotChrome returns only for empty slots while the whole line is
    /// highlighted.
    /// </summary>
    private static readonly BoxShadows EmptySlotShadow = new BoxShadows(new BoxShadow
    {
        OffsetX = 0,
        OffsetY = 0,
        Blur = 2,
        Spread = 0,
        Color = Color.FromArgb(40, 91, 122, 153),
    });

    /// <summary>
    /// This property and the three below are hooked in the static constructor. Changing any of them
    /// discards the whole control tree and builds a new one.
    /// </summary>
    public static readonly StyledProperty<MathNode?> NodeProperty =
        AvaloniaProperty.Register<FormulaRenderer, MathNode?>(nameof(Node));

    public static readonly StyledProperty<ElraNex.Core.Editing.FormulaEditor?> EditorProperty =
        AvaloniaProperty.Register<FormulaRenderer, ElraNex.Core.Editing.FormulaEditor?>(nameof(Editor));

    /// <summary>
    /// Only a change of value matters here. Avalonia raises no change notification when a property
    /// is set to the value it already holds, so a caller that edited the tree in place must pass a
    /// different number.
    /// </summary>
    public static readonly StyledProperty<int> RevisionProperty =
        AvaloniaProperty.Register<FormulaRenderer, int>(nameof(Revision));

    /// <summary>When true, empty slots stay visible as prompts on the currently edited line.</summary>
    public static readonly StyledProperty<bool> IsActiveLineProperty =
        AvaloniaProperty.Register<FormulaRenderer, bool>(nameof(IsActiveLine));

    public MathNode? Node
    {
        get => GetValue(NodeProperty);
        set => SetValue(NodeProperty, value);
    }

    public ElraNex.Core.Editing.FormulaEditor? Editor
    {
        get => GetValue(EditorProperty);
        set => SetValue(EditorProperty, value);
    }

    public int Revision
    {
        get => GetValue(RevisionProperty);
        set => SetValue(RevisionProperty, value);
    }

    public bool IsActiveLine
    {
        get => GetValue(IsActiveLineProperty);
        set => SetValue(IsActiveLineProperty, value);
    }

    /// <summary>
    /// Each handler is registered once for the class and applies to every instance. Each handler
    /// calls Rebuild, so the previous controls and the pointer handlers attached to them are thrown
    /// away together.
    /// </summary>
    static FormulaRenderer()
    {
        NodeProperty.Changed.AddClassHandler<FormulaRenderer>((x, _) => x.Rebuild());
        EditorProperty.Changed.AddClassHandler<FormulaRenderer>((x, _) => x.Rebuild());
        RevisionProperty.Changed.AddClassHandler<FormulaRenderer>((x, _) => x.Rebuild());
        IsActiveLineProperty.Changed.AddClassHandler<FormulaRenderer>((x, _) => x.Rebuild());
    }

    /// <summary>
    /// Rebuilds the entire visual tree from Node. Build functions read Editor, IsActiveLine and
    /// CurrentFontSize at the moment they run, so the new tree reflects the current state of all
    /// three.
    /// </summary>
    private void Rebuild()
    {
        // The superscript seat height is measured at the current font size. Clearing it here makes
        // the first PowerNode in this build measure the seat again, instead of reusing a height
        // from an earlier font size.
        _superscriptSeat = null;

        if (Node == null)
        {
            // With no node the control shows nothing. Later hit-test calls then find no row panels
            // and return false.
            Content = null;
            return;
        }

        // Outer frame for the whole formula. The vertical padding scales with the font and the
        // horizontal padding is fixed at 1 px on the left and 2 px on the right.
        var root = new Border
        {
            Padding = new Thickness(1, FormulaWorkPaddingY, 2, FormulaWorkPaddingY),
            ClipToBounds = false,
            Child = Build(Node),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Content = root;
    }

    /// <summary>
    /// Vertical padding of 0.12 em, but never less than 2 px. At 12pt 1.44 is raised to 2. At 25pt
    /// it is 3.
    /// </summary>
    private static double FormulaWorkPaddingY => Math.Max(2d, CurrentFontSize * 0.12);

    /// <summary>
    /// Recursive dispatcher that every Build method calls for its child nodes. A node kind with no
    /// case renders as a "?" TextBlock instead of throwing, so an unknown node still takes up
    /// visible space.
    /// </summary>
    private Control Build(MathNode node)
    {
        return node switch
        {
            TextNode text => BuildText(text),
            RowNode row => BuildRow(row),
            FractionNode fraction => BuildFraction(fraction),
            RootNode root => BuildRoot(root),
            PowerNode power => BuildPower(power),
            SubscriptNode subscript => BuildSubscript(subscript),
            FenceNode fence => BuildFence(fence),
            CancelNode cancel => BuildCancel(cancel),
            BoxNode box => BuildBox(box),
            PhantomNode phantom => BuildPhantom(phantom),
            UnderbraceNode underbrace => BuildUnderbrace(underbrace),
            MatrixNode matrix => BuildMatrix(matrix),
            _ => new TextBlock { Text = "?", FontSize = CurrentFontSize },
        };
    }

    /// <summary>
    /// Builds one text leaf with the serif font stack. Large-operator glyphs are drawn at 2.1 × the
    /// font size in bold with a small margin; at 12pt that is 25.2. LineHeight is set equal to the
    /// font size so the text box stays tight around the glyph.
    /// </summary>
    private Control BuildText(TextNode text)
    {
        // An empty or null text becomes a single space, so the leaf still has a height and width
        // that can be clicked.
        var rendered = string.IsNullOrEmpty(text.Text) ? " " : text.Text;
        var isGlyph = FormulaTypography.IsLargeOperatorGlyph(rendered);
        var fontSize = isGlyph ? CurrentFontSize * 2.1 : CurrentFontSize;

        var view = new MathGlyphText
        {
            Text = rendered,
            FontSize = fontSize,
            LineHeight = fontSize,
            FontWeight = isGlyph ? FontWeight.Bold : FontWeight.Normal,
            Foreground = _buildInk ?? Brushes.Black,
            FontFamily = new FontFamily("Georgia, Times New Roman, serif"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            Margin = isGlyph ? new Thickness(1, 2, 2, 2) : new Thickness(0),
            ClipToBounds = false,
        };
        return view;
    }

    /// <summary>
    /// Builds a row slot: a MathRowPanel holding either a placeholder square or the child hosts
    /// with an insertion marker, wrapped in a frame whose chrome depends on the slot's role. The
    /// frame also gets the pointer handler that starts caret placement and selection in the editor.
    /// </summary>
    private Control BuildRow(RowNode row)
    {
        // The row is the focused slot only when the editor's caret is in this exact row. Rows that
        // are merely nested inside the caret's row do not count.
        var focusedSlot = Editor?.Caret.Slot == row;
        // A value of -1 never matches a loop index, so rows without the caret get no insertion
        // marker.
        var activeIndex = focusedSlot ? Editor!.Caret.Index : -1;
        // On the active line every slot shows its frame, not only the focused one.
        var highlightAll = IsActiveLine;
        var isRoot = row == Node;
        var panel = new MathRowPanel
        {
            MinHeight = IsFenceContentSlot(row) || row.Parent is FractionNode ? CurrentFontSize : CurrentFontSize * 1.2,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = row.Parent is FractionNode ? HorizontalAlignment.Center : highlightAll && row.IsEmpty ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
            ClipToBounds = false,
            Tag = row,
        };

        if (row.IsEmpty)
        {
            // An empty row holds only the placeholder square. The square has no integer Tag, so
            // CaretIndexAtPointer ignores it, and the click handler and TryCaretIndexInSlot use
            // index 0 for empty rows instead.
            panel.Children.Add(CreateFocusSquare(focusedSlot, highlightAll));
            // Minimum width of 1 em plus 4 px, which is 16 at 12pt, so an empty slot keeps a
            // clickable width.
            panel.MinWidth = CurrentFontSize + 4d;
        }
        else
        {
            // The loop runs one past the last child so the marker can also appear at the end. With
            // 3 children the indexes run from 0 to 3, and caret index 3 puts the marker after the
            // third child.
            for (var index = 0; index <= row.Children.Count; index++)
            {
                if (activeIndex == index)
                {
                    panel.Children.Add(CreateInsertionMarker());
                }

                if (index < row.Children.Count)
                {
                    // The selection is half-open. With a start of 1 and an end of 3, children 1
                    // and 2 are tinted. Only the focused row can show a selection.
                    var selected = focusedSlot
                        && Editor?.HasFormulaSelection == true
                        && index >= Editor.FormulaSelectionStart
                        && index < Editor.FormulaSelectionEnd;
                    // Each child host is tagged with its integer index. CaretIndexAtPointer and
                    // ApplyLiveSelection only look at children with an integer tag, which leaves
                    // out the untagged insertion marker.
                    panel.Children.Add(new SlotChromeBorder
                    {
                        Background = selected ? FormulaSelectionBrush : Brushes.Transparent,
                        CornerRadius = new CornerRadius(2),
                        Child = Build(row.Children[index]),
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        Tag = index,
                    });
                }
            }
        }

        // Chrome is chosen by role. An empty row's frame stays invisible because the placeholder
        // square draws its own badge. The root row gets 2 px of padding but no frame. Every other
        // row takes its chrome from SlotChrome.
        IBrush borderBrush;
        Thickness borderThickness;
        IBrush background;
        Thickness contentPadding;
        BoxShadows boxShadow;
        if (row.IsEmpty)
        {
            borderBrush = Brushes.Transparent;
            borderThickness = new Thickness(0);
            background = Brushes.Transparent;
            contentPadding = new Thickness(0);
            boxShadow = default;
        }
        else if (isRoot)
        {
            borderBrush = Brushes.Transparent;
            borderThickness = new Thickness(0);
            background = Brushes.Transparent;
            contentPadding = new Thickness(2);
            boxShadow = default;
        }
        else
        {
            (borderBrush, borderThickness, background, contentPadding, boxShadow)
                = SlotChrome(focusedSlot, highlightAll, isEmptySlot: false);
        }

        // Exponents, subscript indexes, root indexes and underbrace labels get tight padding. On
        // the active line they also get a 1 px border; the border brush still comes from
        // SlotChrome above.
        if (IsScriptContentSlot(row))
        {
            contentPadding = new Thickness(0, 1, 0.5, 1);
            if (highlightAll)
            {
                borderThickness = new Thickness(1);
            }
        }
        else if (IsScriptBaseSlot(row))
        {
            contentPadding = new Thickness(2, 2, 0, 2);
            if (highlightAll)
            {
                borderThickness = new Thickness(1);
            }
        }
        else if (IsFenceContentSlot(row))
        {
            var fencePad = focusedSlot ? 1d : 0d;
            contentPadding = new Thickness(fencePad, 0, fencePad, 0);
            if (!focusedSlot)
            {
                borderBrush = Brushes.Transparent;
                borderThickness = new Thickness(0);
                background = Brushes.Transparent;
                boxShadow = default;
            }
        }
        else
        {
            contentPadding = new Thickness(
                Math.Max(contentPadding.Left, 2),
                Math.Max(contentPadding.Top, 2),
                Math.Max(contentPadding.Right, 2),
                Math.Max(contentPadding.Bottom, 2));
        }

        // The outer frame of the slot. It receives the clicks and shows an I-beam cursor over the
        // whole slot, padding included.
        var slotHost = new SlotChromeBorder
        {
            Child = panel,
            Padding = contentPadding,
            BorderBrush = borderBrush,
            BorderThickness = borderThickness,
            Background = background,
            BoxShadow = boxShadow,
            CornerRadius = new CornerRadius(3),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Ibeam),
            ClipToBounds = false,
        };

        // Each slot frame has its own handler, and nested slots stack these frames. Only a
        // left-button press is handled, and only while an editor is attached.
        slotHost.PointerPressed += (_, e) =>
        {
            if (Editor == null || !e.GetCurrentPoint(slotHost).Properties.IsLeftButtonPressed)
            {
                return;
            }

            // The position is taken relative to the panel because child Bounds are relative to
            // their parent. CaretIndexAtPointer can then compare the point with them directly.
            var source = e.GetPosition(panel);
            // Only the root row does this check: a click in its padding that misses every child by
            // more than 2 px is left unhandled.
            if (row == Node && !row.IsEmpty && !PointerHitsRowContent(panel, source))
            {
                // Let clicks on the root's own padding fall through.
                return;
            }

            // An empty row has only the caret boundary 0, so no geometry lookup is needed.
            var index = row.IsEmpty ? 0 : CaretIndexAtPointer(panel, source);
            var extendingSelection = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            // With Shift held, FocusSlot is called with the clicked index first, and the pointer
            // selection then starts from the caret index the editor reports afterwards. A plain
            // click starts the selection at the clicked index directly.
            if (extendingSelection)
            {
                Editor.FocusSlot(row, index, true);
                Editor.BeginFormulaPointerSelection(row, Editor.Caret.Index, true);
            }
            else
            {
                Editor.BeginFormulaPointerSelection(row, index, false);
            }

            // In the browser, touch pointers are captured by this slot frame. Every other case
            // captures at the top level, so later move events still arrive while a drag leaves the
            // slot.
            if (AppHost.IsBrowser && e.Pointer.Type == PointerType.Touch)
            {
                e.Pointer.Capture(slotHost);
            }
            else
            {
                var topLevel = TopLevel.GetTopLevel(slotHost);
                if (topLevel != null)
                {
                    e.Pointer.Capture(topLevel);
                }
            }

            // Marking the event handled stops it from bubbling to enclosing slot frames, so the
            // innermost slot under the pointer decides the caret.
            e.Handled = true;
        };

        return slotHost;
    }

    /// <summary>True when a point hits a child of the row, rather than the root frame's padding.</summary>
    private static bool PointerHitsRowContent(Panel panel, Point position)
    {
        foreach (var child in panel.Children)
        {
            if (child is not Control control)
            {
                continue;
            }

            var bounds = control.Bounds;
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                continue;
            }

            var hit = bounds.Inflate(new Thickness(2));
            if (position.X >= hit.X && position.X <= hit.Right
                && position.Y >= hit.Y && position.Y <= hit.Bottom)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Caret boundary nearest the pointer inside the same-line slot (nearest lane if Y misses every child).
    /// </summary>
    private static int CaretIndexAtPointer(Panel panel, Point position)
    {
        bool found = false;
        double lineTop = 0;
        double lineBottom = 0;
        Control? nearestChild = null;
        double nearestVerticalDistance = double.MaxValue;
        bool bandHit = false;
        foreach (var child in panel.Children)
        {
            // Only children with an integer Tag are positions in the row. The insertion marker and
            // the placeholder square are skipped.
            if (child is not Control control || control.Tag is not int)
            {
                continue;
            }

            // Set as soon as any indexed child exists, whatever its position, so the early return
            // below only fires for a panel without indexed children.
            bandHit = true;
            var bounds = control.Bounds;
            if (position.Y >= bounds.Y && position.Y <= bounds.Bottom)
            {
                if (!found)
                {
                    found = true;
                    lineTop = bounds.Y;
                    lineBottom = bounds.Bottom;
                }
                else
                {
                    lineTop = Math.Min(lineTop, bounds.Y);
                    lineBottom = Math.Max(lineBottom, bounds.Bottom);
                }
            }

            // Distance is 0 when Y is inside the child, so a child that contains Y always beats
            // one that does not. On a tie, the earlier child wins because the comparison is
            // strict.
            var distance = VerticalDistance(position.Y, bounds);
            if (distance < nearestVerticalDistance)
            {
                nearestVerticalDistance = distance;
                nearestChild = control;
            }
        }

        // A panel with no indexed children, such as an empty row, always gives index 0.
        if (!bandHit || nearestChild == null)
        {
            return 0;
        }

        var rowTop = found ? lineTop : nearestChild.Bounds.Y;
        var rowBottom = found ? lineBottom : nearestChild.Bounds.Bottom;

        var best = (int?)null;
        var bestLeft = double.MaxValue;
        var rightmostIndex = 0;
        var rightmostLeft = double.NegativeInfinity;

        foreach (var child in panel.Children)
        {
            if (child is not Control control || control.Tag is not int index)
            {
                continue;
            }

            var bounds = control.Bounds;
            // Children that lie completely above or below the band are left out, so only the lane
            // at the pointer's height competes.
            if (bounds.Bottom <= rowTop || bounds.Y >= rowBottom)
            {
                continue;
            }

            // Using >= means that when two children share a left edge, the later one counts as
            // rightmost.
            if (bounds.X >= rightmostLeft)
            {
                rightmostLeft = bounds.X;
                rightmostIndex = index;
            }

            // The smallest qualifying left edge wins, so the leftmost candidate wins whatever the
            // child order.
            if (position.X < bounds.X + bounds.Width * 0.5 && bounds.X < bestLeft)
            {
                bestLeft = bounds.X;
                best = index;
            }
        }

        // Falling back to one past the rightmost index puts the caret after the last child in the
        // band. In the X 28 example that gives 3.
        return best ?? rightmostIndex + 1;
    }

    /// <summary>
    /// Caret index for a point expressed in this renderer's coordinates, resolved against the given slot
    /// even when the pointer is outside it. Used while dragging a live formula selection.
    /// </summary>
    public bool TryCaretInSlot(Point positionInRenderer, RowNode slot, out int index)
    {
        index = 0;
        var panel = FindRowPanel(this, slot);
        if (panel == null)
        {
            return false;
        }

        // TranslatePoint returns null when the panel and the renderer share no visual ancestor,
        // for example once the panel has been detached by a rebuild.
        var topLeft = panel.TranslatePoint(new Point(0, 0), this);
        if (topLeft == null)
        {
            return false;
        }

        var local = new Point(
            positionInRenderer.X - topLeft.Value.X,
            positionInRenderer.Y - topLeft.Value.Y);
        index = CaretIndexAtPointer(panel, local);
        return true;
    }

    /// <summary>Repaints formula-selection tint from <see cref="FormulaEditor"/> without rebuilding glyphs.</summary>
    public void ApplyLiveSelection()
    {
        if (Editor == null)
        {
            return;
        }

        var panel = FindRowPanel(this, Editor.Caret.Slot);
        if (panel == null)
        {
            return;
        }

        var selStart = Editor.HasFormulaSelection ? Editor.FormulaSelectionStart : -1;
        var selEnd = Editor.HasFormulaSelection ? Editor.FormulaSelectionEnd : -1;
        foreach (var child in panel.Children)
        {
            if (child is not Border host)
            {
                continue;
            }

            // Only Border children with an integer Tag are treated as child hosts, the same rule
            // the hit-testing uses.
            if (child.Tag is not int index)
            {
                continue;
            }

            var selected = selStart >= 0 && index >= selStart && index < selEnd;
            var brush = selected ? FormulaSelectionBrush : Brushes.Transparent;
            // This works because both brushes are shared static instances. Skipping the assignment
            // when the brush is already set avoids setting the property again on hosts that did
            // not change.
            if (!ReferenceEquals(host.Background, brush))
            {
                host.Background = brush;
            }
        }
    }

    /// <summary>
    /// Depth-first search over the visual tree that checks a node before its children. It returns
    /// the first panel tagged with the slot, or null if the slot is not rendered.
    /// </summary>
    private static MathRowPanel? FindRowPanel(Avalonia.Visual visual, RowNode slot)
    {
        if (visual is MathRowPanel p && p.Tag == slot)
        {
            return p;
        }

        foreach (var child in visual.GetVisualChildren())
        {
            var found = FindRowPanel(child, slot);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Caret index in <paramref name="slot"/> without requiring a line-band hit; the point is clamped to the slot.
    /// </summary>
    public bool TryCaretIndexInSlot(RowNode slot, Point positionInRenderer, out int index)
    {
        index = 0;
        var panel = this.GetVisualDescendants().OfType<MathRowPanel>().FirstOrDefault(p => p.Tag == slot);
        if (panel?.TranslatePoint(new Point(0, 0), this) is not { } topLeft)
        {
            return false;
        }

        var size = panel.Bounds.Size;
        var local = new Point(
            Math.Clamp(positionInRenderer.X - topLeft.X, 0, size.Width),
            Math.Clamp(positionInRenderer.Y - topLeft.Y, 0, size.Height));
        index = slot.IsEmpty ? 0 : CaretIndexAtPointer(panel, local);
        return true;
    }

    /// <summary>
    /// Slot + caret index under the pointer (renderer coordinates), for hit-testing clicks inside the root.
    /// </summary>
    public bool TryHitCaret(Point positionInRenderer, out RowNode? slot, out int index)
    {
        slot = null;
        index = 0;
        // Hit-testing passes over visuals that are not hit-testable, such as the delimiters, the
        // strike line and phantom content, so a click on them resolves through whatever is
        // beneath.
        var visual = this.InputHitTest(positionInRenderer) as Avalonia.Visual;
        while (visual != null)
        {
            if (visual is MathRowPanel { Tag: RowNode rowNode } panel)
            {
                var topLeft = visual.TranslatePoint(new Point(0, 0), this);
                if (topLeft == null)
                {
                    return false;
                }

                var local = new Point(
                    positionInRenderer.X - topLeft.Value.X,
                    positionInRenderer.Y - topLeft.Value.Y);
                slot = rowNode;
                index = CaretIndexAtPointer(panel, local);
                return true;
            }

            visual = visual.GetVisualParent();
        }

        return false;
    }

    /// <summary>
    /// Distance from Y to the child's vertical span, or 0 when Y lies inside it. For a span from 10
    /// to 20, Y = 25 gives 5 and Y = 4 gives 6.
    /// </summary>
    private static double VerticalDistance(double y, Rect bounds)
    {
        if (y < bounds.Y)
        {
            return bounds.Y - y;
        }

        if (y > bounds.Bottom)
        {
            return y - bounds.Bottom;
        }

        return 0;
    }

    /// <summary>
    /// Picks frame styling by priority: focus first, then active-line highlighting, then emptiness,
    /// and otherwise nothing visible. Thickness(3, 2) means 3 px on the left and right and 2 px on
    /// the top and bottom.
    /// </summary>
    private static (IBrush BorderBrush, Thickness BorderThickness, IBrush Background, Thickness ContentPadding, BoxShadows BoxShadow) SlotChrome(
        bool isFocusedSlot,
        bool highlightAllSlots,
        bool isEmptySlot)
    {
        if (isFocusedSlot)
        {
            return (
                FocusBorderBrush,
                new Thickness(2.25),
                FocusFillBrush,
                new Thickness(isEmptySlot ? 3 : 2),
                FocusSlotShadow);
        }

        if (highlightAllSlots)
        {
            if (isEmptySlot)
            {
                return (EmptySlotBorderBrush,
                    new Thickness(1.75),
                    EmptySlotFillBrush,
                    new Thickness(3, 2),
                    EmptySlotShadow);
            }

            return (SlotBorderBrush, new Thickness(1), Brushes.Transparent, new Thickness(2), default);
        }

        if (isEmptySlot)
        {
            return (
                EmptySlotBorderBrush,
                new Thickness(1.25),
                EmptySlotFillBrush,
                new Thickness(2),
                default);
        }

        return (
            Brushes.Transparent,
            new Thickness(0),
            Brushes.Transparent,
            new Thickness(0),
            default);
    }

    /// <summary>
    /// Builds the placeholder badge for an empty row. It takes only the border brush, fill and
    /// shadow from SlotChrome; the 1.75 border and 2 px padding are fixed here. The glyph is 0.918
    /// em, about 11.02 at 12pt, and the badge is at least 1 em plus 9 px, which is 21 at 12pt.
    /// </summary>
    private static Control CreateFocusSquare(bool isFocusedSlot, bool highlightAllSlots)
    {
        var active = isFocusedSlot || highlightAllSlots;
        var squareFont = CurrentFontSize * 0.85 * 1.08;

        var glyph = new TextBlock
        {
            Text = "□",
            FontSize = squareFont,
            LineHeight = squareFont,
            FontWeight = FontWeight.SemiBold,
            Foreground = isFocusedSlot ? FocusPlaceholderBrush : EmptySlotGlyphBrush,
            Opacity = isFocusedSlot
                ? 0.95
                : active ? 0.78 : 0.62,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };

        var (borderBrush, _, fill, _, boxShadow) = SlotChrome(
            isFocusedSlot,
            highlightAllSlots,
            isEmptySlot: true);
        var badgeSize = CurrentFontSize + 9d;
        return new Border
        {
            Child = glyph,
            MinWidth = badgeSize,
            MinHeight = badgeSize,
            Padding = new Thickness(2),
            CornerRadius = new CornerRadius(3),
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(1.75),
            Background = fill,
            BoxShadow = boxShadow,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
    }

    /// <summary>
    /// A 2 px bar drawn at the caret position, at least 1 em tall. It has no Tag, so hit-testing
    /// never treats it as a child position.
    /// </summary>
    private static Control CreateInsertionMarker()
    {
        return new Border
        {
            Width = 2,
            MinHeight = CurrentFontSize,
            Margin = new Thickness(1, 0),
            Background = FocusBorderBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.85,
        };
    }

    /// <summary>
    /// Builds the numerator and denominator rows recursively and hands them to FractionLayout,
    /// together with the current font size and any ink override.
    /// </summary>
    private Control BuildFraction(FractionNode fraction)
    {
        return new FractionLayout(
                Build(fraction.Numerator),
                Build(fraction.Denominator),
                CurrentFontSize,
                _buildInk)
            { HorizontalAlignment = HorizontalAlignment.Center };
    }

    /// <summary>
    /// Puts the radicand inside the stretchy surd. When there is an index, it goes in an Auto
    /// column to the left. The grid publishes the surd's axis, so the root lines up on the
    /// surrounding math axis.
    /// </summary>
    private Control BuildRoot(RootNode root)
    {
        var surd = new StretchyRootHost(CurrentFontSize, Build(root.Radicand), _buildInk)
        {
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = false,
        };
        var host = new AxisSourceGrid
        {
            AxisSource = surd,
            VerticalAlignment = VerticalAlignment.Center,
            // Index + stretchy surd may slightly exceed the root padding margins; never clip mid-formula.
            ClipToBounds = false,
            Margin = new Thickness(0, 4, 0, 4),
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
        };
        if (root.Index != null)
        {
            var index = WrapScript(Build(root.Index), 0.72);
            index.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
            // The index sits 0.05 em below the top. Its negative right margin of 0.12 em, -1.44 px
            // at 12pt, lets the surd overlap it slightly.
            index.Margin = new Thickness(0, CurrentFontSize * 0.05, -CurrentFontSize * 0.12, 0);
            Grid.SetColumn(index, 0);
            host.Children.Add(index);
        }

        Grid.SetColumn(surd, 1);
        host.Children.Add(surd);
        return host;
    }

    /// <summary>
    /// The exponent is scaled to 0.62, and the base rise and the gap are both 0.18 em, 2.16 px at
    /// 12pt. The last argument is the shared seat height, so all superscripts in a build use the
    /// same height.
    /// </summary>
    private Control BuildPower(PowerNode power)
    {
        var @base = Build(power.Base);
        var exponent = WrapScript(Build(power.Exponent), 0.62);
        var em = CurrentFontSize;

        var baseRise = em * 0.18;
        var exponentGap = em * 0.18;
        return new ScriptLayout(@base, exponent, true, exponentGap, baseRise, SuperscriptSeatHeight())
        {
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = false,
        };
    }

    /// <summary>
    /// The subscript index is scaled to 0.72, with a gap of 0.28 em, 3.36 px at 12pt. Its seat
    /// height is 0, where superscripts use the measured seat height.
    /// </summary>
    private Control BuildSubscript(SubscriptNode subscript)
    {
        var @base = Build(subscript.Base);
        var index = WrapScript(Build(subscript.Index), 0.72);
        var em = CurrentFontSize;

        var baseRise = em * 0.18;
        var gap = em * 0.28;
        return new ScriptLayout(@base, index, false, gap, baseRise, 0d)
        {
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = false,
        };
    }

    /// <summary>
    /// True for rows that are built through WrapScript: exponents, subscript indexes, root indexes
    /// and underbrace labels. BuildRow gives these rows the tight script padding.
    /// </summary>
    private static bool IsScriptContentSlot(RowNode row) =>
        row.Parent is PowerNode p && row == p.Exponent
        || row.Parent is SubscriptNode s && row == s.Index
        || row.Parent is RootNode rt && rt.Index != null && row == rt.Index
        || row.Parent is UnderbraceNode ub && row == ub.Label;

    private static bool IsScriptBaseSlot(RowNode row) =>
        row.Parent is PowerNode p && row == p.Base
        || row.Parent is SubscriptNode s && row == s.Base;

    /// <summary>
    /// Every row whose parent is a fence or a cancel counts here, but for underbraces only the
    /// content row does, not the label.
    /// </summary>
    private static bool IsFenceContentSlot(RowNode row) =>
        row.Parent is FenceNode || row.Parent is CancelNode || row.Parent is UnderbraceNode ub && row == ub.Content;

    /// <summary>
    /// Cached seat height for the current build. Rebuild resets it, and SuperscriptSeatHeight fills
    /// it on its first call.
    /// </summary>
    private double? _superscriptSeat;

    /// <summary>
    /// Measures a real <c>e^{0}</c> script once per rebuild. The resulting height is then shared by
    /// every later superscript, because the script host remains em-stable.
    /// </summary>
    private double SuperscriptSeatHeight()
    {
        if (_superscriptSeat is { } seat)
        {
            return seat;
        }

        var probe = new PowerNode();
        probe.Exponent.Add(new TextNode("0"));
        var built = Build(probe.Exponent);
        var wrapped = WrapScript(built, 0.62);
        wrapped.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        _superscriptSeat = wrapped.DesiredSize.Height;
        return _superscriptSeat.Value;
    }

    /// <summary>
    /// LayoutTransformControl scales during layout, so the parent reserves the scaled size rather
    /// than the unscaled one. At 0.62 and 12pt, the script lays out as if it were about 7.44pt.
    /// </summary>
    private static LayoutTransformControl WrapScript(Control inner, double scale) => new()
    {
        LayoutTransform = new ScaleTransform(scale, scale),
        Child = inner,
        ClipToBounds = false,
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
    };

    /// <summary>
    /// Saving and restoring _buildInk limits the cancel ink to this subtree. Nested content is
    /// drawn in cancel ink, and nodes built after the cancel return to the outer ink. Nested
    /// cancels each restore the value that was current when they started.
    /// </summary>
    private Control BuildCancel(CancelNode cancel)
    {
        var saved = _buildInk;
        _buildInk = CancelInkBrush;
        var contents = Build(cancel.Content);
        _buildInk = saved;

        contents.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        contents.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;

        var view = new Grid
        {
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            ClipToBounds = false,
            Margin = new Thickness(1, 0),
        };
        // The strike line is added after the content so it draws on top of it, and it shares the
        // same single Grid cell.
        view.Children.Add(contents);
        view.Children.Add(new CancelStrikeLine(CurrentFontSize, CancelInkBrush));
        return view;
    }

    /// <summary>
    /// Uses the current ink override or black, with the box's Kind and the font size.
    /// </summary>
    private Control BuildBox(BoxNode box)
    {
        var ink = _buildInk ?? Brushes.Black;
        return new OrbitalBoxControl(box.Kind, CurrentFontSize, ink);
    }

    /// <summary>
    /// The label is scaled to 0.72, the same scale as subscripts and root indexes. Ink falls back
    /// to black when there is no override.
    /// </summary>
    private Control BuildUnderbrace(UnderbraceNode brace)
    {
        var content = Build(brace.Content);
        var label = WrapScript(Build(brace.Label), 0.72);
        return new UnderbraceLayout(content, label, CurrentFontSize, _buildInk ?? Brushes.Black);
    }

    private Control BuildPhantom(PhantomNode phantom)
    {
        // A true phantom keeps the content's layout slot but suppresses ink and interaction.
        var contents = Build(phantom.Content);
        // With zero opacity the content is invisible but still takes its full layout size, and
        // turning off hit-testing stops clicks from placing a caret inside it.
        contents.Opacity = 0;
        contents.IsHitTestVisible = false;
        return contents;
    }

    /// <summary>
    /// Lays out three Auto columns: opening delimiter, content and closing delimiter. The
    /// delimiters stretch vertically to the height the content sets, and the grid publishes the
    /// content's axis.
    /// </summary>
    private Control BuildFence(FenceNode fence)
    {
        var content = Build(fence.Content);
        content.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        // |x| bar pairs hug the value; other paired fences keep glyph breathing room.
        var scale = StretchyDelimiterGeometry.IsAbsBar(fence.Open)
                    && StretchyDelimiterGeometry.IsAbsBar(fence.Close)
            ? 0.02
            : 0.06;
        // The inner padding is 0.02 em when both sides are absolute-value bars, about 0.24 px at
        // 12pt, and 0.06 em for other pairs, about 0.72 px.
        var innerSidePad = Math.Max(0, CurrentFontSize * scale);

        var host = new AxisSourceGrid
        {
            AxisSource = content,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Margin = new Thickness(0),
            ClipToBounds = false,
        };
        host.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        host.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        host.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var opening = new StretchyFenceControl(fence.Open, CurrentFontSize, _buildInk)
        {
            Margin = new Thickness(0, 0, innerSidePad, 0),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
        };
        var closing = new StretchyFenceControl(fence.Close, CurrentFontSize, _buildInk)
        {
            Margin = new Thickness(innerSidePad, 0, 0, 0),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
        };

        Grid.SetColumn(opening, 0);
        Grid.SetColumn(content, 1);
        Grid.SetColumn(closing, 2);
        host.Children.Add(opening);
        host.Children.Add(content);
        host.Children.Add(closing);
        return host;
    }

    /// <summary>
    /// Builds every cell with Rows Auto rows and Cols Auto columns, 6 px of horizontal margin and 3
    /// px of vertical margin per cell. Unlike fences it uses a plain Grid host, not AxisSourceGrid.
    /// With zero rows or columns only the delimiters remain, still at least 1 em tall.
    /// </summary>
    private Control BuildMatrix(MatrixNode matrix)
    {
        var grid = new Grid
        {
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };

        for (var row = 0; row < matrix.Rows; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }

        for (var col = 0; col < matrix.Cols; col++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        }

        for (var row = 0; row < matrix.Rows; row++)
        {
            for (var col = 0; col < matrix.Cols; col++)
            {
                var cell = Build(matrix.Cell(row, col));
                cell.Margin = new Thickness(6, 3, 6, 3);
                cell.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
                cell.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                Grid.SetRow(cell, row);
                Grid.SetColumn(cell, col);
                grid.Children.Add(cell);
            }
        }

        var host = new Grid
        {
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Margin = new Thickness(1, 2, 1, 2),
        };
        host.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        host.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        host.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var opening = new StretchyFenceControl(matrix.Open, CurrentFontSize, _buildInk)
        {
            Margin = new Thickness(0, 0, CurrentFontSize * 0.06, 0),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
        };
        var closing = new StretchyFenceControl(matrix.Close, CurrentFontSize, _buildInk)
        {
            Margin = new Thickness(CurrentFontSize * 0.06, 0, 0, 0),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
        };

        Grid.SetColumn(opening, 0);
        Grid.SetColumn(grid, 1);
        Grid.SetColumn(closing, 2);
        host.Children.Add(opening);
        host.Children.Add(grid);
        host.Children.Add(closing);

        return host;
    }

    /// <summary>Grid that publishes the math axis of <see cref="AxisSource"/>, centred in its own height.</summary>
    private sealed class AxisSourceGrid : Grid
    {
        public Control? AxisSource { get; set; }

        protected override Size MeasureOverride(Size availableSize)
        {
            var size = base.MeasureOverride(availableSize);
            var source = AxisSource;
            if (source != null)
            {
                var axis = MathAxis.Resolve(source, source.DesiredSize.Height);
                var offset = Math.Max(0, (size.Height - source.DesiredSize.Height) / 2);
                MathAxis.SetFromTop(this, axis + offset);
            }

            return size;
        }
    }

    /// <summary>
    /// Stretchy delimiter drawn from <see cref="StretchyDelimiterGeometry"/>, growing to the height it is given.
    /// </summary>
    private sealed class StretchyFenceControl : Control
    {
        private readonly char _delimiter;
        private readonly double _width;
        private readonly double _stroke;
        private readonly double _minHeight;
        private readonly IBrush _ink;

        public StretchyFenceControl(char delimiter, double fontSize, IBrush? ink = null)
        {
            _delimiter = delimiter;
            _ink = ink ?? Brushes.Black;
            _width = StretchyDelimiterGeometry.WidthFor((float)fontSize, delimiter);
            _stroke = StretchyDelimiterGeometry.StrokeFor((float)fontSize);
            _minHeight = fontSize;
            Width = _width;
            MinHeight = _minHeight;
            // Delimiters never take clicks, so a press on them reaches the slot underneath.
            IsHitTestVisible = false;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var height = _minHeight;
            if (!double.IsInfinity(availableSize.Height) && !double.IsNaN(availableSize.Height)
                && availableSize.Height > 0)
            {
                height = Math.Max(height, availableSize.Height);
            }

            return new Size(_width, height);
        }

        protected override Size ArrangeOverride(Size finalSize) => finalSize;

        /// <summary>
        /// The path is inset by half a stroke on every side so the pen stays inside the bounds. If
        /// Append returns false, the method returns before Flush and before drawing, so nothing is
        /// painted.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            var height = Bounds.Height;
            if (height <= 0 || Bounds.Width <= 0)
            {
                return;
            }

            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                var sink = new AvaloniaPathSink(ctx);
                var inset = _stroke * 0.5;
                if (!StretchyDelimiterGeometry.Append(_delimiter, (float)inset, (float)inset, (float)(Bounds.Width - inset), (float)(height - inset), sink))
                {
                    return;
                }

                sink.Flush();
            }

            var pen = new Pen(_ink, _stroke)
            {
                LineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round,
            };
            context.DrawGeometry(null, pen, geometry);
        }

        /// <summary>
        /// Adapts the geometry library's path commands to an Avalonia StreamGeometryContext. Every
        /// figure is open and unfilled. MoveTo ends any figure still open, and Flush must run
        /// before the context is disposed so the last figure is ended too.
        /// </summary>
        private sealed class AvaloniaPathSink : StretchyDelimiterGeometry.IPathSink
        {
            private StreamGeometryContext _ctx;
            private bool _figureOpen;

            public AvaloniaPathSink(StreamGeometryContext ctx) => _ctx = ctx;

            public void MoveTo(float x, float y)
            {
                if (_figureOpen)
                {
                    _ctx.EndFigure(isClosed: false);
                }

                _ctx.BeginFigure(new Point(x, y), isFilled: false);
                _figureOpen = true;
            }

            public void LineTo(float x, float y) => _ctx.LineTo(new Point(x, y));

            public void CubicTo(float c1x, float c1y, float c2x, float c2y, float x, float y)
                => _ctx.CubicBezierTo(new Point(c1x, c1y), new Point(c2x, c2y), new Point(x, y));

            public void Flush()
            {
                if (_figureOpen)
                {
                    _ctx.EndFigure(isClosed: false);
                    _figureOpen = false;
                }
            }
        }
    }

    /// <summary>
    /// Square-root sign with a vinculum above the radicand, sized through <see cref="StretchyRadicalGeometry"/>.
    /// </summary>
    private sealed class StretchyRootHost : Control
    {
        private readonly Control _radicand;
        private readonly double _surdWidth;
        private readonly double _stroke;
        private readonly double _vinculumGap;
        private readonly double _sidePad;
        private readonly double _bottomPad;
        private readonly IBrush _ink;

        public StretchyRootHost(double fontSize, Control radicand, IBrush? ink = null)
        {
            _radicand = radicand;
            _ink = ink ?? Brushes.Black;
            _surdWidth = StretchyRadicalGeometry.SurdWidthFor((float)fontSize);
            _stroke = StretchyRadicalGeometry.StrokeFor((float)fontSize);
            // The gap includes one stroke so the radicand starts below the drawn bar and not under
            // it.
            _vinculumGap = StretchyRadicalGeometry.VinculumGapFor((float)fontSize) + _stroke;
            // The side pad is 0.22 em but at least 4 px, and the bottom pad is 0.08 em but at
            // least 2 px. At 12pt that gives 4 and 2; at 30pt, 6.6 and 2.4.
            _sidePad = Math.Max(4d, fontSize * 0.22);
            _bottomPad = Math.Max(2d, fontSize * 0.08);
            // The radicand must be both a logical and a visual child to be measured, rendered and
            // hit-tested as part of this control.
            LogicalChildren.Add(radicand);
            VisualChildren.Add(radicand);
            ClipToBounds = false;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var inner = new Size(
                double.IsInfinity(availableSize.Width) ? availableSize.Width : Math.Max(0, availableSize.Width - _surdWidth - _sidePad),
                double.IsInfinity(availableSize.Height) ? availableSize.Height : Math.Max(0, availableSize.Height - _vinculumGap - _bottomPad));
            _radicand.Measure(inner);
            var width = _surdWidth + _radicand.DesiredSize.Width + _sidePad;
            var height = _vinculumGap + _radicand.DesiredSize.Height + _bottomPad;
            var axis = MathAxis.Resolve(_radicand, _radicand.DesiredSize.Height);
            // The root's axis is the radicand's own axis moved down by the vinculum gap.
            MathAxis.SetFromTop(this, _vinculumGap + axis);
            // The height is at least 1.1 × the surd width, so the sign keeps its shape when the
            // radicand is very short.
            return new Size(width, Math.Max(height, _surdWidth * 1.1));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var innerW = Math.Max(0, finalSize.Width - _surdWidth - _sidePad);
            var innerH = Math.Max(0, finalSize.Height - _vinculumGap - _bottomPad);
            // The radicand starts 0.35 of the side pad after the surd, which leaves 0.65 of it on
            // the right. With a 4 px pad that is 1.4 px on the left and 2.6 px on the right.
            _radicand.Arrange(new Rect(_surdWidth + _sidePad * 0.35, _vinculumGap, innerW, innerH));
            return finalSize;
        }

        /// <summary>
        /// The path coordinates are inset by half a stroke. The surd hook ends at the surd width
        /// and the vinculum runs to the right edge, so the bar covers the radicand's whole width.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            var w = Bounds.Width;
            var h = Bounds.Height;
            if (w <= 0 || h <= 0)
            {
                return;
            }

            var stroke = _stroke;
            var x0 = stroke * 0.5;
            var vinculumRight = Bounds.Width - stroke * 0.5;
            var yTop = stroke * 0.5;
            var yBottom = Bounds.Height - stroke * 0.5;

            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                var sink = new AvaloniaPathSink(ctx);
                StretchyRadicalGeometry.Append((float)x0, (float)yTop, (float)(_surdWidth - stroke * 0.5), (float)yBottom, (float)vinculumRight, sink);
                sink.Flush();
            }

            var pen = new Pen(_ink, stroke)
            {
                LineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round,
            };
            context.DrawGeometry(null, pen, geometry);
        }

        /// <summary>
        /// Same adapter as the fence sink. It implements StretchyDelimiterGeometry.IPathSink, which
        /// StretchyRadicalGeometry.Append accepts here.
        /// </summary>
        private sealed class AvaloniaPathSink : StretchyDelimiterGeometry.IPathSink
        {
            private StreamGeometryContext _ctx;
            private bool _figureOpen;

            public AvaloniaPathSink(StreamGeometryContext ctx) => _ctx = ctx;

            public void MoveTo(float x, float y)
            {
                if (_figureOpen)
                {
                    _ctx.EndFigure(isClosed: false);
                }

                _ctx.BeginFigure(new Point(x, y), isFilled: false);
                _figureOpen = true;
            }

            public void LineTo(float x, float y) => _ctx.LineTo(new Point(x, y));

            public void CubicTo(float c1x, float c1y, float c2x, float c2y, float x, float y)
                => _ctx.CubicBezierTo(new Point(c1x, c1y), new Point(c2x, c2y), new Point(x, y));

            public void Flush()
            {
                if (_figureOpen)
                {
                    _ctx.EndFigure(isClosed: false);
                    _figureOpen = false;
                }
            }
        }
    }

    /// Ink override for nested glyphs; set to <see cref="CancelInkBrush"/> while <see cref="BuildCancel"/> builds its content.
    private IBrush? _buildInk;

}
