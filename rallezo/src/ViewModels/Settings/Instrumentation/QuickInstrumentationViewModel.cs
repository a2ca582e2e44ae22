/*
 * Wraps one stored instrumentation preset for the settings list. It exposes the English and
 * interface-language names, an icon glyph, and either the notation text or a summary. Values come
 * from a QuickInstrumentationModel in the constructor, are replaced by ApplyEdit after the edit
 * form returns, and go back out through ToModel. A culture subscription re-raises the
 * culture-dependent names, and validation rules require an instrumentation and the names. Computed
 * properties get their change notices raised by hand from the setters they depend on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using Avalonia.Media;
using rallezo.Lang;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.QuickInstrumentations.Models;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;

namespace rallezo.ViewModels.Settings.Instrumentation;

public class QuickInstrumentationViewModel : ReactiveUI.Validation.Helpers.ReactiveValidationObject
{
    private readonly TranslationSource _translationSource;
    /// <summary>
    /// Culture subscription, kept so Dispose can end it.
    /// </summary>
    private readonly IDisposable _relabelling;

    private int _displayIndex;
    private bool _inUse;

    public Services.InstrumentationParsing.Model.Instrumentation? Structure { get; private set; }

    /// <summary>
    /// Starts true, so InstrumentationDisplay shows the written text until this is set otherwise.
    /// </summary>
    private bool _hasTextNotation = true;
    private string _summary = string.Empty;
    
    private Dictionary<string, string> _displayNames = new Dictionary<string, string>();
    private string _instrumentation = string.Empty;
    private string _icon = string.Empty;
    
    public QuickInstrumentationViewModel(TranslationSource translationSource, QuickInstrumentationModel quickInstrumentationModel)
    {
        _translationSource = translationSource;
        // Fires at subscription and on each culture change. The getters look up the culture
        // themselves, so only change notices are needed.
        _relabelling = _translationSource.WhenAnyValue(t => t.CurrentCulture).Subscribe(c =>
        {
            this.RaisePropertyChanged(nameof(CurrentCultureDisplayName));
            this.RaisePropertyChanged(nameof(CurrentCultureDisplayNameWithEnglishFallback));
        });
        Id = quickInstrumentationModel.Id;
        EnsembleId = quickInstrumentationModel.EnsembleId;
        DisplayNames = quickInstrumentationModel.DisplayNames;
        DisplayIndex = quickInstrumentationModel.DisplayIndex;
        Instrumentation = quickInstrumentationModel.Instrumentation;
        Structure = quickInstrumentationModel.Structure;
        IsMandatory = quickInstrumentationModel.IsMandatory;
        Icon = quickInstrumentationModel.Icon;
        InUse = quickInstrumentationModel.InUse;
        IsEditable = quickInstrumentationModel.IsEditable;
        
        // Passes with non-blank text, or with a structure that has a section with players. For
        // example, empty text with sections of 0 and 2 players passes.
        this.ValidationRule(
            vm => vm.Instrumentation,
            val => !string.IsNullOrWhiteSpace(val) || (Structure?.Sections.Any(s => s.PlayerCount > 0) ?? false),
            _ => _translationSource.GetString("InstrumentationRequired"));
        // Under an English interface this rule always passes.
        this.ValidationRule(
            vm => vm.CurrentCultureDisplayName,
            name => _translationSource.CurrentCulture.TwoLetterISOLanguageName == "en" || !string.IsNullOrWhiteSpace(name),
            _ => _translationSource.GetString("NameRequired"));
        this.ValidationRule(
            vm => vm.EnglishDisplayName,
            name => !string.IsNullOrWhiteSpace(name),
            _ => _translationSource.GetString("NameRequired"));
    }

    public Guid Id { get; set; }
    
    public Guid EnsembleId { get; }
    
    public bool CanEdit => IsEditable;
    
    public bool HasTextNotation
    {
        get => _hasTextNotation;
        set
        {
            this.RaiseAndSetIfChanged(ref _hasTextNotation, value);
            this.RaisePropertyChanged(nameof(InstrumentationDisplay));
        }
        
    }
    
    public string Summary
    {
        get => _summary;
        set
        {
            this.RaiseAndSetIfChanged(ref _summary, value);
            this.RaisePropertyChanged(nameof(InstrumentationDisplay));
        }
    }
    
    /// <summary>
    /// Shows the summary only when text notation is off and a structure exists. For example,
    /// HasTextNotation false with Structure null still shows Instrumentation.
    /// </summary>
    public string InstrumentationDisplay => !HasTextNotation && Structure != null ? Summary : Instrumentation;
    
    public void ApplyEdit(
        Dictionary<string, string> displayNames,
        string icon,
        Services.InstrumentationParsing.Model.Instrumentation? structure,
        string text)
    {
        // Setting DisplayNames raises a notice only when the reference changes, and Structure's
        // setter raises none. The Structure and name notices are therefore raised explicitly
        // below.
        DisplayNames = displayNames;
        Icon = icon;
        Structure = structure;
        Instrumentation = text;
        this.RaisePropertyChanged(nameof(Structure));
        this.RaisePropertyChanged(nameof(EnglishDisplayName));
        this.RaisePropertyChanged(nameof(CurrentCultureDisplayName));
        this.RaisePropertyChanged(nameof(CurrentCultureDisplayNameWithEnglishFallback));
    }

    public int DisplayIndex
    {
        get => _displayIndex;
        set => this.RaiseAndSetIfChanged(ref _displayIndex, value);
    }
    
    public Dictionary<string, string> DisplayNames
    {
        get => _displayNames;
        set => this.RaiseAndSetIfChanged(ref _displayNames, value);
    }
    
    public string EnglishDisplayName
    {
        // A missing English entry gives an empty string, which fails the English-name rule.
        get => _displayNames.TryGetValue("en", out var name) ? name : "";
        set
        {
            // Writes into the current dictionary in place, so DisplayNames itself raises no
            // notice.
            _displayNames["en"] = value;
            this.RaisePropertyChanged(nameof(EnglishDisplayName));
            this.RaisePropertyChanged(nameof(CurrentCultureDisplayNameWithEnglishFallback));
        }
    }
    
    public string CurrentCultureDisplayName
    {
        // Looks up the key by the interface's two-letter code, such as "de". A missing entry gives
        // an empty string.
        get => _displayNames.TryGetValue(_translationSource.CurrentCulture.TwoLetterISOLanguageName, out var name) ? name : "";
        set
        {
            _displayNames[_translationSource.CurrentCulture.TwoLetterISOLanguageName] = value;
            this.RaisePropertyChanged(nameof(CurrentCultureDisplayName));
            this.RaisePropertyChanged(nameof(CurrentCultureDisplayNameWithEnglishFallback));
        }
    }
    
    public string CurrentCultureDisplayNameWithEnglishFallback
    {
        // Falls back to English, then to empty. With interface "fr" and names {en: Brass}, this
        // gives Brass.
        get => DisplayNames.TryGetValue(_translationSource.CurrentCulture.TwoLetterISOLanguageName, out var name) ? name : (DisplayNames.TryGetValue("en", out var eng) ? eng : "");
    }
    
    public string Instrumentation
    {
        get => _instrumentation;
        set
        {
            this.RaiseAndSetIfChanged(ref _instrumentation, value);
            this.RaisePropertyChanged(nameof(InstrumentationDisplay));
        }
    }
    
    public bool IsMandatory { get; set; }

    public string Icon
    {
        get => _icon;
        set
        {
            this.RaiseAndSetIfChanged(ref _icon, value);
            this.RaisePropertyChanged(nameof(IconGlyph));
        }
    }

    public string IconGlyph
    {
        // Icon holds a hex code point: "41" parses to 65, which gives "A". Text that isn't hex,
        // including empty text, gives an empty string.
        get => int.TryParse(Icon, NumberStyles.HexNumber, null, out var code) ? char.ConvertFromUtf32(code) : string.Empty;
    }

    public bool InUse
    {
        get => _inUse;
        set => this.RaiseAndSetIfChanged(ref _inUse, value);
    }
    
    public bool IsEditable { get; set; }
    
    /// <summary>
    /// Builds a new model from the current values. DisplayNames and Structure are passed as the
    /// same instances.
    /// </summary>
    public QuickInstrumentationModel ToModel()
    {
        return new QuickInstrumentationModel
        {
            Id = Id,
            DisplayIndex = DisplayIndex,
            DisplayNames = DisplayNames,
            Instrumentation = Instrumentation,
            Structure = Structure,
            EnsembleId = EnsembleId,
            IsMandatory = IsMandatory,
            Icon = Icon,
            InUse = InUse,
            IsEditable = IsEditable
        };
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _relabelling.Dispose();
        }
        base.Dispose(disposing);
    }
}
