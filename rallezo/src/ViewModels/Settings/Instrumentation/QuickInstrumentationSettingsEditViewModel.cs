/*
 * Drives the form that creates or edits one instrumentation preset. Create or Edit must run first:
 * each sets the title keys, resets the name fields and icon, and awaits a new editor from
 * IQuickInstrumentationEditing, which replaces and disposes the previous one. OK is enabled only
 * with an English name, a local-language name unless the interface is English, and players in the
 * editor. OK then merges the names into the stored dictionary and returns a
 * QuickInstrumentationEdit. Titles are re-read on every culture change, and Dispose releases that
 * subscription and the editor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using rallezo.Lang;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.ViewModels.Navigation;
using ReactiveUI;

namespace rallezo.ViewModels.Settings.Instrumentation;

public class QuickInstrumentationSettingsEditViewModel : NavigationViewModelBase
{
    private readonly TranslationSource _translationSource;
    private readonly IDisposable _titles;
    private readonly IQuickInstrumentationEditing _editing;

    private Guid _id;
    private Guid _ensembleId;
    private string _ensembleName;

    private QuickInstrumentationEditorViewModel? _editor;

    /// <summary>
    /// Names for every language the preset has. OK starts from a copy of it, so languages not shown
    /// on this form keep their names.
    /// </summary>
    private Dictionary<string, string> _otherNames = new Dictionary<string, string>();
    
    private string _titleKey = "SettingsEditQuickInstrumentation";
    private string _cardTitleKey = "EditQuickInstrumentation";
    private string _cardTitle = "";
    
    private string _englishName = "";
    private string _currentCultureName = "";
    private string _icon = "";
    private IReadOnlyList<string> _icons = Array.Empty<string>();

    public QuickInstrumentationSettingsEditViewModel(
        TranslationSource translationSource,
        IQuickInstrumentationEditing editing)
    {
        _translationSource = translationSource;
        _editing = editing;
        // WhenAnyValue emits only once the Editor chain is non-null, so OK stays disabled until an
        // editor has loaded. Example: English "Brass" with an empty local name under a German
        // interface gives false; under an English interface it gives true if there are players.
        var canOK = this.WhenAnyValue(
            vm => vm.EnglishName,
            vm => vm.CurrentCultureName,
            vm => vm.Editor.HasPlayers,
            (english, current, hasPlayers) => (!string.IsNullOrWhiteSpace(english) &&
                (CurrentCulture == "en" || !string.IsNullOrWhiteSpace(current)))
                && hasPlayers);
        OKCommand = ReactiveCommand.Create(OK, canOK);
        CancelCommand = ReactiveCommand.Create(() => { });
        // True for any non-English interface, which is when the local-name field is relevant.
        DisplayCurrentCulture = _translationSource.WhenAnyValue(t => t.CurrentCulture).Select(c => c.TwoLetterISOLanguageName != "en");
        // Runs ShowTitles at subscription and again on each culture change. It is kept so Dispose
        // can end it.
        _titles = _translationSource.WhenAnyValue(t => t.CurrentCulture).Subscribe(_ => ShowTitles());
    }

    public TranslationSource TranslationSource => _translationSource;

    private string CurrentCulture => _translationSource!.CurrentCulture.TwoLetterISOLanguageName;

    public async Task Create(
        Guid ensembleId,
        string ensembleName,
        IEnumerable<string> icons)
    {
        SetTitles("SettingsNewQuickInstrumentation", "NewQuickInstrumentation");
        _id = Guid.NewGuid();
        _ensembleId = ensembleId;
        _otherNames = new Dictionary<string, string>();
        EnglishName = "";
        CurrentCultureName = "";
        // Default icon code, in the hex form that QuickInstrumentationViewModel.IconGlyph parses.
        Icon = "F12B";
        Icons = icons.ToArray();
        EnsembleName = ensembleName;
        // Passing no structure and empty text makes the editor start blank. Editor keeps its
        // previous value until this await completes.
        ShowEditor(await _editing.CreateEditorAsync(ensembleId, null, ""));
    }

    public async Task Edit(
        QuickInstrumentationViewModel preset,
        string ensembleName,
        IEnumerable<string> icons)
    {
        SetTitles("SettingsEditQuickInstrumentation", "EditQuickInstrumentation");
        _id = preset.Id;
        _ensembleId = preset.EnsembleId;
        // ToDictionary makes a new dictionary, so changes made here never reach the preset's own
        // dictionary.
        _otherNames = preset.DisplayNames.ToDictionary();
        EnglishName = _otherNames.GetValueOrDefault("en") ?? "";
        // Uses the interface language at the time of the call. For example, with interface "de"
        // and names {en: Strings, de: Streicher}, this gives Streicher.
        CurrentCultureName = _otherNames.GetValueOrDefault(CurrentCulture) ?? "";
        Icon = preset.Icon;
        Icons = icons.ToArray();
        EnsembleName = ensembleName;
        // Text is passed only when there is no parsed structure, so the editor starts from exactly
        // one source.
        var editor = await _editing.CreateEditorAsync(
            preset.EnsembleId,
            preset.Structure,
            preset.Structure == null ? preset.Instrumentation : "");
        ShowEditor(editor);
    }

    private void SetTitles(string title, string cardTitle)
    {
        _titleKey = title;
        _cardTitleKey = cardTitle;
        ShowTitles();
    }

    private void ShowTitles()
    {
        Title = _translationSource[_titleKey];
        CardTitle = _translationSource[_cardTitleKey];
    }

    private void ShowEditor(
        QuickInstrumentationEditorViewModel editor)
    {
        // The new editor is published before the old one is disposed, so bindings never point at a
        // disposed editor.
        var old = Editor;
        Editor = editor;
        old?.Dispose();
    }

    public string CardTitle
    {
        get => _cardTitle;
        set => this.RaiseAndSetIfChanged(ref _cardTitle, value);
    }

    public string EnglishName
    {
        get => _englishName;
        set => this.RaiseAndSetIfChanged(ref _englishName, value);
    }
    
    public string CurrentCultureName
    {
        get => _currentCultureName;
        set => this.RaiseAndSetIfChanged(ref _currentCultureName, value);
    }

    public IObservable<bool> DisplayCurrentCulture { get; }

    public string Icon
    {
        get => _icon;
        set => this.RaiseAndSetIfChanged(ref _icon, value);
    }

    public IReadOnlyList<string> Icons
    {
        get => _icons;
        private set => this.RaiseAndSetIfChanged(ref _icons, value);
    }
    
    public string EnsembleName
    {
        get => _ensembleName;
        private set
        {
            this.RaiseAndSetIfChanged(ref _ensembleName, value);
            // ShowEnsembleName is computed from this value, so its change notice is raised by
            // hand.
            this.RaisePropertyChanged(nameof(ShowEnsembleName));
        }
    }

    /// <summary>
    /// IsNullOrEmpty also covers the null the field holds before Create or Edit runs.
    /// </summary>
    public bool ShowEnsembleName => !string.IsNullOrEmpty(EnsembleName);
    
    public QuickInstrumentationEditorViewModel? Editor
    {
        get => _editor;
        private set => this.RaiseAndSetIfChanged(ref _editor, value);
    }

    public ReactiveCommand<Unit, QuickInstrumentationEdit> OKCommand { get; }

    public ReactiveCommand<Unit, Unit> CancelCommand { get; }

    private QuickInstrumentationEdit OK()
    {
        // English is always overwritten with the trimmed field. Every other stored language is
        // kept.
        var displayNames = new Dictionary<string, string>(_otherNames)
        {
            ["en"] = EnglishName.Trim()
        };

        // Under an English interface the English field is the only name field, so no other entry
        // is touched. Otherwise a blank field removes that language's entry: "fr" with "  " drops
        // fr.
        if (CurrentCulture != "en")
        {
            if (string.IsNullOrWhiteSpace(CurrentCultureName))
            {
                displayNames.Remove(CurrentCulture);   
            }
            else
            {
                displayNames[CurrentCulture] = CurrentCultureName.Trim();
            }
        }
        // Throws if OK runs before Create or Edit has finished loading an editor.
        var editor = Editor ?? throw new InvalidOperationException("The editor hasn't loaded.");
        return new QuickInstrumentationEdit(_id, _ensembleId, displayNames, Icon, editor.ToStructure(), editor.WrittenText);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _titles.Dispose();
            Editor?.Dispose();
        }

        base.Dispose(disposing);
    }
}
