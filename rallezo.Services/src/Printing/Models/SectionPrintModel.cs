/*
 * Mutable print options for one section, extending SectionModel with copy count, paper, print
 * type, numbering, copy-numbering settings and per-part overrides. Each setter goes through
 * ReactiveUI's RaiseAndSetIfChanged, so bound views are notified only when the new value differs
 * from the stored one. Turning numbering off also clears the desk-number prefix.
 */
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentsAndSections.Models;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;

namespace rallezo.Services.Printing.Models;

public class SectionPrintModel : SectionModel
{
    /// <summary>
    /// Null until a paper is assigned through PrintedPageSize.
    /// </summary>
    private PaperModel _printedPageSize;
    private Guid _sectionId;
    private string _deskNumberPrefix;
    /// <summary>
    /// Starts empty rather than null; replacing it notifies, but adding entries to the same
    /// dictionary raises no change.
    /// </summary>
    private Dictionary<string, string> _displayNames = [];
    private int _numCopies = 0;
    private PrintType _selectedPrintType = default;
    private bool _addNumbering = false;
    private CopyNumberingSettings? _copyNumbering;
    /// <summary>
    /// Starts as an empty list, so readers can enumerate PartOverrides before any are assigned.
    /// </summary>
    private IReadOnlyList<PartPrintOverrideModel> _partOverrides = [];

    public SectionPrintModel()
    {

    }

    public Dictionary<string, string> DisplayNames
    {
        get => _displayNames;
        set => this.RaiseAndSetIfChanged(ref _displayNames, value);
    }

    public int NumCopies
    {
        get => _numCopies;
        set => this.RaiseAndSetIfChanged(ref _numCopies, value);
    }

    public PaperModel PrintedPageSize
    {
        get => _printedPageSize;
        set => this.RaiseAndSetIfChanged(ref _printedPageSize, value);
    }

    public PrintType SelectedPrintType
    {
        get => _selectedPrintType;
        set => this.RaiseAndSetIfChanged(ref _selectedPrintType, value);
    }

    public bool AddNumbering
    {
        get => _addNumbering;
        set
        {
            // Notification for AddNumbering fires before the prefix is cleared, so a subscriber
            // reacting to it still sees the old DeskNumberPrefix.
            this.RaiseAndSetIfChanged(ref _addNumbering, value);

            // Runs on every false assignment, even if AddNumbering was already false, so the
            // prefix is cleared each time; setting true leaves it unchanged.
            if (value == false)
            {
                DeskNumberPrefix = null;
            }
        }
    }

    public Guid SectionId
    {
        get => _sectionId;
        set => this.RaiseAndSetIfChanged(ref _sectionId, value);
    }

    public string DeskNumberPrefix
    {
        get => _deskNumberPrefix;
        set => this.RaiseAndSetIfChanged(ref _deskNumberPrefix, value);
    }

    /// <summary>
    /// How the section's copies are numbered; null keeps the defaults.
    /// </summary>
    public CopyNumberingSettings? CopyNumbering
    {
        get => _copyNumbering;
        set => this.RaiseAndSetIfChanged(ref _copyNumbering, value);
    }

    /// <summary>
    /// The section's own instrument, the one named like the section, if it has one.
    /// </summary>
    public Guid? OwnInstrumentId { get; set; }

    /// <summary>
    /// The per-part rules that change the section's values, in display order.
    /// </summary>
    public IReadOnlyList<PartPrintOverrideModel> PartOverrides
    {
        get => _partOverrides;
        set => this.RaiseAndSetIfChanged(ref _partOverrides, value);
    }
}
