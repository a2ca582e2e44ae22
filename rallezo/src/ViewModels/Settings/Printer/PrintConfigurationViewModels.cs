/*
 * Backs the dialog that adds a print configuration for one paper, offering the given print types
 * as options labelled through the translation source. The first option is preselected, and CanSave
 * is false only while nothing is selected, for example when no print types were supplied.
 */
using System.Collections.ObjectModel;
using System.Reactive.Linq;
using rallezo.Domain.Entities;
using rallezo.Lang;
using ReactiveUI;

namespace rallezo.ViewModels.Settings.Printer;

public class AddPrintConfigurationDialogViewModel : ViewModelBase
{
    private PrintTypeOptionViewModel? _selectedPrintType;

    public AddPrintConfigurationDialogViewModel(string paperName, IEnumerable<PrintType> availablePrintTypes, TranslationSource translationSource)
    {
        PaperName = paperName;
        // Each label is looked up once here and stored as a string, so it does not follow a later
        // language change.
        AvailablePrintTypes = new ObservableCollection<PrintTypeOptionViewModel>(
            availablePrintTypes.Select(pt => new PrintTypeOptionViewModel(pt, translationSource[pt.ToTranslationKey()]))
        );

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

    /// <summary>
    /// Null when no option is selected.
    /// </summary>
    public PrintType? PrintType => SelectedPrintType?.Value;

    public IObservable<bool> CanSave { get; }
}

public class PrintTypeOptionViewModel(PrintType value, string displayText)
{
    public PrintType Value { get; } = value;
    public string DisplayText { get; } = displayText;
}
