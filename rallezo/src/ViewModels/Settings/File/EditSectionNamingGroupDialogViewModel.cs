/*
 * Copies one naming group into editable state, re-checks it and rebuilds the sample names whenever
 * a field changes, and returns a new data object on save. Each setter raises change notices for
 * the previews and the validation properties, so the view reads fresh values. CanSave merges three
 * WhenAnyValue streams and passes on the validity only when it flips. Validation reports the first
 * failing rule as a translation key. GetResult needs valid input, and Dispose ends the language
 * subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentsAndSections.Models;
using ReactiveUI;

namespace rallezo.ViewModels.Settings.File;

public sealed class EditSectionNamingGroupDialogViewModel : ReactiveObject, IDisposable
{
    /// <summary>
    /// The id and display index cannot be edited here; they are kept only so GetResult can return
    /// them unchanged.
    /// </summary>
    private readonly Guid _id;
    private readonly int _displayIndex;
    private readonly TranslationSource _translations;
    private readonly IDisposable _cultureSubscription;

    private string _name;
    private string _prefix;
    private string _suffix;
    private FileNameNumberStyle _numberStyle;
    private SubNumberStyleOption _selectedSubNumberStyle;
    private string _subNumberSeparator;
    private SubNumberStyleOption _selectedNameSubNumberStyle;
    private string _nameSubNumberSeparator;

    public EditSectionNamingGroupDialogViewModel(
        SectionNamingGroupData data,
        TranslationSource translations)
    {
        _translations = translations;
        _id = data.Id;
        _displayIndex = data.DisplayIndex;
        _name = data.Name;
        _prefix = data.Prefix;
        _suffix = data.Suffix;
        _numberStyle = data.NumberStyle;

        // The first option has a null Value, which means the group uses the file settings' style.
        // Every SubNumberStyle member follows, labelled by the translation of its own name. Both
        // sub-number pickers share this list.
        var inheritAll = new List<SubNumberStyleOption>
        {
            new(null, translations["SameAsFileSettings"])
        };
        inheritAll.AddRange(Enum.GetValues<SubNumberStyle>()
            .Select(style => new SubNumberStyleOption(style, translations[style.ToString()])));

        SubNumberStyleOptions = inheritAll;
        // First throws if nothing matches. A stored null matches the inherit entry, and each
        // defined enum value matches its own entry.
        _selectedSubNumberStyle = SubNumberStyleOptions.First(o => o.Value == data.SubNumberStyle);
        // A missing separator becomes an empty string, so the text box and the length checks never
        // get null.
        _subNumberSeparator = data.SubNumberSeparator ?? "";

        _selectedNameSubNumberStyle = SubNumberStyleOptions.First(o => o.Value == data.NameSubNumberStyle);
        _nameSubNumberSeparator = data.NameSubNumberSeparator ?? "";

        // Each emission is reduced to Unit and validity is read fresh from IsValid, so it does not
        // matter which field changed. DistinctUntilChanged passes on only changes from valid to
        // invalid or back.
        CanSave = this.WhenAnyValue(
                x => x.Name,
                x => x.Prefix,
                x => x.Suffix,
                x => x.NumberStyle)
            .Select(_ => Unit.Default)
            .Merge(this.WhenAnyValue(
                    x => x.SelectedSubNumberStyle,
                    x => x.SubNumberSeparator)
                .Select(_ => Unit.Default))
            .Merge(this.WhenAnyValue(
                    x => x.SelectedNameSubNumberStyle,
                    x => x.NameSubNumberSeparator)
                .Select(_ => Unit.Default))
            .Select(_ => IsValid)
            .DistinctUntilChanged();

        // The message text depends on the current language, so a culture change raises the message
        // again on the main thread scheduler.
        _cultureSubscription = translations.WhenAnyValue(t => t.CurrentCulture)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(ValidationMessage)));
    }

    public string Name
    {
        get => _name;
        set
        {
            this.RaiseAndSetIfChanged(ref _name, value);
            // Name does not appear in any preview, so only the validation properties are raised.
            NotifyValidation();
        }
    }

    public string Prefix
    {
        get => _prefix;
        set
        {
            this.RaiseAndSetIfChanged(ref _prefix, value);
            NotifyFormatting();
        }
    }

    public string Suffix
    {
        get => _suffix;
        set
        {
            this.RaiseAndSetIfChanged(ref _suffix, value);
            NotifyFormatting();
        }
    }

    public FileNameNumberStyle NumberStyle
    {
        get => _numberStyle;
        set
        {
            this.RaiseAndSetIfChanged(ref _numberStyle, value);
            NotifyFormatting();
        }
    }

    public IReadOnlyList<SubNumberStyleOption> SubNumberStyleOptions { get; }

    public SubNumberStyleOption SelectedSubNumberStyle
    {
        get => _selectedSubNumberStyle;
        set
        {
            // A null selection is ignored so the field never holds null. HasOwnSubNumberStyle and
            // the previews dereference it.
            if (value == null) return;
            this.RaiseAndSetIfChanged(ref _selectedSubNumberStyle, value);
            this.RaisePropertyChanged(nameof(HasOwnSubNumberStyle));
            NotifyFormatting();
        }
    }

    public bool HasOwnSubNumberStyle => SelectedSubNumberStyle.Value.HasValue;

    public string SubNumberSeparator
    {
        get => _subNumberSeparator;
        set
        {
            // Null is stored as empty so the length check in GetValidationKey cannot fail on it.
            this.RaiseAndSetIfChanged(ref _subNumberSeparator, value ?? "");
            NotifyFormatting();
        }
    }

    public string SubNumberPreview
    {
        get
        {
            // When the inherit option is chosen, the group has no style of its own to preview.
            if (SelectedSubNumberStyle.Value is not { } style)
                return "";
            var format = new SubNumberFormat(style, SubNumberSeparator, false, false);
            // Sub-numbers 1 and 2 are placed on main number 2, between the number and the suffix,
            // exactly as Format joins them.
            return $"{Format(2, format.Format(1))}, {Format(2, format.Format(2))}";
        }
    }

    public SubNumberStyleOption SelectedNameSubNumberStyle
    {
        get => _selectedNameSubNumberStyle;
        set
        {
            if (value == null) return;
            this.RaiseAndSetIfChanged(ref _selectedNameSubNumberStyle, value);
            this.RaisePropertyChanged(nameof(HasOwnNameSubNumberStyle));
            NotifyFormatting();
        }
    }

    public bool HasOwnNameSubNumberStyle => SelectedNameSubNumberStyle.Value.HasValue;

    public string NameSubNumberSeparator
    {
        get => _nameSubNumberSeparator;
        set
        {
            this.RaiseAndSetIfChanged(ref _nameSubNumberSeparator, value ?? "");
            NotifyFormatting();
        }
    }

    public string NameSubNumberPreview
    {
        get
        {
            if (SelectedNameSubNumberStyle.Value is not { } style)
                return "";
            var format = new SubNumberFormat(style, NameSubNumberSeparator, false, false);
            // This preview shows the sub-number after a fixed sample part name instead of using
            // the file pattern.
            return $"Cornet 2{format.Format(1)}, Cornet 2{format.Format(2)}";
        }
    }

    public IObservable<bool> CanSave { get; }

    public bool IsValid => GetValidationKey() == null;

    public bool HasValidationError => !IsValid;

    public string ValidationMessage
    {
        get
        {
            var key = GetValidationKey();
            return key == null ? "" : _translations[key];
        }
    }

    public string Preview =>
        $"{Format(1)}, {Format(2)}, {Format(3)}";

    /// <summary>
    /// Pieces are joined as prefix, number text, sub-number, suffix. For example, prefix "Tpt" with
    /// an empty suffix gives "Tpt" followed by the NumberStyle text for the number.
    /// </summary>
    private string Format(int number, string subNumber = "") =>
        Prefix + NumberStyle.ToNumberString(number) + subNumber + Suffix;

    /// <summary>
    /// Rules are checked in a fixed order and the first failure wins. For example, a blank name
    /// hides a bad prefix. Separators are checked only when the group has its own style, because
    /// GetResult drops them otherwise. Both separators share one error key.
    /// </summary>
    private string? GetValidationKey()
    {
        if (string.IsNullOrWhiteSpace(Name) || Name.Trim().Length > 100)
            return "SectionNamingGroupInvalidName";

        if (!IsValidAffix(Prefix) || !IsValidAffix(Suffix))
            return "SectionNamingGroupInvalidAffix";

        // This catches an integer cast to FileNameNumberStyle that is not one of its defined
        // members.
        if (!Enum.IsDefined(typeof(FileNameNumberStyle), NumberStyle))
            return "SectionNamingGroupInvalidStyle";

        if (HasOwnSubNumberStyle &&
            (!IsValidAffix(SubNumberSeparator) || SubNumberSeparator.Length > 10))
            return "SectionNamingGroupInvalidSubNumberSeparator";

        if (HasOwnNameSubNumberStyle &&
            (!IsValidAffix(NameSubNumberSeparator) || NameSubNumberSeparator.Length > 10))
            return "SectionNamingGroupInvalidSubNumberSeparator";

        return null;
    }

    /// <summary>
    /// This rejects null, text over 50 characters, control characters, and characters that Windows
    /// does not allow in file names. An empty affix passes.
    /// </summary>
    private static bool IsValidAffix(string value) =>
        value != null &&
        value.Length <= 50 &&
        !value.Any(c => char.IsControl(c) || "<>:\"/\\|?*".Contains(c));

    private void NotifyValidation()
    {
        this.RaisePropertyChanged(nameof(IsValid));
        this.RaisePropertyChanged(nameof(HasValidationError));
        this.RaisePropertyChanged(nameof(ValidationMessage));
    }

    /// <summary>
    /// Every formatted field is also validated, so formatting changes raise the validation
    /// properties too.
    /// </summary>
    private void NotifyFormatting()
    {
        this.RaisePropertyChanged(nameof(Preview));
        this.RaisePropertyChanged(nameof(SubNumberPreview));
        this.RaisePropertyChanged(nameof(NameSubNumberPreview));
        NotifyValidation();
    }

    public SectionNamingGroupData GetResult()
    {
        if (!IsValid)
            throw new InvalidOperationException("The group details are invalid.");

        // Only the name is trimmed; the prefix and suffix are kept as typed. A separator is saved
        // as null when its style is inherited, which discards any text typed for it.
        return new SectionNamingGroupData
        {
            Id = _id,
            Name = Name.Trim(),
            DisplayIndex = _displayIndex,
            Prefix = Prefix,
            Suffix = Suffix,
            NumberStyle = NumberStyle,
            SubNumberStyle = SelectedSubNumberStyle.Value,
            SubNumberSeparator = HasOwnSubNumberStyle ? SubNumberSeparator : null,
            NameSubNumberStyle = SelectedNameSubNumberStyle.Value,
            NameSubNumberSeparator = HasOwnNameSubNumberStyle ? NameSubNumberSeparator : null
        };
    }

    /// <summary>
    /// This ends the culture subscription, which otherwise keeps raising the message from the
    /// translation source.
    /// </summary>
    public void Dispose() => _cultureSubscription.Dispose();
}
