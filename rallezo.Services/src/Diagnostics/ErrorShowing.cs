/*
 * The choices are to show an error, only log it, or show it with a restart.
 */
namespace rallezo.Services.Diagnostics
{
    /// <summary>
    /// Specifies how an error is presented to the user.
    /// </summary>
    public enum ErrorShowing
    {
        Show,
        LogOnly,
        ShowRestart,
    }
}
