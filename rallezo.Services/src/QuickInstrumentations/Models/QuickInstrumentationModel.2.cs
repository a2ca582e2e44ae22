/*
 * Reactive, validatable model of a quick instrumentation entry as the service layer hands it to
 * callers. DisplayIndex, DisplayNames, Instrumentation, Icon and InUse raise change notifications
 * through RaiseAndSetIfChanged, so bound views update. Id, IsMandatory and IsEditable are plain
 * auto-properties that notify nothing. Id carries key, column-name and length mapping attributes.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ReactiveUI;
using ReactiveUI.Validation.Abstractions;
using ReactiveUI.Validation.Contexts;
using ReactiveUI.Validation.Extensions;
using ReactiveUI.Validation.Helpers;

namespace rallezo.Services.QuickInstrumentations.Models;

public class QuickInstrumentationModel : ReactiveValidationObject
{
    /// <summary>
    /// Starts as an empty dictionary, so DisplayNames is not null unless a caller assigns null.
    /// </summary>
    private Dictionary<string, string> _displayNames = [];

    private int _displayIndex;

    private string _instrumentation = string.Empty;

    private string _icon = string.Empty;

    private bool _inUse;

    [Key]
    [Column("ID")]
    [StringLength(50)]
    public Guid Id { get; set; }

    public int DisplayIndex
    {
        get => _displayIndex;
        set => this.RaiseAndSetIfChanged(ref _displayIndex, value);
    }

    /// <summary>
    /// A notification is raised only when a different dictionary is assigned; adding or changing
    /// entries inside the current dictionary raises none.
    /// </summary>
    public Dictionary<string, string> DisplayNames
    {
        get => _displayNames;
        set => this.RaiseAndSetIfChanged(ref _displayNames, value);
    }

    public string Instrumentation
    {
        get => _instrumentation;
        set => this.RaiseAndSetIfChanged(ref _instrumentation, value);
    }

    public bool IsMandatory { get; set; }

    public string Icon
    {
        get => _icon;
        set => this.RaiseAndSetIfChanged(ref _icon, value);
    }

    public bool InUse
    {
        get => _inUse;
        set => this.RaiseAndSetIfChanged(ref _inUse, value);
    }

    public bool IsEditable { get; set; }
}
