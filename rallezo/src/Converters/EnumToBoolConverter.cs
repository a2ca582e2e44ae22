/*
 * True when the bound value equals the parameter; back, true gives the parameter. The converter
 * Avalonia ships under this name does exactly that; the views reach it here.
 */
namespace rallezo.Converters;

public class EnumToBoolConverter : Avalonia.Controls.Converters.EnumToBoolConverter
{
}
