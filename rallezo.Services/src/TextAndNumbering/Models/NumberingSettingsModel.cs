/*
 * Plain settable bag of numbering options with no validation; TypefaceModel and Margins are held
 * by reference, so edits to those objects show through here.
 */
using Avalonia.Media;
using rallezo.Domain.Entities;

namespace rallezo.Services.TextAndNumbering.Models;

public class NumberingSettingsModel
{
    public TotalStyle TotalStyle { get; set; }
    public TypefaceModel TypefaceModel { get; set; }
    public double FontSize { get; set; }
    public PagesToAddTo PagesToNumber { get; set; }
    public PageLocation NumberLocation { get; set; }
    public MarginsModel Margins { get; set; }
    public Color FontColor { get; set; }
}
