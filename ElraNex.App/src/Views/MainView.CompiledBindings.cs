/*
 * Builds in code the icon geometries, item templates and items-panel template that MainView uses.
 * Each factory method creates and returns a new object on every call, so callers never share an
 * instance. The data templates ignore the item handed to them and rely on the DataContext each
 * created control inherits. Their bindings are resolved by property name, so the bound item must
 * expose TextPreview and, for the favorite-symbol chip, AddFavoriteSymbolCommand, Value, Hint,
 * ShortcutHint and HasShortcutHint.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ElraNex.App.Controls;

namespace ElraNex.App.Views
{
    public partial class MainView
    {
        private static partial class MainViewResources
        {
            /// <summary>
            /// Each icon method parses its path-markup string again on every call and returns a
            /// separate StreamGeometry.
            /// </summary>
            public static Geometry QuadraticArcIcon()
            {
                return StreamGeometry.Parse("M3,20 Q12,2 21,20");
            }

            public static Geometry CircleIcon()
            {
                return StreamGeometry.Parse("M12,4 A8,8 0 1 1 11.99,4");
            }

            public static Geometry EllipseIcon()
            {
                return StreamGeometry.Parse("M12,6 A10,6 0 1 1 11.99,6");
            }

            public static Geometry WaveIcon()
            {
                return StreamGeometry.Parse("M2,12 C5,4 7,20 10,12 S15,4 18,12 S22,20 22,12");
            }

            public static Geometry RisingCurveIcon()
            {
                return StreamGeometry.Parse("M3,20 C8,19 12,16 15,10 S20,3 21,3");
            }

            public static Geometry SteepRisingCurveIcon()
            {
                return StreamGeometry.Parse("M4,20 C5,8 8,5 14,4 S21,6 21,8");
            }

            public static Geometry FallingCurveIcon()
            {
                return StreamGeometry.Parse("M6,4 C7,8 8,14 14,18 S22,21 22,21");
            }

            public static Geometry SCurveIcon()
            {
                return StreamGeometry.Parse("M3,18 C7,18 9,6 12,12 S17,6 21,6");
            }

            public static IDataTemplate FontFamilyItemTemplate()
            {
                // The builder's two parameters are discarded. The TextBlock gets its value only
                // through the binding against its inherited DataContext.
                return new FuncDataTemplate<object>((_, _) =>
                {
                    var text = new TextBlock();
                    // A Binding with no path binds to the whole DataContext item. The
                    // FontFamilyDisplay.Name converter turns that item into the text shown.
                    text.Bind(TextBlock.TextProperty, new Binding
                    {
                        Converter = FontFamilyDisplay.Name
                    });
                    return text;
                });
            }

            public static FuncTemplate<Panel?> HideOverflowItemsPanel()
            {
                return new FuncTemplate<Panel?>(() =>
                {
                    var panel = new HideOverflowHorizontalPanel();
                    // Setting the alignment at Template priority means a local value or a style
                    // trigger can still override it.
                    panel.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top, BindingPriority.Template);
                    return panel;
                });
            }

            public static IDataTemplate FavoriteSymbolChipTemplate()
            {
                return new FuncDataTemplate<object>((_, _) =>
                {
                    var button = new Button();
                    button.Classes.Add("favoriteSymbolChip");
                    // The command is looked up on the chip's own DataContext item, not on the main
                    // view model. Each item must therefore expose AddFavoriteSymbolCommand, and
                    // its Value is passed as the command parameter.
                    button.Bind(Button.CommandProperty, new Binding("AddFavoriteSymbolCommand"));
                    button.Bind(Button.CommandParameterProperty, new Binding("Value"));
                    button.Bind(ToolTip.TipProperty, new Binding("Hint"));

                    var content = new StackPanel
                    {
                        Orientation = Orientation.Vertical,
                        Spacing = 0
                    };
                    button.Content = content;

                    var preview = new TextBlock();
                    preview.Bind(TextBlock.TextProperty, new Binding("TextPreview"));
                    preview.HorizontalAlignment = HorizontalAlignment.Center;
                    preview.FontSize = 15;
                    content.Children.Add(preview);

                    var hint = new TextBlock();
                    hint.Bind(TextBlock.TextProperty, new Binding("ShortcutHint"));
                    // The shortcut line is hidden whenever HasShortcutHint is false, so chips
                    // without a shortcut show only the preview text.
                    hint.Bind(Visual.IsVisibleProperty, new Binding("HasShortcutHint"));
                    hint.Classes.Add("shortcutHint");
                    content.Children.Add(hint);

                    return button;
                });
            }

            public static IDataTemplate TextPreviewTemplate()
            {
                return new FuncDataTemplate<object>((_, _) =>
                {
                    var text = new TextBlock();
                    text.Bind(TextBlock.TextProperty, new Binding("TextPreview"));
                    return text;
                });
            }
        }
    }
}
