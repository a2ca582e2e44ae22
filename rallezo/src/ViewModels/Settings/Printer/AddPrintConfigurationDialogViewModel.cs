/*
 * Backs a dialog that picks a print type for a named paper: each available type is wrapped with
 * its translated label, the first one is preselected, and saving is allowed only while a type is
 * selected.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using rallezo.Domain.Entities;
using rallezo.Lang;
using ReactiveUI;

namespace rallezo.ViewModels.Settings.Printer;

public class AddPrintConfigurationDialogViewModel : ViewModelBase
{
    private PrintTypeOptionViewModel? _selectedPrintType;

    public AddPrintConfigurationDialogViewModel(
        string paperName,
        IEnumerable<PrintType> availablePrintTypes,
        TranslationSource translationSource)
    {
        PaperName = paperName;
        // Labels are looked up once here and stored as fixed strings in each option.
        AvailablePrintTypes = new ObservableCollection<PrintTypeOptionViewModel>(
            availablePrintTypes.Select(pt => new PrintTypeOptionViewModel(pt, translationSource[pt.ToTranslationKey()])));
        // This is null when no types are passed, which leaves CanSave false and PrintType null.
        SelectedPrintType = AvailablePrintTypes.FirstOrDefault();
        CanSave = this.WhenAnyValue(x => x.SelectedPrintType)
            .Select(x => x is not null);
    }

    public string PaperName { get; }

    public ObservableCollection<PrintTypeOptionViewModel> AvailablePrintTypes { get; }

    public PrintTypeOptionViewModel? SelectedPrintType
    {
        get => _selectedPrintType;
        set => this.RaiseAndSetIfChanged(ref _selectedPrintType, value);
    }

    public PrintType? PrintType => SelectedPrintType?.Value;

    public IObservable<bool> CanSave { get; }
}

/// <summary>
/// Pairs a PrintType with the text shown for it; both are fixed at construction.
/// </summary>
public class PrintTypeOptionViewModel
{
    public PrintTypeOptionViewModel(PrintType value, string displayText)
    {
        Value = value;
        DisplayText = displayText;
    }

    public PrintType Value { get; }

    public string DisplayText { get; }
}
