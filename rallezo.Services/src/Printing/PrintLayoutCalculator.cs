/*
 * Declares an empty internal class that holds no state or logic.
 */
namespace rallezo.Services.Printing
{
    internal class PrintLayoutCalculator
    {
    }
}
