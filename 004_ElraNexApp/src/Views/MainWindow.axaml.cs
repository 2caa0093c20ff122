/*
 * Code-behind for the main window, bound to the shared MainWindowViewModel singleton. The
 * constructor builds the template menu, subscribes to the view model's collection, property and
 * edit/show events, and installs window-level input handlers, so view-model changes drive layout,
 * language and tab state here. Window width is mapped to control sizes through fixed breakpoints.
 * Tunnelling key and text handlers catch input before the focused control and forward it to the
 * math editor's command object. Button handlers export, copy, save and load formulas, and send any
 * exception text to CompilerMessageText.
 */
using System.Collections.Specialized;
using ElraNex.App.Controls;
using ElraNex.App.Models;
using ElraNex.App.Services;
using ElraNex.App.ViewModels;
using ElraNex.Core.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

namespace ElraNex.App.Views;

public partial class MainWindow : Window
{
	public MainWindow()
	{
		// The DataContext is set before InitializeComponent, so the controls created from XAML
		// inherit the singleton from the start.
		DataContext = MainWindowViewModel.Instance;
		InitializeComponent();
		// With no settings loaded, Unicode scripts are the default.
		FormulaRenderer.PreferUnicodeScripts = AppSettings.Current?.PreferUnicodeMathScripts ?? true;
		BuildTemplateMenu();
		InitializeKeyboardChrome();
		formulaList.RestoreSplitterHeight();
		PropertyChanged += (_, args) => {
			if (args.Property == BoundsProperty)
				UpdateResponsiveLayout(args.NewValue is Rect r ? r.Width : Bounds.Width);
		};
		MainWindowViewModel.Instance.Formulas.CollectionChanged += Formulas_CollectionChanged;
		MainWindowViewModel.Instance.PropertyChanged += MainWindowViewModel_PropertyChanged;
		MainWindowViewModel.Instance.EditRequested += EventEditRequested;
		MainWindowViewModel.Instance.ShowRequested += EventShowRequested;
		// Tunnel routing with handledEventsToo lets the window see key-down and text input before
		// the focused child does; the handlers themselves still return early when e.Handled is
		// already set.
		AddHandler(KeyDownEvent, OnPreviewInputKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
		AddHandler(TextInputEvent, OnPreviewInputText, RoutingStrategies.Tunnel, handledEventsToo: true);
		AddHandler(KeyUpEvent, OnEditorSurfaceKeyUp, RoutingStrategies.Bubble, handledEventsToo: true);
		AddHandler(TextInputEvent, OnEditorSurfaceTextInput, RoutingStrategies.Bubble, handledEventsToo: true);
		// Before the first layout Bounds.Width is 0, so the explicit Width is used, or 0 when it
		// is unset (NaN). Width 0 turns every size flag off, so both titles stay visible and
		// UpdateCompactEditorLayout(true) runs.
		UpdateResponsiveLayout(Bounds.Width > 0 ? Bounds.Width : (double.IsNaN(Width) ? 0 : Width));
		UpdateKeyboardSegmentVisibility();
		UpdateLanguageMenu();
		UpdateInsertTabState();
	}

	/// <summary>
	/// The submenu items are built once, from the template list as it stands at construction. Each
	/// item passes its template as the parameter of the shared ApplyTemplateCommand.
	/// </summary>
	private void BuildTemplateMenu()
	{
		var menu = new MenuItem
		{
			Header = Localization.Translation.Tr("Ui.Btn.template"),
			ItemsSource = MainWindowViewModel.Instance.Templates.Templates
				.Select(item => new MenuItem
				{
					Header = item.Name,
					Command = MainWindowViewModel.Instance.Templates.ApplyTemplateCommand,
					CommandParameter = item
				})
				.ToList()
		};
		templateMenuHost.Content = menu;
	}

	public void UpdateKeyboardSegmentVisibility()
	{
		keyboardSegment.IsVisible = MainWindowViewModel.Instance.Keyboard.IsKeyboardVisible;
	}

	private void InitializeKeyboardChrome()
	{
		// The keyboard segment is refreshed on visibility, placement or page changes, and settings
		// are synced again on every edit request.
		keyboardViewModel.PropertyChanged += (_, e) => {
			if (e.PropertyName is nameof(MathKeyboardViewModel.IsKeyboardVisible)
				or nameof(MathKeyboardViewModel.KeyboardPlacement)
				or nameof(MathKeyboardViewModel.CurrentPage))
				UpdateKeyboardSegmentVisibility();
		};
		keyboardViewModel.SyncSettings();
		UpdateKeyboardSegmentVisibility();
		MainWindowViewModel.Instance.EditRequested += (_, _) => keyboardViewModel.SyncSettings();
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == BoundsProperty)
			UpdateResponsiveLayout(change.NewValue is Rect rect ? rect.Width : Bounds.Width);
	}

	/// <summary>
	/// Breakpoints are ultra-narrow below 900, narrow below 980, compact below 700 and desktop at
	/// 980 or more; width 0 or less is treated as unknown. Example: at 850 the title is visible
	/// (850 ≥ 760) but its MaxWidth is 0, the subtitle is hidden, spacing is 2, the keyboard column
	/// is 112, the font is 12, and UpdateCompactEditorLayout(false) runs.
	/// </summary>
	private void UpdateResponsiveLayout(double width)
	{
		bool compactWindow = width > 0 && width < 700;
		bool narrowWindow = width > 0 && width < 980;
		bool ultraNarrow = width > 0 && width < 900;
		bool desktop = width >= 980;
		title.MaxWidth = narrowWindow ? 0 : 170;
		title.IsVisible = width <= 0 || width >= 760;
		subtitle.IsVisible = width <= 0 || width >= 1050;
		toolbarPanel.Spacing = ultraNarrow ? 2 : narrowWindow ? 3 : 4;
		keyboardColumn.Width = ultraNarrow ? new GridLength(112) : narrowWindow ? new GridLength(126) : new GridLength(132);
		editorPanel.MinWidth = compactWindow ? 320 : narrowWindow ? 340 : 360;
		latexColumn.MinWidth = ultraNarrow ? 130 : narrowWindow ? 150 : 176;
		editorTextBox.FontSize = ultraNarrow ? 12 : narrowWindow ? 13 : 14;
		formulaScroll.MaxHeight = ultraNarrow ? 86 : narrowWindow ? 96 : 110;
		formulaList.MinHeight = ultraNarrow ? 90 : narrowWindow ? 110 : 130;
		// Below 980 the compact editor layout is applied; at desktop width the editor popup is
		// collapsed instead.
		if (!desktop)
			UpdateCompactEditorLayout(!ultraNarrow);
		else
			CollapseEditorPopup();
	}

	protected override void OnOpened(EventArgs e)
	{
		base.OnOpened(e);
		// The layout is recomputed once the window is open, because the real size is known by
		// then.
		UpdateResponsiveLayout(Bounds.Width > 0 ? Bounds.Width : Width);
		// Focus is posted at Input priority instead of being set directly, so it runs after the
		// opening work already queued. This only happens when the compact editor is hidden.
		if (!compactEditor.IsVisible)
			Dispatcher.UIThread.Post(() => powerEquationView.Focus(), DispatcherPriority.Input);
	}

	private void MainWindowViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// A change to CompactMenuOpen or IsEditing re-lays out the compact editor; IsEditing also
		// refreshes the language label and the insert tabs.
		if (e.PropertyName is nameof(MainWindowViewModel.CompactMenuOpen) or nameof(MainWindowViewModel.IsEditing))
			UpdateCompactEditorLayout();
		if (e.PropertyName is nameof(MainWindowViewModel.IsEditing))
		{
			UpdateLanguageMenu();
			UpdateInsertTabState();
		}
	}

	private void EventEditRequested(object? _, EventArgs __)
	{
		UpdateCompactEditorLayout();
		UpdateLanguageMenu();
		RequestEditorSurfaceFocus();
	}

	private void EventShowRequested(object? _, EventArgs __)
	{
		if (!compactEditor.IsVisible)
			Dispatcher.UIThread.Post(() => powerEquationView.Focus(), DispatcherPriority.Input);
	}

	private void Formulas_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		// The same collection is reassigned on every change, including once per item added during
		// a load.
		formulaList.ItemsSource = MainWindowViewModel.Instance.Formulas;
	}

	private void OnInsert(object? sender, RoutedEventArgs e)
	{
		// The button's Tag names the target control. Any other tag, or a missing one, leaves the
		// insertion target unchanged.
		if (sender is not Button { Tag: string target })
			return;
		var Vm = MainWindowViewModel.Instance;
		if (target == nameof(powerEquationView))
			Vm.SetMathInsertionTarget(true);
		else if (target == nameof(editorTextBox))
			Vm.SetMathInsertionTarget(false);
	}

	private void OnInsertTabChanged(object? sender, SelectionChangedEventArgs e)
	{
		if (sender is not TabStrip { SelectedIndex: var index })
			return;
		// Tab 0 targets the formula view. Tab 1 inserts into a rich-text block. Any other index,
		// such as -1, clears both flags.
		MainWindowViewModel.Instance.IsInsertingIntoBlock = index == 1;
		MainWindowViewModel.Instance.SetMathInsertionTarget(index == 0);
	}

	private void UpdateInsertTabState()
	{
		if (insertTabs is null || formulaHolder is null)
			return;
		// In LaTeX mode the tabs are disabled, forced to tab 0 and only the formula holder is
		// shown; the block holder appears only for rich text with block insertion on.
		bool isRichText = !MainWindowViewModel.Instance.IsEditorLatexMode;
		insertTabs.IsEnabled = isRichText;
		bool insertingBlock = isRichText && MainWindowViewModel.Instance.IsInsertingIntoBlock;
		insertTabs.SelectedIndex = insertingBlock ? 1 : 0;
		formulaHolder.IsVisible = !insertingBlock;
		richMathHolder.IsVisible = isRichText && insertingBlock;
	}

	private void OnNewFormula(object? sender, RoutedEventArgs e)
	{
		MainWindowViewModel.Instance.NewFormulasCommand.Execute(null);
	}

	private void OnEdit(object? sender, RoutedEventArgs e)
	{
		MainWindowViewModel.Instance.EditSelectedFormulaCommand.Execute(null);
	}

	private void OnDelete(object? sender, RoutedEventArgs e)
	{
		MainWindowViewModel.Instance.Delete();
	}

	private async void OnExportPng(object? sender, RoutedEventArgs e)
	{
		try
		{
			var vm = MainWindowViewModel.Instance;
			// With no download name set, the default file name is "Image".
			var fileName = vm.DownloadImageName ?? "Image";

			var dialog = new SaveFileDialog
			{
				DefaultExtension = "png",
                Filters = new List<FileDialogFilter>
                {
                    new() { Name = Localization.Translation.Tr("Filter.Png"), Extensions = { "png" } }
                }
			};
            // Only a rich-text formula under edit adds the PDF filter and a ".mathpdf" default
            // name.
            if (vm.EditingIndex >= 0 && vm.EditingIndex < vm.Formulas.Count && vm.Formulas[vm.EditingIndex].Kind == Model.FormulaKind.RichText)
            {
	            dialog.Filters.Add(new FileDialogFilter {Name = Localization.Translation.Tr("Filter.Pdf"), Extensions = {"mathpdf"}});
	            dialog.InitialFileName = fileName + ".mathpdf";
			}
            else dialog.InitialFileName = fileName + ".png";

			var result = await dialog.ShowAsync(this);

			if (result is null)
				return;
			
            // The index is checked again after the dialog closes, because the formula list can
            // change while the dialog awaits.
            if (vm.EditingIndex < 0 || vm.EditingIndex >= vm.Formulas.Count) return;
            // The chosen filter does not set the format: a rich-text formula is always written as
            // PDF bytes, and any other formula as a PNG.
            if (vm.Formulas[vm.EditingIndex].Kind == Model.FormulaKind.RichText)
			{
				var pdf = RichMathCard.ToPdf(vm.Formulas[vm.EditingIndex]);
				await using var stream = File.Create(result);
				await stream.WriteAsync(pdf);
				return;
			}
			if (vm.EditingFormula is null) return;
			// The bitmap is sized to the renderer's largest pixel size at the default DPI on both
			// axes.
			PixelSize pixelSize = vm.EditingFormula.ImageFormulaRenderer.MaxPixelSize;
			var renderTarget =
				new RenderTargetBitmap(pixelSize
				                     , new Vector(FormulaRenderer.DefaultDpi, FormulaRenderer.DefaultDpi));

	        // The using block disposes the drawing context before Save reads the bitmap.
	        using (var context = renderTarget.CreateDrawingContext())
		        context.DrawImage(vm.EditingFormula.Image, new Rect(renderTarget.Size));

			await using var file = File.Create(result);

			renderTarget.Save(file);
		}
		catch (Exception message)
		{
			// As an async void handler, this catch is the only place its errors are handled; the
			// full exception text is shown to the user.
			MainWindowViewModel.Instance.CompilerMessageText = message.ToString();
		}
	}

	private void OnFormatChanged (object? sender, SelectionChangedEventArgs e)
	{
		// Index 1 selects Unicode scripts. While editing, only the static renderer flag changes;
		// otherwise the view-model setting changes.
		if (MainWindowViewModel.Instance.IsEditing)
			FormulaRenderer.PreferUnicodeScripts = formatSelector.SelectedIndex == 1;
		else
            MainWindowViewModel.Instance.IsPreferUnicodeMathScripts = formatSelector.SelectedIndex == 1;
    }

	private void OnExportSvg (object? sender, RoutedEventArgs e)
	{

	}

	private void OnCopyLatex(object? sender, RoutedEventArgs e)
	{
		var vm = MainWindowViewModel.Instance;
		string? latex;
		if (vm.EditingIndex < 0 || vm.EditingIndex >= vm.Formulas.Count) return;
		var formula = vm.Formulas[vm.EditingIndex];
		// The LaTeX comes from the stored image formula for MathLive kinds and from the stored
		// rich-text LaTeX for rich text. In every other case, including a null stored value, it is
		// read from the Math attached value on the active editor.
		switch (formula.Kind)
		{
			case Model.FormulaKind.MathLive when formula.ImageFormula is not null:
				latex = formula.ImageFormula.Latex;
				break;

			case Model.FormulaKind.RichText when formula.RichMathLatex is not null:
				latex = formula.RichMathLatex;
				break;

			default:
				latex = ((InheritableStyledElement)vm.EditingEditor).GetValue(MathStyleBinder.Math).ToString();
				break;
		}
		// When no top level or clipboard is available, nothing is copied. The copy task is not
		// awaited.
		TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(latex);
	}

	private void OnCopyUnicode(object? sender, RoutedEventArgs e)
	{
		var vm = MainWindowViewModel.Instance;
		if (vm.EditingIndex < 0 || vm.EditingIndex >= vm.Formulas.Count) return;
		var formula = vm.Formulas[vm.EditingIndex];
		// Only rich-text formulas that have LaTeX are converted; all others are ignored.
		if (formula is not { Kind: FormulaKind.RichText, RichMathLatex: { } latex }) return;
		var value = latex.CompileToText();
		TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(value);
	}

	private void OnCopyMathML(object? sender, RoutedEventArgs e)
	{
		var vm = MainWindowViewModel.Instance;
		if (vm.EditingIndex < 0 || vm.EditingIndex >= vm.Formulas.Count) return;
		var formula = vm.Formulas[vm.EditingIndex];
		if (formula is not { Kind: FormulaKind.RichText }) return;
		// The MathML is copied only when ToMathML reports success.
		if (formula.Equation!.ToMathML())
			TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(formula.FormattedMathML);
	}

	private async void OnSaveSyntax(object? sender, RoutedEventArgs e)
	{
		try
		{
			var result = await new SaveFileDialog
			{
				DefaultExtension = "mate",
				InitialFileName = "Formule.mate",
                Filters = new List<FileDialogFilter>
                {
                    new() { Name = Localization.Translation.Tr("Filter.Mate"), Extensions = { "mate" } }
                }
			}.ShowAsync(this);

			if (result is null)
				return;

			// The whole formula list is written to the chosen path.
			MateFileService.Save(result, MainWindowViewModel.Instance.Formulas!);
		}
		catch (Exception message)
		{
			MainWindowViewModel.Instance.CompilerMessageText = message.ToString();
		}
	}

	private async void OnLoadSyntax(object? sender, RoutedEventArgs e)
	{
		try
		{
			var result = await new OpenFileDialog
			{
                Filters = new List<FileDialogFilter>
                {
                    new() { Name = Localization.Translation.Tr("Filter.Mate"), Extensions = { "mate" } }
                }
			}.ShowAsync(this);

			if (result is null || result.Length < 1)
				return;

			// The file is read into a new list first. If Read throws, the current formulas stay as
			// they were and the error goes to the message text.
			var loaded = new System.Collections.ObjectModel.ObservableCollection<Formula>();
			// Only the first selected file is read.
			MateFileService.Read(result[0], loaded);
			MainWindowViewModel.Instance.Formulas.Clear();
			foreach (var formula in loaded)
				MainWindowViewModel.Instance.Formulas.Add(formula);
		}
		catch (Exception message)
		{
			MainWindowViewModel.Instance.CompilerMessageText = message.ToString();
		}
	}

	private async void OnSettings(object? sender, RoutedEventArgs e)
	{
		await new SettingsDialog().ShowDialog(this);
		// The language label is refreshed after the modal dialog closes, because the settings may
		// have changed the language.
		UpdateLanguageMenu();
	}

	private void OnFormulaClicked(object? sender, RoutedEventArgs routedEventArgs)
	{
		if (sender is ContentControl { DataContext: Formula formula })
		{
			// IndexOf gives -1 for a formula that is not in the list.
			int index = MainWindowViewModel.Instance.Formulas.IndexOf(formula);
			// EditRequested is raised before the selection changes, so its handlers run while the
			// old index is still selected.
			MainWindowViewModel.Instance.EditRequested?.Invoke(this, EventArgs.Empty);
			MainWindowViewModel.Instance.SelectedFormulaIndex = index;
		}
	}


	private void OnDeleteHost(object? sender, RoutedEventArgs routedEventArgs)
	{
	}

	public void UpdateLanguageMenu()
	{
		if (languageMenuButton is null)
			return;

		// The language code falls back from the current translation to the saved setting to the
		// first supported language.
		string code =
			Localization.Translation.CurrentLanguage
			?? AppSettings.Current?.Language
			?? Localization.Translation.SupportedLanguages[0].Code;
		// The match ignores case. First throws if the code is not a supported language.
		var info = Localization.Translation.SupportedLanguages
			.First(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));
		languageMenuText.Text = $"{info.Flag} {languageMenu.Resources[info.Code]}";
	}

	private void OnFormulaDoubleTapped(object? sender, TappedEventArgs e)
	{
		// A double tap that ends a splitter drag does not open the editor.
		if (!formulaList.IsSplitterDragging)
			MainWindowViewModel.Instance.EditSelectedFormulaCommand.Execute(null);
	}
	
	private async void OnPreviewInputKeyDown(object? sender, KeyEventArgs e)
	{
		if (e.Handled || !MainWindowViewModel.Instance.IsEditing || !IsEditorInputTarget(e.Source))
			return;
		
		// Rich-text shortcuts are tried first, so Ctrl+B toggles bold before the math editor can
		// take the key.
		if (TryHandleRichTextShortcut(e))
			return;

		if (!mathView.IsMathEditing) return;
		
		// While math editing, every key is passed to the editor command and marked handled, so
		// child controls never receive it.
		mathView.Command?.HandlePhysicalKey(e.Key, ExpressionEditor.GetPhysicalKeyModifiers(e.KeyModifiers));
		e.Handled = true;
	}

	private void OnPreviewInputText(object? sender, TextInputEventArgs e)
	{
		if (e.Handled
		    || !MainWindowViewModel.Instance.IsEditing
		    || editorPopup.IsVisible
		    || (mathView.IsMathviewActive && !mathView.IsMathviewEditing)
		    || !IsEditorInputTarget(e.Source)
		    || mathView.Command == null
		    || string.IsNullOrEmpty(e.Text))
			return;

		// Control characters are removed, so "a\r" becomes "a". Text made only of control
		// characters returns unhandled and reaches the focused control.
		string text = NormalizeInputText(e.Text);
		if (text.Length == 0)
			return;

		var modifiers = mathView.Command.GetFallbackNavigationModifiers();
		// Key.Unknown tells the command that the input is text rather than a physical key.
		mathView.Command.HandlePhysicalKey(Key.Unknown, modifiers, text);
		e.Handled = true;
	}

	private bool TryHandleRichTextShortcut(KeyEventArgs e)
	{
		var vm = MainWindowViewModel.Instance;
		if (!vm.IsEditing
		    || vm.EditingIndex < 0
		    || vm.EditingIndex >= vm.Formulas.Count
		    || vm.Formulas[vm.EditingIndex].Kind != Model.FormulaKind.RichText)
		{
			return false;
		}

		// Meta is masked out, so Ctrl+B and Ctrl+Meta+B both match, while Ctrl+Shift+B does not,
		// because the rest must equal Control exactly.
		var modifiers = ExpressionEditor.GetPhysicalKeyModifiers(e.KeyModifiers) & ~Model.KeyModifiers.Meta;
		if (modifiers != Model.KeyModifiers.Control || e.Key != Key.B)
			return false;

		vm.ToggleRichTextBoldCommand.Execute(null);
		e.Handled = true;
		return true;
	}

	private static string NormalizeInputText(string text)
	{
		var normalized = new System.Text.StringBuilder(text.Length);
		foreach (char ch in text)
		{
			if (!char.IsControl(ch))
				normalized.Append(ch);
		}

		return normalized.ToString();
	}

	private void OnOpenHelpClick(object? sender, RoutedEventArgs e)
	{
		// Each click opens a new owned help window without blocking this one.
		new HelpWindow().Show(this);
	}
}
