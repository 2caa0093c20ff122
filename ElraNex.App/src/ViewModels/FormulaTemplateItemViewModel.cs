/*
 * Wraps one formula template for a picker list, exposing its text, an optional rendered preview
 * and two commands that hand the template id back to callbacks supplied by the owner.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraNex.Core.Editing;
using ElraNex.Core.Model;
using ElraNex.App.Localization;

namespace ElraNex.App.ViewModels;

public sealed partial class FormulaTemplateItemViewModel : ObservableObject
{
    private readonly Action<string> _insert;
    private readonly Action<string>? _delete;

    public FormulaTemplateItemViewModel(string id, string title, string preview, bool isCustom, Action<string> insert, Action<string>? delete = null, MathNode? previewNode = null)
    {
        Id = id;
        Title = title;
        Preview = preview;
        IsCustom = isCustom;
        PreviewNode = previewNode;
        _insert = insert;
        _delete = delete;
    }

    /// <summary>
    /// Built-in templates are always marked non-custom and get no delete callback, so their Delete
    /// command can never execute.
    /// </summary>
    public FormulaTemplateItemViewModel(FormulaTemplateDefinition definition, Action<string> insert)
        : this(definition.Id, FormulaTemplateUi.TemplateTitle(definition), definition.Preview, false, insert)
    {
    }

    public string Id { get; }

    public string Title { get; }

    public string Preview { get; }

    public bool IsCustom { get; }

    public MathNode? PreviewNode { get; }

    /// <summary>
    /// Only custom templates with a preview node show the graphic; every other item falls back to
    /// the text subtitle, so the two flags are always opposite.
    /// </summary>
    public bool ShowGraphicPreview => IsCustom && PreviewNode is not null;

    public bool ShowSubtitle => !ShowGraphicPreview;

    [RelayCommand]
    private void Insert() => _insert(Id);

    [RelayCommand(CanExecute = nameof(IsCustom))]
    private void Delete() => _delete?.Invoke(Id);
}
