/*
 * Two values, Start and End, select one endpoint of a line.
 */
namespace rallezo.Services.Editor
{
    /// <summary>
    /// Which end of the line is affected
    /// </summary>
    public enum LineEnd
    {
        Start,
        End,
    }
}
