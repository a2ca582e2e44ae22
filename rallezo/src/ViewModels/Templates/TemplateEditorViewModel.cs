/*
 * Wraps a FileNameTemplateEditor and mirrors its items as view models, turning user commands into
 * insert, remove, move and load calls on it. One DynamicData pipeline keeps TemplateItems in step
 * with Template.Items, and a second, TemplateChanged, fires on any add, remove or item text
 * change. Each emission reruns OnTemplateChanged, which refreshes token-used flags, group colours,
 * the arranger and orchestrator flags and the warning list. Selection runs both ways: the domain
 * Selected value picks the matching view model, and setting SelectedTemplateItem writes back to
 * the domain. Clipboard copy and paste go through Interactions that the view must handle.
 */
using System.Collections.ObjectModel;
using FluentAvalonia.UI.Controls;
using rallezo.Controls;
using rallezo.Lang;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;
using DynamicData;
using DynamicData.Binding;

using System.Linq;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.FileNaming.Templates;

namespace rallezo.ViewModels.Templates;

/// <summary>
/// Drives the file-name template editor.
/// Wraps the stateful FileNameTemplateEditor domain class, exposing observable collections of VMs to the View.
/// </summary>
public sealed class TemplateEditorViewModel : ReactiveObject
{
	private readonly TranslationSource _translationSource;
	private readonly ReadOnlyObservableCollection<FileNameTemplateItemViewModel> _templateItems;
	/// <summary>
	/// Kept so that the previous item can be deselected and its edit committed when the selection
	/// moves elsewhere.
	/// </summary>
	private FileNameTemplateItemViewModel? _selectedTemplateItem;
	private bool _leavesOutArranger;
	private bool _leavesOutOrchestrator;

	/// <summary>
	/// Problem notes set from outside via SetExtraProblems, listed after the template's own diagnostics.
	/// </summary>
	private IReadOnlyList<FileNameTemplateProblemViewModel> _extraProblems = [];

	/// <summary>
	/// The underlying domain template editor.
	/// </summary>
    public FileNameTemplateEditor Template { get; } = new();

    /// <summary>
    /// Asks the view to put the template text onto the clipboard.
    /// </summary>
    public Interaction<string, Unit> CopyTemplateText { get; } = new(null);

    /// <summary>
    /// Asks the view for the template text from the clipboard.
    /// </summary>
    public Interaction<Unit, string> PasteTemplateText { get; } = new(null);

    /// <summary>
    /// Always replaced by a new list, never changed in place, so RaiseAndSetIfChanged notifies the
    /// view on every rebuild.
    /// </summary>
    private IReadOnlyList<FileNameTemplateProblemViewModel> _templateProblems = [];

	public TemplateEditorViewModel(TranslationSource translationSource, IEnumerable<TemplateTokenMenu> menus, IEnumerable<string> separators)
	{
		_translationSource = translationSource;

		// Transform creates one view model per domain item, and Bind keeps _templateItems in the
		// same order as Template.Items, which OnTemplateChanged relies on when matching items to
		// group numbers by index.
		Template.Items
			.ToObservableChangeSet()
			.Transform(item => new FileNameTemplateItemViewModel(_translationSource, item))
			.Bind(out _templateItems)
			.Subscribe();

		// AutoRefresh re-emits when an item's Text changes, so editing a text item counts as a
		// change just as adding or removing does; Publish().RefCount() shares one underlying
		// subscription among the subscribers below.
		TemplateChanged = Template.Items.ToObservableChangeSet().AutoRefresh(item => item.Text)
			.Select(_ => Unit.Default)
			.Publish()
			.RefCount();

		// Matching is by reference to the domain item, so a null or unmatched Selected leaves
		// SelectedTemplateItem null, and the setter then writes null back to Template.Selected.
		Template.WhenAnyValue(t => t.Selected)
			.Subscribe(selected =>
				SelectedTemplateItem = TemplateItems.FirstOrDefault(i => i.Item == selected));

		// Whether a move is possible depends on both item order and selection, so the move states
		// are recomputed whenever either changes.
		var selectionChanged = Observable.Merge<Unit>(TemplateChanged, Template.WhenAnyValue(t => t.Selected).Select(_ => Unit.Default));
		// CanMove is asked with an offset of -1 for left and 1 for right, and may receive a null
		// Selected.
		var canMoveLeft = selectionChanged.Select(_ => Template.CanMove(Template.Selected, -1));
		var canMoveRight = selectionChanged.Select(_ => Template.CanMove(Template.Selected, 1));
		var hasSelection = Template.WhenAnyValue(t => t.Selected).Select(s => s != null);

		InsertTokenCommand = ReactiveCommand.Create<string>(key => Template.InsertToken(key));
		InsertSeparatorCommand = ReactiveCommand.Create<string>(text => Template.InsertText(text));
		InsertTextCommand = ReactiveCommand.Create(() =>
		{
			// adding an empty separator: put it into edit mode right away
			var item = Template.InsertText("");
			// Looked up by reference to the domain item that InsertText returned; if no view model
			// matches, no edit starts.
			TemplateItems.FirstOrDefault(i => i.Item == item)?.BeginEdit();
		});
		InsertConditionCommand = ReactiveCommand.Create<string>(condition => Template.InsertGroup(condition));
		// Has no can-execute condition and removes the item passed in, whether or not it is
		// selected.
		RemoveItemCommand = ReactiveCommand.Create<FileNameTemplateItemViewModel>(item => Template.Remove(item.Item));
		RemoveSelectedCommand = ReactiveCommand.Create(() =>
		{
			var selected = Template.Selected;
			// hasSelection gates the command, but Selected is read again when it runs, and a null
			// skips the removal.
			if (selected != null)
			{
				Template.Remove(selected);
			}
		}, hasSelection);
		MoveLeftCommand = ReactiveCommand.Create(() =>
		{
			var selected = Template.Selected;
			if (selected != null)
			{
				Template.Move(selected, -1);
			}
		}, canMoveLeft);
		MoveRightCommand = ReactiveCommand.Create(() =>
		{
			var selected = Template.Selected;
			if (selected != null)
			{
				Template.Move(selected, 1);
			}
		}, canMoveRight);

		CopyTemplateCommand = ReactiveCommand.CreateFromTask(async () =>
		{
			// The text from Template.ToText() is handed to whichever handler the view has
			// registered for CopyTemplateText.
			await CopyTemplateText.Handle(Template.ToText());
		});
		PasteTemplateCommand = ReactiveCommand.CreateFromTask(async () =>
		{
			var text = await PasteTemplateText.Handle(Unit.Default);
			// A null reply leaves the template unchanged; otherwise carriage returns and line
			// feeds at both ends are trimmed before Load, so a trailing newline from the clipboard
			// does not become part of the template.
			if (text != null)
			{
				Template.Load(text.Trim('\r', '\n'));
			}
		});

		// token menus, and the options for separators and conditional groups:
		TokenMenus = menus.Select(menu => new FileNameTokenMenuViewModel(
			menu.Header,
			menu.Keys.Select(key => new FileNameTokenMenuItemViewModel(_translationSource, key, InsertTokenCommand)).ToArray()))
			.ToArray();

		// The space and any line-break text get translated labels because they show nothing
		// readable on their own; every other separator is labelled with itself, and the raw string
		// is always what gets inserted.
		Separators = separators
			.Select(s => new FileNameInsertOptionViewModel(
				s == " " ? _translationSource["FileNameSpace"] : FileNameTemplateItem.IsLineBreakText(s) ? _translationSource["TemplateLineBreak"] : s,
				s,
				InsertSeparatorCommand))
			.ToArray();
		Conditions = FileNameTemplateItemViewModel.Conditions
			.Select(c => new FileNameInsertOptionViewModel(
				FileNameTemplateItemViewModel.ConditionLabel(_translationSource, c),
				c,
				InsertConditionCommand))
			.ToArray();

		// Subscribed only after TokenMenus is assigned, because OnTemplateChanged iterates the
		// menu items.
		TemplateChanged.Subscribe(_ => OnTemplateChanged());
	}

	/// <summary>
	/// Emits each time the template changes: an item is added or removed, or its text is changed (AutoRefresh).
	/// </summary>
    public IObservable<Unit> TemplateChanged { get; }

    /// <summary>
    /// View models for the template's items, kept in sync with the domain collection.
    /// </summary>
    public ReadOnlyObservableCollection<FileNameTemplateItemViewModel> TemplateItems => _templateItems;

    /// <summary>
    /// The template item that is selected in the view. Also sets the IsSelected property of the view model and the Selected property of the template.
    /// </summary>
	public FileNameTemplateItemViewModel? SelectedTemplateItem
	{
		get => _selectedTemplateItem;
		set
		{
			// Leaving an item deselects it and commits any edit in progress; setting the same item
			// again does neither.
			if (_selectedTemplateItem != null && _selectedTemplateItem != value)
			{
				_selectedTemplateItem.IsSelected = false;
				_selectedTemplateItem.CommitEdit();
			}
			this.RaiseAndSetIfChanged(ref _selectedTemplateItem, value);
			if (value != null)
			{
				value.IsSelected = true;
			}
			// Written back in every case, so clearing the view selection also clears the domain
			// selection.
			Template.Selected = value?.Item;
		}
	}

	/// <summary>
	/// Token menus. Each menu item's command (InsertTokenCommand) inserts its token.
	/// </summary>
	public IReadOnlyList<FileNameTokenMenuViewModel> TokenMenus { get; }

    /// <summary>
    /// Separators (text items) for inserting.
    /// </summary>
    public IReadOnlyList<FileNameInsertOptionViewModel> Separators { get; }

    /// <summary>
    /// Conditions for inserting a conditional group. Corresponds to FileNameTemplateItemViewModel.Conditions.
    /// </summary>
    public IReadOnlyList<FileNameInsertOptionViewModel> Conditions { get; }

    /// <summary>
    /// Insert the token with the given key.
    /// </summary>
    public ReactiveCommand<string, Unit> InsertTokenCommand { get; }

    /// <summary>
    /// Insert a separator (text item) with the given text.
    /// </summary>
    public ReactiveCommand<string, Unit> InsertSeparatorCommand { get; }

    /// <summary>
    /// Insert an empty separator (text item) and put it into edit mode.
    /// </summary>
    public ReactiveCommand<Unit, Unit> InsertTextCommand { get; }

    /// <summary>
    /// Insert a conditional group. The argument is the condition.
    /// </summary>
    public ReactiveCommand<string, Unit> InsertConditionCommand { get; }
    
    /// <summary>
    /// Remove an item from the template.
    /// </summary>
    public ReactiveCommand<FileNameTemplateItemViewModel, Unit> RemoveItemCommand { get; }

    /// <summary>
    /// Remove the selected item from the template.
    /// </summary>
    public ReactiveCommand<Unit, Unit> RemoveSelectedCommand { get; }

    /// <summary>
    /// Move the selected item one to the left.
    /// </summary>
    public ReactiveCommand<Unit, Unit> MoveLeftCommand { get; }

    /// <summary>
    /// Move the selected item one to the right.
    /// </summary>
    public ReactiveCommand<Unit, Unit> MoveRightCommand { get; }

    /// <summary>
    /// Copy the template text via CopyTemplateText.
    /// </summary>
    public ReactiveCommand<Unit, Unit> CopyTemplateCommand { get; }

    /// <summary>
    /// Load the template text obtained via PasteTemplateText.
    /// </summary>
    public ReactiveCommand<Unit, Unit> PasteTemplateCommand { get; }

    /// <summary>
    /// Whether or not the template leaves out the arranger.
    /// </summary>
    public bool LeavesOutArranger
    {
        get => _leavesOutArranger;
        private set => this.RaiseAndSetIfChanged(ref _leavesOutArranger, value);
    }

    /// <summary>
    /// Whether or not the template leaves out the orchestrator.
    /// </summary>
	public bool LeavesOutOrchestrator
	{
		get => _leavesOutOrchestrator;
		private set => this.RaiseAndSetIfChanged(ref _leavesOutOrchestrator, value);
	}

    /// <summary>
    /// Problem messages: the template's diagnostics followed by the extra problems.
    /// </summary>
    public IReadOnlyList<FileNameTemplateProblemViewModel> TemplateProblems
	{
		get => _templateProblems;
		private set => this.RaiseAndSetIfChanged(ref _templateProblems, value);
	}

	/// <summary>
	/// Sets additional problem messages, listed after the template's diagnostics.
	/// </summary>
	public void SetExtraProblems(IReadOnlyList<FileNameTemplateProblemViewModel> problems)
	{
		// Stored so that every later template change appends these notes again after the fresh
		// diagnostics.
		_extraProblems = problems;
		var all = new List<FileNameTemplateProblemViewModel>();
		all.AddRange(DiagnosticProblems());
		all.AddRange(_extraProblems);
		// Same rebuild as in OnTemplateChanged: diagnostics first, then the extra notes, in a new
		// collection each time.
		TemplateProblems = new AutomaticallyUnsubscribableObservableCollection<FileNameTemplateProblemViewModel>(all);
	}

	/// <summary>
	/// Update the colour-coded group markers, whether the transformed template leaves out the arranger/orchestrator and the token problem notes.
	/// </summary>
	private void OnTemplateChanged()
	{
		// mark which tokens from the menus are used
		foreach (var item in TokenMenus.SelectMany(m => m.Items))
		{
			// A menu item counts as used when the template contains its token key anywhere.
			item.IsUsed = Template.Uses(item.Key);
		}

		// colour markers
		var groupNumbers = Template.GroupNumbers();
		// Stops at the shorter of the two lists, so a count mismatch leaves the surplus items'
		// colours unchanged instead of throwing.
		for (int i = 0; i < TemplateItems.Count && i < groupNumbers.Count; i++)
		{
			var group = groupNumbers[i];
			// Group numbers cycle through four colours: group 5 gets 5 % 4 = 1, the same colour as
			// group 1, while items outside any group get null and show no marker.
			TemplateItems[i].GroupColour = group == null ? null : group.Value % 4;
		}

		// Copied onto change-notifying properties so the view's warnings about a missing arranger
		// or orchestrator update with each edit.
		LeavesOutArranger = Template.LeavesOutArranger;
		LeavesOutOrchestrator = Template.LeavesOutOrchestrator;

		// problem messages
		var all = new List<FileNameTemplateProblemViewModel>();
		all.AddRange(DiagnosticProblems());
		all.AddRange(_extraProblems);
		TemplateProblems = new AutomaticallyUnsubscribableObservableCollection<FileNameTemplateProblemViewModel>(all);
	}

	private IEnumerable<FileNameTemplateProblemViewModel> DiagnosticProblems()
	{
		return Template.Template.Diagnostics
			.Select(d =>
			{
				// Any problem other than the three named ones falls through to the stray-group-end
				// message.
				var key = d.Problem switch
				{
					FileNameTemplateProblem.UnknownToken => "FileNameTemplateUnknownToken",
					FileNameTemplateProblem.UnknownCondition => "FileNameTemplateUnknownCondition",
					FileNameTemplateProblem.UnclosedGroup => "FileNameTemplateUnclosedGroup",
					_ => "FileNameTemplateStrayGroupEnd",
				};

				// The diagnostic's text is placed into the translated message as a literal
				// argument, so the message names the offending token, condition or group.
				return _translationSource.GetStringWithLiteralArguments(key, d.Text);
			})
			.Select(message => new FileNameTemplateProblemViewModel(message, FAInfoBarSeverity.Warning));
	}
}

/// <summary>
/// Sample values, only to fill out a preview of the template.
/// </summary>
public static class TemplateExamples
{
	/// <summary>
	/// Builds a new instance on each call, so a preview may change the result without affecting
	/// later calls.
	/// </summary>
	public static WorkModel Work() => new()
	{
		Title = "The Nutcracker Suite",
		ComposerFirstName = "Duke",
		ComposerLastName = "Ellington",
		ArrangerFirstName = "Billy",
		ArrangerLastName = "Strayhorn",
		OrchestratorFirstName = "Maurice",
		OrchestratorLastName = "Peress",
		Edition = "G. Schirmer Inc.",
		WorkNumber = "05",
		Season = "2025 Season",
		Series = "Subscription",
	};
}
