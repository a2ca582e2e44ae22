/*
 * Records the page's work details, the section player settings, the instrumentation text and the
 * start number together as one comparable snapshot for undo. The constructor registers a
 * HistoryState built from Capture and RestoreAsync with the history context. It then forwards
 * changing notifications from the work, from every section in the collection and from the two
 * supplied observables as keyed StateChanging calls. RestoreAsync writes values back inside a
 * Quietly scope, so its own writes record nothing, and then awaits the restored callback.
 * StepAsync groups several edits under one description once the history is idle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DynamicData;
using DynamicData.Binding;
using rallezo.Context.History;
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentsAndSections.Models;
using ReactiveUI;

namespace rallezo.ViewModels.FileNaming;

/// <summary>
/// One Ctrl+Z step covering the work details and every part-generation input on
/// the file-naming page (sections, their player assignments, instrumentation).
/// </summary>
public sealed class WorkAndPartsHistory : IDisposable
{
    /// <summary>
    /// Work properties whose Changing events are recorded. Each is also captured in WorkFields and
    /// written back in RestoreAsync, so a name added here alone would record a change that undo
    /// cannot restore.
    /// </summary>
    public static readonly IReadOnlySet<string> WorkProperties = new HashSet<string>
    {
        nameof(WorkViewModel.Title),
        nameof(WorkViewModel.Edition),
        nameof(WorkViewModel.ComposerLastName),
        nameof(WorkViewModel.ComposerFirstName),
        nameof(WorkViewModel.HasArranger),
        nameof(WorkViewModel.ArrangerLastName),
        nameof(WorkViewModel.ArrangerFirstName),
        nameof(WorkViewModel.HasOrchestrator),
        nameof(WorkViewModel.OrchestratorLastName),
        nameof(WorkViewModel.OrchestratorFirstName),
        nameof(WorkViewModel.HasBowings),
        nameof(WorkViewModel.WorkNumber),
        nameof(WorkViewModel.Season),
        nameof(WorkViewModel.Series),
    };

    /// <summary>
    /// A change to any of these properties on any section is reported under the shared parts key.
    /// </summary>
    public static readonly IReadOnlySet<string> SectionProperties = new HashSet<string>
    {
        nameof(SectionModel.NumberOfPlayersInSection),
        nameof(SectionModel.Players),
        nameof(SectionModel.InstrumentDoublings),
        nameof(SectionModel.IncludeOverdubParts),
    };

    /// <summary>
    /// Section edits and instrumentation edits share this key, each work property gets its own
    /// "work:"-prefixed key, and the start number uses "start".
    /// </summary>
    private const string PartsKey = "parts";

    private readonly IHistoryContext _history;
    private readonly WorkViewModel _work;
    private readonly ObservableCollection<SectionModel> _sections;
    /// <summary>
    /// Getter and setter pairs read and write values held outside this class, so Capture and
    /// RestoreAsync can reach them without knowing their owner.
    /// </summary>
    private readonly Func<string> _instrumentation;
    private readonly Action<string> _setInstrumentation;
    private readonly Func<int> _startNumber;
    private readonly Action<int> _setStartNumber;
    private readonly Func<Task> _restored;

    private readonly CompositeDisposable _subscriptions = new();
    /// <summary>
    /// Nesting depth of Quietly scopes. Any value above zero suppresses Changing, so nested scopes
    /// stack correctly.
    /// </summary>
    private int _quiet;

    public WorkAndPartsHistory(
        IHistoryContext history,
        WorkViewModel work,
        ObservableCollection<SectionModel> sections,
        Func<string> instrumentation,
        Action<string> setInstrumentation,
        IObservable<Unit> instrumentationChanging,
        Func<int> startNumber,
        Action<int> setStartNumber,
        IObservable<Unit> startNumberChanging,
        Func<Task> restored)
    {
        _history = history;
        _work = work;
        _sections = sections;
        _instrumentation = instrumentation;
        _setInstrumentation = setInstrumentation;
        _startNumber = startNumber;
        _setStartNumber = setStartNumber;
        _restored = restored;

        // Snapshots count as equal when their serialized keys match, so equal content in different
        // list instances compares equal.
        State = new HistoryState<Snapshot>(Capture, RestoreAsync, (a, b) => a.Key == b.Key);
        _subscriptions.Add(history.Track(State));

        // Null property names and names outside the whitelist are filtered out. A Title change is
        // reported under the key "work:Title".
        _subscriptions.Add(_work.Changing.Where(e => e.PropertyName is { } p && WorkProperties.Contains(p))
            .Subscribe(e => Changing("work:" + e.PropertyName, HistoryDescription.EditWorkDetails)));

        // SubscribeMany subscribes to each current section and to any added later, and drops a
        // section's subscription when it is removed. The trailing Subscribe starts the pipeline,
        // and disposing it ends all of them.
        _subscriptions.Add(sections.ToObservableChangeSet()
            .SubscribeMany(section => section.Changing
                .Where(e => e.PropertyName is { } p && SectionProperties.Contains(p))
                .Subscribe(_ => Changing(PartsKey, HistoryDescription.EditParts)))
            .Subscribe());

        _subscriptions.Add(instrumentationChanging.Subscribe(_ => Changing(PartsKey, HistoryDescription.EditParts)));
        _subscriptions.Add(startNumberChanging.Subscribe(_ => Changing("start", HistoryDescription.EditParts)));
    }

    public IHistoryState State { get; }

    /// <summary>
    /// The returned disposable undoes the increment. Callers must dispose it, usually with using,
    /// or history recording stays off.
    /// </summary>
    public IDisposable Quietly()
    {
        _quiet++;
        return Disposable.Create(() => _quiet--);
    }

    /// <summary>Runs a compound edit as one step.</summary>
    public async Task StepAsync(HistoryDescription description, Func<Task> change)
    {
        // The step begins only after the history is idle. Await using closes the step after change
        // finishes, even when change throws.
        await _history.WaitTillIdleAsync();
        await using var step = _history.BeginStep(description);
        await change();
    }

    private void Changing(string key, HistoryDescription description)
    {
        // Suppressed during restores and inside any Quietly scope.
        if (_quiet > 0) return;

        _history.StateChanging(State, key, description);
    }

    private Snapshot Capture() => new(
        new(
            _work.Title,
            _work.Edition,
            _work.ComposerLastName,
            _work.ComposerFirstName,
            _work.HasArranger,
            _work.ArrangerLastName,
            _work.ArrangerFirstName,
            _work.HasOrchestrator,
            _work.OrchestratorLastName,
            _work.OrchestratorFirstName,
            _work.HasBowings,
            _work.WorkNumber,
            _work.Season,
            _work.Series),
        _sections.Select(s => new SectionParts(s.Id, s.NumberOfPlayersInSection, s.Players, s.InstrumentDoublings, s.IncludeOverdubParts))
            .ToList(),
        _instrumentation(),
        _startNumber());

    private async Task RestoreAsync(Snapshot snapshot)
    {
        // Setting these properties raises Changing. The quiet scope keeps the restore from
        // recording new history, and the _restored callback runs after the scope closes, so
        // anything it changes is recorded normally.
        using (Quietly())
        {
            var (title, edition, composerLast, composerFirst, hasArranger, arrangerLast, arrangerFirst, hasOrchestrator, orchestratorLast, orchestratorFirst, hasBowings, workNumber, season, series) = snapshot.Work;
            _work.Title = title;
            _work.Edition = edition;
            _work.ComposerLastName = composerLast;
            _work.ComposerFirstName = composerFirst;
            _work.HasArranger = hasArranger;
            _work.ArrangerLastName = arrangerLast;
            _work.ArrangerFirstName = arrangerFirst;
            _work.HasOrchestrator = hasOrchestrator;
            _work.OrchestratorLastName = orchestratorLast;
            _work.OrchestratorFirstName = orchestratorFirst;
            _work.HasBowings = hasBowings;
            _work.WorkNumber = workNumber;
            _work.Season = season;
            _work.Series = series;

            // ToDictionary throws if two snapshot sections share an Id. Page sections missing from
            // the snapshot are left untouched, and snapshot sections no longer on the page are
            // ignored.
            var parts = snapshot.Sections.ToDictionary(s => s.Id);
            foreach (var section in _sections)
            {
                if (!parts.TryGetValue(section.Id, out var s)) continue;

                // Each value is assigned only when it differs, so unchanged properties raise no
                // notifications.
                if (!SamePlayers(section.Players, s.Players)) section.Players = s.Players;
                if (section.NumberOfPlayersInSection != s.Count) section.NumberOfPlayersInSection = s.Count;
                if (section.InstrumentDoublings != s.InstrumentDoublings) section.InstrumentDoublings = s.InstrumentDoublings;
                if (section.IncludeOverdubParts != s.IncludeOverdubParts) section.IncludeOverdubParts = s.IncludeOverdubParts;
            }

            _setInstrumentation(snapshot.Instrumentation);
            _setStartNumber(snapshot.StartNumber);
        }

        await _restored();
    }

    private static bool SamePlayers(
        IReadOnlyList<PlayerSpec>? a,
        IReadOnlyList<PlayerSpec>? b)
    {
        // Covers the same list instance and both being null.
        if (ReferenceEquals(a, b)) return true;

        // Compares by JSON text, so lists with the same contents match. One null and one list give
        // "null" against array text, which differ.
        return JsonSerializer.Serialize(a) == JsonSerializer.Serialize(b);
    }

    /// <summary>
    /// Ends the Track registration and every change subscription together.
    /// </summary>
    public void Dispose() => _subscriptions.Dispose();

    private sealed record WorkFields(
        string? Title,
        string? Edition,
        string? ComposerLastName,
        string? ComposerFirstName,
        Arranger HasArranger,
        string? ArrangerLastName,
        string? ArrangerFirstName,
        Orchestrator HasOrchestrator,
        string? OrchestratorLastName,
        string? OrchestratorFirstName,
        Bowings HasBowings,
        string? WorkNumber,
        string? Season,
        string? Series);

    private sealed record SectionParts(
        Guid Id,
        int Count,
        IReadOnlyList<PlayerSpec>? Players,
        string InstrumentDoublings,
        bool IncludeOverdubParts);

    private sealed record Snapshot(
        WorkFields Work,
        IReadOnlyList<SectionParts> Sections,
        string Instrumentation,
        int StartNumber)
    {
        /// <summary>
        /// Caches the whole snapshot's JSON on first access to Key.
        /// </summary>
        private string? _key;

        /// <summary>
        /// JsonIgnore keeps Key out of its own serialization.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string Key => _key ??= JsonSerializer.Serialize(this);
    }
}
