/*
 * Backs three parts of the main window: the favorite symbol bar, the formula template panel, and
 * the Graffetta question panel. Favorite symbols and user-saved templates are read from
 * AppSettingsStore, turned into item view models, and routed back through commands that insert
 * into the editor. Graffetta must first pass PrepareGraffettaAsync, which installs or starts the
 * runtime and sets _graffettaRuntimeReady. AskGraffettaAsync then sends each question off the UI
 * thread under a CancellationTokenSource kept in _graffettaCts, so a newer question or
 * CloseGraffetta cancels the older one. The remaining properties expose host capabilities and
 * premium tab labels to the view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using ElraNex.App.Localization;
using ElraNex.App.Services;
using ElraNex.Core.Editing;
using ElraNex.Core.Help;
using ElraNex.Core.Model;
using ElraNex.Core.Settings;

namespace ElraNex.App.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Rebuilt as a whole by RefreshFavoriteBarSymbols. Its order is the slot order, so index 0 is
    /// slot 1 for TryInsertFavoriteBarSlot.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<FavoriteSymbolItemViewModel> FavoriteBarItems { get; } = [];
    /// <summary>
    /// Used until RefreshFormulaCancelShortcutHint reads the configured binding, and reapplied
    /// whenever the formatter returns nothing.
    /// </summary>
    public string FormulaCancelShortcutHint { get; private set; } = "Ctrl+Shift+X";
    /// <summary>
    /// Computed on every read, so bound views only update when RefreshFormulaCancelShortcutHint
    /// raises PropertyChanged for it.
    /// </summary>
    public string FormulaCancelToolTip => Localizer.Tf(
        "Ui.Tip.Semplificazione_sbarra_la_selezione_oppu_b625bf", FormulaCancelShortcutHint);

    private void LoadFavoriteBarSymbols()
    {
        // Loads the stored symbol list first, then formats the cancel shortcut used by the
        // tooltip.
        RefreshFavoriteBarSymbols(AppSettingsStore.GetFavoriteBarSymbols());
        RefreshFormulaCancelShortcutHint();
    }

    public void ReloadFavoriteBarShortcutHints()
    {
        // Rebuilds from the symbols already on the bar, not from settings, so the order stays the
        // same. Each item is given the current ShowShortcutHints value again.
        var current = FavoriteBarItems.Select(i => i.Symbol).ToList();
        RefreshFavoriteBarSymbols(current);
        RefreshFormulaCancelShortcutHint();
    }

    private void RefreshFormulaCancelShortcutHint()
    {
        var text = KeyboardShortcutsRuntime.Format("Formula.Cancel");
        // A null or empty formatted binding falls back to the default text.
        FormulaCancelShortcutHint = string.IsNullOrEmpty(text) ? "Ctrl+Shift+X" : text;
        OnPropertyChanged(nameof(FormulaCancelShortcutHint));
        // The tooltip is derived from the hint, so it has to be announced separately.
        OnPropertyChanged(nameof(FormulaCancelToolTip));
    }

    /// <summary>Inserts the bar symbol at slot 1–9.</summary>
    public bool TryInsertFavoriteBarSlot(int slot1to9)
    {
        // Converts the 1-based slot to an index, so slot 1 is index 0. With five items, slot 7
        // gives index 6, which is not below 5, so the method returns false. Slot 0 gives -1 and is
        // also rejected.
        int index = slot1to9 - 1;
        if (index < 0 || index >= FavoriteBarItems.Count)
        {
            return false;
        }

        // Goes through the same handler as a click on the bar item.
        InsertFavoriteBarItem(FavoriteBarItems[index].Symbol);
        return true;
    }

    private void RefreshFavoriteBarSymbols(IReadOnlyList<string> symbols)
    {
        FavoriteBarItems.Clear();
        // Read once so every item in this rebuild gets the same hint flag, and all items share
        // InsertFavoriteBarItemCommand.
        bool showHints = ShowShortcutHints;
        foreach (string symbol in symbols)
        {
            FavoriteBarItems.Add(new FavoriteSymbolItemViewModel(symbol, InsertFavoriteBarItemCommand, showHints));
        }
    }

    private void TrackBarSymbolIfNeeded(string symbol)
    {
        // Untrackable symbols leave both the stored list and the bar unchanged.
        if (!SymbolFavorites.IsTrackable(symbol))
        {
            return;
        }

        // RememberBarSymbol returns the updated stored list, and that list replaces the whole bar.
        var updated = AppSettingsStore.RememberBarSymbol(symbol);
        RefreshFavoriteBarSymbols(updated);
    }

    [RelayCommand]
    private void InsertFavoriteBarItem(string? key)
    {
        // A null, empty or whitespace key does nothing.
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        // Trimmed so a padded key still matches a case label; the inner space of "| |" is kept.
        var item = key.Trim();
        // Labels for composite structures go to their own inserters. The four orbital labels share
        // InsertOrbital with a mode string.
        switch (item)
        {
            case "√":
                InsertRoot();
                break;
            case "ⁿ√":
                InsertRootIndex();
                break;
            case "x̸":
                InsertCancel();
                break;
            case "| |":
                InsertAbs();
                break;
            case "logₙ":
                InsertLogBase();
                break;
            case "eˣ":
                InsertExp();
                break;
            case "Σ…":
                InsertSum();
                break;
            case "Π…":
                InsertProduct();
                break;
            case "∫…":
                InsertIntegral();
                break;
            case "lim":
                InsertLimit();
                break;
            case "d/dx":
                InsertDerivative();
                break;
            case "f₁":
                InsertFSubscript("1");
                break;
            case "f₂":
                InsertFSubscript("2");
                break;
            case "orb↑":
                InsertOrbital("up");
                break;
            case "orb↑↓":
                InsertOrbital("pair");
                break;
            case "orb□":
                InsertOrbital("empty");
                break;
            case "orb1s":
                InsertOrbital("label");
                break;
            default:
                // Any other label is inserted as a function when SymbolFavorites knows it as a
                // function name, otherwise as literal symbol text.
                if (SymbolFavorites.IsFunctionName(item))
                {
                    InsertFunction(item);
                }
                else
                {
                    InsertSymbol(item);
                }
                break;
        }
    }

    /// <summary>
    /// Filled in InitFormulaTemplates with one entry per catalog topic.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<FormulaTemplateTopic> TemplateTopics { get; } = [];
    /// <summary>
    /// Rebuilt by RefreshTemplateItems for the selected topic only.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<FormulaTemplateItemViewModel> TemplateItems { get; } = [];

    /// <summary>
    /// Exposes the live list. PersistCustomTemplates replaces that list with the one the store
    /// returns.
    /// </summary>
    public IReadOnlyList<CustomFormulaTemplateEntry> CustomFormulaTemplateEntries => _customTemplates;

    private void InitFormulaTemplates()
    {
        // Copied into a mutable list, because the add, remove and move helpers change it in place.
        _customTemplates = AppSettingsStore.GetCustomFormulaTemplates().ToList();
        CustomFormulaTemplates.EnsureTopicIds(_customTemplates);

        TemplateTopics.Clear();
        foreach (var topic in FormulaTemplateCatalog.Topics)
        {
            TemplateTopics.Add(new FormulaTemplateTopic(topic.Id, FormulaTemplateUi.TopicTitle(topic)));
        }

        // Selects the first custom topic if the catalog has one, otherwise the first topic. The
        // result is null when TemplateTopics is empty.
        SelectedTemplateTopic = TemplateTopics.FirstOrDefault(t => FormulaTemplateCatalog.IsCustomTopic(t.Id))
                             ?? TemplateTopics.FirstOrDefault();
        RefreshTemplateItems();
    }

    private void PersistCustomTemplates()
    {
        CustomFormulaTemplates.EnsureTopicIds(_customTemplates);
        // The store returns the saved list, and that result replaces the in-memory list, so later
        // reads see exactly what was stored.
        _customTemplates = AppSettingsStore.SaveCustomFormulaTemplates(_customTemplates).ToList();
    }

    private void RefreshTemplateItems()
    {
        TemplateItems.Clear();
        // For a custom topic, rows come from the user's list and carry a delete callback and the
        // loaded content. Built-in rows only get the insert callback.
        if (FormulaTemplateCatalog.IsCustomTopic(SelectedTemplateTopic?.Id))
        {
            foreach (var entry in CustomFormulaTemplates.ForTopic(_customTemplates, SelectedTemplateTopic?.Id))
            {
                var row = CustomFormulaTemplates.TryLoadContent(entry);
                TemplateItems.Add(new FormulaTemplateItemViewModel(
                    entry.Id,
                    entry.Title,
                    entry.Preview,
                    isCustom: true,
                    InsertFormulaTemplate,
                    RequestDeleteCustomFormulaTemplate,
                    row));
            }

            // Returns here so built-in catalog items are never mixed into a custom topic.
            return;
        }

        foreach (var item in FormulaTemplateCatalog.ForTopic(SelectedTemplateTopic?.Id))
        {
            TemplateItems.Add(new FormulaTemplateItemViewModel(item, InsertFormulaTemplate));
        }
    }

    [RelayCommand]
    private void AddCustomFormulaTemplate(string? topicId)
    {
        var line = _editor.Document.ActiveLine;
        // Only a non-empty formula line can become a template.
        if (!line.IsFormula || line.Content.IsEmpty)
        {
            StatusText = Localizer.T("Msg.Seleziona_una_riga_formula_non_vuota_da_aggiunge");
            return;
        }

        // Chooses the target topic before building the entry, because both the duplicate check and
        // the final selection are scoped to it.
        var targetTopic = ResolveCustomTopicId(topicId);
        var entry = CustomFormulaTemplates.TryCreateFromRow(line.Content, targetTopic);
        if (entry is null)
        {
            StatusText = Localizer.T("Msg.Formula_non_valida_per_il_formulario");
            return;
        }

        // An equivalent formula already in the target topic is reported and not added again.
        if (CustomFormulaTemplates.ContainsEquivalentContent(_customTemplates, entry.Content, targetTopic))
        {
            StatusText = Localizer.T("Msg.Questa_formula_gi_nel_formulario");
            return;
        }

        // TryAdd can still refuse the entry; that is reported with the same message as an invalid
        // formula.
        if (!CustomFormulaTemplates.TryAdd(_customTemplates, entry))
        {
            StatusText = Localizer.T("Msg.Formula_non_valida_per_il_formulario");
            return;
        }

        // Saves before selecting the topic, so the refreshed list already holds the new entry.
        PersistCustomTemplates();
        SelectCustomTopic(targetTopic);
        StatusText = Localizer.T("Msg.Formula_aggiunta_al_formulario");
    }

    private string ResolveCustomTopicId(string? topicId)
    {
        // Order of choice: the explicit topicId, then the selected topic if it is custom, then
        // "custom". For example, a null topicId while a built-in topic is selected gives "custom".
        if (FormulaTemplateCatalog.IsCustomTopic(topicId))
        {
            return FormulaTemplateCatalog.NormalizeCustomTopicId(topicId);
        }

        if (FormulaTemplateCatalog.IsCustomTopic(SelectedTemplateTopic?.Id))
        {
            return FormulaTemplateCatalog.NormalizeCustomTopicId(SelectedTemplateTopic!.Id);
        }

        return "custom";
    }

    private void SelectCustomTopic(string topicId)
    {
        var normalized = FormulaTemplateCatalog.NormalizeCustomTopicId(topicId);
        // Selecting the topic that is already selected does not change the selection, so the list
        // is refreshed directly instead.
        if (string.Equals(SelectedTemplateTopic?.Id, normalized, StringComparison.Ordinal))
        {
            RefreshTemplateItems();
            return;
        }

        var topic = TemplateTopics.FirstOrDefault(t => string.Equals(t.Id, normalized, StringComparison.Ordinal));
        if (topic is not null)
        {
            SelectedTemplateTopic = topic;
        }
        else
        {
            // When the topic is not in TemplateTopics, the selection stays as it is but the
            // current list is still redrawn.
            RefreshTemplateItems();
        }
    }

    private void RequestDeleteCustomFormulaTemplate(string id)
    {
        // Fire-and-forget, because the row's delete callback is synchronous.
        _ = DeleteCustomFormulaTemplateAsync(id);
    }

    private async Task DeleteCustomFormulaTemplateAsync(string id)
    {
        // An unknown id returns without any message.
        var entry = CustomFormulaTemplates.Find(_customTemplates, id);
        if (entry is null)
        {
            return;
        }

        // Asks for confirmation only when there is a dialog owner; without one the entry is
        // deleted straight away.
        if (DialogOwner is not null)
        {
            if (!await ConfirmDialog.ShowYesNoAsync(
                    DialogOwner,
                    Localizer.T("Dialog.DeleteFormularyEntry"),
                    Localizer.T("Dialog.ClearFromFormulary"),
                    null,
                    null,
                    380).ConfigureAwait(true))
            {
                return;
            }
        }

        // If removal fails, nothing is saved or refreshed.
        if (!CustomFormulaTemplates.TryRemove(_customTemplates, id))
        {
            return;
        }

        PersistCustomTemplates();
        RefreshTemplateItems();
        StatusText = Localizer.T("Msg.Formula_eliminata_dal_formulario");
    }

    public bool TryReorderCustomFormulaTemplate(string sourceId, int insertBeforeIndex)
    {
        if (string.IsNullOrWhiteSpace(sourceId))
        {
            return false;
        }

        // Reordering works within the selected custom topic. If the selected topic is not custom,
        // it falls back to "custom".
        string topicId = FormulaTemplateCatalog.IsCustomTopic(SelectedTemplateTopic?.Id)
            ? SelectedTemplateTopic!.Id
            : "custom";

        // TryMoveToInTopic decides how insertBeforeIndex is read. When it returns false, nothing
        // is saved.
        if (!CustomFormulaTemplates.TryMoveToInTopic(_customTemplates, topicId, sourceId, insertBeforeIndex))
        {
            return false;
        }

        PersistCustomTemplates();
        RefreshTemplateItems();
        StatusText = Localizer.T("Msg.Formulario_riordinato");
        return true;
    }

    [RelayCommand]
    private void InsertFormulaTemplate(string? templateId)
    {
        if (string.IsNullOrEmpty(templateId))
        {
            return;
        }

        // This id switches the editor into sign chart mode instead of inserting anything.
        if (templateId == "ineq-sign-chart")
        {
            SelectSignChartMode();
            return;
        }

        // Ids with this prefix are looked up in the user's list. A missing entry, unreadable
        // content and an editor refusal all show the same message.
        if (templateId.StartsWith("custom-", StringComparison.Ordinal))
        {
            var entry = CustomFormulaTemplates.Find(_customTemplates, templateId);
            var row = entry is not null ? CustomFormulaTemplates.TryLoadContent(entry) : null;
            if (row is null || !_editor.InsertFormulaRowAtCaret(row))
            {
                StatusText = Localizer.T("Msg.Formula_del_formulario_non_disponibile");
                return;
            }

            StatusText = Localizer.T("Msg.Formula_inserita_dal_formulario");
            // After a successful insert the toolbar moves to the base formula mode, unless it is
            // already in a formula mode.
            if (!IsFormulaMode)
            {
                SelectFormulaTopic(EditorToolbarMode.FormulaBase);
            }

            return;
        }

        if (_editor.InsertFormulaTemplate(templateId))
        {
            var definition = FormulaTemplateCatalog.Find(templateId);
            // Shows the raw id when the catalog has no definition for it.
            string templateName = definition is null ? templateId : FormulaTemplateUi.TemplateTitle(definition);
            StatusText = Localizer.Tf("Status.TemplateInserted", templateName);
            if (!IsFormulaMode)
            {
                SelectFormulaTopic(EditorToolbarMode.FormulaBase);
            }
        }
        else
        {
            StatusText = Localizer.T("Msg.Template_non_disponibile");
        }
    }

    [RelayCommand]
    private void ToggleTemplatePanel() => IsTemplatePanelOpen = !IsTemplatePanelOpen;

    /// <summary>
    /// Subscribers receive a target to highlight, or null to clear the guide.
    /// </summary>
    public event Action<VisualGuideTarget?>? GraffettaGuideRequested;

    /// <summary>
    /// The command only rechecks this when NotifyCanExecuteChanged is called. Each change to
    /// HasGraffettaGuide or _graffettaGuideTarget in this class is followed by that call.
    /// </summary>
    private bool CanShowGraffettaGuide() => HasGraffettaGuide && _graffettaGuideTarget != null;

    [RelayCommand(CanExecute = nameof(CanShowGraffettaGuide))]
    private void ShowGraffettaGuide()
    {
        // Copied into a local so the event is not raised with null.
        var target = _graffettaGuideTarget;
        if (target != null)
        {
            GraffettaGuideRequested?.Invoke(target);
        }
    }

    [RelayCommand]
    private void CancelGraffettaGuide()
    {
        GraffettaGuideRequested?.Invoke(null);
    }

    public bool IsGraffettaQuestionFocused { get; set; }

    public bool IsGraffettaSupported => !AppHost.IsLimitedHost;

    public bool IsGraffettaIconVisible => IsGraffettaSupported && !IsGraffettaOpen;

    [RelayCommand]
    private async Task ShowGraffettaIconAsync()
    {
        // When Graffetta is disabled, the icon enables it, which prepares and opens the panel.
        // Otherwise the icon opens or closes the panel.
        if (!IsGraffettaEnabled)
        {
            await ToggleGraffettaAsync().ConfigureAwait(true);
            return;
        }

        await OpenGraffettaAsync().ConfigureAwait(true);
    }

    public System.Collections.ObjectModel.ObservableCollection<GraffettaImageItem> GraffettaImages { get; } = [];

    [RelayCommand]
    private async Task ToggleGraffettaAsync()
    {
        if (AppHost.IsLimitedHost)
        {
            return;
        }

        // Disabling goes through SetGraffettaEnabled, which also closes the panel and clears
        // readiness.
        if (IsGraffettaEnabled)
        {
            SetGraffettaEnabled(false);
            StatusText = Localizer.T("Graffetta.Disabled");
            return;
        }

        // Enables the feature and opens the panel only after preparation succeeds.
        if (await PrepareGraffettaAsync().ConfigureAwait(true))
        {
            SetGraffettaEnabled(true);
            IsGraffettaOpen = true;
            StatusText = Localizer.T("Graffetta.Enabled");
        }
    }

    [RelayCommand]
    private async Task OpenGraffettaAsync()
    {
        if (!IsGraffettaEnabled)
        {
            return;
        }

        // Acts as a toggle: an open panel is closed instead of opened again.
        if (IsGraffettaOpen)
        {
            CloseGraffetta();
            return;
        }

        if (!await PrepareGraffettaAsync().ConfigureAwait(true))
        {
            // A failed preparation turns the whole feature off, not just the panel.
            SetGraffettaEnabled(false);
            return;
        }

        IsGraffettaOpen = true;
    }

    [RelayCommand]
    private void CloseGraffetta()
    {
        GraffettaGuideRequested?.Invoke(null);
        HasGraffettaGuide = false;
        _graffettaGuideTarget = null;
        ShowGraffettaGuideCommand.NotifyCanExecuteChanged();
        // Cancels any question in progress. IsGraffettaBusy is cleared by that request's own
        // finally, not here.
        _graffettaCts?.Cancel();
        IsGraffettaOpen = false;
        IsGraffettaQuestionFocused = false;
        GraffettaAskedQuestion = string.Empty;
        GraffettaAnswer = string.Empty;
        GraffettaSectionTitle = string.Empty;
        GraffettaImages.Clear();
    }

    [RelayCommand]
    private void EnlargeGraffettaAnswer()
        => GraffettaAnswerFontSize = Math.Min(GraffettaFontMax, GraffettaAnswerFontSize + GraffettaFontStep);

    [RelayCommand]
    private void ShrinkGraffettaAnswer()
        => GraffettaAnswerFontSize = Math.Max(GraffettaFontMin, GraffettaAnswerFontSize - GraffettaFontStep);

    private bool CanAskGraffetta()
        => IsGraffettaEnabled && !AppHost.IsLimitedHost && !IsGraffettaBusy && !string.IsNullOrWhiteSpace(GraffettaQuestion);

    [RelayCommand(CanExecute = nameof(CanAskGraffetta))]
    private async Task AskGraffettaAsync()
    {
        if (!IsGraffettaEnabled || AppHost.IsLimitedHost)
        {
            return;
        }

        // Clears any guide from the previous question first. The new guide target is then looked
        // up from the raw, untrimmed question text.
        GraffettaGuideRequested?.Invoke(null);
        HasGraffettaGuide = false;
        _graffettaGuideTarget = null;
        ShowGraffettaGuideCommand.NotifyCanExecuteChanged();
        var guideTarget = VisualGuideCatalog.Find(GraffettaQuestion, Localizer.T);

        if (string.IsNullOrWhiteSpace(GraffettaQuestion))
        {
            return;
        }

        var question = GraffettaQuestion.Trim();
        var service = GraffettaService.Instance;
        // With no service there is no model to ask; only a matching guide or the not-found text is
        // shown.
        if (service is null)
        {
            ApplyUnavailableMessage();
            return;
        }

        // The runtime is prepared lazily, on the first question or after an error has cleared
        // readiness.
        if (!_graffettaRuntimeReady && !await PrepareGraffettaAsync().ConfigureAwait(true))
        {
            ApplyUnavailableMessage();
            return;
        }

        GraffettaAskedQuestion = question;
        // Clears the input box and marks it focused for the next question.
        GraffettaQuestion = string.Empty;
        IsGraffettaQuestionFocused = true;

        // Cancels the previous question and makes this token the current one. If question A is
        // still running when B is asked, A is cancelled and _graffettaCts holds B's source. A's
        // finally then sees a different reference and leaves IsGraffettaBusy set for B.
        _graffettaCts?.Cancel();
        var cts = new CancellationTokenSource();
        _graffettaCts = cts;
        IsGraffettaBusy = true;
        GraffettaImages.Clear();
        GraffettaSectionTitle = string.Empty;
        GraffettaAnswer = Localizer.T("Graffetta.Thinking");
        bool first = true;

        // Select picks the manual and the answer language. The not-found text comes from that
        // language's catalog, and falls back to the UI language when the key is missing there.
        var (manual, answerLanguage) = service.Select(Localizer.Language, question);
        var catalog = Localizer.Catalog(answerLanguage);
        var notFound = catalog.TryGetValue("Graffetta.NotFound", out var nf)
            ? nf : Localizer.T("Graffetta.NotFound");

        try
        {
            // Task.Run keeps the model call off the UI thread. ConfigureAwait(true) resumes on the
            // captured context, so the UI-bound properties below are set there.
            var answer = await Task.Run(
                async () => await service.Llm.AskAsync(
                    manual,
                    answerLanguage,
                    GetTitle,
                    GetBody,
                    question,
                    notFound,
                    cts.Token).ConfigureAwait(false),
                cts.Token).ConfigureAwait(true);

            // A result that arrives after cancellation is discarded.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            // When the manual has no answer but a visual guide matches, the guide's text replaces
            // the answer.
            if (answer.NotFound && guideTarget != null)
            {
                GraffettaSectionTitle = string.Empty;
                ApplyGuideTargetToUi(guideTarget, clearPanel: true);
                return;
            }

            GraffettaAnswer = answer.Text;
            // Otherwise the manual's answer stays and the guide is shown alongside it.
            if (guideTarget != null)
            {
                ApplyGuideTargetToUi(guideTarget, clearPanel: false);
            }

            // A not-found answer only shows its section titles. A found answer also shows up to
            // four images, deduplicated by file name. Missing files are skipped, and images that
            // fail to load are dropped silently.
            if (answer.NotFound && answer.Sections.Count > 0)
            {
                GraffettaSectionTitle = string.Join(" · ", answer.Sections.Select(s => s.Title).Distinct());
            }
            else if (!answer.NotFound)
            {
                GraffettaSectionTitle = string.Join(" · ", answer.Sections.Select(s => s.Title).Distinct());
                foreach (var image in answer.Sections.SelectMany(s => s.Images).DistinctBy(i => i.FileName).Take(4))
                {
                    var path = manual.ImagePath(image);
                    if (!File.Exists(path))
                    {
                        continue;
                    }

                    try
                    {
                        GraffettaImages.Add(new GraffettaImageItem(
                            new Avalonia.Media.Imaging.Bitmap(path),
                            string.IsNullOrWhiteSpace(image.Caption) ? image.AltText : image.Caption));
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Other errors are shown in the panel and clear readiness, so the next question runs
            // preparation again.
            GraffettaAnswer = Localizer.Tf("Graffetta.Error", ex.Message);
            _graffettaRuntimeReady = false;
        }
        finally
        {
            // Only the request that still owns _graffettaCts clears the busy flag.
            if (ReferenceEquals(_graffettaCts, cts))
            {
                IsGraffettaBusy = false;
            }
        }

        // Looks up a localized title in the answer-language catalog, or returns the id unchanged.
        string GetTitle(string id)
            => catalog.TryGetValue(id, out var value) ? value : id;

        // Tries the exact key first. For an id such as "menu/Save" it then tries "Action.Save".
        // With no slash, or a slash in first position, the id is returned as is.
        string GetBody(string id)
        {
            if (catalog.TryGetValue(id, out var value))
            {
                return value;
            }

            var slash = id.IndexOf('/');
            return slash > 0
                   && catalog.TryGetValue("Action." + id[(slash + 1)..], out value)
                ? value
                : id;
        }

        void ApplyUnavailableMessage()
        {
            if (guideTarget != null)
            {
                GraffettaSectionTitle = string.Empty;
                ApplyGuideTargetToUi(guideTarget, clearPanel: true);
                return;
            }

            // Uses the UI language here, because this can run before the answer-language catalog
            // is chosen.
            GraffettaAnswer = Localizer.T("Graffetta.NotFound");
        }

        void ApplyGuideTargetToUi(VisualGuideTarget target, bool clearPanel)
        {
            // Only a panel without the manual's answer shows the guide's own text; an answer from
            // the manual stays, and the guide points at the control beside it.
            if (clearPanel)
            {
                GraffettaImages.Clear();
                GraffettaSectionTitle = string.Empty;
                GraffettaAnswer = BuildGuideAnswer(target);
            }

            // The target is stored so ShowGraffettaGuide can replay it later, and the guide is
            // requested at once.
            _graffettaGuideTarget = target;
            HasGraffettaGuide = true;
            ShowGraffettaGuideCommand.NotifyCanExecuteChanged();
            GraffettaGuideRequested?.Invoke(target);
        }
    }

    internal void SetGraffettaEnabled(bool enabled)
    {
        // A limited host always ends up disabled, whatever value is passed.
        IsGraffettaEnabled = !AppHost.IsLimitedHost && enabled;
        if (!IsGraffettaEnabled)
        {
            // Clearing readiness means that enabling again goes back through
            // PrepareGraffettaAsync.
            _graffettaRuntimeReady = false;
            CloseGraffetta();
        }
    }

    private async Task ApplyGraffettaSettingAsync(bool enabled)
    {
        // Applying the current value does nothing. Enabling only takes effect after a successful
        // preparation; a failure leaves the feature disabled.
        if (enabled == IsGraffettaEnabled)
        {
            return;
        }

        if (!enabled)
        {
            SetGraffettaEnabled(false);
            return;
        }

        if (await PrepareGraffettaAsync().ConfigureAwait(true))
        {
            SetGraffettaEnabled(true);
        }
    }

    private async Task<bool> PrepareGraffettaAsync()
    {
        // Returns false on a limited host or when there is no service, and true at once if the
        // runtime is already ready.
        if (AppHost.IsLimitedHost || GraffettaService.Instance is not { } service)
        {
            return false;
        }

        if (_graffettaRuntimeReady)
        {
            return true;
        }

        // A second call while preparation is running returns false at once rather than waiting for
        // it.
        if (_graffettaPreparing)
        {
            return false;
        }

        _graffettaPreparing = true;
        IsGraffettaBusy = true;
        // Kept so the panel can show its earlier text again once preparation ends.
        var previousAnswer = GraffettaAnswer;
        GraffettaAnswer = Localizer.T("Graffetta.Preparing");

        try
        {
            // Progress<T> captures the synchronization context where it is created, so reports
            // from the runtime are posted back to this context.
            var progress = new Progress<string>(msg =>
            {
                StatusText = msg;
                GraffettaAnswer = msg;
            });
            // The runtime may need a download. It asks for consent through
            // ConfirmGraffettaDownloadAsync before installing.
            var result = await GraffettaService.Runtime.EnsureReadyAllowingInstallAsync(
                ConfirmGraffettaDownloadAsync,
                progress).ConfigureAwait(true);

            if (!result.IsReady)
            {
                // A declined download gets its own message naming the model; any other failure
                // shows the runtime's message.
                var message = result.Failure == ElraNex.Core.Ocr.OllamaRuntimeFailure.DownloadDeclined
                    ? Localizer.Tf("Graffetta.Declined", ElraNex.Core.Help.OllamaGraffettaLlm.ModelName)
                    : result.Message;
                StatusText = message;
                if (DialogOwner is not null)
                {
                    await ConfirmDialog.ShowOkAsync(DialogOwner, message, Localizer.T("Graffetta.Title")).ConfigureAwait(true);
                }

                return false;
            }

            _graffettaRuntimeReady = true;
            // Shows the greeting when there was no earlier text, or when the earlier text was the
            // preparing notice itself.
            GraffettaAnswer = string.IsNullOrEmpty(previousAnswer)
                              || previousAnswer == Localizer.T("Graffetta.Preparing")
                ? Localizer.T("Graffetta.Greeting")
                : previousAnswer;
            StatusText = string.Empty;
            // Warm-up is not awaited, so preparation returns without waiting for it, and any
            // warm-up error is ignored.
            _ = Task.Run(async () =>
            {
                try
                {
                    await service.Llm.WarmUpAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                }
            });
            // Embeddings are built in the background while the panel is already usable.
            service.StartEmbeddingsInBackground();
            return true;
        }
        catch (Exception ex)
        {
            // Exceptions are reported only in the status bar, and preparation returns false.
            StatusText = Localizer.Tf("Graffetta.Error", ex.Message);
            return false;
        }
        finally
        {
            // A preparation that did not finish puts back the answer it replaced, so its progress
            // text does not stay behind to be restored as the answer next time.
            if (!_graffettaRuntimeReady)
                GraffettaAnswer = previousAnswer;
            // Reset in every outcome, so a later call can prepare again.
            _graffettaPreparing = false;
            IsGraffettaBusy = false;
        }
    }

    private async Task<bool> ConfirmGraffettaDownloadAsync(ElraNex.Core.Ocr.OllamaDownloadNeed need)
    {
        // The runtime may ask from a background thread, and the dialog has to open on the UI
        // thread.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            return await Avalonia.Threading.Dispatcher.UIThread
                .InvokeAsync(() => ConfirmGraffettaDownloadOnUiAsync(need))
                .ConfigureAwait(true);
        }

        return await ConfirmGraffettaDownloadOnUiAsync(need).ConfigureAwait(true);
    }

    private async Task<bool> ConfirmGraffettaDownloadOnUiAsync(ElraNex.Core.Ocr.OllamaDownloadNeed need)
    {
        // Without a dialog owner no consent can be asked, so the download counts as declined.
        if (DialogOwner is null)
        {
            return false;
        }

        var model = ElraNex.Core.Help.OllamaGraffettaLlm.ModelName;
        var runtime = "StoneMate";
        // The text depends on whether both the runtime and the model are needed, or only the
        // model.
        var what = need == ElraNex.Core.Ocr.OllamaDownloadNeed.RuntimeAndModel
            ? Localizer.Tf("Ocr.InstallRuntimeAndModel", runtime, model)
            : Localizer.Tf("Ocr.InstallModelOnly", runtime, model);
        var message = Localizer.Tf("Graffetta.ConsentBody", model, what);

        return await ConfirmDialog.ShowYesNoAsync(DialogOwner, message, Localizer.T("Graffetta.ConsentTitle"),
            Localizer.T("Graffetta.ConsentYes"), Localizer.T("Dialog.Cancel"), 520).ConfigureAwait(true);
    }

    /// <summary>
    /// Reflects what the host supports; the view uses it to hide OCR entry points.
    /// </summary>
    public bool ShowOcr => AppHost.SupportsOcr;

    /// <summary>
    /// Returns true, and sets a status message, when the host has no OCR, so the caller can stop.
    /// </summary>
    private bool BlockOcrInBrowser()
    {
        if (ShowOcr)
        {
            return false;
        }

        StatusText = Localizer.T("Status.OcrUnauthorized");
        return true;
    }

    public bool ShowDesktopFileExtras => AppHost.SupportsDesktopExtras;

    public bool ShowNewColumnCommand => IsFormulaMode;

    public bool ShowExitMenuItem => !AppHost.IsBrowser;

    public bool ShowSystemCalculator => AppHost.SupportsDesktopExtras;

    public bool ShowPremiumComplimentaryStar => PremiumAccess.ShowComplimentaryStar;

    public string PremiumComplimentaryTip => Localizer.T("Premium.ComplimentaryTip");

    /// <summary>
    /// A new label object is built on every read, from the localized text and the premium star.
    /// </summary>
    public object GraphTabLabel =>
        PremiumStarUi.Create(Localizer.T("Ui.Cnt.Grafico"));

    public object SignChartTabLabel =>
        PremiumStarUi.Create(Localizer.T("Ui.Cnt.Segni"));

    public object OcrTabLabel =>
        PremiumStarUi.Create(Localizer.T("Ui.Cnt.OCR"));
}
