/*
 * True when the bound value equals the parameter, so a radio button checks for one value of a
 * choice; back, a checked button gives its parameter. That is what Avalonia's EnumToBoolConverter
 * does, for values of any type.
 */
namespace rallezo.Converters;

public class ComparisonConverter : Avalonia.Controls.Converters.EnumToBoolConverter
{
}
