/*
 * Holds one naming group for display and editing. Its fields load from a SectionNamingGroupData,
 * and its label and preview properties are derived from them. Apply replaces the fields with
 * edited data for the same group, and ToData writes them back. The derived properties have no
 * setters, so each method that changes their inputs raises their change notices by hand.
 * RefreshCulture does this for the translated labels.
 */
using System;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.FileNaming.Models;
using ReactiveUI;

namespace rallezo.ViewModels.Settings.File;

public sealed class SectionNamingGroupEditorViewModel : ReactiveObject
{
    private readonly TranslationSource _translations;
    private SubNumberStyle? _subNumberStyle;
    private string _subNumberSeparator;
    private SubNumberStyle? _nameSubNumberStyle;
    private string _nameSubNumberSeparator;

    public Guid Id { get; }

    private string _sectionsText = "";

    public SectionNamingGroupEditorViewModel(
        SectionNamingGroupData data,
        TranslationSource translations)
    {
        Id = data.Id;
        _translations = translations;
        _name = data.Name;
        _prefix = data.Prefix;
        _suffix = data.Suffix;
        _numberStyle = data.NumberStyle;
        _subNumberStyle = data.SubNumberStyle;
        _subNumberSeparator = data.SubNumberSeparator;
        _nameSubNumberStyle = data.NameSubNumberStyle;
        _nameSubNumberSeparator = data.NameSubNumberSeparator;
    }

    public string NameSubNumberStyleText => StyleText(_nameSubNumberStyle, _nameSubNumberSeparator);

    /// <summary>
    /// A null style means the group uses the file settings, so the text comes from
    /// "SameAsFileSettings". Otherwise the style's enum name is the translation key. A nonempty
    /// separator is added in parentheses: with separator "-", the text is the translated style
    /// followed by " (-)".
    /// </summary>
    private string StyleText(SubNumberStyle? style, string separator)
    {
        if (style is not { } s)
            return _translations["SameAsFileSettings"];

        if (!string.IsNullOrEmpty(separator))
            return $"{_translations[s.ToString()]} ({separator})";

        return _translations[s.ToString()];
    }

    /// <summary>
    /// Follows the same rules as StyleText, but reads the group's own sub-number style and
    /// separator.
    /// </summary>
    public string SubNumberStyleText
    {
        get
        {
            if (_subNumberStyle is not { } s)
                return _translations["SameAsFileSettings"];

            if (!string.IsNullOrEmpty(_subNumberSeparator))
                return $"{_translations[s.ToString()]} ({_subNumberSeparator})";

            return _translations[s.ToString()];
        }
    }

    private string _name;
    public string Name
    {
        get => _name;
        private set => this.RaiseAndSetIfChanged(ref _name, value);
    }

    private string _prefix;
    public string Prefix
    {
        get => _prefix;
        private set => this.RaiseAndSetIfChanged(ref _prefix, value);
    }

    private string _suffix;
    public string Suffix
    {
        get => _suffix;
        private set => this.RaiseAndSetIfChanged(ref _suffix, value);
    }

    private FileNameNumberStyle _numberStyle;
    public FileNameNumberStyle NumberStyle
    {
        get => _numberStyle;
        private set => this.RaiseAndSetIfChanged(ref _numberStyle, value);
    }

    public string SectionsText
    {
        get => _sectionsText;
        private set => this.RaiseAndSetIfChanged(ref _sectionsText, value);
    }

    /// <summary>
    /// A null or empty prefix is shown as a dash, so the summary cell is never blank.
    /// </summary>
    public string PrefixText => !string.IsNullOrEmpty(Prefix) ? Prefix : "—";

    public string SuffixText => !string.IsNullOrEmpty(Suffix) ? Suffix : "—";

    public string NumberStyleText => _translations[NumberStyle.ToString()];

    /// <summary>
    /// Formats the first three numbers in sequence. For example, with prefix "S", an empty suffix
    /// and a style that turns 1 into "1", the preview reads "S1, S2, S3".
    /// </summary>
    public string Preview
    {
        get => $"{Format(1)}, {Format(2)}, {Format(3)}";
    }

    private string Format(int index)
    {
        return $"{Prefix}{NumberStyle.ToNumberString(index)}{Suffix}";
    }

    public void Apply(SectionNamingGroupData data)
    {
        // Id is read-only, so data for any other group is rejected before any field changes.
        if (data.Id != Id)
            throw new ArgumentException("Cannot change the identity of a group.");

        Name = data.Name;
        Prefix = data.Prefix;
        Suffix = data.Suffix;
        NumberStyle = data.NumberStyle;
        // The sub-number fields have no notifying properties. They are set directly, and the text
        // properties that read them are raised below.
        _subNumberStyle = data.SubNumberStyle;
        _subNumberSeparator = data.SubNumberSeparator;
        _nameSubNumberStyle = data.NameSubNumberStyle;
        _nameSubNumberSeparator = data.NameSubNumberSeparator;
        this.RaisePropertyChanged(nameof(SubNumberStyleText));
        this.RaisePropertyChanged(nameof(NameSubNumberStyleText));
        this.RaisePropertyChanged(nameof(PrefixText));
        this.RaisePropertyChanged(nameof(SuffixText));
        this.RaisePropertyChanged(nameof(NumberStyleText));
        this.RaisePropertyChanged(nameof(Preview));
    }

    public void UpdateSummary(string sectionNames)
    {
        SectionsText = sectionNames;
    }

    /// <summary>
    /// Raises only the properties that look up _translations, so their bindings fetch the labels
    /// again.
    /// </summary>
    public void RefreshCulture()
    {
        this.RaisePropertyChanged(nameof(NumberStyleText));
        this.RaisePropertyChanged(nameof(SubNumberStyleText));
        this.RaisePropertyChanged(nameof(NameSubNumberStyleText));
    }

    /// <summary>
    /// DisplayIndex is not stored in this model, so the caller supplies it. Every other field is
    /// copied from the current state.
    /// </summary>
    public SectionNamingGroupData ToData(int displayIndex)
    {
        return new SectionNamingGroupData
        {
            Id = Id,
            Name = Name,
            DisplayIndex = displayIndex,
            Prefix = Prefix,
            Suffix = Suffix,
            NumberStyle = NumberStyle,
            SubNumberStyle = _subNumberStyle,
            SubNumberSeparator = _subNumberSeparator,
            NameSubNumberStyle = _nameSubNumberStyle,
            NameSubNumberSeparator = _nameSubNumberSeparator
        };
    }
}
