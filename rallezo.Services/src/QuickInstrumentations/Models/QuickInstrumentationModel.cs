/*
 * Holds one quick instrumentation option as a bindable model. It carries the display order, keyed
 * display names, the instrumentation text with its optional parsed structure, the owning ensemble,
 * an icon and some flags. Properties with backing fields raise ReactiveUI change notifications
 * when they are replaced, while the auto-properties do not.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentationParsing.Model;
using ReactiveUI;
using ReactiveUI.Validation.Helpers;

namespace rallezo.Services.QuickInstrumentations.Models;

public class QuickInstrumentationModel : ReactiveValidationObject
{
    [Key]
    [Column("ID")]
    [StringLength(50)]
    public Guid Id { get; set; }

    private int _displayIndex;
    public int DisplayIndex
    {
        get => _displayIndex;
        set => this.RaiseAndSetIfChanged(ref _displayIndex, value);
    }

    private Dictionary<string, string> _displayNames = new();
    /// <summary>
    /// Only assigning a new dictionary raises a change; adding or editing entries in place does not
    /// notify bindings.
    /// </summary>
    public Dictionary<string, string> DisplayNames
    {
        get => _displayNames;
        set => this.RaiseAndSetIfChanged(ref _displayNames, value);
    }

    private string _instrumentation = string.Empty;

    public string Instrumentation
    {
        get => _instrumentation;
        set => this.RaiseAndSetIfChanged(ref _instrumentation, value);
    }

    /// <summary>Structured form of <see cref="Instrumentation"/>.</summary>
    public rallezo.Services.InstrumentationParsing.Model.Instrumentation? Structure { get; set; }

    /// <summary>
    /// Defaults to the symphony orchestra ensemble, so a model created without setting it belongs
    /// there.
    /// </summary>
    public Guid EnsembleId { get; set; } = BuiltInEnsembles.SymphonyOrchestraId;

    public bool IsMandatory { get; set; }

    private string _icon = string.Empty;
    public string Icon
    {
        get => _icon;
        set => this.RaiseAndSetIfChanged(ref _icon, value);
    }

    private bool _inUse;
    public bool InUse
    {
        get => _inUse;
        set => this.RaiseAndSetIfChanged(ref _inUse, value);
    }

    public bool IsEditable { get; set; }
}
