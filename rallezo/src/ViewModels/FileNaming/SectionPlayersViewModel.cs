/*
 * Keeps the player rows of one section in step with its section model. Every edit goes through
 * Edit, which applies one SectionPlayerEditing change, reports it to the context and then calls
 * Refresh. Refresh turns the section into player specs and takes file numbers from the context's
 * FileNumbers function, or else from a preview built with the player build settings. From these it
 * gives each row its instruments, labels and numbering flags. Rows are addressed by position, and
 * the culture subscription made in the constructor must be released with Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using rallezo.Lang;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using ReactiveUI;

namespace rallezo.ViewModels.FileNaming
{
    public class SectionPlayersViewModel : ReactiveObject, IDisposable
    {
        private bool _hasPlayers;

        /// <summary>
        /// Refresh is not called here, so Rows stays empty until RefreshCommand or an edit runs it.
        /// Skip(1) drops the value WhenAnyValue sends at once on subscribing, so building the view
        /// model does not itself trigger a rebuild.
        /// </summary>
        public SectionPlayersViewModel(SectionModel section, TranslationSource translationSource,
            SectionPlayersContext context)
        {
            _section = section;
            _translationSource = translationSource;
            _context = context;

            RefreshCommand = ReactiveCommand.Create(Refresh);
            AddPlayerCommand = ReactiveCommand.Create(AddPlayer);
            // The command is enabled only while CanAddScore is true, and Refresh sets that from
            // SectionPlayerEditing.HasScore.
            AddScoreCommand = ReactiveCommand.Create(AddScore, this.WhenAnyValue(vm => vm.CanAddScore));

            // The rows are rebuilt when the language changes, but only when there are rows to rebuild.
            _relabelling = _translationSource.WhenAnyValue(t => t.CurrentCulture).Skip(1)
                .Where(_ => Rows.Count > 0)
                .Subscribe(_ => Refresh());
        }

        /// <summary>
        /// Row i always shows spec[i], and each row passes its own index back into the edit methods
        /// below.
        /// </summary>
        public ObservableCollection<PlayerRowViewModel> Rows { get; } = [];

        public bool HasPlayers
        {
            get => _hasPlayers;
            private set => this.RaiseAndSetIfChanged(ref _hasPlayers, value);
        }

        private string _title = "";

        /// <summary>
        /// The name of the section in the current language.
        /// </summary>
        public string Title
        {
            get => _title;
            private set => this.RaiseAndSetIfChanged(ref _title, value);
        }

        private IReadOnlyList<InstrumentChoice> _instrumentChoices = [];

        /// <summary>
        /// Everything the rows may add as an instrument: catalogue instruments, or the section's
        /// own part.
        /// </summary>
        public IReadOnlyList<InstrumentChoice> InstrumentChoices
        {
            get => _instrumentChoices;
            private set => this.RaiseAndSetIfChanged(ref _instrumentChoices, value);
        }

        public ReactiveCommand<Unit, Unit> RefreshCommand { get; }

        public ReactiveCommand<Unit, Unit> AddPlayerCommand { get; }

        public ReactiveCommand<Unit, Unit> AddScoreCommand { get; }

        /// <summary>
        /// Whether the section is one whose players are scored rather than simply listed - for now
        /// only the percussion family.
        /// </summary>
        public bool OffersScore => _section.Family?.Id == Services.Settings.Families.PercussionFamilyId;

        /// <summary>
        /// Whether the section is the score, which takes no players of its own.
        /// </summary>
        public bool IsScore => _section.Family?.Id == Services.Settings.Families.ScoreFamilyId;

        /// <summary>
        /// Starts true, so Add score is enabled before the first Refresh has checked the section.
        /// </summary>
        private bool _canAddScore = true;

        /// <summary>
        /// Whether the section has no score yet, so that Add score can add one.
        /// </summary>
        public bool CanAddScore
        {
            get => _canAddScore;
            private set => this.RaiseAndSetIfChanged(ref _canAddScore, value);
        }

        /// <summary>
        /// This and the other internal edit methods are the calls rows make with their own index.
        /// Each one goes through Edit, so it is reported to the context and every row is rebuilt.
        /// </summary>
        internal void SetLabel(int index, PartDesignation designation, int? displayNumber)
            => Edit(() => SectionPlayerEditing.SetLabel(_section, index, designation, displayNumber));

        private readonly SectionModel _section;
        private readonly TranslationSource _translationSource;
        private readonly SectionPlayersContext _context;

        /// <summary>
        /// Released in Dispose and nowhere else.
        /// </summary>
        private readonly IDisposable _relabelling;

        /// <summary>
        /// The result is "OD" when there are no build settings or their abbreviation is null or
        /// empty.
        /// </summary>
        internal string OverdubAbbreviation
            => _context.PlayerBuildSettings()?.OverdubAbbreviation is { Length: > 0 } abbreviation
                ? abbreviation
                : "OD";

        internal void SetOverdub(int index, int? number)
            => Edit(() => SectionPlayerEditing.SetOverdub(_section, index, number, OverdubAbbreviation));

        internal void IncrementFileNumber(int index) => Edit(() => SectionPlayerEditing.IncrementFileNumber(_section, index));

        internal void DecrementFileNumber(int index) => Edit(() => SectionPlayerEditing.DecrementFileNumber(_section, index));

        internal void IncrementLetter(int index) => Edit(() => SectionPlayerEditing.IncrementLetter(_section, index));

        internal void DecrementLetter(int index) => Edit(() => SectionPlayerEditing.DecrementLetter(_section, index));

        internal void SetCustomName(int index, string? customName)
            => Edit(() => SectionPlayerEditing.SetCustomName(_section, index, customName));

        internal void SetInstrumentDesignation(int index, int instrumentIndex, PartDesignation designation)
            => Edit(() => SectionPlayerEditing.SetInstrumentDesignation(_section, index, instrumentIndex, designation));

        internal void SetInstrumentSubNumber(int index, int instrumentIndex, int subNumber)
            => Edit(() => SectionPlayerEditing.SetInstrumentSubNumber(_section, index, instrumentIndex, subNumber));

        internal void SetCombinedWithPrevious(int index, bool combined)
            => Edit(() => SectionPlayerEditing.SetCombinedWithPrevious(_section, index, combined));

        internal string Translate(string key) => _translationSource[key];

        /// <summary>
        /// Closes the editor on every other row, so at most one row has its instrument editor open
        /// at a time.
        /// </summary>
        internal void CloseInstrumentEditorsExcept(PlayerRowViewModel open)
        {
            foreach (var row in Rows.Where(row => row != open))
                row.CloseInstrumentEditor();
        }

        internal void InsertPlayer(int index) => Edit(() => SectionPlayerEditing.InsertPlayer(_section, index));

        internal void RemovePlayer(int index) => Edit(() => SectionPlayerEditing.RemovePlayer(_section, index));

        /// <summary>
        /// The catalogue reference is built with the culture current at the moment of the edit.
        /// </summary>
        internal void AddInstrument(int index, InstrumentChoice choice)
        {
            Edit(() =>
            {
                // A catalogue instrument is referenced in the current language; a choice without one
                // adds the section's own part.
                if (choice.Instrument is { } instrument)
                    SectionPlayerEditing.AddInstrument(_section, index,
                        InstrumentCatalogue.Reference(instrument, _translationSource.CurrentCulture));
                else
                    SectionPlayerEditing.AddSectionPart(_section, index);
            });
        }

        internal void RemoveInstrument(int index, int instrumentIndex)
            => Edit(() => SectionPlayerEditing.RemoveInstrument(_section, index, instrumentIndex));

        internal void MoveInstrument(int index, int from, int to) => Edit(() => SectionPlayerEditing.MoveInstrument(_section, index, from, to));

        internal void SetInstrumentNumber(int index, int instrumentIndex, int? number)
            => Edit(() => SectionPlayerEditing.SetInstrumentNumber(_section, index, instrumentIndex, number));

        private void AddPlayer() => Edit(() => SectionPlayerEditing.AddPlayer(_section));

        private void AddScore() => Edit(() => SectionPlayerEditing.AddScore(_section));

        // Applies the edit, tells the context the players changed and rebuilds the rows.
        private void Edit(Action edit)
        {
            // If the edit throws, the context is not told and the rows are not rebuilt.
            // PlayersChanged runs before Refresh, so every context query Refresh makes happens
            // after the context has been told.
            edit();
            _context.PlayersChanged(_section);
            Refresh();
        }

        /// <summary>
        /// If the instrument has no part number, its plain Number is used unchanged. For a
        /// designated part, a resolved part of 0 or less shows no number. For an undesignated one,
        /// the number is left out only in a section of at most one player on part 1. For example,
        /// part 1 in a one-player section gives null, and part 2 there gives 2.
        /// </summary>
        private int? NumberOf(PlayerSpec player, InstrumentRef instrument)
        {
            if (instrument.PartNumber is not { } partNumber)
                return instrument.Number;

            // Only the player's own part is resolved against the section.
            var (resolvedDesignation, resolvedPart) = IsOwnPart(player, instrument)
                ? _section.ResolvePart(player, partNumber)
                : (PartDesignation.None, partNumber);

            if (resolvedDesignation is not PartDesignation.None)
                return resolvedPart > 0 ? resolvedPart : null;

            return _section.NumberOfPlayersInSection <= 1 && resolvedPart == 1 ? null : resolvedPart;
        }

        /// <summary>
        /// Reference equality means only the exact instrument at SectionPartIndex counts. An
        /// equal-looking entry elsewhere does not, and a negative index means the player has no
        /// part of their own.
        /// </summary>
        private static bool IsOwnPart(PlayerSpec player, InstrumentRef instrument)
            => player.SectionPartIndex >= 0 && ReferenceEquals(player.Instruments[player.SectionPartIndex], instrument);

        /// <summary>
        /// Needs exactly one player in the section, while HasSequenceNumber needs more than one, so
        /// the two flags are never both true.
        /// </summary>
        private bool IsSinglePlayerPart(PlayerSpec player, InstrumentRef instrument)
            => _section.NumberOfPlayersInSection == 1
               && !player.IsOverdub
               && instrument.IsSectionDefault
               && player.Designation is PartDesignation.None;

        private bool HasSequenceNumber(PlayerSpec player, InstrumentRef instrument)
            => !player.IsOverdub
               && _section.NumberOfPlayersInSection > 1
               && instrument.IsSectionDefault
               && (!IsOwnPart(player, instrument) || player.Designation is PartDesignation.None);

        /// <summary>
        /// Reads the culture once, so the title, choices, names and designations all use the same
        /// language.
        /// </summary>
        private void Refresh()
        {
            var culture = _translationSource.CurrentCulture;

            Title = _section.GetName(culture).Name;
            CanAddScore = !SectionPlayerEditing.HasScore(_section);
            var catalogue = _context.Catalogue();
            // With no catalogue, there are no choices and the rows offer nothing to add.
            InstrumentChoices = catalogue?.ChoicesFor(_section, _context.EnsembleSectionIds(), culture) ?? [];

            var spec = SectionPlayerEditing.Materialise(_section);
            var build = _context.PlayerBuildSettings();
            var fileNumbers = _context.FileNumbers?.Invoke(_section);

            // Players come from the context's file numbers first. Without them, a preview from the
            // build settings is used, and without build settings the list is empty. Any of these
            // may have fewer entries than spec.
            var players = fileNumbers?.Players ?? (build is null
                ? (IReadOnlyList<PlayerModel>) []
                : PlayerBuilder.PreviewSection(_section, build, culture));

            var designations = new PartDesignationPatterns(_translationSource.GetStringWithLiteralArguments);
            var nameSubNumbers = (build?.NameSubNumbers ?? NameSubNumberFormats.Letters).For(_section.Id);
            // Same format with no separator, giving the bare sub-number value stored next to the
            // full name.
            var nameSubNumberValue = nameSubNumbers with { Separator = "" };
            // Uses the default format when there are no build settings, and again strips the
            // separator for the sub-number shown in the row.
            var subNumbers = (build?.SubNumbers ?? SubNumberFormat.Default) with { Separator = "" };

            PlayerInstrumentInfo Instrument(string instrumentName, int? number,
                bool hasSequenceNumber, bool isSinglePlayerPart, PartDesignation designation,
                bool canDesignate, int subNumber)
            {
                // For example, "Flute" with number 2 becomes "Flute 2". Adding a sub-number
                // appends the formatted sub-number directly after it. With no number, a space goes
                // before the sub-number instead, and a designation then wraps the whole name.
                var name = instrumentName + (number is { } singleNumber ? $" {singleNumber}" : "");
                if (subNumber > 0)
                    name += (number is null ? " " : "") + nameSubNumbers.Format(subNumber);

                if (designation is not PartDesignation.None)
                    name = designations.Format(designation, name, false, culture);

                return new PlayerInstrumentInfo(name, number, hasSequenceNumber, isSinglePlayerPart, designation,
                    canDesignate, subNumber, nameSubNumberValue.Format(subNumber));
            }

            // Rows are only recreated when the player count changes. With the same count, the
            // existing row objects are kept and updated below.
            if (Rows.Count != spec.Count)
            {
                Rows.Clear();

                for (var i = 0; i < spec.Count; i++)
                    Rows.Add(new PlayerRowViewModel(this, i));
            }

            for (var i = 0; i < spec.Count; i++)
            {
                var player = spec[i];
                // If there is no model for this index, the file number is empty and the
                // instruments text is blank.
                var model = i < players.Count ? players[i] : null;
                var playerInstruments = model?.PartInstruments ?? "";

                // An overdub without instruments of its own shows the section's name, numbered only
                // when it is designated.
                PlayerInstrumentInfo[] info = (player is { IsOverdub: true, Instruments.Count: 0 })
                    ? [Instrument(_section.GetName(culture).Name, player.Designation is PartDesignation.None ? null : player.DisplayNumber,
                        false, false, player.Designation, true, 0)]
                    : [.. player.Instruments.Select((instrument, k) => Instrument(
                        catalogue?.DisplayName(instrument, _section, culture)
                         ?? (instrument.IsSectionDefault ? _section.GetName(culture).Name : instrument.Text),
                        NumberOf(player, instrument), HasSequenceNumber(player, instrument),
                        IsSinglePlayerPart(player, instrument), k == player.SectionPartIndex ? player.Designation : instrument.Designation,
                        SectionPlayerEditing.CanDesignate(_section, i, k), instrument.SubNumber))];

                // When overdubs carry sub-numbers, this row's file-number and letter controls are
                // turned off.
                var overdubSubNumbers = player.IsOverdub && build?.SubNumbers?.Overdubs == true;

                // The context's numbering function takes precedence over the model's own
                // within-section number.
                var fileNumber = model is null ? "" : fileNumbers?.NumberOf(model) ?? model.PlayerWithinSectionNumber;

                if (model?.SubNumberValue > 0)
                {
                    var suffix = model.SubNumberText;
                    // Ordinal comparison. The sub-number text is cut from the end of the file
                    // number because the row shows it separately in SubNumber. For example, "3b"
                    // with suffix "b" becomes "3".
                    if (!string.IsNullOrEmpty(suffix) && fileNumber.EndsWith(suffix, StringComparison.Ordinal))
                        fileNumber = fileNumber.Substring(0, fileNumber.Length - suffix.Length);
                }

                var numbering = new PlayerRowNumbering(fileNumber,
                    CanIncrementFileNumber: SectionPlayerEditing.CanIncrementFileNumber(_section, i) && !overdubSubNumbers,
                    CanDecrementFileNumber: SectionPlayerEditing.CanDecrementFileNumber(_section, i) && !overdubSubNumbers,
                    CanCombineWithPrevious: SectionPlayerEditing.CanCombineWithPrevious(_section, i),
                    Letter: model is { SubNumberValue: > 0 } ? subNumbers.Format(model.SubNumberValue) : "",
                    CanIncrementLetter: SectionPlayerEditing.HasLetter(_section, i) && !overdubSubNumbers,
                    CanDecrementLetter: SectionPlayerEditing.CanDecrementLetter(_section, i) && !overdubSubNumbers);

                Rows[i].Update(player, playerInstruments, info, numbering);
                // Set on every pass, because inserting or removing a player moves which row is
                // last.
                Rows[i].IsLast = i == spec.Count - 1;
            }

            HasPlayers = spec.Count > 0;
        }

        /// <summary>
        /// Only the culture subscription is released. The rows themselves are not disposed here.
        /// </summary>
        public void Dispose() => _relabelling.Dispose();
    }
}
