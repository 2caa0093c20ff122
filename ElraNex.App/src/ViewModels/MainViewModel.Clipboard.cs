/*
 * Cuts the editor's current target to the system clipboard. The editor captures a cut mark, its
 * payload is written through the dialog owner's clipboard, and the target is removed only if the
 * editor still matches that mark after the write. Each outcome is reported through StatusText
 * using Localizer keys.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Controls.Shapes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Localization;
using ElraNex.App.Services;
using ElraNex.Core.Editing;
using ElraNex.Core.Help;
using ElraNex.Core.Model;
using ElraNex.Core.Plotting;
using ElraNex.Core.Settings;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Holds either the image bytes with their extension or a problem message.
    /// </summary>
    private sealed record ClipboardImageResult(
        (byte[] Bytes, string Extension)? Image,
        string? Problem);

    /// <summary>
    /// Placement coordinates plus a flag for whether an existing endpoint was joined; Deconstruct
    /// returns all three values.
    /// </summary>
    private readonly record struct DrawPlacement(double X, double Y, bool JoinedExistingEndpoint)
    {
        public double X { get; init; } = X;
        public double Y { get; init; } = Y;
        public bool JoinedExistingEndpoint { get; init; } = JoinedExistingEndpoint;

        public void Deconstruct(out double X, out double Y, out bool JoinedExistingEndpoint)
        {
            X = this.X;
            Y = this.Y;
            JoinedExistingEndpoint = this.JoinedExistingEndpoint;
        }
    }

/// <summary>
/// The generated CutToClipboardCommand drops the Async suffix.
/// </summary>
[RelayCommand]
private async Task CutToClipboardAsync()
    {
        if (!_editor.TryCaptureClipboardCut(out var cutMark))
        {
            StatusText = Localizer.T("Msg.Niente_da_copiare_seleziona_testo_o_una_formula");
            return;
        }
        var clipboard = DialogOwner?.Clipboard;
        if (clipboard is null)
        {
            StatusText = Localizer.T("Msg.Copia_appunti_non_accessibili_dal_sistema");
            return;
        }

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so later editor and StatusText
            // access stays on that thread.
            await clipboard.SetTextAsync(cutMark.Payload).ConfigureAwait(true);
            // The user may have edited during the await; the text is then copied but nothing is
            // removed.
            if (!_editor.ClipboardCutStillMatches(cutMark))
            {
                StatusText = Localizer.T("Msg.Copiato_ma_non_tagliato_il_cursore_cambiato");
                return;
            }
            if (!_editor.RemoveClipboardTarget())
            {
                StatusText = Localizer.T("Msg.Niente_da_copiare_seleziona_testo_o_una_formula");
                return;
            }
            // The message depends on the active line as it stands after removal.
            StatusText = _editor.Document.ActiveLine.IsFormula
                ? Localizer.T("Msg.Formula_tagliata")
                : Localizer.T("Msg.Testo_tagliato");
        }
        catch (Exception ex)
        {
            // The clipboard write and the removal both report failures here.
            StatusText = Localizer.Tf("Status.CopyFailed", ex.Message);
        }
    }

}
