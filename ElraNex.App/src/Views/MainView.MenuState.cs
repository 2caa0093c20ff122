/*
 * Connects MainView to its view model once the view is loaded, and drives the draw-style and
 * angle-wedge context menus. OnLoaded gives the view model its storage provider, dialog owner and
 * modal host. It reloads keyboard shortcuts before syncing menu gestures, then awaits session
 * start, and it shuts the host down on failure or on any exception. Small state classes hold each
 * menu's target and its menu items. Their handlers call the view model and then recompute every
 * check mark from the view model, so IsChecked shows the stored state rather than the clicked
 * item's toggle.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Input;
using Avalonia.Interactivity;
using ElraNex.App.Services;
using ElraNex.Core;
using ElraNex.Core.Plotting;
using ElraNex.App.ViewModels;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using ElraNex.App.Controls;
using ElraNex.App.Localization;

namespace ElraNex.App.Views;

public partial class MainView : UserControl
{
    protected override async void OnLoaded(RoutedEventArgs e)
    {
        try
        {
            // With no view model, setup and session start are skipped, but the editor is still
            // focused and the layout is still applied.
            if (_vm is not null)
            {
                _vm.StorageProvider = ResolveStorageProvider();
                _vm.DialogOwner = HostWindow;
                _vm.ModalHost = this.FindControl<Panel>("ModalOverlayHost");
                // Shortcuts are reloaded first so that SyncMenuGestures displays the freshly
                // loaded bindings.
                KeyboardShortcutsRuntime.ReloadFromStore();
                SyncMenuGestures();
                // A false result stops loading here: focus and layout are not applied, and the
                // host is shut down.
                if (!await _vm.EnsureSessionStartedAsync())
                {
                    _closeWithoutPrompt = true;
                    ShutdownHost();
                    return;
                }
            }

            FocusEditor();
            ApplyDrawWindowLayout();
        }
        catch (Exception ex)
        {
            // OnLoaded is async void, so no caller could observe an exception escaping it. The
            // exception is logged, reported in the status text when a view model exists, and the
            // host is shut down.
            AppCrashGuard.Log("MainView.OnLoaded", ex);
            if (_vm is not null)
                _vm.StatusText = Localizer.Tf("Status.StartupFailed", ex.Message);
            _closeWithoutPrompt = true;
            ShutdownHost();
        }
    }

    /// <summary>
    /// Holds one draw-style menu's target kind, index and items. Owner, ColorItems and the three
    /// items use null!, so they must be assigned before any handler runs.
    /// </summary>
    private sealed class DrawStyleMenuState
    {
        public MainView Owner = null!;
        public ElraNex.Core.Plotting.DrawStyleTargetKind Target;
        public int Index;
        public List<(Avalonia.Controls.MenuItem Item, ElraNex.Core.Plotting.GeometrySegmentColor Color)> ColorItems = null!;
        public Avalonia.Controls.MenuItem DashedItem = null!;
        public Avalonia.Controls.MenuItem ThinItem = null!;
        public Avalonia.Controls.MenuItem ThickItem = null!;

        /// <summary>
        /// Each handler toggles the target's style in the view model, then re-syncs every check in
        /// this menu, because changing one flag may alter others.
        /// </summary>
        public void OnDashedClick(object? sender, RoutedEventArgs e)
        {
            Owner._vm.ToggleSelectedDrawDashed(Target, Index);
            Owner.SyncDrawStyleMenuChecks(this);
        }

        public void OnThinClick(object? sender, RoutedEventArgs e)
        {
            Owner._vm.ToggleSelectedDrawThin(Target, Index);
            Owner.SyncDrawStyleMenuChecks(this);
        }

        public void OnThickClick(object? sender, RoutedEventArgs e)
        {
            Owner._vm.ToggleSelectedDrawThick(Target, Index);
            Owner.SyncDrawStyleMenuChecks(this);
        }
    }

    private sealed class DrawStyleColorItemState
    {
        public ElraNex.Core.Plotting.GeometrySegmentColor Color;
        public DrawStyleMenuState Menu = null!;

        public void OnClick(object? sender, RoutedEventArgs e)
        {
            Menu.Owner._vm.SetSelectedDrawColor(Menu.Target, Menu.Index, Color);
            Menu.Owner.SyncDrawStyleMenuChecks(Menu);
        }
    }

    private void SyncDrawStyleMenuChecks(DrawStyleMenuState state)
    {
        // Checks are rebuilt from the current style of the target at that index. A color item is
        // checked only when its color equals the style's color.
        var style = _vm.DrawStyleOf(state.Target, state.Index);
        foreach (var pair in state.ColorItems)
            pair.Item.IsChecked = style.Color == pair.Color;
        state.DashedItem.IsChecked = style.Dashed;
        state.ThinItem.IsChecked = style.Thin;
        state.ThickItem.IsChecked = style.Thick;
    }

    private sealed class AngleAddMenuState
    {
        public MainView Owner = null!;
        public List<(Avalonia.Controls.MenuItem Item, ElraNex.Core.Plotting.GeometryAngles.AngleWedge Value)> CheckItems = null!;

        /// <summary>
        /// Leaving the menu clears any preview that hovering a wedge item had set.
        /// </summary>
        public void OnPointerExited(object? sender, PointerEventArgs e)
        {
            Owner._vm.ClearDrawAngleWedgePreview();
        }
    }

    private sealed class AngleWedgeItemState
    {
        public ElraNex.Core.Plotting.GeometryAngles.AngleWedge Chosen;
        public AngleAddMenuState Menu = null!;

        public void OnClick(object? sender, RoutedEventArgs e)
        {
            // The click toggles the wedge. If it is absent, add is true and it is added; if it is
            // present, it is removed. The checks are then reread, so the menu shows whatever the
            // view model actually holds.
            bool add = !Menu.Owner._vm.IsAngleWedgePresent(Chosen);
            Menu.Owner._vm.TrySetAngleWedge(Chosen, add);
            Menu.Owner.SyncAngleAddMenuChecks(Menu);
        }

        /// <summary>
        /// Hovering an item previews its wedge before any click commits it.
        /// </summary>
        public void OnPointerEntered(object? sender, PointerEventArgs e)
        {
            Menu.Owner._vm.SetDrawAngleWedgePreview(Chosen);
        }
    }

    private void SyncAngleAddMenuChecks(AngleAddMenuState state)
    {
        // Every item is rechecked, not just the clicked one, since each item's state is read
        // straight from IsAngleWedgePresent.
        foreach (var (item, wedge) in state.CheckItems)
            item.IsChecked = _vm.IsAngleWedgePresent(wedge);
    }
}
