/*
 * Keeps one paper type's print configurations in a sorted, bindable collection and derives from
 * them a count, an add limit, a validity status and localized status text. A single source list
 * feeds two pipelines: one sorts and binds the visible collection, and the other republishes the
 * whole collection whenever an item's validity or print type changes. Every derived property reads
 * that shared snapshot and is delivered on the main thread. The text properties also recompute
 * when the translation culture changes. The constructor wires every pipeline before loading the
 * initial configurations, and Dispose tears them down.
 */
using System.Collections.ObjectModel;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using DynamicData;
using DynamicData.Binding;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.Printing.Models;
using ReactiveUI;

namespace rallezo.ViewModels.Settings.Printer;

public sealed class PaperPrintConfigurationGroupViewModel : ReactiveObject, IDisposable
{
    private readonly TranslationSource _translationSource;
    /// <summary>
    /// The only mutable store of configurations. All changes go through ReplaceConfigurations, so
    /// every pipeline below sees them.
    /// </summary>
    private readonly SourceList<PrintTypeViewModel> _configurationsSource = new();
    private readonly CompositeDisposable _disposables = new();
    private readonly ReadOnlyObservableCollection<PrintTypeViewModel> _configurations;
    private readonly ObservableAsPropertyHelper<bool> _hasConfigurations;
    private readonly ObservableAsPropertyHelper<int> _configurationCount;
    private readonly ObservableAsPropertyHelper<PaperConfigurationGroupStatus> _status;
    private readonly ObservableAsPropertyHelper<bool> _isStatusValid;
    private readonly ObservableAsPropertyHelper<bool> _isStatusInvalid;
    private readonly ObservableAsPropertyHelper<string> _statusText;
    private readonly ObservableAsPropertyHelper<string> _statusToolTip;
    private bool _isExpanded;

    public PaperPrintConfigurationGroupViewModel(
        PaperUseModel paper,
        IEnumerable<PrintTypeViewModel> configurations,
        TranslationSource translationSource)
    {
        Paper = paper;
        _translationSource = translationSource;

        // Sorts by the fixed print-type rank rather than by insertion order. For example, items
        // added as TwoUp and then SingleSided display as SingleSided (0) and then TwoUp (4).
        _configurationsSource.Connect()
            .AutoRefresh(x => x.PrintType)
            .Sort(SortExpressionComparer<PrintTypeViewModel>.Ascending(x => GetPrintTypeSortOrder(x.PrintType)))
            .Bind(out _configurations)
            .Subscribe()
            .DisposeWith(_disposables);

        // AutoRefresh re-emits the collection when an item's IsCurrentlyValid or PrintType
        // changes, so status and tooltip follow edits inside items, not just adds and removes.
        // Replay(1).RefCount() shares one upstream subscription among the derived properties and
        // hands each new subscriber the latest snapshot.
        var configurationState = _configurationsSource.Connect()
            .AutoRefresh(x => x.IsCurrentlyValid)
            .AutoRefresh(x => x.PrintType)
            .ToCollection()
            .Replay(1)
            .RefCount();

        // StartWith gives CombineLatest a culture value at once, so the text properties emit
        // before any language change happens.
        var currentCulture = _translationSource.WhenAnyValue(ts => ts.CurrentCulture)
            .StartWith(_translationSource.CurrentCulture)
            .Replay(1)
            .RefCount();

        _hasConfigurations = configurationState
            .Select(configs => configs.Count > 0)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .ToProperty(this, nameof(HasConfigurations))
            .DisposeWith(_disposables);

        _configurationCount = configurationState
            .Select(configs => configs.Count)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .ToProperty(this, nameof(ConfigurationCount))
            .DisposeWith(_disposables);

        // Caps the group at five: a count of 4 still allows adding, and 5 does not. This is a raw
        // observable that consumers subscribe to, not a property.
        CanAddConfiguration = this.WhenAnyValue(vm => vm.ConfigurationCount)
            .Select(count => count < 5);

        _status = configurationState
            .Select(configs =>
            {
                // An empty group is reported as None rather than as Valid.
                if (configs.Count == 0)
                {
                    return PaperConfigurationGroupStatus.None;
                }

                // One invalid item makes the whole group Invalid. For example, three items with
                // one invalid give Invalid.
                return configs.Any(c => !c.IsCurrentlyValid)
                    ? PaperConfigurationGroupStatus.Invalid
                    : PaperConfigurationGroupStatus.Valid;
            })
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .ToProperty(this, nameof(Status))
            .DisposeWith(_disposables);

        // Derived from the Status property rather than from the snapshot, so it changes only after
        // Status has been updated.
        _isStatusValid = this.WhenAnyValue(x => x.Status)
            .Select(status => status == PaperConfigurationGroupStatus.Valid)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .ToProperty(this, nameof(IsStatusValid))
            .DisposeWith(_disposables);

        _isStatusInvalid = this.WhenAnyValue(x => x.Status)
            .Select(status => status == PaperConfigurationGroupStatus.Invalid)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .ToProperty(this, nameof(IsStatusInvalid))
            .DisposeWith(_disposables);

        _statusText = configurationState
            .CombineLatest(currentCulture, (configs, _) =>
            {
                var count = configs.Count;
                // Zero and one have their own keys. A count of 3 passes "3" as the argument to the
                // ConfigurationsCount string.
                if (count == 0)
                {
                    return _translationSource["NoConfigurations"];
                }
                else if (count == 1)
                {
                    return _translationSource["OneConfiguration"];
                }

                return _translationSource.GetString("ConfigurationsCount", count.ToString());
            })
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .ToProperty(this, nameof(StatusText), initialValue: _translationSource["NoConfigurations"])
            .DisposeWith(_disposables);

        _statusToolTip = configurationState
            .CombineLatest(currentCulture, (configs, _) =>
            {
                if (configs.Count == 0)
                {
                    return _translationSource.GetStringWithLiteralArguments(
                        "NoConfigurationsForPaperToolTip",
                        PaperName);
                }

                // One line per configuration, in source-list order rather than the sorted display
                // order, each pairing the translated print type with Valid or Invalid.
                return string.Join(
                    Environment.NewLine,
                    configs.Select(c =>
                        _translationSource[c.PrintType.ToTranslationKey()] +
                        " - " +
                        (c.IsCurrentlyValid
                            ? _translationSource["Valid"]
                            : _translationSource["Invalid"])));
            })
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .ToProperty(this, nameof(StatusToolTip),
                initialValue: _translationSource.GetStringWithLiteralArguments(
                    "NoConfigurationsForPaperToolTip",
                    PaperName))
            .DisposeWith(_disposables);

        // Loading after the wiring sends the initial list through sorting and every derived
        // property.
        ReplaceConfigurations(configurations);
    }

    public ReadOnlyObservableCollection<PrintTypeViewModel> Configurations => _configurations;

    public bool HasConfigurations => _hasConfigurations.Value;

    public int ConfigurationCount => _configurationCount.Value;

    public IObservable<bool> CanAddConfiguration { get; }

    public PaperConfigurationGroupStatus Status => _status.Value;

    public bool IsStatusValid => _isStatusValid.Value;

    public bool IsStatusInvalid => _isStatusInvalid.Value;

    public string StatusText => _statusText.Value;

    public string StatusToolTip => _statusToolTip.Value;

    public bool IsExpanded
    {
        get => _isExpanded;
        set => this.RaiseAndSetIfChanged(ref _isExpanded, value);
    }

    public PaperUseModel Paper { get; }

    public string PaperName => Paper.Name;

    public bool IsCustom => Paper.IsCustom;

    public void ReplaceConfigurations(IEnumerable<PrintTypeViewModel> configurations)
    {
        // Clear and AddRange in one Edit publish a single change set, so the derived properties do
        // not briefly report an empty group.
        _configurationsSource.Edit(list =>
        {
            list.Clear();
            list.AddRange(configurations);
        });
    }

    private static int GetPrintTypeSortOrder(PrintType printType)
    {
        // Unknown print types rank 999 and sort after TwoUp.
        return printType switch
        {
            PrintType.SingleSided => 0,
            PrintType.DoubleSidedLongEdge => 1,
            PrintType.DoubleSidedShortEdge => 2,
            PrintType.Booklet => 3,
            PrintType.TwoUp => 4,
            _ => 999
        };
    }

    public void Dispose()
    {
        // Subscriptions are disposed before the source list they observe.
        _disposables.Dispose();
        _configurationsSource.Dispose();
    }
}
