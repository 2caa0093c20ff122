/*
 * Declares observable state for the template panel, the Graffetta assistant panel, the sheet
 * refresh counters and the graph and draw panels. The toolkit generates a public property with
 * change notification for each field. Three fields that AskGraffettaCommand depends on also
 * re-evaluate that command when they change. The graph and draw panel flags also notify
 * IsSidePlotPanelOpen. The defaults give the assistant a prefilled question, an introductory
 * answer and a placeholder section title.
 */
using System;
using System.Linq;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraNex.Core.Export;
using ElraNex.Core.Diagnostics;
using ElraNex.Core.Editing;
using ElraNex.Core.Math;
using ElraNex.Core.Ai;
using ElraNex.Core.Ocr;
using ElraNex.Core.Plotting;
using ElraNex.Core.Rendering;
using ElraNex.Core.Services;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Input.TextInput;
using Avalonia.Media;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel : ViewModelBase
{

    [ObservableProperty]
    private FormulaTemplateTopic? _selectedTemplateTopic;

    [ObservableProperty]
    private bool _isTemplatePanelOpen;

    [ObservableProperty]
    private bool _isCustomTemplateTopicSelected;

    [ObservableProperty]
    private bool _hasGraffettaGuide;

    /// <summary>
    /// Setting IsGraffettaEnabled, GraffettaQuestion or IsGraffettaBusy re-evaluates whether
    /// AskGraffettaCommand can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AskGraffettaCommand))]
    private bool _isGraffettaEnabled = true;

    [ObservableProperty]
    private bool _isGraffettaOpen;

    [ObservableProperty]
    private double _graffettaAnswerFontSize = 13;

    /// <summary>
    /// Starts non-empty, so the ask command has a question before the user types anything.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AskGraffettaCommand))]
    private string _graffettaQuestion = "Spiega cosa sto vedendo e quale definizione o indicazione è più utile.";

    [ObservableProperty]
    private string _graffettaAskedQuestion = string.Empty;

    [ObservableProperty]
    private string _graffettaAnswer = "Grafetta rileva il punto in cui ti trovi e ti aiuta con definizioni, indicazioni, enunciati e attenzioni operative.";

    [ObservableProperty]
    private string _graffettaSectionTitle = "Nessun argomento attivo";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AskGraffettaCommand))]
    private bool _isGraffettaBusy;

    [ObservableProperty]
    private string _statusText = "Brilenia ElraNex è pronta.";

    [ObservableProperty]
    private string _latexPreview = string.Empty;

    /// <summary>
    /// Integer counters for the whole sheet, the active line, structure and caret, exposed as
    /// observable properties.
    /// </summary>
    [ObservableProperty]
    private int _revision;

    [ObservableProperty]
    private int _activeLineRevision;

    [ObservableProperty]
    private int _structureRevision;

    [ObservableProperty]
    private SheetUpdateKind _lastSheetUpdateKind = SheetUpdateKind.None;

    [ObservableProperty]
    private int _previousActiveLineIndex;

    /// <summary>
    /// Starts at -1, which lies outside every valid line index.
    /// </summary>
    [ObservableProperty]
    private int _structureLineIndex = -1;

    [ObservableProperty]
    private bool _structureWasInsert;

    [ObservableProperty]
    private int _caretRevision;

    /// <summary>
    /// A change to either side panel flag also raises a change notification for
    /// IsSidePlotPanelOpen.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSidePlotPanelOpen))]
    private bool _isGraphPanelOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSidePlotPanelOpen))]
    private bool _isDrawPanelOpen;

    [ObservableProperty]
    private bool _isDrawFullscreen;

    [ObservableProperty]
    private bool _isGraphUiFocused = true;

    [ObservableProperty]
    private string _graphStatus = "Grafico vuoto";

    /// <summary>
    /// Starts as a new, empty geometry scene rather than null.
    /// </summary>
    [ObservableProperty]
    private GeometryScene _drawScene = new();

    [ObservableProperty]
    private GeometryEndpointPreview? _drawEndpointPreview;

    [ObservableProperty]
    private GeometryAngle? _drawAngleWedgePreview;
}
