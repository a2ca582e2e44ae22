/*
 * Lists the columns of the instrument list that can be used for sorting.
 */
namespace rallezo.ViewModels.Settings.Instrument;

/// <summary>
/// Sortable columns of the instrument list.
/// </summary>
public enum InstrumentSortColumn
{
    Name,
    Ensembles,
    Sections,
    Family,
    Abbreviation,
}
