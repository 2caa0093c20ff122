// Left out of the build (ElraNex.App.csproj: Compile Remove="src/Views/Excluded/**").
// Moved unchanged from MainView.MenuState.cs: its browser branch and the posted RunTempLayout call members and a DrawModeCheck control that exist
// nowhere; the built OnLoaded in MainView.MenuState.cs leaves them out.

using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Input;
using Avalonia.Interactivity;
using ElraNex.App.Services;
using ElraNex.App.Services.Files;
using ElraNex.Core;
using ElraNex.Core.Plotting;
using ElraNex.Core.Scpi;
using ElraNex.App.ViewModels;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using ElraNex.App.Controls;
using ElraNex.App.Localization;
using ElraNex.Core.Services.Persistence;

namespace ElraNex.App.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// The async void body is wrapped in one try. Any startup exception is logged and shuts the
    /// host down instead of escaping the handler.
    /// </summary>
    protected override async void OnLoaded(RoutedEventArgs e)
    {
        try
        {
            if (_vm is not null)
            {
                // The storage provider, owner window and overlay host are handed to the view model
                // before session start, so anything that call shows already has them.
                _vm.StorageProvider = ResolveStorageProvider();
                _vm.DialogOwner = HostWindow;
                _vm.ModalHost = this.FindControl<Panel>("ModalOverlayHost");
                KeyboardShortcutsRuntime.ReloadFromStore();
                SyncMenuGestures();
                // A false result from session start closes the host at once, without the close
                // prompt.
                if (!await _vm.EnsureSessionStartedAsync())
                {
                    _closeWithoutPrompt = true;
                    ShutdownHost();
                    return;
                }
            }

            FocusEditor(placeCaretAtEnd: true);
            ApplyDrawWindowLayout();
            // Posted at Input priority, so it runs after the current load pass rather than inside
            // it.
            Avalonia.Threading.Dispatcher.UIThread.Post(RunTempLayout, Avalonia.Threading.DispatcherPriority.Input);
            if (AppHost.IsBrowser)
            {
                // In the browser, layout fitting runs again later at Background priority, and draw
                // mode is applied if its check box is on.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    ApplyDrawWindowLayout();
                    FitInspectorToContent();
                    FitMeasureToContent();
                    if (DrawModeCheck.IsChecked == true)
                    {
                        ToggleDrawMode(true);
                        FitDrawToContent();
                    }
                }, Avalonia.Threading.DispatcherPriority.Background);
            }
        }
        catch (Exception ex)
        {
            // On failure, the status text gets the message if a view model exists, and the host
            // closes without prompting.
            AppCrashGuard.Log("MainView.OnLoaded", ex);
            if (_vm is not null)
                _vm.StatusText = Localizer.Tf("Status.StartupFailed", ex.Message);
            _closeWithoutPrompt = true;
            ShutdownHost();
        }
    }
}
