/*
 * An internal class with only an empty constructor and no state.
 */
namespace rallezo.Services.Printing;

internal class PrintLayoutCalculator
{
    public PrintLayoutCalculator()
    {
    }
}
